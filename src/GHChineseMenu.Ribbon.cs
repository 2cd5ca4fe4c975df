/*
 * Translates Grasshopper's ribbon, panel buttons and drop-down menus into Chinese and back. It
 * reaches into editor objects through reflection, then repaints them. TranslateRibbonTabs rewrites
 * tab names, panel names and panel text properties. Before overwriting each English text, it saves
 * it in the shared originalTexts map, so a later call with toChinese false can put it back.
 * TranslateComponentLibraryDropdowns walks component libraries, every open form and every ribbon
 * panel, and sends each item collection to TranslateDropdownItems, which looks texts up in the
 * shared translations dictionary. AddRefreshToolbarButton picks or creates a tool strip in the
 * editor and hands it to AddTranslationModeButtons. Most failures are logged or swallowed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Ribbon;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Newtonsoft.Json;

public partial class GHChineseMenu : GH_AssemblyPriority
{
    // 双语分隔符
    private const string BilingualSeparator = " | ";

    /// <summary>
    /// Includes non-public members so the reflective lookups below also find internal properties
    /// and fields; static members are never matched by these flags.
    /// </summary>
    private const BindingFlags AllInstanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    // 翻译或还原Ribbon的标签页、标签名称和面板
    private static void TranslateRibbonTabs(GH_Ribbon ribbon, bool toChinese)
    {
        // An exception escaping the per-tab work ends the whole pass and only its message is
        // logged, so tabs already processed stay changed while later tabs and the final repaint
        // are skipped.
        try
        {
            WriteLog(string.Format("开始强制翻译Ribbon标签 (toChinese={0}, isBilingual={1})", toChinese, isBilingual));
            Type ribbonType = ribbon.GetType();
            // If the ribbon has no Tabs property, or its value is not enumerable, no text changes,
            // but the ribbon is still invalidated and repainted below.
            PropertyInfo tabsProperty = ribbonType.GetProperty("Tabs", AllInstanceFlags);
            if (tabsProperty != null)
            {
                IEnumerable tabs = tabsProperty.GetValue(ribbon) as IEnumerable;
                if (tabs != null)
                {
                    foreach (object tab in tabs)
                    {
                        if (tab == null)
                        {
                            continue;
                        }

                        Type tabType = tab.GetType();
                        // NameFull and Name are saved under different keys: NameFull's original
                        // under the tab object itself, Name's under a string built from the tab's
                        // hash code, so the two saved texts never overwrite each other.
                        PropertyInfo nameFullProperty = tabType.GetProperty("NameFull", AllInstanceFlags);
                        PropertyInfo nameProperty = tabType.GetProperty("Name", AllInstanceFlags);
                        string tabText = null;
                        // handled becomes true only when the NameFull property was actually
                        // written; while it stays false, the backing field m_nameFull is tried
                        // further down as a second route.
                        bool handled = false;

                        // 标签页完整名称
                        if (nameFullProperty != null && nameFullProperty.CanWrite)
                        {
                            tabText = nameFullProperty.GetValue(tab) as string;
                            WriteLog("找到标签页: " + tabText);
                            if (toChinese)
                            {
                                if (!string.IsNullOrEmpty(tabText))
                                {
                                    string chinese;
                                    // An exact dictionary match is tried first; only when it fails
                                    // is the partial lookup below consulted.
                                    if (translations.TryGetValue(tabText, out chinese))
                                    {
                                        // The English text is saved only the first time, so
                                        // translating an already translated tab again cannot
                                        // replace the stored original with Chinese text.
                                        if (!originalTexts.ContainsKey(tab))
                                        {
                                            originalTexts[tab] = tabText;
                                        }
                                        if (isBilingual)
                                        {
                                            // A translation that already contains the separator is
                                            // used unchanged; otherwise the English is appended,
                                            // so a translation C for "Curve" becomes "C | Curve".
                                            if (chinese.Contains(BilingualSeparator))
                                            {
                                                nameFullProperty.SetValue(tab, chinese);
                                                WriteLog("标签页翻译已是双语格式，直接使用: " + tabText + " -> " + chinese);
                                            }
                                            else
                                            {
                                                nameFullProperty.SetValue(tab, chinese + BilingualSeparator + tabText);
                                                WriteLog("翻译标签页为双语格式: " + tabText + " -> " + chinese + BilingualSeparator + tabText);
                                            }
                                        }
                                        else
                                        {
                                            nameFullProperty.SetValue(tab, chinese);
                                            WriteLog("翻译标签页: " + tabText + " -> " + chinese);
                                        }
                                        handled = true;
                                    }
                                    else
                                    {
                                        // With no exact entry, FindPartialTranslation is asked; a
                                        // null or empty result leaves the tab untouched and
                                        // handled false, which sends it on to the field route.
                                        string partial = FindPartialTranslation(tabText);
                                        if (!string.IsNullOrEmpty(partial))
                                        {
                                            if (!originalTexts.ContainsKey(tab))
                                            {
                                                originalTexts[tab] = tabText;
                                            }
                                            if (isBilingual)
                                            {
                                                if (partial.Contains(BilingualSeparator))
                                                {
                                                    nameFullProperty.SetValue(tab, partial);
                                                    WriteLog("部分匹配标签页翻译已是双语格式，直接使用: " + tabText + " -> " + partial);
                                                }
                                                else
                                                {
                                                    nameFullProperty.SetValue(tab, partial + BilingualSeparator + tabText);
                                                    WriteLog("部分匹配翻译标签页为双语格式: " + tabText + " -> " + partial + BilingualSeparator + tabText);
                                                }
                                            }
                                            else
                                            {
                                                nameFullProperty.SetValue(tab, partial);
                                                WriteLog("部分匹配翻译标签页: " + tabText + " -> " + partial);
                                            }
                                            handled = true;
                                        }
                                    }
                                }
                            }
                            else if (originalTexts.ContainsKey(tab))
                            {
                                // Restoring prefers the saved original, which exists only for tab
                                // objects whose text was stored by an earlier toChinese pass.
                                nameFullProperty.SetValue(tab, originalTexts[tab]);
                                WriteLog("还原标签页: " + tabText + " -> " + originalTexts[tab]);
                                handled = true;
                            }
                            else if (tabText != null && tabText.Contains(BilingualSeparator))
                            {
                                // With no saved original, the text after the last separator is
                                // taken as the English, so "C | Curve" gives "Curve"; text without
                                // a separator is left alone and handled stays false.
                                string english = tabText.Split(new string[] { BilingualSeparator }, StringSplitOptions.None).Last();
                                nameFullProperty.SetValue(tab, english);
                                WriteLog("从双语还原标签页: " + tabText + " -> " + english);
                                handled = true;
                            }
                        }

                        // 标签页Name属性
                        if (nameProperty != null && nameProperty.CanWrite)
                        {
                            string nameText = nameProperty.GetValue(tab) as string;
                            if (!string.IsNullOrEmpty(nameText))
                            {
                                WriteLog("处理标签Name属性: " + nameText);
                                // The saved name is found again only if the tab's GetHashCode
                                // returns the same value on the restore pass as when it was
                                // stored.
                                string nameKey = "Name_" + tab.GetHashCode().ToString();
                                if (toChinese)
                                {
                                    string chineseName;
                                    // Name gets exact matching only: no partial lookup, no
                                    // separator-based restore, and writing it never sets handled.
                                    if (translations.TryGetValue(nameText, out chineseName))
                                    {
                                        if (!originalTexts.ContainsKey(nameKey))
                                        {
                                            originalTexts[nameKey] = nameText;
                                        }
                                        if (isBilingual)
                                        {
                                            if (chineseName.Contains(BilingualSeparator))
                                            {
                                                nameProperty.SetValue(tab, chineseName);
                                                WriteLog("标签Name翻译已是双语格式，直接使用: " + nameText + " -> " + chineseName);
                                            }
                                            else
                                            {
                                                nameProperty.SetValue(tab, chineseName + BilingualSeparator + nameText);
                                                WriteLog("翻译标签Name为双语格式: " + nameText + " -> " + chineseName + BilingualSeparator + nameText);
                                            }
                                        }
                                        else
                                        {
                                            nameProperty.SetValue(tab, chineseName);
                                            WriteLog("翻译标签Name: " + nameText + " -> " + chineseName);
                                        }
                                    }
                                }
                                else if (originalTexts.ContainsKey(nameKey))
                                {
                                    nameProperty.SetValue(tab, originalTexts[nameKey]);
                                    WriteLog("还原标签Name: " + nameText + " -> " + originalTexts[nameKey]);
                                }
                            }
                        }

                        // 属性不可写时直接处理字段
                        if (!handled)
                        {
                            // m_nameFull is read directly when NameFull is missing, read-only or
                            // found no translation; here only exact lookups are tried, and the
                            // original shares the tab-object key with NameFull.
                            FieldInfo nameFullField = tabType.GetField("m_nameFull", AllInstanceFlags);
                            if (nameFullField != null)
                            {
                                tabText = nameFullField.GetValue(tab) as string;
                                if (toChinese)
                                {
                                    string chinese;
                                    // An empty or null field value, or one with no exact entry,
                                    // leaves the field unchanged.
                                    if (!string.IsNullOrEmpty(tabText) && translations.TryGetValue(tabText, out chinese))
                                    {
                                        if (!originalTexts.ContainsKey(tab))
                                        {
                                            originalTexts[tab] = tabText;
                                        }
                                        if (isBilingual)
                                        {
                                            if (chinese.Contains(BilingualSeparator))
                                            {
                                                nameFullField.SetValue(tab, chinese);
                                                WriteLog("标签字段翻译已是双语格式，直接使用: " + tabText + " -> " + chinese);
                                            }
                                            else
                                            {
                                                nameFullField.SetValue(tab, chinese + BilingualSeparator + tabText);
                                                WriteLog("翻译标签字段为双语格式: " + tabText + " -> " + chinese + BilingualSeparator + tabText);
                                            }
                                        }
                                        else
                                        {
                                            nameFullField.SetValue(tab, chinese);
                                            WriteLog("翻译标签字段: " + tabText + " -> " + chinese);
                                        }
                                    }
                                }
                                else if (originalTexts.ContainsKey(tab))
                                {
                                    // The same saved original serves both the property and the
                                    // field route, since both store it under the tab object.
                                    nameFullField.SetValue(tab, originalTexts[tab]);
                                    WriteLog("还原标签字段: " + tabText + " -> " + originalTexts[tab]);
                                }
                                else if (tabText != null && tabText.Contains(BilingualSeparator))
                                {
                                    // As with the property route, the part after the last
                                    // separator is taken as English when nothing was saved.
                                    string english = tabText.Split(new string[] { BilingualSeparator }, StringSplitOptions.None).Last();
                                    nameFullField.SetValue(tab, english);
                                    WriteLog("从双语还原标签字段: " + tabText + " -> " + english);
                                }
                            }
                        }

                        // 标签页中的面板
                        PropertyInfo panelsProperty = tabType.GetProperty("Panels", AllInstanceFlags);
                        // Panels are processed for every tab, whether or not the tab's own text
                        // was translated or restored.
                        if (panelsProperty != null)
                        {
                            IEnumerable panels = panelsProperty.GetValue(tab) as IEnumerable;
                            if (panels != null)
                            {
                                foreach (object panel in panels)
                                {
                                    if (panel == null)
                                    {
                                        continue;
                                    }

                                    Type panelType = panel.GetType();
                                    PropertyInfo panelNameProperty = panelType.GetProperty("Name", AllInstanceFlags);
                                    if (panelNameProperty != null && panelNameProperty.CanWrite)
                                    {
                                        string panelName = panelNameProperty.GetValue(panel) as string;
                                        if (!string.IsNullOrEmpty(panelName))
                                        {
                                            WriteLog("处理面板: " + panelName);
                                            // Panel names are keyed as "Panel_" plus the panel's
                                            // hash code, so restoring depends on that hash being
                                            // stable between passes.
                                            string panelKey = "Panel_" + panel.GetHashCode().ToString();
                                            if (toChinese)
                                            {
                                                string chinesePanel;
                                                if (translations.TryGetValue(panelName, out chinesePanel))
                                                {
                                                    if (!originalTexts.ContainsKey(panelKey))
                                                    {
                                                        originalTexts[panelKey] = panelName;
                                                    }
                                                    if (isBilingual)
                                                    {
                                                        // Panel names are always combined with the English
                                                        // in bilingual mode, without the separator check the
                                                        // tab branches use.
                                                        panelNameProperty.SetValue(panel, chinesePanel + BilingualSeparator + panelName);
                                                        WriteLog("翻译面板: " + panelName + " -> " + chinesePanel + BilingualSeparator + panelName);
                                                    }
                                                    else
                                                    {
                                                        panelNameProperty.SetValue(panel, chinesePanel);
                                                        WriteLog("翻译面板: " + panelName + " -> " + chinesePanel);
                                                    }
                                                }
                                            }
                                            else if (originalTexts.ContainsKey(panelKey))
                                            {
                                                panelNameProperty.SetValue(panel, originalTexts[panelKey]);
                                                WriteLog("还原面板: " + panelName + " -> " + originalTexts[panelKey]);
                                            }
                                            else if (panelName.Contains(BilingualSeparator))
                                            {
                                                // A panel name with no saved original but containing
                                                // the separator is restored from its last segment,
                                                // as for tabs.
                                                string english = panelName.Split(new string[] { BilingualSeparator }, StringSplitOptions.None).Last();
                                                panelNameProperty.SetValue(panel, english);
                                                WriteLog("从双语还原面板: " + panelName + " -> " + english);
                                            }
                                        }
                                    }

                                    // 面板中其他名称、文本、标题属性
                                    foreach (PropertyInfo property in panelType.GetProperties())
                                    {
                                        // Only public properties are scanned here, and of those
                                        // only writable string properties whose name contains
                                        // Name, Text or Title are changed.
                                        if (!(property.Name.Contains("Name") || property.Name.Contains("Text") || property.Name.Contains("Title")))
                                        {
                                            continue;
                                        }
                                        if (!property.CanWrite || property.PropertyType != typeof(string))
                                        {
                                            continue;
                                        }

                                        string value = property.GetValue(panel) as string;
                                        if (string.IsNullOrEmpty(value))
                                        {
                                            continue;
                                        }

                                        // The key joins the property name and the panel's hash
                                        // code, such as "Text_12345", so each property of each
                                        // panel is saved separately.
                                        string propertyKey = string.Format("{0}_{1}", property.Name, panel.GetHashCode());
                                        string chineseValue;
                                        // Unlike the tab branches there is no separator-based
                                        // fallback: a property with no saved original stays as it
                                        // is when restoring.
                                        if (toChinese && translations.TryGetValue(value, out chineseValue))
                                        {
                                            if (!originalTexts.ContainsKey(propertyKey))
                                            {
                                                originalTexts[propertyKey] = value;
                                            }
                                            if (isBilingual)
                                            {
                                                property.SetValue(panel, chineseValue + BilingualSeparator + value);
                                                WriteLog("翻译面板属性 " + property.Name + ": " + value + " -> " + chineseValue + BilingualSeparator + value);
                                            }
                                            else
                                            {
                                                property.SetValue(panel, chineseValue);
                                                WriteLog("翻译面板属性 " + property.Name + ": " + value + " -> " + chineseValue);
                                            }
                                        }
                                        else if (!toChinese && originalTexts.ContainsKey(propertyKey))
                                        {
                                            property.SetValue(panel, originalTexts[propertyKey]);
                                            WriteLog("还原面板属性 " + property.Name + ": " + value + " -> " + originalTexts[propertyKey]);
                                        }
                                    }
                                }
                            }
                        }

                        // 刷新标签页显示
                        try
                        {
                            // Controls are invalidated and refreshed directly; other tab objects
                            // get a parameterless Invalidate found by reflection, if one exists.
                            // Any error here is ignored so the next tab is still processed.
                            Control tabControl = tab as Control;
                            if (tabControl != null)
                            {
                                tabControl.Invalidate();
                                tabControl.Refresh();
                            }
                            else
                            {
                                tab.GetType().GetMethod("Invalidate", Type.EmptyTypes)?.Invoke(tab, null);
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // Invalidate(true) also marks child controls for repainting, and Refresh then paints
            // them at once.
            ribbon.Invalidate(true);
            ribbon.Refresh();
            try
            {
                // OnPaint is invoked directly with a Graphics made from the ribbon's window
                // handle, forcing a paint outside the normal message loop; the Graphics is
                // disposed after the call and any failure is ignored.
                MethodInfo onPaint = ribbonType.GetMethod("OnPaint", BindingFlags.Instance | BindingFlags.NonPublic);
                if (onPaint != null)
                {
                    using (Graphics graphics = Graphics.FromHwnd(ribbon.Handle))
                    {
                        onPaint.Invoke(ribbon, new object[] { new PaintEventArgs(graphics, ribbon.ClientRectangle) });
                    }
                }
            }
            catch
            {
            }
            WriteLog("Ribbon标签和面板翻译完成");
        }
        catch (Exception ex)
        {
            WriteLog("翻译Ribbon标签失败: " + ex.Message);
        }
    }

    // 翻译Ribbon面板中的按钮和下拉按钮
    private static void TranslateRibbonPanel(object panel)
    {
        // Only a public Controls property is looked up; a missing or non-enumerable collection
        // ends the call, and an exception anywhere silently stops the rest of the panel.
        try
        {
            PropertyInfo controlsProperty = panel.GetType().GetProperty("Controls");
            if (controlsProperty == null)
            {
                return;
            }

            IEnumerable controls = controlsProperty.GetValue(panel) as IEnumerable;
            if (controls == null)
            {
                return;
            }

            foreach (object control in controls)
            {
                // The drop-down's own text is saved under the button object before being replaced,
                // and its items are translated whether or not the button text had an entry.
                ToolStripDropDownButton dropDownButton = control as ToolStripDropDownButton;
                if (dropDownButton != null)
                {
                    string chinese;
                    if (!string.IsNullOrEmpty(dropDownButton.Text) && translations.TryGetValue(dropDownButton.Text, out chinese))
                    {
                        if (!originalTexts.ContainsKey(dropDownButton))
                        {
                            originalTexts[dropDownButton] = dropDownButton.Text;
                        }
                        dropDownButton.Text = chinese;
                    }
                    if (dropDownButton.HasDropDownItems)
                    {
                        TranslateDropdownItems(dropDownButton.DropDownItems);
                    }
                }
                else
                {
                    // Plain buttons get the same text replacement; any other control type in the
                    // panel is left unchanged.
                    ToolStripButton button = control as ToolStripButton;
                    string chinese;
                    if (button != null && !string.IsNullOrEmpty(button.Text) && translations.TryGetValue(button.Text, out chinese))
                    {
                        if (!originalTexts.ContainsKey(button))
                        {
                            originalTexts[button] = button.Text;
                        }
                        button.Text = chinese;
                    }
                }
            }
        }
        catch
        {
        }
    }

    // 递归翻译下拉菜单项，并记录未翻译的项目
    private static void TranslateDropdownItems(ToolStripItemCollection items)
    {
        // untranslated belongs to this call only, so each nested menu level logs its own count and
        // sample.
        List<string> untranslated = new List<string>();
        foreach (ToolStripItem item in items)
        {
            if (item is ToolStripSeparator || string.IsNullOrWhiteSpace(item.Text))
            {
                continue;
            }
            // 已经是中文的项目跳过
            if (translations != null && translations.ContainsValue(item.Text))
            {
                continue;
            }

            string chinese;
            // No original is stored for menu items, so these changes cannot be undone through
            // originalTexts.
            if (translations != null && translations.TryGetValue(item.Text, out chinese))
            {
                string english = item.Text;
                item.Text = chinese;
                WriteLog("已汉化菜单项: " + english + " -> " + chinese);
            }
            else
            {
                untranslated.Add(item.Text);
            }

            ToolStripMenuItem menuItem = item as ToolStripMenuItem;
            // Recursion follows every submenu that is reached, including those under items that
            // had no translation.
            if (menuItem != null && menuItem.HasDropDownItems)
            {
                TranslateDropdownItems(menuItem.DropDownItems);
            }
        }

        if (untranslated.Count > 0)
        {
            // Only the first ten texts are listed; with 14 untranslated items the log shows ten
            // names and then reports 4 more.
            WriteLog(string.Format("发现 {0} 个未翻译的菜单项: {1}", untranslated.Count, string.Join(", ", untranslated.Take(10))));
            if (untranslated.Count > 10)
            {
                WriteLog(string.Format("... 还有 {0} 个未翻译项目", untranslated.Count - 10));
            }
        }
    }

    // 翻译组件库及所有打开窗体中的下拉菜单
    private static void TranslateComponentLibraryDropdowns()
    {
        try
        {
            // Without a document editor nothing is translated at all.
            GH_DocumentEditor editor = Instances.DocumentEditor;
            if (editor == null)
            {
                return;
            }

            // Component libraries are searched only when the Grasshopper assembly defines the
            // GH_ComponentLibrary type; open forms and ribbon panels are processed either way.
            if (typeof(GH_DocumentObject).Assembly.GetType("Grasshopper.GUI.Ribbon.GH_ComponentLibrary") != null)
            {
                foreach (object library in FindComponentLibraries(editor))
                {
                    TranslateComponentLibrary(library);
                }
            }

            // Every open form is walked, so drop-downs owned by windows other than the editor are
            // translated too.
            foreach (Form form in Application.OpenForms)
            {
                FindAndTranslateAllDropdowns(form);
            }

            // Only the first GH_Ribbon among the editor's direct child controls is used.
            GH_Ribbon ribbon = editor.Controls.OfType<GH_Ribbon>().FirstOrDefault();
            if (ribbon != null)
            {
                TranslateRibbonComponentDropdowns(ribbon);
            }

            MonitorNewDropdowns();
        }
        catch (Exception ex)
        {
            // Exceptions from any of the steps above go to HandleException with false; steps after
            // the failing one are skipped.
            HandleException(ex, "TranslateComponentLibraryDropdowns", false);
        }
    }

    private static List<object> FindComponentLibraries(GH_DocumentEditor editor)
    {
        List<object> libraries = new List<object>();
        // The list is created before the search and returned as it stands once SafeExecute
        // returns, so the caller gets a list even when nothing was found.
        SafeExecute(() =>
        {
            GH_Ribbon ribbon = editor.Controls.OfType<GH_Ribbon>().FirstOrDefault();
            if (ribbon != null)
            {
                FindComponentLibrariesInRibbon(ribbon, libraries);
            }
        }, "FindComponentLibraries", true);
        return libraries;
    }

    private static void FindComponentLibrariesInRibbon(GH_Ribbon ribbon, List<object> libraries)
    {
        // Collections are read as IEnumerable<object>; one that cannot be viewed that way comes
        // back null, and that level is skipped.
        IEnumerable<object> tabs = GetPropertyValue<IEnumerable<object>>(ribbon, "Tabs");
        if (tabs == null)
        {
            return;
        }

        foreach (object tab in tabs)
        {
            if (tab == null)
            {
                continue;
            }
            IEnumerable<object> panels = GetPropertyValue<IEnumerable<object>>(tab, "Panels");
            if (panels == null)
            {
                continue;
            }
            foreach (object panel in panels)
            {
                if (panel == null)
                {
                    continue;
                }
                IEnumerable<object> controls = GetPropertyValue<IEnumerable<object>>(panel, "Controls");
                if (controls == null)
                {
                    continue;
                }
                foreach (object control in controls)
                {
                    // Libraries are recognised by type name alone: every non-null control whose
                    // type name contains ComponentLibrary is collected.
                    if (control != null && control.GetType().Name.Contains("ComponentLibrary"))
                    {
                        libraries.Add(control);
                    }
                }
            }
        }
    }

    private static T GetPropertyValue<T>(object obj, string propertyName) where T : class
    {
        try
        {
            // Returns null when obj is null, the property is missing, its getter throws, or its
            // value is not a T, because the cast uses as and exceptions are caught.
            return obj.GetType().GetProperty(propertyName, AllInstanceFlags)?.GetValue(obj) as T;
        }
        catch
        {
            return null;
        }
    }

    private void TranslateObjectProperty(object obj, string propertyName, bool toChinese, string originalKey = null)
    {
        try
        {
            // Only public properties are found here; the value is cast rather than converted, so a
            // non-string property throws and is silently skipped.
            PropertyInfo property = obj.GetType().GetProperty(propertyName);
            if (property == null || !property.CanWrite)
            {
                return;
            }

            string value = (string)property.GetValue(obj);
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            string chinese;
            // The forward direction does not record the original in originalTexts; restoring
            // relies on a text stored elsewhere under originalKey, or under obj when originalKey
            // is null.
            if (toChinese && translations.TryGetValue(value, out chinese))
            {
                property.SetValue(obj, chinese);
            }
            else if (!toChinese)
            {
                object key = originalKey ?? obj;
                if (originalTexts.ContainsKey(key))
                {
                    property.SetValue(obj, originalTexts[key]);
                }
            }
        }
        catch
        {
        }
    }

    private static void TranslateComponentLibrary(object library)
    {
        try
        {
            if (library == null)
            {
                return;
            }

            Type libraryType = library.GetType();
            // m_dropdown is tried by name first; the field scan below then covers every non-public
            // instance field typed as ToolStripDropDown or a subclass.
            FieldInfo dropdownField = libraryType.GetField("m_dropdown", BindingFlags.Instance | BindingFlags.NonPublic);
            if (dropdownField != null)
            {
                ToolStripDropDown dropdown = dropdownField.GetValue(library) as ToolStripDropDown;
                if (dropdown != null)
                {
                    TranslateDropdownItems(dropdown.Items);
                }
            }

            // A drop-down reached by both paths is walked twice; on the second walk, items already
            // showing a translated value are skipped by TranslateDropdownItems.
            foreach (FieldInfo field in libraryType.GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                if (field.FieldType == typeof(ToolStripDropDown) || field.FieldType.IsSubclassOf(typeof(ToolStripDropDown)))
                {
                    ToolStripDropDown dropdown = field.GetValue(library) as ToolStripDropDown;
                    if (dropdown != null)
                    {
                        TranslateDropdownItems(dropdown.Items);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            HandleException(ex, "TranslateComponentLibrary", false);
        }
    }

    private static void TranslateRibbonComponentDropdowns(GH_Ribbon ribbon)
    {
        // Walks tabs and panels the same way as TranslateRibbonTabs but hands each panel to
        // TranslateRibbonPanel for its buttons; a failure stops the remaining tabs and goes to
        // HandleException.
        try
        {
            PropertyInfo tabsProperty = ribbon.GetType().GetProperty("Tabs", AllInstanceFlags);
            if (tabsProperty == null)
            {
                return;
            }

            IEnumerable tabs = tabsProperty.GetValue(ribbon) as IEnumerable;
            if (tabs == null)
            {
                return;
            }

            foreach (object tab in tabs)
            {
                if (tab == null)
                {
                    continue;
                }
                PropertyInfo panelsProperty = tab.GetType().GetProperty("Panels", AllInstanceFlags);
                if (panelsProperty == null)
                {
                    continue;
                }
                IEnumerable panels = panelsProperty.GetValue(tab) as IEnumerable;
                if (panels == null)
                {
                    continue;
                }
                foreach (object panel in panels)
                {
                    TranslateRibbonPanel(panel);
                }
            }
        }
        catch (Exception ex)
        {
            HandleException(ex, "TranslateRibbonComponentDropdowns", false);
        }
    }

    private static void MonitorNewDropdowns()
    {
        try
        {
            _ = typeof(ToolStripDropDown).GetEvent("VisibleChanged") != null;
        }
        catch
        {
        }
    }

    private void SetupComponentLibraryDropdownTranslation()
    {
        try
        {
            WriteLog("组件库下拉菜单翻译已集成到统一定时器中");
        }
        catch (Exception ex)
        {
            HandleException(ex, "SetupComponentLibraryDropdownTranslation", false);
        }
    }

    // 递归查找并翻译控件中的下拉菜单
    private static void FindAndTranslateAllDropdowns(Control control)
    {
        // Drop-downs are translated here only while visible; a hidden one is reached only if a
        // tool strip's drop-down button owns it.
        ToolStripDropDown dropdown = control as ToolStripDropDown;
        if (dropdown != null && dropdown.Visible)
        {
            TranslateDropdownItems(dropdown.Items);
        }

        // The walk is depth-first over child controls, so every nested control of the form is
        // checked.
        foreach (Control child in control.Controls)
        {
            FindAndTranslateAllDropdowns(child);
        }

        ToolStrip toolStrip = control as ToolStrip;
        if (toolStrip != null)
        {
            // Items under a drop-down button are translated whether or not their menu is currently
            // showing.
            foreach (object item in toolStrip.Items)
            {
                ToolStripDropDownButton dropDownButton = item as ToolStripDropDownButton;
                if (dropDownButton != null && dropDownButton.HasDropDownItems)
                {
                    TranslateDropdownItems(dropDownButton.DropDownItems);
                }
            }
        }
    }

    private void RecursiveApplyToToolStrips(Control control, bool toChinese)
    {
        // Sends every ToolStrip and ContextMenuStrip in the control tree, starting with control
        // itself, to ApplyToItems with the same direction flag.
        ToolStrip toolStrip = control as ToolStrip;
        if (toolStrip != null)
        {
            ApplyToItems(toolStrip.Items, toChinese);
        }

        ContextMenuStrip contextMenu = control as ContextMenuStrip;
        if (contextMenu != null)
        {
            ApplyToItems(contextMenu.Items, toChinese);
        }

        foreach (Control child in control.Controls)
        {
            RecursiveApplyToToolStrips(child, toChinese);
        }
    }

    // 在编辑器工具栏上添加汉化按钮，找不到工具栏时新建一个
    private void AddRefreshToolbarButton(GH_DocumentEditor editor)
    {
        try
        {
            WriteLog("开始添加工具栏刷新按钮...");
            ToolStrip targetToolStrip = null;
            try
            {
                // The full control tree is gathered first so every nested tool strip is a
                // candidate for the button.
                List<Control> allControls = GetAllControlsRecursively(editor).ToList();
                WriteLog(string.Format("找到 {0} 个控件", allControls.Count));

                // The editor's MainMenuStrip is itself a ToolStrip, so it is excluded here to keep
                // the buttons off the main menu bar.
                List<ToolStrip> toolStrips = allControls.OfType<ToolStrip>().Where(ts => ts != editor.MainMenuStrip).ToList();
                WriteLog(string.Format("找到 {0} 个工具栏（排除主菜单栏）", toolStrips.Count));

                foreach (ToolStrip toolStrip in toolStrips)
                {
                    // Each candidate strip and its items are logged to help find which strip was
                    // chosen.
                    WriteLog(string.Format("工具栏详情: {0}, Name: '{1}', Dock: {2}, Items: {3}, Visible: {4}",
                        toolStrip.GetType().FullName, toolStrip.Name, toolStrip.Dock, toolStrip.Items.Count, toolStrip.Visible));
                    for (int i = 0; i < toolStrip.Items.Count; i++)
                    {
                        ToolStripItem item = toolStrip.Items[i];
                        WriteLog(string.Format("  项目 {0}: {1} - '{2}' - '{3}'", i, item.GetType().Name, item.Name, item.Text));
                    }
                }

                // The first visible strip that already has items is preferred, then any visible
                // strip; hidden strips are never chosen.
                targetToolStrip = toolStrips.FirstOrDefault(ts => ts.Items.Count > 0 && ts.Visible);
                if (targetToolStrip == null)
                {
                    targetToolStrip = toolStrips.FirstOrDefault(ts => ts.Visible);
                }
            }
            catch (Exception ex)
            {
                WriteLog("查找工具栏时出错: " + ex.Message);
            }

            // This branch runs both when no visible strip exists and when the search above threw.
            if (targetToolStrip == null)
            {
                WriteLog("未找到现有工具栏，尝试创建新工具栏");
                try
                {
                    // The new strip is docked at the bottom with its grip hidden; BringToFront
                    // changes its place in the editor's z-order, which also sets the order in
                    // which docked controls are laid out.
                    targetToolStrip = new ToolStrip
                    {
                        Name = "GHChineseToolStrip",
                        Dock = DockStyle.Bottom,
                        AutoSize = true,
                        GripStyle = ToolStripGripStyle.Hidden
                    };
                    editor.Controls.Add(targetToolStrip);
                    targetToolStrip.BringToFront();
                    WriteLog("成功创建新工具栏");
                }
                catch (Exception ex)
                {
                    WriteLog("创建新工具栏失败: " + ex.Message);
                    // If the strip cannot be created, the method returns without adding any
                    // buttons.
                    return;
                }
            }

            if (targetToolStrip != null)
            {
                WriteLog("选择的工具栏: " + targetToolStrip.GetType().FullName);

                bool alreadyAdded = false;
                foreach (ToolStripItem item in targetToolStrip.Items)
                {
                    // Any item whose name starts with GHChinese counts as already added, so
                    // calling this again on the same strip adds nothing.
                    if (item.Name.StartsWith("GHChinese"))
                    {
                        alreadyAdded = true;
                        break;
                    }
                }
                if (alreadyAdded)
                {
                    WriteLog("GHChinese按钮已存在，跳过添加");
                    return;
                }

                // The separator is added only when the strip already has items, so a newly created
                // strip does not start with one.
                if (targetToolStrip.Items.Count > 0)
                {
                    targetToolStrip.Items.Add(new ToolStripSeparator { Name = "GHChineseMainSeparator" });
                }

                // The plugin folder is the directory of the executing assembly and is handed to
                // AddTranslationModeButtons along with the strip.
                string pluginFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                AddTranslationModeButtons(targetToolStrip, pluginFolder);

                // The strip is made visible and repainted, then the editor, so the new buttons
                // show at once.
                targetToolStrip.Visible = true;
                targetToolStrip.Invalidate();
                targetToolStrip.Refresh();
                editor.Invalidate();
                editor.Refresh();
                WriteLog(string.Format("已成功添加刷新按钮到工具栏，按钮数量: {0}", targetToolStrip.Items.Count));
            }
            else
            {
                WriteLog("未找到合适的工具栏来添加刷新按钮");
            }
        }
        catch (Exception ex)
        {
            WriteLog("添加工具栏刷新按钮失败: " + ex.Message);
            // The stack trace is logged as well as the message, since this outer catch covers the
            // whole method.
            WriteLog("异常堆栈: " + ex.StackTrace);
        }
    }

    private IEnumerable<Control> GetAllControlsRecursively(Control container)
    {
        List<Control> controls = new List<Control>();
        // Each direct child is added before the controls GetAllControls returns for it, so a
        // parent always precedes its descendants in the list.
        foreach (Control child in container.Controls)
        {
            controls.Add(child);
            if (child.HasChildren)
            {
                controls.AddRange(GetAllControls(child));
            }
        }
        return controls;
    }

    private void FindToolStripsRecursively(Control parent, List<ToolStrip> toolStrips)
    {
        // Depth-first: a tool strip is added before any strips nested inside it, and results go
        // into the caller's list, which is not cleared first.
        foreach (Control child in parent.Controls)
        {
            ToolStrip toolStrip = child as ToolStrip;
            if (toolStrip != null)
            {
                toolStrips.Add(toolStrip);
            }
            if (child.HasChildren)
            {
                FindToolStripsRecursively(child, toolStrips);
            }
        }
    }
}
