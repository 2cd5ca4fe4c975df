/*
 * Rewrites visible Grasshopper interface text in place by looking up each current string in the
 * shared translations map and writing back any match. Finder methods walk WinForms control trees
 * depth-first and pick candidates by lowercase substrings of type or field names. Override and
 * translate methods then set Text and, through reflection, any readable and writable string member
 * whose value is a key. Form and ToolTip translations first record the untouched value in
 * originalTexts, keyed by the object. Each method catches and logs its own exceptions, so one
 * failing subtree leaves its siblings running.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Ribbon;
using System.Net.Http;
using System.Collections.Generic;
using Grasshopper.Kernel.Components;
using Grasshopper.Plugin;
using System.Net.NetworkInformation;
using System.Management;
using System.Linq;

public partial class GHChineseMenu : GH_AssemblyPriority
{
    /// <summary>
    /// 递归查找工具提示相关控件
    /// </summary>
    private void FindTooltipControlsRecursive(Control parent, List<Control> tooltips)
    {
        // The walk is depth-first and pre-order: the parent is tested before its children, so the
        // list holds controls in tree order. An exception at one node is caught here. That drops
        // the node's remaining children, but the caller's loop goes on with the node's siblings.
        try
        {
            // 检查当前控件是否是工具提示
            if (IsTooltipControl(parent))
            {
                // Every level of the recursion adds to the same list instance, so results
                // accumulate in the list the caller passed in, including anything it already held.
                tooltips.Add(parent);
            }

            // 递归检查子控件
            foreach (Control child in parent.Controls)
            {
                FindTooltipControlsRecursive(child, tooltips);
            }
        }
        catch (Exception ex)
        {
            WriteLog($"递归查找工具提示控件失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 判断是否是工具提示控件
    /// </summary>
    private bool IsTooltipControl(Control control)
    {
        try
        {
            // A null control is rejected before any type or text inspection.
            if (control == null) return false;

            // 检查控件类型名称是否包含tooltip相关字符串
            string typeName = control.GetType().Name.ToLower();
            // FullName can be null, so it is replaced with an empty string to keep the Contains
            // checks from throwing. Because "tip" is a substring of "tooltip", any name containing
            // "tip" matches. For example, a type named "StatusTipLabel" lowercases to
            // "statustiplabel" and passes. A control also qualifies when its Text contains one of
            // three literal phrases, and that check is case-sensitive.
            string fullTypeName = control.GetType().FullName?.ToLower() ?? "";

            // 检查是否是典型的工具提示控件类型
            return typeName.Contains("tooltip") ||
                   typeName.Contains("tip") ||
                   typeName.Contains("help") ||
                   fullTypeName.Contains("tooltip") ||
                   fullTypeName.Contains("tip") ||
                   fullTypeName.Contains("help") ||
                   control.Text?.Contains("Contains a collection") == true ||
                   control.Text?.Contains("Circle") == true ||
                   control.Text?.Contains("Curve") == true;
        }
        catch
        {
            // Any exception raised during the test, such as one from reading Text, classifies the
            // control as not a tooltip instead of aborting the walk.
            return false;
        }
    }

    /// <summary>
    /// 覆盖工具提示的文本
    /// </summary>
    private void OverrideTooltipText(Control tooltip)
    {
        try
        {
            // A null tooltip is ignored, so callers can pass unchecked values.
            if (tooltip == null) return;

            // 直接设置控件文本
            if (!string.IsNullOrEmpty(tooltip.Text))
            {
                // The lookup is an exact match on the whole current string. A text that differs
                // from a key only by case or whitespace stays unchanged.
                if (translations.TryGetValue(tooltip.Text, out string translatedText))
                {
                    tooltip.Text = translatedText;
                    // Invalidate marks the control for repaint, and Refresh repaints it
                    // synchronously, so the new text shows at once.
                    tooltip.Invalidate();
                    tooltip.Refresh();
                }
            }

            // 尝试通过反射设置所有可能的文本属性
            var properties = tooltip.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // The properties come from the runtime type with both public and non-public instance
            // flags, which includes Text again. Text may already hold the translated value by
            // then, so it changes a second time only if that value is itself a key. Private
            // properties declared on base classes are not returned by this lookup.
            foreach (var prop in properties)
            {
                // Only properties with both a getter and a setter of exact type string qualify. A
                // string-typed indexer also passes this filter. Its GetValue without index
                // arguments throws, and the empty catch below absorbs that.
                if (prop.CanRead && prop.CanWrite && prop.PropertyType == typeof(string))
                {
                    try
                    {
                        string currentValue = (string)prop.GetValue(tooltip);
                        if (!string.IsNullOrEmpty(currentValue) && translations.TryGetValue(currentValue, out string translatedValue))
                        {
                            // SetValue runs the property's own setter, just as a normal assignment
                            // would.
                            prop.SetValue(tooltip, translatedValue);
                        }
                    }
                    catch
                    {
                        // 忽略反射错误
                    }
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"覆盖工具提示文本失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 强制覆盖组件库显示
    /// </summary>
    private void OverrideComponentLibraryDisplay()
    {
        // Starts from the document editor and translates every control that
        // IsComponentLibraryControl accepts. When the editor is null, the pass does nothing.
        try
        {
            // 查找并覆盖组件库相关的控件
            Control parent = Grasshopper.Instances.DocumentEditor;
            if (parent != null)
            {
                // The full list is built before any text changes, so renaming a control cannot
                // change which controls this pass visits.
                var libraryControls = FindComponentLibraryControls(parent);
                foreach (var control in libraryControls)
                {
                    // A parent and its children can both match, and each is processed on its own
                    // with its own lookups.
                    OverrideComponentLibraryControl(control);
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"覆盖组件库显示失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 查找组件库相关控件
    /// </summary>
    private List<Control> FindComponentLibraryControls(Control parent)
    {
        // An empty list, never null, comes back when nothing matches or the walk fails at the
        // root, so callers can iterate without a check.
        List<Control> controls = new List<Control>();
        try
        {
            FindComponentLibraryControlsRecursive(parent, controls);
        }
        catch (Exception ex)
        {
            WriteLog($"查找组件库控件失败: {ex.Message}");
        }
        return controls;
    }

    /// <summary>
    /// 递归查找组件库控件
    /// </summary>
    private void FindComponentLibraryControlsRecursive(Control parent, List<Control> controls)
    {
        // This is the same pre-order walk as FindTooltipControlsRecursive, filtered by
        // IsComponentLibraryControl instead.
        try
        {
            // 检查当前控件是否是组件库相关控件
            if (IsComponentLibraryControl(parent))
            {
                controls.Add(parent);
            }

            // 递归检查子控件
            foreach (Control child in parent.Controls)
            {
                FindComponentLibraryControlsRecursive(child, controls);
            }
        }
        catch (Exception ex)
        {
            WriteLog($"递归查找组件库控件失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 判断是否是组件库相关控件
    /// </summary>
    private bool IsComponentLibraryControl(Control control)
    {
        try
        {
            // A null control is not a library control.
            if (control == null) return false;

            // 检查控件类型名称是否包含组件库相关字符串
            string typeName = control.GetType().Name.ToLower();
            // Matching is by lowercase substring, so generic layout containers are included along
            // with ribbon controls. For example, "TableLayoutPanel" becomes "tablelayoutpanel",
            // which matches both "tab" (inside "table") and "panel".
            string fullTypeName = control.GetType().FullName?.ToLower() ?? "";

            // 检查是否是典型的组件库控件类型
            return typeName.Contains("ribbon") ||
                   typeName.Contains("toolbar") ||
                   typeName.Contains("panel") ||
                   typeName.Contains("tab") ||
                   fullTypeName.Contains("ribbon") ||
                   fullTypeName.Contains("toolbar") ||
                   fullTypeName.Contains("panel") ||
                   fullTypeName.Contains("tab");
        }
        catch
        {
            // A failure while reading the type counts as no match, so the walk continues.
            return false;
        }
    }

    /// <summary>
    /// 覆盖组件库控件
    /// </summary>
    private void OverrideComponentLibraryControl(Control control)
    {
        try
        {
            // A null control is skipped without logging.
            if (control == null) return;

            // 直接设置控件文本
            if (!string.IsNullOrEmpty(control.Text))
            {
                // This is an exact whole-string lookup, as in OverrideTooltipText.
                if (translations.TryGetValue(control.Text, out string translatedText))
                {
                    control.Text = translatedText;
                    control.Invalidate();
                    control.Refresh();
                }
            }

            // 尝试通过反射设置所有可能的文本属性
            var properties = control.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // This reflective pass also reaches Text. By now Text may already hold the translated
            // value, so it changes again only if that value is itself a key.
            foreach (var prop in properties)
            {
                if (prop.CanRead && prop.CanWrite && prop.PropertyType == typeof(string))
                {
                    try
                    {
                        string currentValue = (string)prop.GetValue(control);
                        if (!string.IsNullOrEmpty(currentValue) && translations.TryGetValue(currentValue, out string translatedValue))
                        {
                            prop.SetValue(control, translatedValue);
                        }
                    }
                    catch
                    {
                        // 忽略反射错误
                    }
                }
            }

            // 特殊处理按钮控件
            if (control is Button button && !string.IsNullOrEmpty(button.Text))
            {
                // The button's Text has already gone through the direct and reflective passes
                // above. This lookup uses whatever Text holds now and only changes it if that
                // value is itself a key.
                if (translations.TryGetValue(button.Text, out string translatedText))
                {
                    button.Text = translatedText;
                    button.Invalidate();
                    button.Refresh();
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"覆盖组件库控件失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 覆盖工具提示管理器
    /// </summary>
    private void OverrideTooltipManager(Control parent)
    {
        // Scans the parent's public and non-public instance fields declared on its runtime type,
        // passes each non-null tooltip-like value to OverrideTooltipManagerObject, and then
        // repeats for every child control.
        try
        {
            // 查找所有工具提示相关的字段
            var fields = parent.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            foreach (var field in fields)
            {
                if (IsTooltipRelatedField(field))
                {
                    // The object stored in the field is what gets modified. Its own string members
                    // are rewritten, while the field keeps pointing at the same object.
                    object fieldValue = field.GetValue(parent);
                    if (fieldValue != null)
                    {
                        // 递归覆盖工具提示管理器
                        OverrideTooltipManagerObject(fieldValue);
                    }
                }
            }

            // 递归检查子控件
            foreach (Control child in parent.Controls)
            {
                // The recursion covers the whole subtree. An exception at one node skips only that
                // node's remaining fields and children.
                OverrideTooltipManager(child);
            }
        }
        catch (Exception ex)
        {
            WriteLog($"覆盖工具提示管理器失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 判断是否是工具提示相关字段
    /// </summary>
    private bool IsTooltipRelatedField(System.Reflection.FieldInfo field)
    {
        // Matching uses only the field name and the type name, never the actual runtime value. For
        // example, "helpProvider" matches on "help", and a field named "stipple" also matches
        // because it contains "tip".
        string fieldName = field.Name.ToLower();
        string fieldType = field.FieldType.Name.ToLower();

        return fieldName.Contains("tooltip") ||
               fieldName.Contains("tip") ||
               fieldName.Contains("help") ||
               fieldType.Contains("tooltip") ||
               fieldType.Contains("tip") ||
               fieldType.Contains("help");
    }

    /// <summary>
    /// 覆盖工具提示管理器对象
    /// </summary>
    private void OverrideTooltipManagerObject(object tooltipManager)
    {
        // Rewrites both the string properties and the string fields of the given object. Unlike
        // the control overrides, it requests no invalidation or repaint.
        try
        {
            // A null manager is ignored.
            if (tooltipManager == null) return;

            Type type = tooltipManager.GetType();

            // 修改工具提示管理器的显示方式
            var properties = type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // Only readable and writable properties of exact type string are considered. Failures
            // on single properties, such as string indexers, are swallowed so the loop continues.
            foreach (var prop in properties)
            {
                if (prop.CanRead && prop.CanWrite && prop.PropertyType == typeof(string))
                {
                    try
                    {
                        string currentValue = (string)prop.GetValue(tooltipManager);
                        if (!string.IsNullOrEmpty(currentValue) && translations.TryGetValue(currentValue, out string translatedValue))
                        {
                            prop.SetValue(tooltipManager, translatedValue);
                        }
                    }
                    catch
                    {
                        // 忽略反射错误
                    }
                }
            }

            // 查找并修改所有字符串字段
            var fields = type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // Fields are handled after properties. A field that backs a property translated just
            // above is therefore looked up with the translated value, and it changes only if that
            // value is a key.
            foreach (var field in fields)
            {
                // Only fields of exact type string are touched. Fields of other types, including
                // string collections, are left alone.
                if (field.FieldType == typeof(string))
                {
                    try
                    {
                        string currentValue = (string)field.GetValue(tooltipManager);
                        if (!string.IsNullOrEmpty(currentValue) && translations.TryGetValue(currentValue, out string translatedValue))
                        {
                            // This writes the field directly and bypasses any property setter and
                            // whatever side effects that setter has.
                            field.SetValue(tooltipManager, translatedValue);
                        }
                    }
                    catch
                    {
                        // 忽略反射错误
                    }
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"覆盖工具提示管理器对象失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 覆盖Ribbon工具提示
    /// </summary>
    private void OverrideRibbonTooltips(Control parent)
    {
        // Looks only among the direct children of parent and takes the first GH_Ribbon found. A
        // ribbon nested deeper is not found from this starting point.
        try
        {
            // 查找Ribbon控件
            var ribbonControl = parent.Controls.OfType<Grasshopper.GUI.Ribbon.GH_Ribbon>().FirstOrDefault();
            // When no direct child is a GH_Ribbon, nothing happens and the walk does not descend
            // further.
            if (ribbonControl != null)
            {
                // 修改Ribbon的工具提示属性
                OverrideRibbonTooltipProperties(ribbonControl);

                // 递归检查子控件
                foreach (Control child in ribbonControl.Controls)
                {
                    // Each child of the ribbon is in turn searched for a GH_Ribbon among its own
                    // children. The recursion therefore continues only below children that hold
                    // another ribbon.
                    OverrideRibbonTooltips(child);
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"覆盖Ribbon工具提示失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 覆盖Ribbon工具提示属性
    /// </summary>
    private void OverrideRibbonTooltipProperties(Control ribbon)
    {
        // Applies the same property-then-field rewrite as OverrideTooltipManagerObject to the
        // ribbon control itself, with exact-match lookups on each value.
        try
        {
            // 修改Ribbon的显示属性
            Type type = ribbon.GetType();

            // 查找并修改所有字符串属性
            var properties = type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            foreach (var prop in properties)
            {
                if (prop.CanRead && prop.CanWrite && prop.PropertyType == typeof(string))
                {
                    try
                    {
                        string currentValue = (string)prop.GetValue(ribbon);
                        if (!string.IsNullOrEmpty(currentValue) && translations.TryGetValue(currentValue, out string translatedValue))
                        {
                            prop.SetValue(ribbon, translatedValue);
                        }
                    }
                    catch
                    {
                        // 忽略反射错误
                    }
                }
            }

            // 查找并修改所有字符串字段
            var fields = type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            // String fields are handled after properties. A field behind an already translated
            // property is seen with its new value.
            foreach (var field in fields)
            {
                if (field.FieldType == typeof(string))
                {
                    try
                    {
                        string currentValue = (string)field.GetValue(ribbon);
                        if (!string.IsNullOrEmpty(currentValue) && translations.TryGetValue(currentValue, out string translatedValue))
                        {
                            field.SetValue(ribbon, translatedValue);
                        }
                    }
                    catch
                    {
                        // 忽略反射错误
                    }
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"覆盖Ribbon工具提示属性失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 强制刷新所有工具提示
    /// </summary>
    private static void ForceRefreshAllTooltips()
    {
        // Static, so it runs without an instance. It repaints the document editor first and then
        // walks every descendant.
        try
        {
            // 强制刷新整个Grasshopper界面
            var documentEditor = Grasshopper.Instances.DocumentEditor;
            if (documentEditor != null)
            {
                // 强制重绘
                documentEditor.Invalidate();
                // Refresh invalidates the control and its children and then updates synchronously.
                // Like any WinForms control call, it belongs on the UI thread.
                documentEditor.Refresh();

                // 递归刷新所有子控件
                ForceRefreshControls(documentEditor);
            }
        }
        catch (Exception ex)
        {
            WriteLog($"强制刷新所有工具提示失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 递归刷新控件
    /// </summary>
    private static void ForceRefreshControls(Control parent)
    {
        try
        {
            // Every control in the tree gets its own Invalidate and Refresh call. A tree of N
            // controls therefore produces N Refresh calls, on top of the child repaints each
            // Refresh already triggers.
            parent.Invalidate();
            parent.Refresh();

            foreach (Control child in parent.Controls)
            {
                // The children are refreshed after their parent, in collection order.
                ForceRefreshControls(child);
            }
        }
        catch (Exception ex)
        {
            WriteLog($"强制刷新控件失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 直接拦截Grasshopper工具提示
    /// </summary>
    private void InterceptGrasshopperTooltips()
    {
        // Runs three passes in order. The first handles open forms that look like Grasshopper
        // tooltips. The second handles ToolTip components under the first open form. The third
        // handles the tooltip manager found from the document editor. Each called method catches
        // its own errors, so a failure in one pass does not normally stop the next.
        try
        {
            // 拦截所有弹出窗口
            foreach (Form form in Application.OpenForms)
            {
                // Every open form is tested, and the test logs each one it examines.
                if (IsGrasshopperTooltip(form))
                {
                    TranslateGrasshopperTooltip(form);
                }
            }

            // 查找所有可能的工具提示控件
            FindAndTranslateAllTooltips();

            // 修改Grasshopper的工具提示显示逻辑
            ModifyGrasshopperTooltipDisplay();
        }
        catch (Exception ex)
        {
            WriteLog($"拦截Grasshopper工具提示失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 判断是否是Grasshopper工具提示 - 实例方法
    /// </summary>
    private bool IsGrasshopperTooltip(Form form)
    {
        // Delegates to the static version so that static code and instance code apply the same
        // test.
        return IsGrasshopperTooltipStatic(form);
    }

    /// <summary>
    /// 判断是否是Grasshopper工具提示 - 静态方法
    /// </summary>
    private static bool IsGrasshopperTooltipStatic(Form form)
    {
        // A null form is never a tooltip and is not logged.
        if (form == null) return false;

        string typeName = form.GetType().Name;
        string fullTypeName = form.GetType().FullName;
        string namespaceName = form.GetType().Namespace ?? "";

        // Each call writes two log entries: one describing the form here and one with the verdict
        // below.
        WriteLog($"检查窗体类型: {typeName}, 命名空间: {namespaceName}, 标题: '{form.Text}'");

        // 检查是否是Grasshopper工具提示
        bool isTooltip = typeName == "GH_ToolTipForm" ||
                        typeName.ToLower().Contains("tooltip") ||
                        typeName.ToLower().Contains("popup") ||
                        typeName.ToLower().Contains("balloon") ||
                        fullTypeName.ToLower().Contains("grasshopper") ||
                        fullTypeName.ToLower().Contains("gh_") ||
                        namespaceName.ToLower().Contains("grasshopper");

        // The test above is broad. A form passes on an exact type name of "GH_ToolTipForm", or
        // when its lowercased type name contains "tooltip", "popup" or "balloon". It also passes
        // whenever its full name or namespace contains "grasshopper" or "gh_". So any form
        // declared in a Grasshopper namespace is accepted whatever its purpose.
        WriteLog($"工具提示检测结果: {isTooltip} (类型: {typeName})");
        return isTooltip;
    }

    /// <summary>
    /// 翻译Grasshopper工具提示
    /// </summary>
    private void TranslateGrasshopperTooltip(Form form)
    {
        try
        {
            // 翻译窗口标题
            if (!string.IsNullOrEmpty(form.Text) && translations.TryGetValue(form.Text, out string translatedTitle))
            {
                // Only the first original is stored for each object. Later passes therefore never
                // replace the untranslated text with an already translated one.
                if (!originalTexts.ContainsKey(form))
                {
                    originalTexts[form] = form.Text;
                }
                form.Text = translatedTitle;
            }

            // 翻译所有子控件
            foreach (Control control in GetAllControls(form))
            {
                // GetAllControls puts the form itself first, so the form's Text, already
                // translated above, is looked up again. Its recorded original stays, because the
                // key already exists.
                if (!string.IsNullOrEmpty(control.Text) && translations.TryGetValue(control.Text, out string translatedText))
                {
                    if (!originalTexts.ContainsKey(control))
                    {
                        originalTexts[control] = control.Text;
                    }
                    control.Text = translatedText;
                }
            }

            // 强制刷新
            form.Invalidate();
            // Refresh on the form also invalidates its child controls, so this single call
            // repaints the whole translated tree.
            form.Refresh();
        }
        catch (Exception ex)
        {
            WriteLog($"翻译Grasshopper工具提示窗口失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 查找并翻译所有工具提示
    /// </summary>
    private void FindAndTranslateAllTooltips()
    {
        // Only the first entry of Application.OpenForms is searched. ToolTip components held by
        // other forms are not reached by this pass.
        try
        {
            // 查找所有ToolTip组件
            var mainForm = Application.OpenForms.OfType<Control>().FirstOrDefault();
            if (mainForm != null)
            {
                var tooltips = FindToolTipComponents(mainForm);
                foreach (var tooltip in tooltips)
                {
                    TranslateToolTip(tooltip);
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"查找和翻译所有工具提示失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 修改Grasshopper工具提示显示
    /// </summary>
    private void ModifyGrasshopperTooltipDisplay()
    {
        // Finds at most one tooltip manager, the first one found depth-first from the document
        // editor, and translates its Text, Title and Description.
        try
        {
            // 尝试修改Grasshopper的工具提示管理器
            var documentEditor = Grasshopper.Instances.DocumentEditor;
            if (documentEditor != null)
            {
                // 查找工具提示相关的字段和方法
                var tooltipManager = FindTooltipManager(documentEditor);
                if (tooltipManager != null)
                {
                    TranslateTooltipManager(tooltipManager);
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"修改Grasshopper工具提示显示失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 查找工具提示管理器
    /// </summary>
    private object FindTooltipManager(Control parent)
    {
        // A depth-first search that checks the parent's own non-public instance fields before any
        // child and returns on the first hit. At most one object is returned per call.
        try
        {
            // 查找所有可能的工具提示管理器
            var fields = parent.GetType().GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            foreach (var field in fields)
            {
                // A field qualifies if its name contains "tooltip" or "tip", or if its type name
                // contains "tooltip". For example, a field named "_tipWindow" matches on its name.
                if (field.Name.ToLower().Contains("tooltip") ||
                    field.Name.ToLower().Contains("tip") ||
                    field.FieldType.Name.ToLower().Contains("tooltip"))
                {
                    // 空字段或字符串、数值等字段不是工具提示管理器，继续查找
                    var value = field.GetValue(parent);
                    // The value must be a non-null reference other than a string. For example, a
                    // bool field named "showTips" is skipped, so the search moves on to later
                    // fields and then to the children.
                    if (value != null && !(value is string) && !value.GetType().IsValueType) return value;
                }
            }

            // 递归查找子控件
            foreach (Control child in parent.Controls)
            {
                var result = FindTooltipManager(child);
                // The first non-null result from a child ends the search, and later siblings are
                // not visited.
                if (result != null) return result;
            }
        }
        catch (Exception ex)
        {
            WriteLog($"查找工具提示管理器失败: {ex.Message}");
        }
        // Reached when no field in the subtree qualifies, or when an exception at this level was
        // caught.
        return null;
    }

    /// <summary>
    /// 翻译工具提示管理器
    /// </summary>
    private void TranslateTooltipManager(object tooltipManager)
    {
        // Tries three fixed property names. Each is rewritten only if it exists, is writable and
        // holds a non-empty string that is a key.
        try
        {
            if (tooltipManager == null) return;

            var managerType = tooltipManager.GetType();

            // 尝试翻译工具提示的文本属性
            var textProperty = managerType.GetProperty("Text");
            if (textProperty != null && textProperty.CanWrite)
            {
                string currentText = (string)textProperty.GetValue(tooltipManager);
                if (!string.IsNullOrEmpty(currentText) && translations.TryGetValue(currentText, out string translatedText))
                {
                    textProperty.SetValue(tooltipManager, translatedText);
                }
            }

            // 尝试翻译工具提示的标题属性
            var titleProperty = managerType.GetProperty("Title");
            if (titleProperty != null && titleProperty.CanWrite)
            {
                string currentTitle = (string)titleProperty.GetValue(tooltipManager);
                if (!string.IsNullOrEmpty(currentTitle) && translations.TryGetValue(currentTitle, out string translatedTitle))
                {
                    titleProperty.SetValue(tooltipManager, translatedTitle);
                }
            }

            // 尝试翻译工具提示的描述属性
            var descriptionProperty = managerType.GetProperty("Description");
            if (descriptionProperty != null && descriptionProperty.CanWrite)
            {
                string currentDescription = (string)descriptionProperty.GetValue(tooltipManager);
                if (!string.IsNullOrEmpty(currentDescription) && translations.TryGetValue(currentDescription, out string translatedDescription))
                {
                    descriptionProperty.SetValue(tooltipManager, translatedDescription);
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"翻译工具提示管理器失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 强制翻译组件库
    /// </summary>
    private void ForceTranslateComponentLibrary()
    {
        // Rewrites Name, Description and NickName on every object proxy the component server
        // holds, then repaints the document editor once at the end.
        try
        {
            // 获取组件库
            var componentServer = Grasshopper.Instances.ComponentServer;
            // A null server ends the method before any repaint.
            if (componentServer == null) return;

            // 遍历所有组件代理
            foreach (var proxy in componentServer.ObjectProxies)
            {
                // ForceTranslateComponent catches its own errors, so one failing proxy does not
                // stop the loop.
                ForceTranslateComponent(proxy);
            }

            // 强制刷新界面
            var documentEditor = Grasshopper.Instances.DocumentEditor;
            if (documentEditor != null)
            {
                documentEditor.Invalidate();
                documentEditor.Refresh();
            }
        }
        catch (Exception ex)
        {
            WriteLog($"强制翻译组件库失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 强制翻译单个组件
    /// </summary>
    private void ForceTranslateComponent(object proxy)
    {
        // Works through reflection on the proxy's runtime type. Any public, writable string
        // property named Name, Description or NickName is handled, and read-only ones are skipped
        // by the CanWrite checks.
        try
        {
            var proxyType = proxy.GetType();

            // 翻译组件名称
            var nameProperty = proxyType.GetProperty("Name");
            if (nameProperty != null && nameProperty.CanWrite)
            {
                string currentName = (string)nameProperty.GetValue(proxy);
                // The cast requires a string value. A property of another type throws, and that is
                // caught below, which skips the remaining two properties of this proxy.
                if (!string.IsNullOrEmpty(currentName) && translations.TryGetValue(currentName, out string translatedName))
                {
                    nameProperty.SetValue(proxy, translatedName);
                }
            }

            // 翻译组件描述
            var descriptionProperty = proxyType.GetProperty("Description");
            if (descriptionProperty != null && descriptionProperty.CanWrite)
            {
                string currentDescription = (string)descriptionProperty.GetValue(proxy);
                if (!string.IsNullOrEmpty(currentDescription) && translations.TryGetValue(currentDescription, out string translatedDescription))
                {
                    descriptionProperty.SetValue(proxy, translatedDescription);
                }
            }

            // 翻译组件昵称
            var nickNameProperty = proxyType.GetProperty("NickName");
            if (nickNameProperty != null && nickNameProperty.CanWrite)
            {
                string currentNickName = (string)nickNameProperty.GetValue(proxy);
                if (!string.IsNullOrEmpty(currentNickName) && translations.TryGetValue(currentNickName, out string translatedNickName))
                {
                    nickNameProperty.SetValue(proxy, translatedNickName);
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"强制翻译组件失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 翻译所有工具提示
    /// </summary>
    private void TranslateAllTooltips()
    {
        // Narrower than InterceptGrasshopperTooltips. Forms are selected by a case-sensitive
        // type-name check, and only their direct children are translated. For example, a type
        // named "GH_TooltipForm" fails Contains("ToolTip") here, while IsGrasshopperTooltipStatic
        // accepts it.
        try
        {
            // 翻译所有弹出窗口
            foreach (Form form in Application.OpenForms)
            {
                if (form.GetType().Name.Contains("ToolTip") || form.GetType().Name.Contains("Popup"))
                {
                    TranslateTooltipForm(form);
                }
            }

            // 查找所有ToolTip组件
            var mainForm = Application.OpenForms.OfType<Control>().FirstOrDefault();
            // This is the same first-open-form search as in FindAndTranslateAllTooltips.
            if (mainForm != null)
            {
                var tooltips = FindToolTipComponents(mainForm);
                foreach (var tooltip in tooltips)
                {
                    TranslateToolTip(tooltip);
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"翻译工具提示失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 翻译工具提示窗口
    /// </summary>
    private void TranslateTooltipForm(Form form)
    {
        // Only the title and the direct children are translated. Grandchildren keep their text,
        // and no repaint is requested here.
        try
        {
            // 翻译窗口标题
            if (!string.IsNullOrEmpty(form.Text) && translations.TryGetValue(form.Text, out string translatedTitle))
            {
                // Only the first original per object is recorded, as in
                // TranslateGrasshopperTooltip.
                if (!originalTexts.ContainsKey(form))
                {
                    originalTexts[form] = form.Text;
                }
                form.Text = translatedTitle;
            }

            // 翻译窗口的直接子控件
            foreach (Control control in form.Controls)
            {
                // Each direct child gets an exact whole-string lookup. Non-empty texts without a
                // key stay as they are.
                if (!string.IsNullOrEmpty(control.Text) && translations.TryGetValue(control.Text, out string translatedText))
                {
                    if (!originalTexts.ContainsKey(control))
                    {
                        originalTexts[control] = control.Text;
                    }
                    control.Text = translatedText;
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"翻译工具提示窗口失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 翻译ToolTip控件
    /// </summary>
    private void TranslateToolTip(ToolTip tooltip)
    {
        // Reads a non-public field named "text" first. Then it visits every non-public string
        // field whose name contains "text", "tooltip" or "caption".
        try
        {
            if (tooltip == null) return;

            WriteLog($"开始翻译ToolTip组件: {tooltip.GetType().Name}");

            // 使用反射获取ToolTip的文本
            var textField = tooltip.GetType().GetField("text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // GetField with an exact name is case-sensitive and sees only fields declared on the
            // runtime type. If no such field exists, this step is skipped and only the loop below
            // runs.
            if (textField != null)
            {
                // The as cast yields null for a non-string value, and the emptiness check then
                // skips it.
                string currentText = textField.GetValue(tooltip) as string;

                if (!string.IsNullOrEmpty(currentText))
                {
                    WriteLog($"ToolTip文本: '{currentText}'");
                    if (translations.TryGetValue(currentText, out string translatedText))
                    {
                        // originalTexts is keyed by the ToolTip object, so one entry covers all of
                        // its fields. Only the first original value encountered is kept.
                        if (!originalTexts.ContainsKey(tooltip))
                        {
                            originalTexts[tooltip] = currentText;
                        }
                        textField.SetValue(tooltip, translatedText);
                        WriteLog($"翻译ToolTip文本: {currentText} -> {translatedText}");
                    }
                    else
                    {
                        // A miss is logged with the exact text that failed the lookup.
                        WriteLog($"未找到ToolTip文本翻译: '{currentText}'");
                    }
                }
            }

            // 尝试其他可能的文本字段
            var fields = tooltip.GetType().GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // The "text" field handled above also passes this name filter. It is visited again
            // holding the translated value and changes only if that value is itself a key.
            foreach (var field in fields)
            {
                if (field.FieldType == typeof(string))
                {
                    if (field.Name.ToLower().Contains("text") ||
                        field.Name.ToLower().Contains("tooltip") ||
                        field.Name.ToLower().Contains("caption"))
                    {
                        try
                        {
                            string currentValue = field.GetValue(tooltip) as string;
                            if (!string.IsNullOrEmpty(currentValue))
                            {
                                WriteLog($"ToolTip字段 {field.Name}: '{currentValue}'");
                                if (translations.TryGetValue(currentValue, out string translatedValue))
                                {
                                    if (!originalTexts.ContainsKey(tooltip))
                                    {
                                        originalTexts[tooltip] = currentValue;
                                    }
                                    field.SetValue(tooltip, translatedValue);
                                    WriteLog($"翻译ToolTip字段 {field.Name}: {currentValue} -> {translatedValue}");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors on single fields are caught inside the loop, so one failing
                            // field does not skip the rest.
                            WriteLog($"翻译ToolTip字段 {field.Name} 失败: {ex.Message}");
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"翻译ToolTip控件失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 翻译ToolTip控件 - 静态方法版本
    /// </summary>
    private static void TranslateToolTipStatic(ToolTip tooltip)
    {
        // A static entry point that passes the label "ToolTip" to the shared routine. The label
        // appears only in log messages.
        TranslateToolTipInternal(tooltip, "ToolTip");
    }

    /// <summary>
    /// 内部翻译控件通用方法
    /// </summary>
    private static void TranslateToolTipInternal(object tooltip, string componentType)
    {
        // Follows the same steps as TranslateToolTip but accepts any object. The componentType
        // argument changes only the wording of the log.
        try
        {
            if (tooltip == null) return;

            WriteLog($"开始翻译{componentType}组件: {tooltip.GetType().Name}");

            // 使用反射获取工具提示的文本
            var textField = tooltip.GetType().GetField("text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (textField != null)
            {
                string currentText = textField.GetValue(tooltip) as string;

                if (!string.IsNullOrEmpty(currentText))
                {
                    WriteLog($"{componentType}文本: '{currentText}'");
                    if (translations.TryGetValue(currentText, out string translatedText))
                    {
                        // The tooltip is a plain object here, so originalTexts must accept object
                        // keys. The first-original-wins rule still applies.
                        if (!originalTexts.ContainsKey(tooltip))
                        {
                            originalTexts[tooltip] = currentText;
                        }
                        textField.SetValue(tooltip, translatedText);
                        WriteLog($"翻译{componentType}文本: {currentText} -> {translatedText}");
                    }
                    else
                    {
                        WriteLog($"未找到{componentType}文本翻译: '{currentText}'");
                    }
                }
            }

            // 尝试其他可能的文本字段
            var fields = tooltip.GetType().GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // The "text" field is revisited here with its translated value, as in the instance
            // version.
            foreach (var field in fields)
            {
                if (field.FieldType == typeof(string))
                {
                    if (field.Name.ToLower().Contains("text") ||
                        field.Name.ToLower().Contains("tooltip") ||
                        field.Name.ToLower().Contains("caption"))
                    {
                        try
                        {
                            string currentValue = field.GetValue(tooltip) as string;
                            if (!string.IsNullOrEmpty(currentValue))
                            {
                                WriteLog($"{componentType}字段 {field.Name}: '{currentValue}'");
                                if (translations.TryGetValue(currentValue, out string translatedValue))
                                {
                                    if (!originalTexts.ContainsKey(tooltip))
                                    {
                                        originalTexts[tooltip] = currentValue;
                                    }
                                    field.SetValue(tooltip, translatedValue);
                                    WriteLog($"翻译{componentType}字段 {field.Name}: {currentValue} -> {translatedValue}");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure on one field is logged with the field name, and the loop
                            // continues.
                            WriteLog($"翻译{componentType}字段 {field.Name} 失败: {ex.Message}");
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"翻译{componentType}控件失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 获取所有子控件
    /// </summary>
    private List<Control> GetAllControls(Control parent)
    {
        // Returns a flat list with parent first, then its descendants in pre-order. For example, a
        // form holding a panel with two buttons yields form, panel, button1, button2.
        List<Control> controls = new List<Control>();
        return GetAllControlsRecursive(parent, controls);
    }

    /// <summary>
    /// 递归获取所有子控件
    /// </summary>
    private List<Control> GetAllControlsRecursive(Control parent, List<Control> controls)
    {
        // A null parent returns the list unchanged, which is empty when the call comes from
        // GetAllControls.
        if (parent == null) return controls;

        // Unlike the other walks, this one has no try/catch, so an exception while enumerating
        // reaches the caller.
        controls.Add(parent);
        foreach (Control child in parent.Controls)
        {
            GetAllControlsRecursive(child, controls);
        }
        // Every level returns the same list instance, so the nested return values can be ignored.
        return controls;
    }

    /// <summary>
    /// 查找组件通用方法
    /// </summary>
    private List<T> FindComponents<T>(Control parent) where T : class
    {
        // Collects components of type T from the "components" container of parent and of every
        // descendant, in pre-order.
        List<T> components = new List<T>();
        FindComponentsRecursive(parent, components);
        return components;
    }

    /// <summary>
    /// 递归查找组件
    /// </summary>
    private void FindComponentsRecursive<T>(Control parent, List<T> components) where T : class
    {
        try
        {
            // 尝试通过反射获取组件
            var componentsField = parent.GetType().GetField("components", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // Looks for a non-public instance field named exactly "components", the name the
            // WinForms designer gives a form's IContainer. GetField sees only fields declared on
            // the runtime type, so a control that inherits such a field from a base class is not
            // searched.
            if (componentsField != null)
            {
                // The as cast gives null when the field holds another type or was never assigned.
                // That node's container is then skipped, but its children are still walked.
                var componentsContainer = componentsField.GetValue(parent) as System.ComponentModel.IContainer;
                if (componentsContainer != null)
                {
                    // 遍历所有组件
                    foreach (var component in componentsContainer.Components)
                    {
                        // The pattern match accepts T and any subclass of T.
                        if (component is T targetComponent)
                        {
                            components.Add(targetComponent);
                        }
                    }
                }
            }

            // 递归查找子控件
            foreach (Control child in parent.Controls)
            {
                FindComponentsRecursive(child, components);
            }
        }
        catch (Exception ex)
        {
            WriteLog($"查找{typeof(T).Name}组件失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 查找所有ToolTip组件
    /// </summary>
    private List<ToolTip> FindToolTipComponents(Control parent)
    {
        // A thin wrapper that fixes T to ToolTip.
        return FindComponents<ToolTip>(parent);
    }

    /// <summary>
    /// 查找所有ToolTip组件 - 静态方法版本
    /// </summary>
    private static List<ToolTip> FindToolTipComponentsStatic(Control parent)
    {
        // The static counterpart of FindToolTipComponents. It builds the same kind of list without
        // needing an instance.
        List<ToolTip> components = new List<ToolTip>();
        FindComponentsRecursiveStatic(parent, components);
        return components;
    }

    /// <summary>
    /// 递归查找组件 - 静态方法版本
    /// </summary>
    private static void FindComponentsRecursiveStatic<T>(Control parent, List<T> components) where T : class
    {
        try
        {
            // 尝试通过反射获取组件
            var componentsField = parent.GetType().GetField("components", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // Uses the same "components" field lookup, type filter and child recursion as the
            // instance version.
            if (componentsField != null)
            {
                var componentsContainer = componentsField.GetValue(parent) as System.ComponentModel.IContainer;
                if (componentsContainer != null)
                {
                    // 遍历所有组件
                    foreach (var component in componentsContainer.Components)
                    {
                        if (component is T targetComponent)
                        {
                            components.Add(targetComponent);
                        }
                    }
                }
            }

            // 递归查找子控件
            foreach (Control child in parent.Controls)
            {
                FindComponentsRecursiveStatic(child, components);
            }
        }
        catch (Exception ex)
        {
            WriteLog($"查找{typeof(T).Name}组件失败: {ex.Message}");
        }
    }
}
