/*
 * Replaces English tooltip, caption and help strings in Grasshopper's WinForms UI by looking up
 * each current string in the shared translations table and writing the match back in place. It
 * reaches text three ways: reflection over fixed lists of property names and over non-public
 * string fields whose names contain keywords; Win32 calls on top-level windows that look like
 * tooltips; and walks of the document editor's control tree, including the Items of each
 * ToolStripDropDown. ForceInterceptDropdownTooltips runs these passes one after another. Some
 * writers record a control's first replaced value in originalTexts, while the Force variants do
 * not. Repaints are posted with BeginInvoke so they run later on the UI thread, and
 * TranslateComponentLibraryGroups separately trims ribbon panel labels that have more than two
 * separator-joined segments.
 */
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Canvas.SaveImageExtension;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Parameters;   // 添加参数类型
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Windows.Forms;
using Grasshopper.Kernel.Types;
using Grasshopper.GUI.Gradient;
using System.Linq;
using System.Reflection;

public partial class GHChineseMenu : GH_AssemblyPriority
{
    /// <summary>
    /// 翻译下拉菜单控件的工具提示与描述
    /// </summary>
    private static void TranslateDropdownControlTooltips(Control control)
    {
        // The whole body is wrapped so a reflection error on an unusual control is logged instead
        // of reaching the caller.
        try
        {
            if (control == null) return;

            // 常见的工具提示属性
            var type = control.GetType();
            // Each name is tried on its own, so one call may rewrite several properties of the
            // same control; names the type lacks give null and are skipped.
            string[] commonPropertyNames = new string[]
            {
                "ToolTipText", "ToolTip", "Description", "HelpText", "StatusText", "Caption", "Text"
            };

            foreach (var propName in commonPropertyNames)
            {
                // NonPublic is included so internal or private properties on the runtime type are
                // also found; properties without a setter are skipped next because SetValue would
                // fail on them.
                var prop = type.GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (prop == null || !prop.CanWrite) continue;

                // The as-cast gives null for a property of a non-string type, for example a
                // ToolTip property that holds an object, and the empty check then skips it.
                var value = prop.GetValue(control) as string;
                if (!string.IsNullOrEmpty(value))
                {
                    // Only an exact match of the whole current string is replaced; no partial or
                    // substring translation is attempted.
                    if (translations.TryGetValue(value, out string translated))
                    {
                        // Only the first original per control is kept: if ToolTipText is replaced
                        // and then Text, originalTexts keeps the ToolTipText value, and later
                        // calls do not overwrite it.
                        if (!originalTexts.ContainsKey(control))
                        {
                            originalTexts[control] = value;
                        }
                        prop.SetValue(control, translated);
                        WriteLog($"翻译下拉菜单控件{propName}属性: {value} -> {translated}");
                    }
                }
            }

            // 一些控件以字段形式保存工具提示或说明，做字段级扫描
            var fields = type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic);
            // Instance|NonPublic returns the non-public fields reachable from the runtime type,
            // but private fields declared in base classes are not included, so those are never
            // scanned.
            foreach (var field in fields)
            {
                if (field.FieldType != typeof(string)) continue;
                // The name test is a lower-cased substring check; 'tip' alone already covers every
                // 'tooltip' name, and a field such as m_helpText passes through 'help'.
                if (!(field.Name.ToLower().Contains("tooltip") || field.Name.ToLower().Contains("tip") ||
                      field.Name.ToLower().Contains("description") || field.Name.ToLower().Contains("help") ||
                      field.Name.ToLower().Contains("caption")))
                {
                    continue;
                }

                // Each field has its own try, so one failing read or write is logged while the
                // remaining fields are still scanned.
                try
                {
                    var value = field.GetValue(control) as string;
                    if (!string.IsNullOrEmpty(value))
                    {
                        if (translations.TryGetValue(value, out string translated))
                        {
                            if (!originalTexts.ContainsKey(control))
                            {
                                originalTexts[control] = value;
                            }
                            // Only the field value changes; this method queues no repaint, so the
                            // new text appears when the control next paints.
                            field.SetValue(control, translated);
                            WriteLog($"翻译下拉菜单控件字段{field.Name}: {value} -> {translated}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteLog($"翻译下拉菜单控件字段{field.Name}失败: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"翻译下拉菜单控件工具提示失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 翻译ToolStripDropDown中所有项的ToolTipText
    /// </summary>
    private static void TranslateToolStripDropDownTooltips(System.Windows.Forms.ToolStripDropDown dropDown)
    {
        try
        {
            if (dropDown == null) return;

            // 遍历所有项并翻译ToolTipText
            foreach (System.Windows.Forms.ToolStripItem item in dropDown.Items)
            {
                // Only the direct Items of this drop-down are passed on, one by one.
                TranslateToolStripItemTooltipText(item);
            }

            // Invalidate marks the drop-down dirty and Refresh repaints it at once. Unlike the
            // form variants, this runs on the calling thread and is not posted.
            dropDown.Invalidate();
            dropDown.Refresh();
        }
        catch (Exception ex)
        {
            WriteLog($"翻译ToolStripDropDown工具提示失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 翻译下拉菜单窗体的工具提示
    /// </summary>
    private static void TranslateDropdownFormTooltips(Form form)
    {
        try
        {
            if (form == null) return;

            // FindAndTranslateDropdownTooltipsRecursive runs synchronously before the repaint is
            // queued, so the queued Refresh paints whatever it has replaced.
            WriteLog($"开始翻译下拉菜单窗体: {form.GetType().Name}");

            // 转换窗体控件
            FindAndTranslateDropdownTooltipsRecursive(form);

            // 强制刷新
            form.BeginInvoke(new Action(() =>
            {
                // This lambda runs later on the form's UI thread, after the outer method has
                // returned, so it needs its own catch; BeginInvoke itself throws when no window
                // handle exists, which the outer catch logs.
                try
                {
                    form.Invalidate();
                    form.Refresh();
                    WriteLog($"下拉菜单窗体翻译完成并已刷新: {form.GetType().Name}");
                }
                catch (Exception ex)
                {
                    WriteLog($"刷新下拉菜单窗体失败: {ex.Message}");
                }
            }));
        }
        catch (Exception ex)
        {
            WriteLog($"翻译下拉菜单窗体工具提示失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 强制拦截下拉菜单工具提示
    /// </summary>
    private static void ForceInterceptDropdownTooltips()
    {
        try
        {
            WriteLog("=== 开始强制拦截下拉菜单工具提示 ===");

            // 先查找并处理所有工具提示窗体
            var tooltipForms = new List<Form>();
            // Only visible forms accepted by IsTooltipForm are gathered first, so the closing log
            // can report how many there were; windows and controls handled by the later passes are
            // not counted.
            foreach (Form openForm in Application.OpenForms)
            {
                if (openForm != null && openForm.Visible && IsTooltipForm(openForm))
                {
                    tooltipForms.Add(openForm);
                    WriteLog($"找到工具提示窗体: {openForm.GetType().Name}, 标题: '{openForm.Text}'");
                }
            }

            // 处理每个工具提示窗体
            foreach (var tooltipForm in tooltipForms)
            {
                // Each gathered form is handled here and again in ForceOverrideAllVisibleTooltips,
                // so every visible tooltip form is processed twice in one call.
                ForceTranslateTooltipForm(tooltipForm);
            }

            // 直接拦截Grasshopper的工具提示显示
            InterceptDropdownTooltipTexts();

            // 强制拦截Windows窗口层级
            ForceInterceptWindowsTooltips();

            // 强制拦截工具提示控件
            ForceRefreshAllTooltipControls();

            // 尝试直接拦截工具提示显示事件
            ForceInterceptTooltipDisplayEvents();

            // 强制覆盖所有可见的工具提示
            ForceOverrideAllVisibleTooltips();

            // The order of the passes above is fixed: forms first, then editor controls, native
            // windows, tooltip-named controls, event scanning and finally the combined override
            // pass.
            WriteLog($"=== 强制拦截下拉菜单工具提示完成，共处理 {tooltipForms.Count} 个窗体 ===");
        }
        catch (Exception ex)
        {
            WriteLog($"强制拦截下拉菜单工具提示失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 强制拦截Windows工具提示
    /// </summary>
    private static void ForceInterceptWindowsTooltips()
    {
        try
        {
            WriteLog("=== 开始强制拦截Windows工具提示 ===");
            
            // 使用Windows API获取所有顶级窗口
            var hwndList = GetTopLevelWindows();
            
            // Each handle is processed inside its own try, so a failure on one window is logged
            // and the loop continues with the next.
            foreach (var hwnd in hwndList)
            {
                try
                {
                    var className = GetClassName(hwnd);
                    var windowText = GetWindowText(hwnd);
                    
                    // 检查是否是工具提示窗口
                    if (IsTooltipWindow(className, windowText))
                    {
                        WriteLog($"找到工具提示窗口: {className}, 文本: '{windowText}'");
                        
                        // 直接修改窗口文本
                        if (!string.IsNullOrEmpty(windowText) && translations.ContainsKey(windowText))
                        {
                            var translated = translations[windowText];
                            WriteLog($"翻译工具提示: {windowText} -> {translated}");
                            SetWindowText(hwnd, translated);
                        }
                    }
                }
                catch (Exception ex)
                {
                    WriteLog($"处理窗口 {hwnd} 失败: {ex.Message}");
                }
            }
            
            WriteLog("=== 强制拦截Windows工具提示完成 ===");
        }
        catch (Exception ex)
        {
            WriteLog($"强制拦截Windows工具提示失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 强制刷新所有工具提示控件
    /// </summary>
    private static void ForceRefreshAllTooltipControls()
    {
        try
        {
            WriteLog("=== 开始强制刷新所有工具提示控件 ===");
            
            // When Instances.DocumentEditor is null the pass returns early, and the completion
            // line is not logged.
            var editor = Instances.DocumentEditor;
            if (editor == null) return;
            
            // 递归查找并强制刷新所有工具提示控件
            ForceRefreshTooltipControlsRecursive(editor);
            
            WriteLog("=== 强制刷新所有工具提示控件完成 ===");
        }
        catch (Exception ex)
        {
            WriteLog($"强制刷新所有工具提示控件失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 递归强制刷新工具提示控件
    /// </summary>
    private static void ForceRefreshTooltipControlsRecursive(Control control)
    {
        try
        {
            if (control == null) return;

            // 检查是否是工具提示控件
            if (IsTooltipRelatedControl(control))
            {
                ForceRefreshTooltipControl(control);
            }

            // 递归处理子控件
            foreach (Control child in control.Controls)
            {
                // Each recursive call has its own try, so an exception in one subtree is logged
                // and its sibling controls are still visited.
                ForceRefreshTooltipControlsRecursive(child);
            }

            // 处理ToolStrip项
            if (control is ToolStripDropDown dropDown)
            {
                // ToolStripItems are components, not child Controls, so they are reached
                // separately here; only the drop-down's direct Items are visited, not nested
                // sub-menus.
                foreach (ToolStripItem item in dropDown.Items)
                {
                    ForceRefreshToolStripItemTooltip(item);
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"递归强制刷新工具提示控件失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 检查是否是工具提示相关控件
    /// </summary>
    private static bool IsTooltipRelatedControl(Control control)
    {
        if (control == null) return false;

        // The match uses the lower-cased short name of the runtime type: a type named HelpPanel
        // matches through 'help', while Label matches none of the keywords.
        var typeName = control.GetType().Name.ToLower();
        return typeName.Contains("tooltip") || typeName.Contains("tip") || 
               typeName.Contains("hint") || typeName.Contains("help") ||
               typeName.Contains("balloon");
    }

    /// <summary>
    /// 强制刷新工具提示控件
    /// </summary>
    private static void ForceRefreshTooltipControl(Control control)
    {
        try
        {
            if (control == null) return;

            WriteLog($"强制刷新工具提示控件: {control.GetType().Name}");

            // 尝试翻译文本属性
            var type = control.GetType();
            // Text is in this list, so any tooltip-named control whose visible Text is a
            // translations key is also changed.
            string[] textPropertyNames = new string[]
            {
                "ToolTipText", "ToolTip", "HelpText", "StatusText", "Description", 
                "Text", "Caption", "Message", "Content", "DisplayText"
            };

            foreach (var propName in textPropertyNames)
            {
                var prop = type.GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Both a getter and a setter are required, and unlike
                // TranslateDropdownControlTooltipText no entry is added to originalTexts.
                if (prop != null && prop.CanRead && prop.CanWrite)
                {
                    var value = prop.GetValue(control) as string;
                    if (!string.IsNullOrEmpty(value) && translations.ContainsKey(value))
                    {
                        var translated = translations[value];
                        prop.SetValue(control, translated);
                        WriteLog($"强制刷新工具提示属性 {propName}: {value} -> {translated}");
                    }
                }
            }

            // 强制重绘
            control.BeginInvoke(new Action(() =>
            {
                // The repaint runs later on the control's UI thread; it is queued even if no
                // property changed.
                try
                {
                    control.Invalidate();
                    control.Refresh();
                }
                catch (Exception ex)
                {
                    WriteLog($"刷新工具提示控件失败: {ex.Message}");
                }
            }));
        }
        catch (Exception ex)
        {
            WriteLog($"强制刷新工具提示控件失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 强制刷新ToolStrip项工具提示
    /// </summary>
    private static void ForceRefreshToolStripItemTooltip(ToolStripItem item)
    {
        try
        {
            if (item == null) return;

            WriteLog($"强制刷新ToolStripItem工具提示: {item.GetType().Name}");

            // 尝试翻译文本属性
            var type = item.GetType();
            // ToolStripItem has no BeginInvoke, so unlike the control variant no repaint is queued
            // here.
            string[] textPropertyNames = new string[]
            {
                "ToolTipText", "ToolTip", "HelpText", "StatusText", "Description", 
                "Text", "Caption", "Message", "Content", "DisplayText"
            };

            // This uses the same name list and the same exact-match rule as
            // ForceRefreshTooltipControl.
            foreach (var propName in textPropertyNames)
            {
                var prop = type.GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (prop != null && prop.CanRead && prop.CanWrite)
                {
                    var value = prop.GetValue(item) as string;
                    if (!string.IsNullOrEmpty(value) && translations.ContainsKey(value))
                    {
                        var translated = translations[value];
                        prop.SetValue(item, translated);
                        WriteLog($"强制刷新ToolStripItem工具提示属性 {propName}: {value} -> {translated}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"强制刷新ToolStripItem工具提示失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 强制翻译工具提示窗体
    /// </summary>
    private static void ForceTranslateTooltipForm(Form form)
    {
        try
        {
            if (form == null) return;

            WriteLog($"强制翻译工具提示窗体: {form.GetType().Name}");

            // 获取窗体类型
            var type = form.GetType();

            // 尝试翻译文本属性
            string[] textPropertyNames = new string[]
            {
                "TT_Text", "TT_Title", "Text", "Caption", "Description", 
                "ToolTipText", "HelpText", "ToolTip", "StatusText", "Message", 
                "Content", "DisplayText", "LabelText"
            };

            // This flag is set by the first replaced property or field and gates the repaint
            // below, so a form with no match is not invalidated.
            bool translated = false;

            foreach (var propName in textPropertyNames)
            {
                var prop = type.GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (prop != null && prop.CanWrite)
                {
                    var currentValue = prop.GetValue(form) as string;
                    if (!string.IsNullOrEmpty(currentValue))
                    {
                        // Every non-empty candidate is logged even when it has no match, which
                        // records the raw strings the form holds.
                        WriteLog($"检查工具提示属性 {propName}: '{currentValue}'");

                        if (translations.TryGetValue(currentValue, out string translatedText))
                        {
                            prop.SetValue(form, translatedText);
                            translated = true;
                            WriteLog($"强制翻译工具提示属性 {propName}: {currentValue} -> {translatedText}");
                        }
                    }
                }
            }

            // 尝试翻译字段
            var fields = type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (var field in fields)
            {
                // Compared with TranslateDropdownControlTooltips, this filter adds 'text',
                // 'message' and 'content' and drops 'description', 'help' and 'caption'; a field
                // such as m_text passes.
                if (field.FieldType == typeof(string) && 
                    (field.Name.ToLower().Contains("tooltip") || field.Name.ToLower().Contains("tip") || 
                     field.Name.ToLower().Contains("text") || field.Name.ToLower().Contains("message") ||
                     field.Name.ToLower().Contains("content")))
                {
                    try
                    {
                        var currentValue = field.GetValue(form) as string;
                        if (!string.IsNullOrEmpty(currentValue))
                        {
                            WriteLog($"检查工具提示字段 {field.Name}: '{currentValue}'");

                            if (translations.TryGetValue(currentValue, out string translatedText))
                            {
                                field.SetValue(form, translatedText);
                                translated = true;
                                WriteLog($"强制翻译工具提示字段 {field.Name}: {currentValue} -> {translatedText}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog($"强制翻译工具提示字段 {field.Name}失败: {ex.Message}");
                    }
                }
            }

            // 强制刷新
            if (translated)
            {
                // The repaint is posted only when something changed. Its exceptions are caught
                // inside the lambda because the outer try has already returned by the time it
                // runs.
                form.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        form.Invalidate();
                        form.Refresh();
                        WriteLog($"工具提示窗体强制翻译完成并已刷新");
                    }
                    catch (Exception ex)
                    {
                        WriteLog($"刷新工具提示窗体失败: {ex.Message}");
                    }
                }));
            }
        }
        catch (Exception ex)
        {
            WriteLog($"强制翻译工具提示窗体失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 直接拦截下拉菜单工具提示显示（无需事件订阅）
    /// </summary>
    private static void InterceptDropdownTooltipTexts()
    {
        try
        {
            WriteLog("=== 开始直接拦截下拉菜单工具提示文本 ===");
            
            // 获取所有可能的工具提示控件
            var editor = Instances.DocumentEditor;
            // Without an editor there is no tree to walk, so the method returns early.
            if (editor == null) return;
            
            // 递归查找并翻译所有工具提示控件
            FindAndTranslateDropdownTooltipTextsRecursive(editor);
            
            WriteLog("=== 直接拦截下拉菜单工具提示文本完成 ===");
        }
        catch (Exception ex)
        {
            WriteLog($"直接拦截下拉菜单工具提示文本失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 递归查找并翻译下拉菜单工具提示文本
    /// </summary>
    private static void FindAndTranslateDropdownTooltipTextsRecursive(Control control)
    {
        try
        {
            if (control == null) return;

            // 处理当前控件的工具提示
            TranslateDropdownControlTooltipText(control);

            // 递归处理子控件
            foreach (Control child in control.Controls)
            {
                // The walk is pre-order: this control first, then its children, then any drop-down
                // Items.
                FindAndTranslateDropdownTooltipTextsRecursive(child);
            }

            // 处理ToolStrip项
            if (control is ToolStripDropDown dropDown)
            {
                foreach (ToolStripItem item in dropDown.Items)
                {
                    // Drop-down Items are not in Controls, so they go through the ToolStripItem
                    // routine instead.
                    TranslateToolStripItemTooltipText(item);
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"递归查找下拉菜单工具提示文本失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 翻译下拉菜单控件工具提示文本
    /// </summary>
    private static void TranslateDropdownControlTooltipText(Control control)
    {
        try
        {
            if (control == null) return;

            var type = control.GetType();

            // 尝试翻译文本属性
            string[] textPropertyNames = new string[]
            {
                "ToolTipText", "ToolTip", "Description", "HelpText", "StatusText", 
                "Caption", "Text", "Message", "Content", "DisplayText", "LabelText", "Title"
            };

            // This list adds Message, Content, DisplayText, LabelText and Title to the names used
            // by TranslateDropdownControlTooltips, and includes Text, so a plain label whose
            // caption is a translations key is rewritten too.
            foreach (var propName in textPropertyNames)
            {
                var prop = type.GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (prop != null && prop.CanWrite)
                {
                    var currentValue = prop.GetValue(control) as string;
                    if (!string.IsNullOrEmpty(currentValue))
                    {
                        if (translations.TryGetValue(currentValue, out string translatedText))
                        {
                            // This method and TranslateDropdownControlTooltips share
                            // originalTexts, so whichever of them first replaces text on a control
                            // records its value.
                            if (!originalTexts.ContainsKey(control))
                            {
                                originalTexts[control] = currentValue;
                            }
                            prop.SetValue(control, translatedText);
                            WriteLog($"直接翻译下拉菜单控件{propName}属性: {currentValue} -> {translatedText}");
                        }
                    }
                }
            }

            // 尝试翻译字段
            var fields = type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (var field in fields)
            {
                // This adds 'message' and 'content' to the field keywords of
                // TranslateDropdownControlTooltips.
                if (field.FieldType == typeof(string) && 
                    (field.Name.ToLower().Contains("tooltip") || field.Name.ToLower().Contains("tip") || 
                     field.Name.ToLower().Contains("description") || field.Name.ToLower().Contains("help") ||
                     field.Name.ToLower().Contains("caption") || field.Name.ToLower().Contains("message") ||
                     field.Name.ToLower().Contains("content")))
                {
                    try
                    {
                        var currentValue = field.GetValue(control) as string;
                        if (!string.IsNullOrEmpty(currentValue))
                        {
                            if (translations.TryGetValue(currentValue, out string translatedText))
                            {
                                if (!originalTexts.ContainsKey(control))
                                {
                                    originalTexts[control] = currentValue;
                                }
                                field.SetValue(control, translatedText);
                                WriteLog($"直接翻译下拉菜单控件字段{field.Name}: {currentValue} -> {translatedText}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog($"直接翻译下拉菜单控件字段{field.Name}失败: {ex.Message}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"翻译下拉菜单控件工具提示文本失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 强制拦截工具提示显示事件
    /// </summary>
    private static void ForceInterceptTooltipDisplayEvents()
    {
        try
        {
            WriteLog("=== 开始强制拦截工具提示显示事件 ===");
            
            var editor = Instances.DocumentEditor;
            if (editor == null) return;
            
            // 递归查找并拦截所有工具提示事件
            ForceInterceptTooltipEventsRecursive(editor);
            
            WriteLog("=== 强制拦截工具提示显示事件完成 ===");
        }
        catch (Exception ex)
        {
            WriteLog($"强制拦截工具提示显示事件失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 递归强制拦截工具提示事件
    /// </summary>
    private static void ForceInterceptTooltipEventsRecursive(Control control)
    {
        try
        {
            if (control == null) return;

            // 处理当前控件的工具提示事件
            ForceInterceptControlTooltipEvents(control);

            // 递归处理子控件
            foreach (Control child in control.Controls)
            {
                // Each level has its own try, so a failure in one child's subtree does not stop
                // the others.
                ForceInterceptTooltipEventsRecursive(child);
            }

            // 处理ToolStrip项
            if (control is ToolStripDropDown dropDown)
            {
                foreach (ToolStripItem item in dropDown.Items)
                {
                    ForceInterceptToolStripItemTooltipEvents(item);
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"递归强制拦截工具提示事件失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 强制拦截控件工具提示事件
    /// </summary>
    private static void ForceInterceptControlTooltipEvents(Control control)
    {
        try
        {
            if (control == null) return;

            // 获取所有事件
            var type = control.GetType();
            // NonPublic also returns non-public events declared on the runtime type; the filter
            // below is a lower-cased substring test on the event name.
            var events = type.GetEvents(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            
            foreach (var evt in events)
            {
                var eventName = evt.Name.ToLower();
                // Because 'mouse' is a keyword, ordinary Control events such as MouseMove,
                // MouseDown and MouseEnter all match, so most controls produce several log lines
                // here.
                if (eventName.Contains("tooltip") || eventName.Contains("tip") || 
                    eventName.Contains("help") || eventName.Contains("mouse") || 
                    eventName.Contains("hover"))
                {
                    WriteLog($"拦截控件工具提示事件: {type.Name}.{evt.Name}");
                    ForceInterceptEvent(control, evt);
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"强制拦截控件工具提示事件失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 强制拦截ToolStripItem工具提示事件
    /// </summary>
    private static void ForceInterceptToolStripItemTooltipEvents(ToolStripItem item)
    {
        try
        {
            if (item == null) return;

            var type = item.GetType();
            var events = type.GetEvents(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            
            foreach (var evt in events)
            {
                var eventName = evt.Name.ToLower();
                // This uses the same keywords as the control variant; ToolStripItem events such as
                // MouseEnter and MouseHover match through 'mouse' or 'hover'.
                if (eventName.Contains("tooltip") || eventName.Contains("tip") || 
                    eventName.Contains("help") || eventName.Contains("mouse") || 
                    eventName.Contains("hover"))
                {
                    WriteLog($"拦截ToolStripItem工具提示事件: {type.Name}.{evt.Name}");
                    ForceInterceptEvent(item, evt);
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"强制拦截ToolStripItem工具提示事件失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 强制拦截事件
    /// </summary>
    private static void ForceInterceptEvent(object target, EventInfo evt)
    {
        try
        {
            WriteLog($"尝试拦截事件: {evt.Name}");
        }
        catch (Exception ex)
        {
            WriteLog($"强制拦截事件失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 强制覆盖所有可见的工具提示
    /// </summary>
    private static void ForceOverrideAllVisibleTooltips()
    {
        try
        {
            WriteLog("=== 开始强制覆盖所有可见的工具提示 ===");
            
            // 处理所有可见的工具提示窗体
            foreach (Form openForm in Application.OpenForms)
            {
                // This uses the same visibility and IsTooltipForm test as
                // ForceInterceptDropdownTooltips, but each form is processed during the
                // enumeration instead of being collected first.
                if (openForm != null && openForm.Visible && IsTooltipForm(openForm))
                {
                    ForceOverrideTooltipForm(openForm);
                }
            }
            
            // 使用Windows API强制覆盖所有工具提示窗口
            var hwndList = GetTopLevelWindows();
            // This repeats the native window pass of ForceInterceptWindowsTooltips, but logs only
            // windows whose text is actually replaced.
            foreach (var hwnd in hwndList)
            {
                try
                {
                    var className = GetClassName(hwnd);
                    var windowText = GetWindowText(hwnd);
                    
                    if (IsTooltipWindow(className, windowText))
                    {
                        ForceOverrideTooltipWindow(hwnd, windowText);
                    }
                }
                catch (Exception ex)
                {
                    WriteLog($"覆盖工具提示窗口失败: {ex.Message}");
                }
            }
            
            // 强制刷新并覆盖Grasshopper的工具提示
            var editor = Instances.DocumentEditor;
            // The control tree pass needs an editor; the form and window passes above run
            // regardless.
            if (editor != null)
            {
                ForceOverrideAllControlsRecursive(editor);
            }
            
            WriteLog("=== 强制覆盖所有可见的工具提示完成 ===");
        }
        catch (Exception ex)
        {
            WriteLog($"强制覆盖所有可见的工具提示失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 强制覆盖工具提示窗体
    /// </summary>
    private static void ForceOverrideTooltipForm(Form form)
    {
        try
        {
            if (form == null) return;

            WriteLog($"强制覆盖工具提示窗体: {form.GetType().Name}");

            var type = form.GetType();

            // 尝试翻译文本属性
            string[] textPropertyNames = new string[]
            {
                "TT_Text", "TT_Title", "Text", "Caption", "Description", 
                "ToolTipText", "HelpText", "ToolTip", "StatusText", "Message", 
                "Content", "DisplayText", "LabelText"
            };

            // Unlike ForceTranslateTooltipForm, this requires a getter, logs only matches, and
            // queues a repaint whether or not anything changed.
            foreach (var propName in textPropertyNames)
            {
                var prop = type.GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (prop != null && prop.CanRead && prop.CanWrite)
                {
                    var currentValue = prop.GetValue(form) as string;
                    if (!string.IsNullOrEmpty(currentValue) && translations.ContainsKey(currentValue))
                    {
                        var translatedText = translations[currentValue];
                        prop.SetValue(form, translatedText);
                        WriteLog($"强制覆盖工具提示窗体属性 {propName}: {currentValue} -> {translatedText}");
                    }
                }
            }

            // 尝试翻译字段
            var fields = type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (var field in fields)
            {
                if (field.FieldType == typeof(string) && 
                    (field.Name.ToLower().Contains("tooltip") || field.Name.ToLower().Contains("tip") || 
                     field.Name.ToLower().Contains("text") || field.Name.ToLower().Contains("message") ||
                     field.Name.ToLower().Contains("content")))
                {
                    // Each field has its own try, so one failing field is logged while the rest of
                    // the form is still scanned.
                    try
                    {
                        var currentValue = field.GetValue(form) as string;
                        if (!string.IsNullOrEmpty(currentValue) && translations.ContainsKey(currentValue))
                        {
                            var translatedText = translations[currentValue];
                            field.SetValue(form, translatedText);
                            WriteLog($"强制覆盖工具提示窗体字段 {field.Name}: {currentValue} -> {translatedText}");
                        }
                    }
                    catch (Exception ex)
                    {
                        WriteLog($"强制覆盖工具提示窗体字段 {field.Name}失败: {ex.Message}");
                    }
                }
            }

            // 强制刷新
            form.BeginInvoke(new Action(() =>
            {
                // This runs on the form's UI thread after the method has returned, so it has its
                // own catch.
                try
                {
                    form.Invalidate();
                    form.Refresh();
                }
                catch (Exception ex)
                {
                    WriteLog($"刷新工具提示窗体失败: {ex.Message}");
                }
            }));
        }
        catch (Exception ex)
        {
            WriteLog($"强制覆盖工具提示窗体失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 强制覆盖工具提示窗口
    /// </summary>
    private static void ForceOverrideTooltipWindow(IntPtr hwnd, string windowText)
    {
        try
        {
            // windowText is the caption the caller read, not read again here, so the lookup uses
            // the value from that earlier read.
            if (!string.IsNullOrEmpty(windowText) && translations.ContainsKey(windowText))
            {
                var translatedText = translations[windowText];
                WriteLog($"强制覆盖工具提示窗口: {windowText} -> {translatedText}");
                SetWindowText(hwnd, translatedText);
            }
        }
        catch (Exception ex)
        {
            WriteLog($"强制覆盖工具提示窗口失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 强制覆盖所有控件（递归）
    /// </summary>
    private static void ForceOverrideAllControlsRecursive(Control control)
    {
        try
        {
            // The walk visits the control itself, then each child, then a drop-down's direct
            // Items, and each level has its own try.
            if (control == null) return;

            // 处理当前控件
            ForceOverrideControlTooltip(control);

            // 递归处理子控件
            foreach (Control child in control.Controls)
            {
                ForceOverrideAllControlsRecursive(child);
            }

            // 处理ToolStrip项
            if (control is ToolStripDropDown dropDown)
            {
                foreach (ToolStripItem item in dropDown.Items)
                {
                    ForceOverrideToolStripItemTooltip(item);
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"递归强制覆盖所有控件失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 强制覆盖控件工具提示
    /// </summary>
    private static void ForceOverrideControlTooltip(Control control)
    {
        try
        {
            if (control == null) return;

            var type = control.GetType();

            // 尝试翻译文本属性
            string[] textPropertyNames = new string[]
            {
                "ToolTipText", "ToolTip", "HelpText", "StatusText", "Description", 
                "Text", "Caption", "Message", "Content", "DisplayText"
            };

            foreach (var propName in textPropertyNames)
            {
                var prop = type.GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (prop != null && prop.CanRead && prop.CanWrite)
                {
                    var currentValue = prop.GetValue(control) as string;
                    if (!string.IsNullOrEmpty(currentValue) && translations.ContainsKey(currentValue))
                    {
                        var translatedText = translations[currentValue];
                        prop.SetValue(control, translatedText);
                        WriteLog($"强制覆盖控件工具提示属性 {propName}: {currentValue} -> {translatedText}");
                    }
                }
            }

            // 强制刷新
            control.BeginInvoke(new Action(() =>
            {
                // A repaint is posted for every control visited, changed or not, so walking the
                // editor queues one callback per control in the tree.
                try
                {
                    control.Invalidate();
                    control.Refresh();
                }
                catch (Exception ex)
                {
                    WriteLog($"刷新控件失败: {ex.Message}");
                }
            }));
        }
        catch (Exception ex)
        {
            WriteLog($"强制覆盖控件工具提示失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 强制覆盖ToolStripItem工具提示
    /// </summary>
    private static void ForceOverrideToolStripItemTooltip(ToolStripItem item)
    {
        try
        {
            if (item == null) return;

            var type = item.GetType();

            // 尝试翻译文本属性
            string[] textPropertyNames = new string[]
            {
                "ToolTipText", "ToolTip", "HelpText", "StatusText", "Description", 
                "Text", "Caption", "Message", "Content", "DisplayText"
            };

            // This uses the same list and exact-match rule as ForceOverrideControlTooltip, without
            // a repaint because ToolStripItem has no BeginInvoke.
            foreach (var propName in textPropertyNames)
            {
                var prop = type.GetProperty(propName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (prop != null && prop.CanRead && prop.CanWrite)
                {
                    var currentValue = prop.GetValue(item) as string;
                    if (!string.IsNullOrEmpty(currentValue) && translations.ContainsKey(currentValue))
                    {
                        var translatedText = translations[currentValue];
                        prop.SetValue(item, translatedText);
                        WriteLog($"强制覆盖ToolStripItem工具提示属性 {propName}: {currentValue} -> {translatedText}");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"强制覆盖ToolStripItem工具提示失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 专门翻译组件库分组标签（NameSpace/TabPanel处的组件分组）
    /// </summary>
    private static void TranslateComponentLibraryGroups()
    {
        try
        {
            WriteLog("=== 开始翻译组件库分组标签 ===");

            // 获取文档编辑器
            var editor = Instances.DocumentEditor;
            if (editor == null) return;

            // 递归查找并翻译组件库分组控件
            FindAndTranslateComponentLibraryGroupsRecursive(editor);

            // 修复标题控件上的双重英文问题（Browser | Surface 这类）
            FixDuplicateEnglishLabels();

            // 修复底部TabPanel属性中双重英文（Browser | Surface）
            try
            {
                // OfType filters only the editor's direct children, so GH_Ribbon controls nested
                // deeper in the tree are not found.
                var ribbons = editor.Controls.OfType<Grasshopper.GUI.Ribbon.GH_Ribbon>().ToList();
                foreach (var ribbon in ribbons)
                {
                    // m_panel is read through non-public reflection; a ribbon whose type lacks the
                    // field, or whose field is null, is skipped.
                    var panelField = ribbon.GetType().GetField("m_panel", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (panelField == null) continue;
                    var panel = panelField.GetValue(ribbon);
                    if (panel == null) continue;

                    var panelType = panel.GetType();
                    // 字符串属性中以 " | " 分隔超过两段时，只保留前两段
                    var panelProps = panelType.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    // Every readable and writable string property of the panel is examined, not
                    // one known label property, so any of them that holds the separator can be
                    // trimmed.
                    foreach (var property in panelProps)
                    {
                        if (property.PropertyType == typeof(string) && property.CanRead && property.CanWrite)
                        {
                            var val = property.GetValue(panel) as string;
                            // Empty values and values without the separator are left untouched.
                            if (!string.IsNullOrEmpty(val) && val.Contains(BilingualSeparator))
                            {
                                var parts = val.Split(new[] { BilingualSeparator }, StringSplitOptions.None);
                                // With S standing for BilingualSeparator, 'A S B S C' splits into
                                // three parts and becomes 'A S B', while 'A S B' has two parts and
                                // stays. None keeps empty parts, so 'A S S B' splits into A, empty
                                // and B, and becomes 'A S'.
                                if (parts.Length > 2)
                                {
                                    var newVal = parts[0] + BilingualSeparator + parts[1]; // 保留前两段，移除后续段
                                    property.SetValue(panel, newVal);
                                    WriteLog($"已修复TabPanel属性 {property.Name} 双重英文: {val} -> {newVal}");
                                }
                            }
                        }
                    }

                    // 强制刷新
                    typeof(Control).GetMethod("Invalidate", new Type[] { })?.Invoke(ribbon, null);
                    // The parameterless Invalidate and Refresh are found on Control through an
                    // empty Type array and invoked by reflection; the ?. skips the call if a
                    // method is not found.
                    typeof(Control).GetMethod("Refresh", new Type[] { })?.Invoke(ribbon, null);
                }
            }
            catch (Exception ex)
            {
                // A failure in the trimming block is logged on its own, so the completion line
                // below still runs.
                WriteLog($"修复TabPanel底部标签失败: {ex.Message}");
            }

            WriteLog("=== 组件库分组标签翻译完成 ===");
        }
        catch (Exception ex)
        {
            WriteLog($"翻译组件库分组标签失败: {ex.Message}");
        }
    }
}
