/*
 * Collects and translates the tooltip, caption and help strings of the Grasshopper editor's
 * Windows Forms interface: its menu strip, toolbars, ribbon, drop-down and tooltip forms. The
 * export methods walk control trees, menu items and visible forms, and add each non-empty string
 * to a shared HashSet. ExportToolbarTooltipsToTxt writes such a set to a sorted text file. The
 * translation methods look up each string in the shared translations table. Before assigning the
 * translated text, they record the first original seen in originalTexts, under a key from
 * OriginalTextKey, so that a pass with toChinese false can write it back. Reflection over a fixed
 * list of property names, and over private string fields, reaches text that the public API does
 * not expose. Each method catches its own exceptions: exporters drop them silently, and
 * translators log them through WriteLog and go on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Ribbon;
using Grasshopper.Kernel;
using Newtonsoft.Json;
using HarmonyLib;
using System.Linq;

public partial class GHChineseMenu : Grasshopper.Kernel.GH_AssemblyPriority
{
    /// <summary>
    /// Walks a menu item collection depth-first and adds every non-empty ToolTipText to the shared
    /// set. Because the set drops duplicates, a text reached twice is stored once. Any exception
    /// ends the walk silently and keeps whatever was already added.
    /// </summary>
    private void ExportToolStripItemCollection(ToolStripItemCollection items, HashSet<string> tooltips)
    {
        try
        {
            foreach (ToolStripItem item in items)
            {
                // 检查工具提示
                if (!string.IsNullOrEmpty(item.ToolTipText))
                {
                    tooltips.Add(item.ToolTipText);
                }
                
                // 递归处理下拉菜单
                if (item is ToolStripMenuItem subMenuItem && subMenuItem.HasDropDownItems)
                {
                    // Only ToolStripMenuItem entries that have drop-down items are descended into,
                    // so nested submenus at any depth are covered, and other item kinds contribute
                    // only their own tooltip.
                    ExportToolStripItemCollection(subMenuItem.DropDownItems, tooltips);
                }
            }
        }
        catch (Exception)
        {
            // 忽略导出过程中的错误
        }
    }

    /// <summary>
    /// 导出Ribbon工具提示
    /// </summary>
    /// <param name="ribbon">Ribbon控件</param>
    /// <param name="tooltips">工具提示集合</param>
    private void ExportRibbonTooltips(Control ribbon, HashSet<string> tooltips)
    {
        try
        {
            // Ribbon export is just the generic control walk started from the ribbon root; no
            // ribbon-specific item lookup happens here.
            ExportControlTooltips(ribbon, tooltips);
        }
        catch (Exception)
        {
            // 忽略导出过程中的错误
        }
    }

    /// <summary>
    /// 导出控件工具提示
    /// </summary>
    /// <param name="control">控件</param>
    /// <param name="tooltips">工具提示集合</param>
    private void ExportControlTooltips(Control control, HashSet<string> tooltips)
    {
        try
        {
            // A null root adds nothing and does not throw, so callers may pass a control that
            // might be missing.
            if (control == null) return;

            // 检查控件的工具提示
            var controlType = control.GetType();
            // The names are probed in this order, and at most one value is taken per control. For
            // example, a control with an empty ToolTipText and a Description of "Add" contributes
            // only "Add", even if its HelpText is also set.
            var tooltipProperties = new[] { "ToolTipText", "ToolTip", "Description", "HelpText", "StatusText" };
            
            foreach (var propName in tooltipProperties)
            {
                // Non-public instance properties are included, so tooltip storage declared
                // internally on custom controls is reached; static properties are not.
                var prop = controlType.GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (prop != null && prop.CanRead)
                {
                    // The as-cast turns a non-string property value into null, which the empty
                    // check below then skips.
                    var value = prop.GetValue(control) as string;
                    if (!string.IsNullOrEmpty(value))
                    {
                        tooltips.Add(value);
                        // Break stops at the first non-empty match, so later names in the list are
                        // never read for this control.
                        break;
                    }
                }
            }
            
            // 递归处理子控件
            foreach (Control child in control.Controls)
            {
                // Each recursive call has its own catch, so a descendant that throws does not stop
                // the walk over its siblings.
                ExportControlTooltips(child, tooltips);
            }
        }
        catch (Exception)
        {
            // 忽略导出过程中的错误
        }
    }

    /// <summary>
    /// 导出下拉菜单工具提示
    /// </summary>
    /// <param name="tooltips">工具提示集合</param>
    private void ExportDropdownTooltips(HashSet<string> tooltips)
    {
        try
        {
            // 查找所有下拉菜单相关的控件
            foreach (Form form in Application.OpenForms)
            {
                // Forms are chosen by a case-sensitive Contains on their runtime type name, and
                // only visible forms are examined. A drop-down form that is hidden at export time
                // contributes nothing.
                if (form.Visible && (form.GetType().Name.Contains("Dropdown") || 
                                   form.GetType().Name.Contains("Menu") || 
                                   form.GetType().Name.Contains("ToolStrip")))
                {
                    ExportControlTooltips(form, tooltips);
                }
            }
            
            // 检查Ribbon中的下拉菜单
            var documentEditor = Instances.DocumentEditor;
            // When the editor is null, only the open forms matched above are scanned.
            if (documentEditor != null)
            {
                // 查找Ribbon中的下拉菜单控件
                FindAndExportToolStripDropDowns(documentEditor, tooltips);
            }
        }
        catch (Exception)
        {
            // 忽略导出过程中的错误
        }
    }

    /// <summary>
    /// 查找并导出ToolStripDropDown的工具提示
    /// </summary>
    /// <param name="parent">父控件</param>
    /// <param name="tooltips">工具提示集合</param>
    private void FindAndExportToolStripDropDowns(Control parent, HashSet<string> tooltips)
    {
        try
        {
            foreach (Control control in parent.Controls)
            {
                // Only visible ToolStripDropDown controls have their items exported. Every
                // control, whether it matched or not, is still recursed into, so drop-downs nested
                // deeper are found.
                if (control is ToolStripDropDown dropDown && dropDown.Visible)
                {
                    ExportToolStripItemCollection(dropDown.Items, tooltips);
                }
                
                // 递归查找子控件
                FindAndExportToolStripDropDowns(control, tooltips);
            }
        }
        catch (Exception)
        {
            // 忽略导出过程中的错误
        }
    }

    /// <summary>
    /// Translation entry point. It does nothing until translations is loaded and the editor exists.
    /// It then handles the main menu, each direct child ToolStrip of the editor, the first
    /// GH_Ribbon, and visible menu-like forms, in that order, and finally repaints so that the new
    /// text shows.
    /// </summary>
    private static void TranslateMenuTooltips()
    {
        try
        {
            if (translations == null) return;

            var documentEditor = Instances.DocumentEditor;
            if (documentEditor == null) return;

            // 翻译菜单栏的工具提示
            if (documentEditor.MainMenuStrip != null)
            {
                TranslateMenuStripTooltips(documentEditor.MainMenuStrip);
            }

            // 翻译所有工作区的工具栏
            var toolStrips = documentEditor.Controls.OfType<ToolStrip>();
            // OfType only looks at the editor's direct child controls. MenuStrip derives from
            // ToolStrip, so the main menu strip is visited again here if it is a direct child.
            // That second pass changes text only where the already-translated text is itself a
            // key, and the stored original is kept by the ContainsKey guards.
            foreach (var toolStrip in toolStrips)
            {
                TranslateToolStripTooltips(toolStrip);
            }

            // 翻译Ribbon的工具提示
            var ribbon = documentEditor.Controls.OfType<Grasshopper.GUI.Ribbon.GH_Ribbon>().FirstOrDefault();
            // Only the first ribbon among the direct children is translated; further ribbons or
            // ribbons nested deeper are not looked for.
            if (ribbon != null)
            {
                TranslateRibbonTooltips(ribbon);
            }

            // 查找并翻译所有下拉菜单的工具提示
            foreach (Form form in Application.OpenForms)
            {
                // Uses the same case-sensitive type-name filter as ExportDropdownTooltips, so the
                // forms exported and the forms translated are chosen alike.
                if (form.Visible && (form.GetType().Name.Contains("Dropdown") || 
                                   form.GetType().Name.Contains("Menu") || 
                                   form.GetType().Name.Contains("ToolStrip")))
                {
                    TranslateDropdownTooltips(form);
                }
            }
            
            // 强制刷新菜单显示
            ForceRefreshMenuDisplay();
        }
        catch (Exception ex)
        {
            // A failure logs only the exception message, and the steps after the failing one are
            // skipped for this call.
            WriteLog("翻译菜单工具提示失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 强制刷新菜单显示以确保工具提示翻译生效
    /// </summary>
    private static void ForceRefreshMenuDisplay()
    {
        try
        {
            var documentEditor = Instances.DocumentEditor;
            // The whole repaint depends on MainMenuStrip: without a main menu strip, the toolbars
            // and drop-down forms are not repainted either.
            if (documentEditor?.MainMenuStrip != null)
            {
                // 强制重绘菜单栏
                documentEditor.MainMenuStrip.Invalidate();
                // Invalidate marks the strip for repaint, and Refresh redraws it right away, so
                // the translated text is shown without waiting for the next paint message.
                documentEditor.MainMenuStrip.Refresh();
                
                // 强制重绘所有工具栏
                var toolStrips = documentEditor.Controls.OfType<ToolStrip>();
                foreach (var toolStrip in toolStrips)
                {
                    toolStrip.Invalidate();
                    toolStrip.Refresh();
                }
                
                // 强制重绘所有可能的下拉菜单
                foreach (Form form in Application.OpenForms)
                {
                    // Only forms whose type name contains "Dropdown" are repainted here. This is
                    // narrower than the "Dropdown", "Menu" and "ToolStrip" filter used when
                    // choosing forms to translate.
                    if (form.Visible && form.GetType().Name.Contains("Dropdown"))
                    {
                        form.Invalidate();
                        form.Refresh();
                    }
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog("强制刷新菜单显示失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 翻译MenuStrip的工具提示
    /// </summary>
    /// <param name="menuStrip">菜单栏</param>
    /// <param name="toChinese">true=翻译为中文, false=还原为原文</param>
    private static void TranslateMenuStripTooltips(MenuStrip menuStrip, bool toChinese = true)
    {
        try
        {
            foreach (ToolStripItem item in menuStrip.Items)
            {
                // Each top-level item gets its own tooltip handled before descent. Its submenu
                // then goes to the collection walker, so every level is visited once per pass.
                TranslateToolStripItemTooltip(item, toChinese);
                
                // 递归处理子菜单项
                if (item is ToolStripMenuItem subMenuItem && subMenuItem.HasDropDownItems)
                {
                    TranslateToolStripItemCollectionTooltips(subMenuItem.DropDownItems, toChinese);
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog("翻译MenuStrip工具提示失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 翻译ToolStripItemCollection的工具提示
    /// </summary>
    /// <param name="items">工具栏项集合</param>
    /// <param name="toChinese">true=翻译为中文, false=还原为原文</param>
    private static void TranslateToolStripItemCollectionTooltips(ToolStripItemCollection items, bool toChinese = true)
    {
        try
        {
            // Same depth-first pattern as the menu strip walk. toChinese is passed down unchanged,
            // so a restore pass visits the same items that a translate pass did.
            foreach (ToolStripItem item in items)
            {
                TranslateToolStripItemTooltip(item, toChinese);
                
                // 递归处理子菜单项
                if (item is ToolStripMenuItem subMenuItem && subMenuItem.HasDropDownItems)
                {
                    TranslateToolStripItemCollectionTooltips(subMenuItem.DropDownItems, toChinese);
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog("翻译ToolStripItemCollection工具提示失败: " + ex.Message);
        }
    }

    // 原文按对象与成员分别保存，同一对象的多个成员互不覆盖；
    // Text 以对象本身、ToolTipText 以 "ToolTip_"+哈希为键，与还原时查找的键相同
    private static object OriginalTextKey(object obj, string member)
    {
        // Text originals are keyed by the object itself and tooltip originals by a string, so the
        // two never collide. For example, an item whose hash is 12345 stores its tooltip under
        // "ToolTip_12345" and its Text under the item reference.
        if (member == "Text") return obj;
        // This must equal the literal key built in TranslateToolStripItemTooltip. Then a restore
        // there finds tooltips saved by the reflection-based methods, and the reverse.
        if (member == "ToolTipText") return "ToolTip_" + obj.GetHashCode();
        // Tuple equality compares its components with Equals, so repeated calls with the same
        // object and member name give equal keys, while (button, "HelpText") and (button,
        // "Description") stay separate.
        return Tuple.Create(obj, member);
    }

    /// <summary>
    /// 翻译ToolStripItem的工具提示
    /// </summary>
    /// <param name="item">工具栏项</param>
    /// <param name="toChinese">true=翻译为中文, false=还原为原文</param>
    private static void TranslateToolStripItemTooltip(ToolStripItem item, bool toChinese = true)
    {
        try
        {
            if (item == null) return;

            if (toChinese)
            {
                // 翻译为中文
                string translatedText;
                // The current ToolTipText must be a key in translations. Text with no entry is
                // left untouched, and so is an empty tooltip.
                if (!string.IsNullOrEmpty(item.ToolTipText) && translations.TryGetValue(item.ToolTipText, out translatedText))
                {
                    // 保存原始文本
                    if (!originalTexts.ContainsKey("ToolTip_" + item.GetHashCode()))
                    {
                        originalTexts["ToolTip_" + item.GetHashCode()] = item.ToolTipText;
                    }
                    
                    item.ToolTipText = translatedText;
                    WriteLog("翻译工具栏项工具提示: " + item.ToolTipText + " -> " + translatedText);
                }
            }
            else
            {
                // 还原为原文
                string originalText;
                // Only items whose original was stored can be restored. Restoring leaves the entry
                // in place, so a later translate pass reuses the same original.
                if (originalTexts.TryGetValue("ToolTip_" + item.GetHashCode(), out originalText))
                {
                    item.ToolTipText = originalText;
                    WriteLog("还原工具栏项工具提示: " + item.ToolTipText + " -> " + originalText);
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog("翻译ToolStripItem工具提示失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 翻译Ribbon的工具提示
    /// </summary>
    /// <param name="ribbon">Ribbon控件</param>
    private static void TranslateRibbonTooltips(Control ribbon)
    {
        try
        {
            // 递归查找并翻译Ribbon中的所有项目
            TranslateControlTooltips(ribbon);
        }
        catch (Exception ex)
        {
            WriteLog("翻译Ribbon工具提示失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 翻译控件的工具提示
    /// </summary>
    /// <param name="control">控件</param>
    private static void TranslateControlTooltips(Control control)
    {
        try
        {
            if (control == null) return;

            // 检查控件本身是否有工具提示
            var controlType = control.GetType();
            
            // 检查常见的工具提示属性
            var tooltipProperties = new[] { "ToolTipText", "ToolTip", "Description", "HelpText", "StatusText" };
            
            // Unlike the export walk, there is no break, so several properties of one control,
            // such as ToolTipText and Description, can be translated in the same pass.
            foreach (var propName in tooltipProperties)
            {
                var prop = controlType.GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // A property needs a setter because the translated value is written back; a
                // read-only property is skipped even when its text has a translation.
                if (prop != null && prop.CanWrite)
                {
                    var value = prop.GetValue(control) as string;
                    string translatedValue;
                    if (!string.IsNullOrEmpty(value) && translations.TryGetValue(value, out translatedValue))
                    {
                        // 保存原始文本
                        if (!originalTexts.ContainsKey(OriginalTextKey(control, propName)))
                        {
                            originalTexts[OriginalTextKey(control, propName)] = value;
                        }
                        
                        prop.SetValue(control, translatedValue);
                        WriteLog($"翻译控件{propName}属性: {value} -> {translatedValue}");
                    }
                }
            }
            
            // 递归处理子控件
            foreach (Control child in control.Controls)
            {
                // Recursion reaches every descendant control. Each child call catches its own
                // failures, so one control that throws does not stop its siblings.
                TranslateControlTooltips(child);
            }
        }
        catch (Exception ex)
        {
            WriteLog("翻译控件工具提示失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 翻译下拉菜单的工具提示
    /// </summary>
    /// <param name="dropdown">下拉菜单窗体</param>
    private static void TranslateDropdownTooltips(Form dropdown)
    {
        try
        {
            // Drop-down forms go through the same generic control walk as the ribbon; no
            // item-level ToolStrip translation is applied to them here.
            TranslateControlTooltips(dropdown);
        }
        catch (Exception ex)
        {
            WriteLog("翻译下拉菜单工具提示失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 翻译ToolStrip的工具提示
    /// </summary>
    /// <param name="toolStrip">工具栏</param>
    /// <param name="toChinese">true=翻译为中文, false=还原为原文</param>
    private static void TranslateToolStripTooltips(ToolStrip toolStrip, bool toChinese = true)
    {
        try
        {
            if (toolStrip == null) return;

            WriteLog($"开始处理工具栏: {toolStrip.GetType().Name}, 项目数量: {toolStrip.Items.Count}");

            // Each item gets its tooltip translated first, and then its drop-down items are
            // handled depth-first, with the same toChinese flag throughout.
            foreach (ToolStripItem item in toolStrip.Items)
            {
                WriteLog($"处理工具栏项: {item.GetType().Name}, Text: '{item.Text}', ToolTipText: '{item.ToolTipText}'");
                TranslateToolStripItemTooltip(item, toChinese);
                
                // 递归处理子菜单项
                if (item is ToolStripMenuItem subMenuItem && subMenuItem.HasDropDownItems)
                {
                    TranslateToolStripItemCollectionTooltips(subMenuItem.DropDownItems, toChinese);
                }
            }
            
            // 尝试查找和翻译ToolStrip内部的ToolTip组件
            TranslateToolStripToolTipComponent(toolStrip);
            
            // 强制刷新工具栏显示
            toolStrip.Invalidate();
            // The strip is repainted synchronously here, before the ToolTip components are
            // refreshed below.
            toolStrip.Refresh();
            
            // 强制刷新所有ToolTip组件
            var toolTips = FindToolTipComponentsStatic(toolStrip);
            foreach (var toolTip in toolTips)
            {
                WriteLog($"强制刷新ToolTip组件: {toolTip.GetType().Name}");
                // 尝试重新显示工具提示
                try
                {
                    // Refresh is found by name at runtime and called with no arguments only when
                    // the component's type has a public instance method with that name; otherwise
                    // nothing is done for that component.
                    var refreshMethod = toolTip.GetType().GetMethod("Refresh", BindingFlags.Public | BindingFlags.Instance);
                    // Each component has its own try, so one that fails to refresh is logged and
                    // does not stop the others or the parent pass below.
                    if (refreshMethod != null)
                    {
                        refreshMethod.Invoke(toolTip, null);
                        WriteLog("ToolTip组件已刷新");
                    }
                }
                catch (Exception ex)
                {
                    WriteLog("刷新ToolTip组件失败: " + ex.Message);
                }
            }
            
            // 尝试更强制的刷新方法
            var parentControl = toolStrip.Parent;
            if (parentControl != null)
            {
                // The parent's ToolTip components are refreshed too, matching the parent
                // components that TranslateToolStripToolTipComponent translated above.
                var parentToolTips = FindToolTipComponentsStatic(parentControl);
                foreach (var toolTip in parentToolTips)
                {
                    WriteLog($"强制刷新父控件ToolTip组件: {toolTip.GetType().Name}");
                    try
                    {
                        var refreshMethod = toolTip.GetType().GetMethod("Refresh", BindingFlags.Public | BindingFlags.Instance);
                        if (refreshMethod != null)
                        {
                            refreshMethod.Invoke(toolTip, null);
                            WriteLog("父控件ToolTip组件已刷新");
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog("刷新父控件ToolTip组件失败: " + ex.Message);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog("翻译工具栏工具提示失败: " + ex.Message);
        }
    }
    
    /// <summary>
    /// 翻译工具栏内部的ToolTip组件
    /// </summary>
    /// <param name="toolStrip">工具栏</param>
    private static void TranslateToolStripToolTipComponent(ToolStrip toolStrip)
    {
        try
        {
            // 尝试查找工具栏的ToolTip组件
            var toolStripType = toolStrip.GetType();
            
            // 查找工具栏的私有字段
            var fields = toolStripType.GetFields(BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (var field in fields)
            {
                // The name test also accepts fields whose type merely has ToolTip in its name; the
                // as-cast below drops any whose value is not a ToolTip.
                if (field.FieldType == typeof(ToolTip) || field.FieldType.Name.Contains("ToolTip"))
                {
                    var toolTip = field.GetValue(toolStrip) as ToolTip;
                    if (toolTip != null)
                    {
                        WriteLog($"找到工具栏ToolTip组件: {field.Name}");
                        TranslateToolTipStatic(toolTip);
                    }
                }
            }
            
            // 查找父容器的ToolTip组件
            var parent = toolStrip.Parent;
            if (parent != null)
            {
                // ToolTip components of the containing control are translated too, covering a
                // tooltip owned by the hosting form rather than by the strip itself.
                var parentToolTips = FindToolTipComponentsStatic(parent);
                foreach (var toolTip in parentToolTips)
                {
                    WriteLog($"找到父控件ToolTip组件，开始翻译");
                    TranslateToolTipStatic(toolTip);
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog("翻译工具栏ToolTip组件失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 导出工具栏工具提示到txt文件
    /// </summary>
    private void ExportToolbarTooltipsToTxt()
    {
        try
        {
            // The set removes duplicate strings, so the count written to the file is the number of
            // distinct tooltips found.
            var tooltips = new HashSet<string>();
            
            // 导出主工具栏的工具提示
            var documentEditor = Instances.DocumentEditor;
            if (documentEditor != null)
            {
                // Only the editor's control tree is searched. When the editor is null, the file is
                // still written, with a count of 0.
                FindAndExportToolbarTooltips(documentEditor, tooltips);
            }
            
            // 保存到txt文件
            var exportPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "toolbar_tooltips.txt");
            using (var writer = new StreamWriter(exportPath, false, Encoding.UTF8))
            {
                writer.WriteLine("=== 工具栏工具提示导出 ===");
                writer.WriteLine($"导出时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                writer.WriteLine($"工具提示数量: {tooltips.Count}");
                writer.WriteLine();
                
                // After three header lines and a blank line, the entries follow one per line,
                // sorted with the default string comparer.
                foreach (var tooltip in tooltips.OrderBy(t => t))
                {
                    writer.WriteLine(tooltip);
                }
            }
            
            // Success and failure are both reported in a message box, so the export gives visible
            // feedback even though the walk itself only writes to the log.
            MessageBox.Show($"工具栏工具提示已导出到: {exportPath}\n\n共导出 {tooltips.Count} 条工具提示", 
                            "导出完成", 
                            MessageBoxButtons.OK, 
                            MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"导出工具栏工具提示失败: {ex.Message}", 
                            "错误", 
                            MessageBoxButtons.OK, 
                            MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// 查找并导出工具栏工具提示
    /// </summary>
    /// <param name="parent">父控件</param>
    /// <param name="tooltips">工具提示集合</param>
    private void FindAndExportToolbarTooltips(Control parent, HashSet<string> tooltips)
    {
        try
        {
            if (parent == null) return;
            
            // 检查是否是工具栏
            if (parent is ToolStrip toolStrip)
            {
                WriteLog($"找到工具栏: {toolStrip.GetType().Name}, 项目数量: {toolStrip.Items.Count}");
                
                foreach (ToolStripItem item in toolStrip.Items)
                {
                    // 检查工具栏项的所有可能属性
                    var itemText = item.Text?.Trim();
                    // Trimming before adding means " Open " and "Open" become one entry in the
                    // set.
                    var itemTooltipText = item.ToolTipText?.Trim();
                    
                    // 优先使用ToolTipText
                    if (!string.IsNullOrEmpty(itemTooltipText))
                    {
                        // ToolTipText is read again by the property loop below. Both paths trim,
                        // so the set keeps a single copy.
                        tooltips.Add(itemTooltipText);
                        WriteLog($"工具栏项工具提示: '{itemTooltipText}' (Text: '{itemText}')");
                    }

                    // 检查其他可能的属性
                    var itemType = item.GetType();
                    foreach (var propName in new[] { "ToolTipText", "ToolTip", "Description", "HelpText", "StatusText" })
                    {
                        // Unlike ExportControlTooltips, there is no break, so every listed
                        // property that exists on the item is read and can add a string.
                        var prop = itemType.GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        if (prop != null)
                        {
                            var value = prop.GetValue(item) as string;
                            if (!string.IsNullOrEmpty(value?.Trim()))
                            {
                                tooltips.Add(value.Trim());
                                WriteLog($"工具栏项{propName}属性: '{value.Trim()}'");
                            }
                        }
                    }

                    // 尝试获取隐藏的工具提示文本（通过反射）
                    var fields = itemType.GetFields(BindingFlags.NonPublic | BindingFlags.Instance);
                    foreach (var field in fields)
                    {
                        if (field.FieldType == typeof(string))
                        {
                            // 只检查可能包含工具提示的字段
                            if (field.Name.ToLower().Contains("tooltip") || 
                                field.Name.ToLower().Contains("tip") || 
                                field.Name.ToLower().Contains("description") ||
                                field.Name.ToLower().Contains("help"))
                            {
                                var value = field.GetValue(item) as string;
                                if (!string.IsNullOrEmpty(value?.Trim()))
                                {
                                    tooltips.Add(value.Trim());
                                    WriteLog($"工具栏项字段{field.Name}: '{value.Trim()}'");
                                }
                            }
                        }
                    }
                }
            }
            
            // 递归查找子控件
            foreach (Control child in parent.Controls)
            {
                // Recursion continues into the children of every control, including controls
                // hosted inside a ToolStrip.
                FindAndExportToolbarTooltips(child, tooltips);
            }
        }
        catch (Exception ex)
        {
            WriteLog("查找工具栏工具提示失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 强制翻译所有工具栏工具提示
    /// </summary>
    private static void ForceTranslateAllToolbarTooltips()
    {
        try
        {
            var documentEditor = Instances.DocumentEditor;
            if (documentEditor == null) return;
            WriteLog("=== 开始强制翻译所有工具栏工具提示 ===");
            
            // 查找所有可能的工具栏
            var toolStrips = documentEditor.Controls.OfType<ToolStrip>();
            // Only direct child ToolStrips of the editor are processed, and each item is handled
            // one level deep, with no descent into drop-down items as in
            // TranslateToolStripTooltips.
            foreach (var toolStrip in toolStrips)
            {
                WriteLog($"强制翻译工具栏: {toolStrip.GetType().Name}");
                foreach (ToolStripItem item in toolStrip.Items)
                {
                    ForceTranslateToolStripItemTooltip(item);
                }
                // 强制刷新工具栏
                toolStrip.Invalidate();
                toolStrip.Refresh();
            }
            
            // 查找并刷新所有可能的ToolTip组件
            var toolTips = FindToolTipComponentsStatic(documentEditor);
            foreach (var toolTip in toolTips)
            {
                WriteLog($"强制翻译ToolTip组件: {toolTip.GetType().Name}");
                TranslateToolTipStatic(toolTip);
            }
            
            WriteLog("=== 强制翻译工具栏工具提示完成 ===");
        }
        catch (Exception ex)
        {
            WriteLog("强制翻译工具栏工具提示失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 强制翻译工具栏项的工具提示
    /// </summary>
    /// <param name="item">工具栏项</param>
    private static void ForceTranslateToolStripItemTooltip(ToolStripItem item)
    {
        try
        {
            if (item == null) return;
            WriteLog($"强制翻译工具栏项: {item.GetType().Name}, Text: '{item.Text}', ToolTipText: '{item.ToolTipText}'");
            // 强制翻译ToolTipText
            if (!string.IsNullOrEmpty(item.ToolTipText))
            {
                string translatedText;
                if (translations.TryGetValue(item.ToolTipText, out translatedText))
                {
                    if (!originalTexts.ContainsKey(OriginalTextKey(item, "ToolTipText")))
                    {
                        originalTexts[OriginalTextKey(item, "ToolTipText")] = item.ToolTipText;
                    }
                    item.ToolTipText = translatedText;
                    WriteLog($"强制翻译工具栏项ToolTipText: {item.ToolTipText} -> {translatedText}");
                }
            }
            // 强制翻译所有可能的属性
            var itemType = item.GetType();
            // The list includes Text and Caption, so item captions are translated as well.
            // ToolTipText comes up again here, but by then it holds translated text, which changes
            // again only if that text is itself a key.
            foreach (var propName in new[] { "ToolTipText", "ToolTip", "Description", "HelpText", "StatusText", "Caption", "Text" })
            {
                var prop = itemType.GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (prop != null && prop.CanWrite)
                {
                    var value = prop.GetValue(item) as string;
                    string translatedValue;
                    if (!string.IsNullOrEmpty(value) && translations.TryGetValue(value, out translatedValue))
                    {
                        // The guard keeps the first original for each item and member, so forced
                        // passes repeated over the same item never record translated text as the
                        // original.
                        if (!originalTexts.ContainsKey(OriginalTextKey(item, propName)))
                        {
                            originalTexts[OriginalTextKey(item, propName)] = value;
                        }
                        prop.SetValue(item, translatedValue);
                        WriteLog($"强制翻译工具栏项{propName}属性: {value} -> {translatedValue}");
                    }
                }
            }
            // 尝试翻译隐藏的工具提示文本（通过反射）
            var fields = itemType.GetFields(BindingFlags.NonPublic | BindingFlags.Instance);
            // Field scanning adds "caption" to the name fragments. Each field is written inside
            // its own try, so a field that cannot be set is logged and the rest continue.
            foreach (var field in fields)
            {
                if (field.FieldType == typeof(string))
                {
                    // 只检查可能包含工具提示的字段
                    if (field.Name.ToLower().Contains("tooltip") || 
                        field.Name.ToLower().Contains("tip") || 
                        field.Name.ToLower().Contains("description") ||
                        field.Name.ToLower().Contains("help") ||
                        field.Name.ToLower().Contains("caption"))
                    {
                        try
                        {
                            var value = field.GetValue(item) as string;
                            string translatedValue;
                            if (!string.IsNullOrEmpty(value) && translations.TryGetValue(value, out translatedValue))
                            {
                                if (!originalTexts.ContainsKey(OriginalTextKey(item, field.Name)))
                                {
                                    originalTexts[OriginalTextKey(item, field.Name)] = value;
                                }
                                field.SetValue(item, translatedValue);
                                WriteLog($"强制翻译工具栏项字段{field.Name}: {value} -> {translatedValue}");
                            }
                        }
                        catch (Exception fieldEx)
                        {
                            WriteLog($"强制翻译工具栏项字段{field.Name}失败: {fieldEx.Message}");
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog("强制翻译工具栏项工具提示失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 拦截所有工具提示窗体
    /// </summary>
    private static void InterceptAllTooltipForms()
    {
        try
        {
            WriteLog("=== 开始拦截所有工具提示窗体 ===");
            
            // 获取所有可能的工具提示窗体
            var tooltipForms = new List<Form>();
            
            // Matching forms are gathered into a list first and translated afterwards, so the
            // translation step does not run while Application.OpenForms is being enumerated.
            foreach (Form form in Application.OpenForms)
            {
                if (form != null && form.Visible && IsTooltipForm(form))
                {
                    tooltipForms.Add(form);
                    WriteLog($"找到工具提示窗体: {form.GetType().Name}, 标题: '{form.Text}'");
                }
            }
            
            // 翻译工具提示窗体
            foreach (var form in tooltipForms)
            {
                TranslateTooltipFormUltraLight(form);
            }
            
            // 直接拦截工具提示文本
            InterceptTooltipTexts();
            
            WriteLog($"=== 拦截工具提示窗体完成，共处理 {tooltipForms.Count} 个窗体 ===");
        }
        catch (Exception ex)
        {
            WriteLog("拦截工具提示窗体失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 判断是否是工具提示窗体
    /// </summary>
    /// <param name="form">窗体</param>
    /// <returns>是否是工具提示窗体</returns>
    private static bool IsTooltipForm(Form form)
    {
        if (form == null) return false;

        var formType = form.GetType();
        // Matching is done on the lowercased type name. Because "tip" is a substring of "tooltip",
        // any type name containing tip, hint, balloon or popup counts, for example a type named
        // TipWindow.
        var formName = formType.Name.ToLower();
        var formText = form.Text?.ToLower() ?? "";

        // 检查窗体类型名称
        if (formName.Contains("tooltip") || 
            formName.Contains("tip") || 
            formName.Contains("hint") || 
            formName.Contains("balloon") || 
            formName.Contains("popup"))
        {
            return true;
        }

        // 检查窗体标题（与窗口文本相同的整词判断，Multiplication 之类的长词不算）
        if (IsTooltipWindow(null, formText))
        {
            return true;
        }

        // 检查窗体大小和位置（工具提示通常比较小）
        if (form.Width < 300 && form.Height < 100)
        {
            // 检查窗体是否有工具提示相关的属性
            var properties = formType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var property in properties)
            {
                if (property.Name.ToLower().Contains("tooltip") || 
                    property.Name.ToLower().Contains("tip"))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// 直接拦截工具提示文本
    /// </summary>
    private static void InterceptTooltipTexts()
    {
        try
        {
            WriteLog("=== 开始直接拦截工具提示文本 ===");
            
            var documentEditor = Instances.DocumentEditor;
            // Without an editor, nothing is walked and the closing log line is not written either.
            if (documentEditor == null) return;
            
            // 查找所有可能包含工具提示的控件
            FindAndTranslateTooltipTextsRecursive(documentEditor);
            
            WriteLog("=== 直接拦截工具提示文本完成 ===");
        }
        catch (Exception ex)
        {
            WriteLog("直接拦截工具提示文本失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 递归查找并翻译工具提示文本
    /// </summary>
    /// <param name="control">控件</param>
    private static void FindAndTranslateTooltipTextsRecursive(Control control)
    {
        try
        {
            if (control == null) return;

            // 检查控件是否有工具提示属性
            TranslateControlTooltipText(control);
            
            // 递归处理子控件
            foreach (Control child in control.Controls)
            {
                FindAndTranslateTooltipTextsRecursive(child);
            }
            
            // 检查ToolStrip的工具提示
            if (control is ToolStrip toolStrip)
            {
                // ToolStrip items are not members of Controls, so they need this separate pass to
                // be reached at all.
                foreach (ToolStripItem item in toolStrip.Items)
                {
                    TranslateToolStripItemTooltipText(item);
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog("递归查找工具提示文本失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 翻译控件的工具提示文本
    /// </summary>
    /// <param name="control">控件</param>
    private static void TranslateControlTooltipText(Control control)
    {
        try
        {
            if (control == null) return;

            // 检查常见的工具提示属性
            var controlType = control.GetType();
            // Text is in this list, so control captions with a translation change too. Their
            // originals are keyed by the control object itself through OriginalTextKey.
            var tooltipProperties = new[] { "ToolTipText", "ToolTip", "Description", "HelpText", "StatusText", "Caption", "Text" };
            
            foreach (var propName in tooltipProperties)
            {
                var prop = controlType.GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Only properties with a setter are considered, because the translated value is
                // written back through SetValue.
                if (prop != null && prop.CanWrite)
                {
                    var value = prop.GetValue(control) as string;
                    string translatedValue;
                    if (!string.IsNullOrEmpty(value) && translations.TryGetValue(value, out translatedValue))
                    {
                        // 保存原始文本
                        if (!originalTexts.ContainsKey(OriginalTextKey(control, propName)))
                        {
                            originalTexts[OriginalTextKey(control, propName)] = value;
                        }
                        
                        prop.SetValue(control, translatedValue);
                        WriteLog($"直接翻译控件{propName}属性: {value} -> {translatedValue}");
                    }
                }
            }
            
            // 检查隐藏的工具提示字段
            var fields = controlType.GetFields(BindingFlags.NonPublic | BindingFlags.Instance);
            // Only string fields declared on the runtime type whose lowercased name matches a
            // fragment are touched. For example, a private field named _caption holding "Undo" is
            // translated if "Undo" is a key.
            foreach (var field in fields)
            {
                if (field.FieldType == typeof(string))
                {
                    // 只检查可能包含工具提示的字段
                    if (field.Name.ToLower().Contains("tooltip") || 
                        field.Name.ToLower().Contains("tip") || 
                        field.Name.ToLower().Contains("description") ||
                        field.Name.ToLower().Contains("help") ||
                        field.Name.ToLower().Contains("caption"))
                    {
                        // The per-field try means that a field whose read or write throws is
                        // logged and skipped without abandoning the rest of the control.
                        try
                        {
                            var value = field.GetValue(control) as string;
                            string translatedValue;
                            if (!string.IsNullOrEmpty(value) && translations.TryGetValue(value, out translatedValue))
                            {
                                if (!originalTexts.ContainsKey(OriginalTextKey(control, field.Name)))
                                {
                                    originalTexts[OriginalTextKey(control, field.Name)] = value;
                                }
                                field.SetValue(control, translatedValue);
                                WriteLog($"直接翻译控件字段{field.Name}: {value} -> {translatedValue}");
                            }
                        }
                        catch (Exception fieldEx)
                        {
                            WriteLog($"直接翻译控件字段{field.Name}失败: {fieldEx.Message}");
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog("翻译控件工具提示文本失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 翻译ToolStripItem的工具提示文本
    /// </summary>
    /// <param name="item">工具栏项</param>
    private static void TranslateToolStripItemTooltipText(ToolStripItem item)
    {
        try
        {
            if (item == null) return;

            var itemType = item.GetType();
            // Same property list and rules as for controls, applied to a single ToolStripItem;
            // keys from OriginalTextKey keep item entries apart from control entries.
            var tooltipProperties = new[] { "ToolTipText", "ToolTip", "Description", "HelpText", "StatusText", "Caption", "Text" };
            
            foreach (var propName in tooltipProperties)
            {
                var prop = itemType.GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (prop != null && prop.CanWrite)
                {
                    var value = prop.GetValue(item) as string;
                    string translatedValue;
                    if (!string.IsNullOrEmpty(value) && translations.TryGetValue(value, out translatedValue))
                    {
                        if (!originalTexts.ContainsKey(OriginalTextKey(item, propName)))
                        {
                            originalTexts[OriginalTextKey(item, propName)] = value;
                        }
                        
                        prop.SetValue(item, translatedValue);
                        WriteLog($"直接翻译ToolStripItem{propName}属性: {value} -> {translatedValue}");
                    }
                }
            }
            
            // 检查隐藏的工具提示字段
            var fields = itemType.GetFields(BindingFlags.NonPublic | BindingFlags.Instance);
            // Field handling matches the control version: string fields only, name fragments
            // matched in lower case, and one try per field.
            foreach (var field in fields)
            {
                if (field.FieldType == typeof(string))
                {
                    // 只检查可能包含工具提示的字段
                    if (field.Name.ToLower().Contains("tooltip") || 
                        field.Name.ToLower().Contains("tip") || 
                        field.Name.ToLower().Contains("description") ||
                        field.Name.ToLower().Contains("help") ||
                        field.Name.ToLower().Contains("caption"))
                    {
                        try
                        {
                            var value = field.GetValue(item) as string;
                            string translatedValue;
                            if (!string.IsNullOrEmpty(value) && translations.TryGetValue(value, out translatedValue))
                            {
                                if (!originalTexts.ContainsKey(OriginalTextKey(item, field.Name)))
                                {
                                    originalTexts[OriginalTextKey(item, field.Name)] = value;
                                }
                                field.SetValue(item, translatedValue);
                                WriteLog($"直接翻译ToolStripItem字段{field.Name}: {value} -> {translatedValue}");
                            }
                        }
                        catch (Exception fieldEx)
                        {
                            WriteLog($"直接翻译ToolStripItem字段{field.Name}失败: {fieldEx.Message}");
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog("翻译ToolStripItem工具提示文本失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 递归查找并翻译下拉菜单的工具提示
    /// </summary>
    /// <param name="control">控件</param>
    private static void FindAndTranslateDropdownTooltipsRecursive(Control control)
    {
        try
        {
            if (control == null) return;

            // 检查控件类型
            if (IsDropdownControl(control))
            {
                WriteLog($"找到下拉菜单控件: {control.GetType().Name}");
                TranslateDropdownControlTooltips(control);
            }

            // 递归处理子控件
            foreach (Control child in control.Controls)
            {
                FindAndTranslateDropdownTooltipsRecursive(child);
            }

            // 特殊处理ToolStrip和相关控件
            if (control is ToolStripDropDown dropDown)
            {
                WriteLog($"找到ToolStripDropDown: {dropDown.GetType().Name}");
                TranslateToolStripDropDownTooltips(dropDown);
            }
        }
        catch (Exception ex)
        {
            WriteLog("递归查找下拉菜单工具提示失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 判断是否是下拉菜单控件
    /// </summary>
    /// <param name="control">控件</param>
    /// <returns>是否是下拉菜单控件</returns>
    private static bool IsDropdownControl(Control control)
    {
        if (control == null) return false;

        var controlType = control.GetType();
        // Lowercased type-name fragments are combined with type tests. For example, a ListView
        // matches through "list", and a subclass of ComboBox matches through the is test even when
        // its name has none of the fragments.
        var typeName = controlType.Name.ToLower();

        // 检查常见的下拉菜单控件类型
        return typeName.Contains("dropdown") || 
               typeName.Contains("combo") || 
               typeName.Contains("list") || 
               typeName.Contains("menu") ||
               control is ToolStripDropDown ||
               control is ComboBox ||
               control is ListBox;
    }

    /// <summary>
    /// 判断是否是下拉菜单窗体
    /// </summary>
    /// <param name="form">窗体</param>
    /// <returns>是否是下拉菜单窗体</returns>
    private static bool IsDropdownForm(Form form)
    {
        if (form == null) return false;

        var formType = form.GetType();
        var formName = formType.Name.ToLower();
        var formText = form.Text?.ToLower() ?? "";

        // 检查窗体类型名称
        if (formName.Contains("dropdown") || 
            formName.Contains("combo") || 
            formName.Contains("list") || 
            formName.Contains("menu") ||
            formName.Contains("ribbon"))
        {
            return true;
        }

        // 检查窗体标题
        if (formText.Contains("dropdown") || 
            formText.Contains("combo") || 
            formText.Contains("list") || 
            formText.Contains("menu"))
        {
            return true;
        }

        // 检查窗体大小和位置（下拉菜单通常比较小）
        if (form.Width < 400 && form.Height < 300)
        {
            // 检查窗体是否有下拉菜单相关的属性
            var properties = formType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var property in properties)
            {
                if (property.Name.ToLower().Contains("dropdown") || 
                    property.Name.ToLower().Contains("combo") || 
                    property.Name.ToLower().Contains("list"))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
