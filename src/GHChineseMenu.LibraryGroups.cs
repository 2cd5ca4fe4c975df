/*
 * Walks the Grasshopper document editor's control tree and ribbon and replaces group and panel
 * labels with entries from the shared translations map. It can write each label either as the
 * translation alone or, when isBilingual is set, as "translation | original". Candidate controls
 * and menu items are picked by substring matches of lowercased text against a fixed keyword list,
 * and in some checks also by type name. A separate repair pass shortens any label that has three
 * or more " | " segments to its first two, reaching private fields such as m_tabs, m_nameFull and
 * m_text through reflection. The code only reads the shared static state (translations,
 * isBilingual, isChinese), and every step reports through WriteLog instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Net.Http;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.IO.Compression;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Ribbon;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using HarmonyLib;
using Grasshopper.GUI.Base;
using Newtonsoft.Json;
using System.Management;
using Grasshopper.Plugin;

public partial class GHChineseMenu : GH_AssemblyPriority
    {
        // 递归查找并翻译组件库分组标签
        private static void FindAndTranslateComponentLibraryGroupsRecursive(Control control)
        {
            try
            {
                if (control == null)
                {
                    return;
                }

                // Ribbon panels are reached through the ribbon's Tabs and Panels collections
                // rather than through Controls, so they get their own loop here; the recursion
                // below still visits the ribbon's child controls.
                GH_Ribbon ribbon = control as GH_Ribbon;
                if (ribbon != null)
                {
                    WriteLog("找到GH_Ribbon控件，开始翻译分组名称");
                    foreach (GH_RibbonTab tab in ribbon.Tabs)
                    {
                        WriteLog("发现标签: " + tab.NameFull);
                        foreach (GH_RibbonPanel panel in tab.Panels)
                        {
                            // Panels with no name cannot be looked up and are left as they are.
                            if (string.IsNullOrEmpty(panel.Name))
                            {
                                continue;
                            }

                            WriteLog("找到分组名称: " + panel.Name + " (在标签 " + tab.NameFull + " 下)");
                            // An exact, case-sensitive lookup is tried first, and the
                            // case-insensitive scan below is used only when it fails.
                            if (translations.ContainsKey(panel.Name))
                            {
                                string translated = translations[panel.Name];
                                string originalName = panel.Name;
                                // A bilingual label is built only when the stored translation has
                                // no separator of its own. If it already has one, the translation
                                // is used as is, so no third segment gets added.
                                if (isBilingual && !translated.Contains(" | "))
                                {
                                    // A name that is already bilingual keeps only its last segment
                                    // as the original. For example, "Old | Params" with
                                    // translation "X" becomes "X | Params", not "X | Old |
                                    // Params".
                                    if (originalName.Contains(" | "))
                                    {
                                        string[] parts = originalName.Split(new string[] { " | " }, StringSplitOptions.None);
                                        panel.Name = translated + " | " + parts[parts.Length - 1];
                                        WriteLog("修正双语分组名称: " + originalName + " -> " + panel.Name);
                                    }
                                    else
                                    {
                                        panel.Name = translated + " | " + originalName;
                                        WriteLog("翻译分组名称为双语格式: " + originalName + " -> " + panel.Name);
                                    }
                                }
                                else
                                {
                                    panel.Name = translated;
                                    WriteLog("翻译分组名称: " + originalName + " -> " + panel.Name);
                                }
                            }
                            else
                            {
                                // The fallback scans every key linearly with OrdinalIgnoreCase. If
                                // the map holds keys that differ only in case, the first one in
                                // enumeration order wins. In bilingual mode the suffix keeps the
                                // panel's own casing: "params" becomes "X | params".
                                string matchedKey = translations.Keys.FirstOrDefault(key => string.Equals(key, panel.Name, StringComparison.OrdinalIgnoreCase));
                                if (!string.IsNullOrEmpty(matchedKey))
                                {
                                    string translated = translations[matchedKey];
                                    string originalName = panel.Name;
                                    if (isBilingual && !translated.Contains(" | "))
                                    {
                                        if (originalName.Contains(" | "))
                                        {
                                            string[] parts = originalName.Split(new string[] { " | " }, StringSplitOptions.None);
                                            panel.Name = translated + " | " + parts[parts.Length - 1];
                                            WriteLog("修正双语分组名称(大小写不敏感): " + originalName + " -> " + panel.Name);
                                        }
                                        else
                                        {
                                            panel.Name = translated + " | " + originalName;
                                            WriteLog("大小写不敏感翻译分组名称为双语格式: " + originalName + " -> " + panel.Name);
                                        }
                                    }
                                    else
                                    {
                                        panel.Name = translated;
                                        WriteLog("大小写不敏感翻译分组名称: " + originalName + " -> " + panel.Name);
                                    }
                                }
                                else
                                {
                                    WriteLog("未找到分组名称翻译: '" + panel.Name + "'");
                                }
                            }
                        }
                    }
                    // Runs after the renaming so that any tab or panel name left with three or
                    // more segments is collapsed to two before the ribbon is shown.
                    FixRibbonLabels(ribbon);
                }

                // IsComponentLibraryGroupLabel and the two keyword checks below use the same test,
                // so one matching control can reach TranslateComponentLibraryGroupLabel up to
                // three times in one visit. In bilingual mode the later calls find the " | " and
                // leave the text alone.
                if (IsComponentLibraryGroupLabel(control))
                {
                    WriteLog("找到组件库分组标签控件: " + control.GetType().Name + ", 文本: '" + control.Text + "'");
                    TranslateComponentLibraryGroupLabel(control);
                }

                // The walk is depth-first: all descendants are processed before this control's own
                // strip items.
                foreach (Control child in control.Controls)
                {
                    FindAndTranslateComponentLibraryGroupsRecursive(child);
                }

                // ToolStripDropDown and MenuStrip both derive from ToolStrip, so their items go
                // through the ToolStrip loop below as well as their own loop.
                ToolStripDropDown dropDown = control as ToolStripDropDown;
                if (dropDown != null)
                {
                    foreach (ToolStripItem item in dropDown.Items)
                    {
                        // Only items whose type name contains "group" or "category" pass. Ordinary
                        // ToolStripMenuItem entries never match.
                        if (IsComponentLibraryGroupItem(item))
                        {
                            WriteLog("找到组件库分组项: " + item.GetType().Name + ", 文本: '" + item.Text + "'");
                            TranslateComponentLibraryGroupItem(item);
                        }
                    }
                }

                ToolStrip toolStrip = control as ToolStrip;
                if (toolStrip != null)
                {
                    foreach (ToolStripItem item in toolStrip.Items)
                    {
                        if (IsComponentLibraryGroupItem(item))
                        {
                            WriteLog("找到ToolStrip分组项: " + item.GetType().Name + ", 文本: '" + item.Text + "'");
                            TranslateComponentLibraryGroupItem(item);
                        }
                    }
                }

                MenuStrip menuStrip = control as MenuStrip;
                if (menuStrip != null)
                {
                    foreach (ToolStripItem item in menuStrip.Items)
                    {
                        if (IsComponentLibraryGroupItem(item))
                        {
                            WriteLog("找到MenuStrip分组项: " + item.GetType().Name + ", 文本: '" + item.Text + "'");
                            TranslateComponentLibraryGroupItem(item);
                        }
                    }
                }

                // For containers this repeats the keyword test used by
                // IsComponentLibraryGroupLabel. Control.Text can be empty for these containers,
                // and empty text is skipped.
                if (control is Panel || control is GroupBox || control is TabPage || control is UserControl)
                {
                    if (!string.IsNullOrEmpty(control.Text))
                    {
                        string text = control.Text.ToLower();
                        string[] groupKeywords = new string[] { "geometry", "primitive", "input", "rhino", "util", "math", "sets", "vectors", "curves", "surfaces", "mesh", "intersect", "transform", "display", "kangaroo", "physics", "analysis", "utilities" };
                        if (groupKeywords.Any(group => text.Contains(group)))
                        {
                            WriteLog("找到容器控件分组标签: " + control.GetType().Name + ", 文本: '" + control.Text + "'");
                            TranslateComponentLibraryGroupLabel(control);
                        }
                    }
                }

                // The general keyword check applies to a control of any type.
                if (!string.IsNullOrEmpty(control.Text))
                {
                    string text = control.Text.ToLower();
                    string[] groupKeywords = new string[] { "geometry", "primitive", "input", "rhino", "util", "math", "sets", "vectors", "curves", "surfaces", "mesh", "intersect", "transform", "display", "kangaroo", "physics", "analysis", "utilities" };
                    if (groupKeywords.Any(group => text.Contains(group)))
                    {
                        WriteLog("找到通用控件分组标签: " + control.GetType().Name + ", 文本: '" + control.Text + "'");
                        TranslateComponentLibraryGroupLabel(control);
                    }
                }
            }
            catch (Exception ex)
            {
                // Each recursive call has its own try, so a failure in one child does not stop its
                // siblings. It only skips the remaining steps for the control that threw.
                WriteLog("递归查找组件库分组标签失败: " + ex.Message);
            }
        }

        // 判断控件是否为组件库分组标签
        private static bool IsComponentLibraryGroupLabel(Control control)
        {
            if (control == null)
            {
                return false;
            }

            Type controlType = control.GetType();
            string text = control.Text?.ToLower() ?? "";
            string[] groupKeywords = new string[] { "geometry", "primitive", "input", "rhino", "util", "math", "sets", "vectors", "curves", "surfaces", "mesh", "intersect", "transform", "display", "kangaroo", "physics", "analysis", "utilities" };
            if (!string.IsNullOrEmpty(control.Text))
            {
                bool isGroup = groupKeywords.Any(group => text.Contains(group));
                if (isGroup)
                {
                    WriteLog("找到分组标签控件: " + controlType.Name + ", 文本: '" + control.Text + "'");
                }
                return isGroup;
            }
            return false;
        }

        // 判断菜单项是否为组件库分组项
        private static bool IsComponentLibraryGroupItem(ToolStripItem item)
        {
            if (item == null)
            {
                return false;
            }

            string typeName = item.GetType().Name.ToLower();
            string text = item.Text?.ToLower() ?? "";
            string[] groupKeywords = new string[] { "geometry", "primitive", "input", "rhino", "util", "math", "sets", "vectors", "curves", "surfaces", "mesh", "intersect", "transform", "display", "kangaroo", "physics", "analysis", "utilities" };
            return (typeName.Contains("group") || typeName.Contains("category")) && groupKeywords.Any(group => text.Contains(group));
        }

        // 翻译组件库分组标签控件
        private static void TranslateComponentLibraryGroupLabel(Control control)
        {
            try
            {
                if (control == null)
                {
                    return;
                }

                string originalText = control.Text;
                if (string.IsNullOrEmpty(originalText))
                {
                    return;
                }

                // Text that already has a separator is never translated again. Three or more
                // segments are cut to the first two, so "X | Params | Params" becomes "X |
                // Params". Exactly two segments are left unchanged.
                if (isBilingual && originalText.Contains(" | "))
                {
                    string[] parts = originalText.Split(new string[] { " | " }, StringSplitOptions.None);
                    if (parts.Length >= 3)
                    {
                        control.Text = parts[0] + " | " + parts[1];
                        WriteLog("修复组件库分组标签多重英文问题: " + originalText + " -> " + control.Text);
                        // The repaint is queued on the control's UI thread. If the control has no
                        // window handle yet, BeginInvoke throws and the catch logs it, but the
                        // text assigned above stays.
                        control.BeginInvoke(new Action(() =>
                        {
                            control.Invalidate();
                            control.Refresh();
                        }));
                        return;
                    }
                    WriteLog("组件库分组标签已是双语格式，跳过翻译: " + originalText);
                    return;
                }

                WriteLog("检查组件库分组标签: " + originalText + ", 控件类型: " + control.GetType().Name);
                // Exact-key match. The bilingual form "translation | original" is built only when
                // the translation itself has no separator.
                if (translations.ContainsKey(originalText))
                {
                    string translated = translations[originalText];
                    if (isBilingual && !translated.Contains(" | "))
                    {
                        control.Text = translated + " | " + originalText;
                        WriteLog("双语翻译组件库分组标签: " + originalText + " -> " + control.Text);
                    }
                    else
                    {
                        control.Text = translated;
                        WriteLog("翻译组件库分组标签: " + originalText + " -> " + translated);
                    }
                    control.BeginInvoke(new Action(() =>
                    {
                        control.Invalidate();
                        control.Refresh();
                    }));
                    return;
                }

                // FindPartialTranslation only returns a value for an exact key, or for text that
                // is already bilingual. Both of those cases are handled above, so by this point it
                // is the case-insensitive lookup below that usually decides.
                string partialTranslation = FindPartialTranslation(originalText);
                if (!string.IsNullOrEmpty(partialTranslation))
                {
                    control.Text = partialTranslation;
                    WriteLog("部分翻译组件库分组标签: " + originalText + " -> " + partialTranslation);
                    control.BeginInvoke(new Action(() =>
                    {
                        control.Invalidate();
                        control.Refresh();
                    }));
                    return;
                }

                string matchedKey = translations.Keys.FirstOrDefault(key => string.Equals(key, originalText, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(matchedKey))
                {
                    string translated = translations[matchedKey];
                    // Same bilingual rule as the exact match. The log line prints only the
                    // translation, not the composed text.
                    control.Text = isBilingual && !translated.Contains(" | ") ? translated + " | " + originalText : translated;
                    WriteLog("大小写不敏感翻译组件库分组标签: " + originalText + " -> " + translated);
                    control.BeginInvoke(new Action(() =>
                    {
                        control.Invalidate();
                        control.Refresh();
                    }));
                    return;
                }

                WriteLog("未找到分组标签翻译: '" + originalText + "'");
                WriteLog(string.Format("词库中包含 {0} 个条目", translations.Count));
                string lowerText = originalText.ToLower();
                // Diagnostic only: it logs up to five keys that contain the label, compared in
                // lowercase, to show near misses. The label itself is not changed.
                foreach (string key in translations.Keys.Where(key => key.ToLower().Contains(lowerText)).Take(5))
                {
                    WriteLog("相关词库条目: '" + key + "' -> '" + translations[key] + "'");
                }
            }
            catch (Exception ex)
            {
                WriteLog("翻译组件库分组标签失败: " + ex.Message);
            }
        }

        // 翻译组件库分组菜单项
        private static void TranslateComponentLibraryGroupItem(ToolStripItem item)
        {
            try
            {
                if (item == null)
                {
                    return;
                }

                string originalText = item.Text;
                if (string.IsNullOrEmpty(originalText))
                {
                    return;
                }

                if (isBilingual && originalText.Contains(" | "))
                {
                    string[] parts = originalText.Split(new string[] { " | " }, StringSplitOptions.None);
                    // More than two segments are cut to the first two; exactly two are left as
                    // they are.
                    if (parts.Length > 2)
                    {
                        item.Text = parts[0] + " | " + parts[1];
                        WriteLog("修复组件库分组项多重英文问题: " + originalText + " -> " + item.Text);
                        return;
                    }
                    WriteLog("组件库分组项已是双语格式，跳过翻译: " + originalText);
                    return;
                }

                WriteLog("检查组件库分组项: " + originalText);
                if (translations.ContainsKey(originalText))
                {
                    string translated = translations[originalText];
                    if (isBilingual && !translated.Contains(" | "))
                    {
                        item.Text = translated + " | " + originalText;
                        WriteLog("双语翻译组件库分组项: " + originalText + " -> " + item.Text);
                    }
                    else
                    {
                        item.Text = translated;
                        WriteLog("翻译组件库分组项: " + originalText + " -> " + translated);
                    }
                }
                else
                {
                    // Reached only after the exact lookup fails. With the lookup in
                    // FindPartialTranslation, this assigns nothing unless the text is already a
                    // key.
                    string partialTranslation = FindPartialTranslation(originalText);
                    if (!string.IsNullOrEmpty(partialTranslation))
                    {
                        item.Text = partialTranslation;
                        WriteLog("部分翻译组件库分组项: " + originalText + " -> " + partialTranslation);
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("翻译组件库分组项失败: " + ex.Message);
            }
        }

        // 查找部分匹配的翻译
        private static string FindPartialTranslation(string originalText)
        {
            try
            {
                if (string.IsNullOrEmpty(originalText))
                {
                    return null;
                }

                // Already-bilingual text is returned unchanged, so a caller that assigns the
                // result leaves the label as it was.
                if (isBilingual && originalText.Contains(" | "))
                {
                    WriteLog("查找部分匹配翻译：文本已是双语格式，跳过: " + originalText);
                    return originalText;
                }

                // This is the only method in this file that guards against translations being
                // null.
                if (translations != null && translations.ContainsKey(originalText))
                {
                    return translations[originalText];
                }
                return null;
            }
            catch (Exception ex)
            {
                WriteLog("查找部分匹配翻译失败: " + ex.Message);
                return null;
            }
        }

        // 强制刷新组件库显示
        private static void ForceRefreshComponentLibraryDisplay()
        {
            try
            {
                WriteLog("=== 开始强制刷新组件库显示 ===");
                // Without an open document editor there is nothing to refresh, and the method
                // returns quietly.
                GH_DocumentEditor editor = Instances.DocumentEditor;
                if (editor == null)
                {
                    return;
                }

                ForceRefreshComponentLibraryControlsRecursive(editor);
                WriteLog("=== 强制刷新组件库显示完成 ===");
            }
            catch (Exception ex)
            {
                WriteLog("强制刷新组件库显示失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Visits every descendant of the control, whether or not the parent matched, and queues a
        /// repaint on each one whose type name suggests it belongs to the component library.
        /// </summary>
        private static void ForceRefreshComponentLibraryControlsRecursive(Control control)
        {
            try
            {
                if (control == null)
                {
                    return;
                }

                if (IsComponentLibraryRelatedControl(control))
                {
                    ForceRefreshComponentLibraryControl(control);
                }

                foreach (Control child in control.Controls)
                {
                    ForceRefreshComponentLibraryControlsRecursive(child);
                }
            }
            catch (Exception ex)
            {
                WriteLog("递归强制刷新组件库控件失败: " + ex.Message);
            }
        }

        /// <summary>
        /// This is a type-name heuristic only. "panel" also matches the standard WinForms Panel and
        /// FlowLayoutPanel, so those get refreshed too.
        /// </summary>
        private static bool IsComponentLibraryRelatedControl(Control control)
        {
            if (control == null)
            {
                return false;
            }

            string typeName = control.GetType().Name.ToLower();
            return typeName.Contains("component") || typeName.Contains("library") || typeName.Contains("ribbon") || typeName.Contains("panel") || typeName.Contains("group") || typeName.Contains("category");
        }

        /// <summary>
        /// Posts Invalidate and Refresh to the control's UI thread instead of painting straight
        /// away. An error inside the posted action is logged there, because the outer catch has
        /// already returned by the time it runs.
        /// </summary>
        private static void ForceRefreshComponentLibraryControl(Control control)
        {
            try
            {
                if (control == null)
                {
                    return;
                }

                WriteLog("强制刷新组件库控件: " + control.GetType().Name);
                control.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        control.Invalidate();
                        control.Refresh();
                    }
                    catch (Exception ex)
                    {
                        WriteLog("刷新组件库控件失败: " + ex.Message);
                    }
                }));
            }
            catch (Exception ex)
            {
                WriteLog("强制刷新组件库控件失败: " + ex.Message);
            }
        }

        // 修复双语模式下出现的双重英文标签
        private static void FixDuplicateEnglishLabels()
        {
            try
            {
                WriteLog("=== 开始修复双重英文标签问题 ===");
                GH_DocumentEditor editor = Instances.DocumentEditor;
                if (editor == null)
                {
                    return;
                }

                // Only a ribbon that is a direct child of the editor is found, because
                // Controls.OfType does not search deeper.
                GH_Ribbon ribbon = editor.Controls.OfType<GH_Ribbon>().FirstOrDefault();
                if (ribbon != null)
                {
                    FixRibbonLabels(ribbon);
                    try
                    {
                        // The tab list is read from the private field m_tabs, so tab objects can
                        // be repaired even where the public Tabs view does not expose their
                        // backing text.
                        FieldInfo tabsField = ribbon.GetType().GetField("m_tabs", BindingFlags.Instance | BindingFlags.NonPublic);
                        if (tabsField != null)
                        {
                            System.Collections.IEnumerable tabs = tabsField.GetValue(ribbon) as System.Collections.IEnumerable;
                            if (tabs != null)
                            {
                                foreach (object tab in tabs)
                                {
                                    if (tab == null)
                                    {
                                        continue;
                                    }

                                    Type tabType = tab.GetType();
                                    // Collects every public string property whose name contains
                                    // Text, Name or Label, and applies the same two-segment cut to
                                    // each one.
                                    List<PropertyInfo> textProperties = tabType.GetProperties()
                                        .Where(p => p.PropertyType == typeof(string) && (p.Name.Contains("Text") || p.Name.Contains("Name") || p.Name.Contains("Label")))
                                        .ToList();
                                    foreach (PropertyInfo property in textProperties)
                                    {
                                        // Errors are swallowed per property, for example when a
                                        // property has no setter, so one failure does not stop the
                                        // rest.
                                        try
                                        {
                                            string value = property.GetValue(tab) as string;
                                            if (!string.IsNullOrEmpty(value) && value.Split(new string[] { " | " }, StringSplitOptions.None).Length > 2)
                                            {
                                                string[] parts = value.Split(new string[] { " | " }, StringSplitOptions.None);
                                                string fixedValue = parts[0] + " | " + parts[1];
                                                property.SetValue(tab, fixedValue);
                                                WriteLog("已修复底部标签属性 " + property.Name + " 双重英文: " + value + " -> " + fixedValue);
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }

                                    // Also checks the private m_text field, if the tab type has
                                    // one. An error here is caught by the outer catch and ends
                                    // processing of the remaining tabs.
                                    FieldInfo textField = tabType.GetField("m_text", BindingFlags.Instance | BindingFlags.NonPublic);
                                    if (textField != null)
                                    {
                                        string value = textField.GetValue(tab) as string;
                                        if (!string.IsNullOrEmpty(value) && value.Split(new string[] { " | " }, StringSplitOptions.None).Length > 2)
                                        {
                                            string[] parts = value.Split(new string[] { " | " }, StringSplitOptions.None);
                                            string fixedValue = parts[0] + " | " + parts[1];
                                            textField.SetValue(tab, fixedValue);
                                            WriteLog("已修复底部标签字段m_text双重英文: " + value + " -> " + fixedValue);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog("修复底部标签失败: " + ex.Message);
                    }
                }

                // Finally the whole control tree, including ToolStrip items, gets the same repair.
                FixDuplicateLabelsRecursive(editor);
                WriteLog("=== 双重英文标签问题修复完成 ===");
            }
            catch (Exception ex)
            {
                WriteLog("修复双重英文标签失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Collapses any tab or panel text with three or more " | " segments to its first two. For
        /// example, "A | B | C" becomes "A | B". A name with one or two segments is never touched.
        /// </summary>
        private static void FixRibbonLabels(GH_Ribbon ribbon)
        {
            try
            {
                foreach (GH_RibbonTab tab in ribbon.Tabs)
                {
                    if (!string.IsNullOrEmpty(tab.NameFull) && tab.NameFull.Split(new string[] { " | " }, StringSplitOptions.None).Length > 2)
                    {
                        string[] parts = tab.NameFull.Split(new string[] { " | " }, StringSplitOptions.None);
                        // NameFull is only read here, so the fix is written into the private
                        // m_nameFull field. If that field is missing, the tab is just logged.
                        FieldInfo nameField = tab.GetType().GetField("m_nameFull", BindingFlags.Instance | BindingFlags.NonPublic);
                        if (nameField != null)
                        {
                            string fixedName = parts[0] + " | " + parts[1];
                            nameField.SetValue(tab, fixedName);
                            WriteLog("已修复标签页双重英文: " + tab.NameFull + " -> " + fixedName);
                        }
                        else
                        {
                            WriteLog("无法找到m_nameFull字段，无法修复标签页双重英文");
                        }
                    }

                    foreach (GH_RibbonPanel panel in tab.Panels)
                    {
                        if (!string.IsNullOrEmpty(panel.Name) && panel.Name.Split(new string[] { " | " }, StringSplitOptions.None).Length > 2)
                        {
                            string[] parts = panel.Name.Split(new string[] { " | " }, StringSplitOptions.None);
                            panel.Name = parts[0] + " | " + parts[1];
                            WriteLog("已修复面板名称双重英文: " + panel.Name);
                        }

                        // After the Name fix, other string properties of the panel get the same
                        // cut. The already-fixed Name has only two segments by then, so it is left
                        // unchanged.
                        List<PropertyInfo> textProperties = panel.GetType().GetProperties()
                            .Where(p => p.PropertyType == typeof(string) && (p.Name.Contains("Text") || p.Name.Contains("Name") || p.Name.Contains("Label")))
                            .ToList();
                        foreach (PropertyInfo property in textProperties)
                        {
                            try
                            {
                                string value = property.GetValue(panel) as string;
                                if (!string.IsNullOrEmpty(value) && value.Split(new string[] { " | " }, StringSplitOptions.None).Length > 2)
                                {
                                    string[] parts = value.Split(new string[] { " | " }, StringSplitOptions.None);
                                    property.SetValue(panel, parts[0] + " | " + parts[1]);
                                    WriteLog("已修复面板属性 " + property.Name + " 双重英文: " + value + " -> " + parts[0] + " | " + parts[1]);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("修复Ribbon标签失败: " + ex.Message);
            }
        }

        /// <summary>
        /// Walks the control tree depth-first and cuts the Text of each control, and of each direct
        /// ToolStrip item, to its first two segments when it has more than two.
        /// </summary>
        private static void FixDuplicateLabelsRecursive(Control control)
        {
            try
            {
                if (control == null)
                {
                    return;
                }

                if (!string.IsNullOrEmpty(control.Text) && control.Text.Contains(" | "))
                {
                    string[] parts = control.Text.Split(new string[] { " | " }, StringSplitOptions.None);
                    if (parts.Length > 2)
                    {
                        control.Text = parts[0] + " | " + parts[1];
                        WriteLog("已修复控件 " + control.GetType().Name + " 双重英文: " + control.Text);
                    }
                }

                foreach (Control child in control.Controls)
                {
                    FixDuplicateLabelsRecursive(child);
                }

                // Only top-level items of a ToolStrip are checked here. Nested drop-down items are
                // left unchanged.
                ToolStrip toolStrip = control as ToolStrip;
                if (toolStrip != null)
                {
                    foreach (ToolStripItem item in toolStrip.Items)
                    {
                        if (!string.IsNullOrEmpty(item.Text) && item.Text.Contains(" | "))
                        {
                            string[] parts = item.Text.Split(new string[] { " | " }, StringSplitOptions.None);
                            if (parts.Length > 2)
                            {
                                item.Text = parts[0] + " | " + parts[1];
                                WriteLog("已修复ToolStrip项双重英文: " + item.Text);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteLog("递归修复双重英文标签失败: " + ex.Message);
            }
        }

        // 强制翻译并刷新组件库分组标签
        private static void ForceTranslateComponentLibraryGroups()
        {
            try
            {
                // The translation step runs first, then the ribbon names are overwritten below
                // according to isChinese.
                TranslateComponentLibraryGroups();
                GH_DocumentEditor editor = Instances.DocumentEditor;
                if (editor == null)
                {
                    return;
                }

                GH_Ribbon ribbon = editor.Controls.OfType<GH_Ribbon>().FirstOrDefault();
                if (ribbon != null)
                {
                    foreach (GH_RibbonTab tab in ribbon.Tabs)
                    {
                        WriteLog("处理标签页: " + tab.NameFull);
                        foreach (GH_RibbonPanel panel in tab.Panels)
                        {
                            if (string.IsNullOrEmpty(panel.Name))
                            {
                                continue;
                            }

                            string originalName = panel.Name;
                            // In Chinese mode an exact key is replaced by the bare translation,
                            // with no bilingual suffix, even when isBilingual is set.
                            if (isChinese && translations.ContainsKey(originalName))
                            {
                                panel.Name = translations[originalName];
                                WriteLog("[强制]翻译分组名称: " + originalName + " -> " + panel.Name);
                            }
                            else if (!isChinese)
                            {
                                // In other modes the name is mapped back to its key. With "Params"
                                // -> "X", a panel named "X", or "X | Params" when bilingual,
                                // becomes "Params". The first matching entry wins.
                                foreach (KeyValuePair<string, string> entry in translations)
                                {
                                    if (entry.Value == panel.Name || isBilingual && panel.Name == entry.Value + " | " + entry.Key)
                                    {
                                        panel.Name = entry.Key;
                                        WriteLog("[强制]还原分组名称: " + originalName + " -> " + panel.Name);
                                        break;
                                    }
                                }
                            }

                            try
                            {
                                // The panel is invalidated only if it is actually a Control.
                                // Otherwise only the reflective calls below apply.
                                if ((object)panel is Control panelControl) panelControl.Invalidate();
                                // Every public method whose name contains Refresh, Update, Redraw
                                // or Paint is called with no arguments. Methods that need
                                // parameters throw and are skipped by the empty catch.
                                foreach (MethodInfo method in panel.GetType().GetMethods())
                                {
                                    if (method.Name.Contains("Refresh") || method.Name.Contains("Update") || method.Name.Contains("Redraw") || method.Name.Contains("Paint"))
                                    {
                                        try
                                        {
                                            method.Invoke(panel, null);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }

                        try
                        {
                            if ((object)tab is Control tabControl) tabControl.Invalidate();
                            foreach (MethodInfo method in tab.GetType().GetMethods())
                            {
                                if (method.Name.Contains("Refresh") || method.Name.Contains("Update") || method.Name.Contains("Redraw") || method.Name.Contains("Paint"))
                                {
                                    try
                                    {
                                        method.Invoke(tab, null);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }

                    // The ribbon, the editor's menu strip and its direct ToolStrip children are
                    // repainted right away.
                    ribbon.Invalidate();
                    ribbon.Refresh();

                    MenuStrip menuStrip = editor.Controls.OfType<MenuStrip>().FirstOrDefault();
                    if (menuStrip != null)
                    {
                        menuStrip.Invalidate();
                        menuStrip.Refresh();
                    }

                    foreach (ToolStrip toolStrip in editor.Controls.OfType<ToolStrip>())
                    {
                        toolStrip.Invalidate();
                        toolStrip.Refresh();
                    }
                }

                editor.Invalidate(true);
                editor.Refresh();
                // A second repaint is scheduled 100 ms later. The continuation runs on a
                // thread-pool thread, so it marshals back to the editor's UI thread with
                // BeginInvoke.
                Task.Delay(100).ContinueWith(_ =>
                {
                    try
                    {
                        editor.BeginInvoke(new Action(() =>
                        {
                            editor.Invalidate(true);
                            editor.Refresh();
                        }));
                    }
                    catch
                    {
                    }
                });
            }
            catch (Exception ex)
            {
                WriteLog("强制刷新组件库分组标签失败: " + ex.Message);
            }
        }
    }
