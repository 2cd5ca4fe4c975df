/*
 * Gates the localization and log features behind login, VIP and admin checks read from
 * authService, and rewrites English text in WinForms menus and dialogs using the shared
 * translations dictionary. Most translation paths walk Control.Controls recursively, collect
 * toolstrips, dropdowns and context menus, and pass each ToolStripItemCollection to
 * ForceTranslateMenuItems, which resolves text through GetTranslatedText and TryGetTranslation.
 * The control-level paths store the first text seen for each control or item in originalTexts
 * before overwriting it, while the item-collection paths overwrite without storing anything. Most
 * entry points catch exceptions and either ignore them or report them through WriteLog;
 * DebugContextMenus shows them in a message box instead.
 */
using Grasshopper.Kernel;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Plugin;
using Grasshopper;
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using Grasshopper.GUI.Ribbon;
using System.Threading.Tasks;

public partial class GHChineseMenu : GH_AssemblyPriority
{
    /// <summary>
    /// Returns true only when authService reports both a login and VIP status. Otherwise it offers
    /// a prompt and returns false, so the caller must skip the localization feature.
    /// </summary>
    private bool CheckVipRequired()
    {
        // 首先检查登录状态
        if (!authService.IsLoggedIn)
        {
            // The user's answer only decides whether a login is started. It does not change the
            // false result below.
            var result = System.Windows.Forms.MessageBox.Show(
                "使用汉化功能需要先登录。是否现在登录？",
                "需要登录",
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Question
            );

            // Nothing awaits the task, so this method returns false without waiting. A successful
            // login only lets a later call pass.
            if (result == System.Windows.Forms.DialogResult.Yes)
            {
                // 显示登录界面
                System.Threading.Tasks.Task.Run(async () => {
                    // Running this on a thread-pool task keeps the Yes answer from blocking the
                    // calling UI code.
                    await ShowLoginDialog();
                });
            }
            // A new login is never honoured in the same call, because this returns before the VIP
            // check.
            return false;
        }
        // 然后检查VIP权限
        if (!authService.IsVip)
        {
            // 直接显示询问框，让用户选择是否跳转
            var result = System.Windows.Forms.MessageBox.Show(
                "此功能仅限VIP用户使用。\n是否前往升级VIP？",
                "需要VIP权限",
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Information
            );

            // The upgrade page is opened only after an explicit Yes. The result stays false
            // because VIP status is read from authService only at call time.
            if (result == System.Windows.Forms.DialogResult.Yes)
            {
                // 用户确认后才跳转
                try
                {
                    // UseShellExecute hands the address to the operating system, which opens it
                    // with the default handler for that scheme.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "https://www.vendor.example/vip/",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    // Falls back to the shell's start command if the direct launch throws.
                    try
                    {
                        // This second attempt is itself guarded, so a failure here drops to the
                        // manual-instructions box instead of propagating.
                        Process.Start("cmd", "/c start https://www.vendor.example/vip/");
                    }
                    catch
                    {
                        // This is the last resort after both launches fail: the address is shown
                        // so the user can open it by hand.
                        System.Windows.Forms.MessageBox.Show(
                            "无法自动打开升级页面。\n\n请手动访问: https://www.vendor.example/vip/",
                            "提示",
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Information
                        );
                    }
                }
            }
            // Reached whether the page opened or not, so a non-VIP call always ends with false.
            return false;
        }
        // 用户已登录且是VIP，允许使用汉化功能
        return true;
    }
    /// <summary>
    /// Same two-stage gate as the VIP check, but for admin rights. Each failure shows a warning
    /// with only an OK button and returns false, and no login is offered.
    /// </summary>
    private bool CheckAdminRequired()
    {
        // 首先检查登录状态
        if (!authService.IsLoggedIn)
        {
            // Unlike the VIP path, there is no prompt to log in here, only a notice.
            System.Windows.Forms.MessageBox.Show(
                "使用日志功能需要先登录。",
                "需要登录",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning
            );
            // Returning here means IsAdmin is never queried for a user who is not logged in.
            return false;
        }
        // 然后检查管理员权限
        if (!authService.IsAdmin())
        {
            // IsAdmin is a method call rather than a property, and its result is used as-is.
            System.Windows.Forms.MessageBox.Show(
                "日志功能仅限管理员使用。",
                "权限不足",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning
            );
            return false;
        }
        // 用户已登录且是管理员，允许使用日志功能
        return true;
    }

    /// <summary>
    /// Static depth-first pass. It translates a control's own Text, then its child controls, then
    /// the items of any ToolStrip, which are not in Controls. A null control ends that branch
    /// quietly.
    /// </summary>
    private static void RecursiveTranslateAllControls(Control control)
    {
        // Lets callers pass a possibly missing control without checking it first.
        if (control == null) return;

        // 综合汉化所有可能的菜单类型
        if (!string.IsNullOrEmpty(control.Text))
        {
            // Ampersands mark mnemonics in WinForms text, so they are removed before the lookup.
            // For example, "&Options" is looked up as "Options", and the replacement text carries
            // no mnemonic.
            var cleanText = control.Text.Replace("&", "");
            
            // Uses the dictionary directly, with an exact, case-sensitive match on the cleaned
            // text. This path does not go through TryGetTranslation.
            if (translations.TryGetValue(cleanText, out string translation))
            {
                // Only the first value is kept. A second pass over an already translated control
                // cannot replace the stored English with the Chinese text.
                if (!originalTexts.ContainsKey(control)) originalTexts[control] = control.Text;
                // The stored original keeps its ampersand even though the lookup used the cleaned
                // text.
                control.Text = translation;
            }
        }

        // 递归处理子控件
        foreach (Control child in control.Controls)
        {
            // Children are visited after the parent, so a whole form is covered by one call on the
            // form.
            RecursiveTranslateAllControls(child);
        }

        // 额外的综合处理
        if (control is GroupBox gb)
        {
            // GroupBox children are also in control.Controls, so they are visited again here. On
            // that visit the lookup starts from any replaced text, and the ContainsKey check keeps
            // the first stored value.
            foreach (Control ctrl in gb.Controls)
                RecursiveTranslateAllControls(ctrl);
        }

        // 特殊处理ToolStrip的更多情况
        if (control is ToolStrip ts)
        {
            // ToolStripItems are components, not controls, so the Controls recursion above never
            // reaches them. They are handled here one level deep.
            foreach (ToolStripItem item in ts.Items)
            {
                // Items with empty text are skipped, but their submenus below are still visited.
                if (!string.IsNullOrEmpty(item.Text))
                {
                    var cleanText = item.Text.Replace("&", "");
                    // Same cleaned-text rule as for controls: "&Help" is matched against the key
                    // "Help".
                    if (translations.TryGetValue(cleanText, out string translation))
                    {
                        // The item itself is the key in originalTexts, so items and controls share
                        // one map.
                        if (!originalTexts.ContainsKey(item)) originalTexts[item] = item.Text;
                        item.Text = translation;
                    }
                }
                
                // 递归处理下拉菜单
                if (item is ToolStripMenuItem mi && mi.HasDropDownItems)
                {
                    // Nested menus are handed to TranslateDropdownItems rather than recursing in
                    // this method.
                    TranslateDropdownItems(mi.DropDownItems);
                }
            }
        }
    }
    
    // 调试右键菜单状态
    private void DebugContextMenus()
    {
        // Builds one text report of the dictionary state, each open form's menus and dropdowns,
        // the active canvas menus, and lookups for a fixed list of probe keys. It then shows the
        // report in a single message box.
        try
        {
            // The whole report is gathered first, so any exception while walking controls shows
            // only the error box and none of the partial report.
            var debugInfo = new System.Text.StringBuilder();
            debugInfo.AppendLine("=== 右键菜单调试信息 ===");
            // A null dictionary is reported as not loaded, and the count line is skipped in that
            // case.
            debugInfo.AppendLine($"翻译文件加载状态: {(translations != null ? "已加载" : "未加载")}");
            if (translations != null)
            {
                debugInfo.AppendLine($"翻译条目数量: {translations.Count}");
            }
            
            // 检查所有打开的窗体
            debugInfo.AppendLine($"\n当前打开的窗体数量: {Application.OpenForms.Count}");
            
            // OpenForms holds only forms created through WinForms in this process, so native
            // windows are not listed here.
            foreach (Form form in Application.OpenForms)
            {
                debugInfo.AppendLine($"\n窗体: {form.Text}");
                
                // 检查ContextMenuStrip
                var contextMenus = FindContextMenus(form);
                debugInfo.AppendLine($"  ContextMenuStrip数量: {contextMenus.Count}");
                foreach (var menu in contextMenus)
                {
                    // Only top-level items are printed. Submenu contents are not expanded.
                    debugInfo.AppendLine($"    菜单: {menu.Name} (项目数: {menu.Items.Count})");
                    foreach (ToolStripItem item in menu.Items)
                    {
                        if (!string.IsNullOrEmpty(item.Text))
                        {
                            debugInfo.AppendLine($"      项目: '{item.Text}'");
                        }
                    }
                }
                
                // 检查ToolStripDropDown
                var dropDowns = FindDropDowns(form);
                // The dropdown count comes from FindDropDowns. The visible counts below come from
                // the separate visibility filters, so the two numbers can differ for the same
                // form.
                debugInfo.AppendLine($"  ToolStripDropDown数量: {dropDowns.Count}");
                foreach (var dropDown in dropDowns)
                {
                    debugInfo.AppendLine($"    下拉菜单: {dropDown.Name} (项目数: {dropDown.Items.Count})");
                    foreach (ToolStripItem item in dropDown.Items)
                    {
                        if (!string.IsNullOrEmpty(item.Text))
                        {
                            debugInfo.AppendLine($"      项目: '{item.Text}'");
                        }
                    }
                }
                
                // 检查可见的ToolStripDropDown（右键菜单显示时）
                var visibleDropDowns = FindVisibleDropDowns(form);
                // Only the count of visible dropdowns is reported here, not their items.
                debugInfo.AppendLine($"  可见的ToolStripDropDown数量: {visibleDropDowns.Count}");
                
                // 检查可见的ContextMenuStrip
                var visibleContextMenus = FindVisibleContextMenus(form);
                debugInfo.AppendLine($"  可见的ContextMenuStrip数量: {visibleContextMenus.Count}");
            }
            
            // 检查Canvas上的右键菜单
            Grasshopper.GUI.Canvas.GH_Canvas canvas = Grasshopper.Instances.ActiveCanvas;
            // ActiveCanvas may be null when no canvas exists, and the canvas section is then
            // omitted.
            if (canvas != null)
            {
                debugInfo.AppendLine($"\nCanvas: {canvas.Name}");
                
                // 检查Canvas的ContextMenuStrip
                var canvasContextMenus = FindContextMenus(canvas);
                // The canvas is searched as a control tree, the same way as the forms above.
                debugInfo.AppendLine($"  Canvas右键菜单数量: {canvasContextMenus.Count}");
                
                // 检查Canvas上的可见右键菜单
                var visibleCanvasMenus = FindVisibleContextMenus(canvas);
                debugInfo.AppendLine($"  可见的Canvas右键菜单数量: {visibleCanvasMenus.Count}");
            }
            
            // 显示翻译状态检查
            debugInfo.AppendLine("\n=== 翻译状态检查 ===");
            // Each probe key must match a dictionary key exactly, including case and trailing
            // dots. For example, "Bake..." does not match a key "Bake".
            var testItems = new[] { "Preview", "Enabled", "Bake...", "Runtime warnings", "Wire Display", 
                                   "Reverse", "Flatten", "Graft", "Simplify", "Set one Brep", 
                                   "Set Multiple Breps", "Manage Brep collection", "Clear values", 
                                   "Internalise data", "Extract parameter", "Help..." };
            
            foreach (var item in testItems)
            {
                // A null dictionary falls through to the not-found line for every probe instead of
                // throwing.
                if (translations != null && translations.TryGetValue(item, out string translation))
                {
                    debugInfo.AppendLine($"? '{item}' -> '{translation}'");
                }
                else
                {
                    debugInfo.AppendLine($"? '{item}' -> 未找到翻译");
                }
            }
            
            // Shown modally, so the calling code waits until the box is closed.
            MessageBox.Show(debugInfo.ToString(), "右键菜单调试信息", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Only the exception message is shown; the stack trace is not included.
            MessageBox.Show($"调试过程中发生错误:\n{ex.Message}", "调试错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    
    // 强制汉化右键菜单（基于调试结果的方法）
    private void ForceTranslateContextMenus()
    {
        // Tries four searches in turn: visible menus per form, name-based dropdown search per
        // form, the active canvas, and top-level window handles. One menu can be found by several
        // searches. Repeat visits only change text when the new text itself has a translation.
        try
        {
            // 方法1：查找并汉化所有可见的ToolStripDropDown（右键菜单显示时）
            foreach (Form form in Application.OpenForms)
            {
                // Visible is false when any ancestor is hidden, so this finds dropdowns only when
                // they are actually shown.
                var visibleDropDowns = FindVisibleDropDowns(form);
                foreach (var dropDown in visibleDropDowns)
                {
                    ForceTranslateMenuItems(dropDown.Items);
                }
                
                // 查找并汉化可见的ContextMenuStrip
                var visibleContextMenus = FindVisibleContextMenus(form);
                foreach (var contextMenu in visibleContextMenus)
                {
                    ForceTranslateMenuItems(contextMenu.Items);
                }
            }
            
            // 方法2：递归查找所有ToolStripDropDown
            foreach (Form form in Application.OpenForms)
            {
                // FindAllDropDowns returns shown and hidden dropdowns, so visibility is filtered
                // by the check below.
                var allDropDowns = FindAllDropDowns(form);
                foreach (var dropDown in allDropDowns)
                {
                    // A dropdown counts as shown if it is Visible or has nonzero Opacity. This
                    // admits a dropdown whose Visible is false but whose opacity was never
                    // lowered.
                    if (dropDown.Visible || dropDown.Opacity > 0)
                    {
                        ForceTranslateMenuItems(dropDown.Items);
                    }
                }
            }
            
            // 方法3：检查Canvas上的右键菜单
            Grasshopper.GUI.Canvas.GH_Canvas canvas = Grasshopper.Instances.ActiveCanvas;
            // Skipped when no canvas is active.
            if (canvas != null)
            {
                var canvasContextMenus = FindVisibleContextMenus(canvas);
                foreach (var contextMenu in canvasContextMenus)
                {
                    ForceTranslateMenuItems(contextMenu.Items);
                }
                
                // 检查Canvas的子控件中的右键菜单
                var allCanvasControls = GetAllControls(canvas);
                foreach (Control control in allCanvasControls)
                {
                    if (control is ToolStripDropDown dropDown && (dropDown.Visible || dropDown.Opacity > 0))
                    {
                        ForceTranslateMenuItems(dropDown.Items);
                    }
                }
            }
            
            // 方法4：通过窗口句柄查找我们创建的弹出窗口
            var topLevelWindows = GetTopLevelWindows();
            foreach (var hwnd in topLevelWindows)
            {
                // FromHandle returns null for windows that are not WinForms controls in this
                // process, and the type test below filters those out.
                var control = Control.FromHandle(hwnd);
                if (control is ToolStripDropDown dropDown && (dropDown.Visible || dropDown.Opacity > 0))
                {
                    ForceTranslateMenuItems(dropDown.Items);
                }
            }
        }
        catch
        {
            // 静默处理错误
        }
    }
    
    // 强制汉化设置窗口
    private void ForceTranslateSettingsWindows()
    {
        // Translates only forms whose title matches IsSettingsWindow. The first exception stops
        // the loop over the remaining forms.
        try
        {
            foreach (Form form in Application.OpenForms)
            {
                // Titles are tested at call time, so a form whose title was already translated can
                // still match through the Chinese keywords.
                if (IsSettingsWindow(form))
                {
                    ForceTranslateSettingsWindow(form);
                }
            }
        }
        catch
        {
            // 静默处理错误
        }
    }

    // 查找所有可见的ToolStripDropDown
    private System.Collections.Generic.List<ToolStripDropDown> FindVisibleDropDowns(System.Windows.Forms.Control control)
    {
        // Pre-order search that collects every visible ToolStripDropDown in the subtree, including
        // the start control itself.
        var result = new System.Collections.Generic.List<ToolStripDropDown>();
        
        // Visible reflects the control and all its ancestors, so a dropdown inside a hidden parent
        // is not collected.
        if (control is ToolStripDropDown dropDown && dropDown.Visible)
        {
            result.Add(dropDown);
        }
        
        foreach (Control child in control.Controls)
        {
            // Each recursive call allocates its own list, which is then merged into this one.
            result.AddRange(FindVisibleDropDowns(child));
        }
        
        return result;
    }
    
    // 静态方法：查找所有可见的ToolStripDropDown
    private static System.Collections.Generic.List<ToolStripDropDown> FindVisibleDropDownsStatic(System.Windows.Forms.Control control)
    {
        // Same search as FindVisibleDropDowns, usable from static code where no instance is
        // available.
        var result = new System.Collections.Generic.List<ToolStripDropDown>();
        
        if (control is ToolStripDropDown dropDown && dropDown.Visible)
        {
            result.Add(dropDown);
        }
        
        foreach (Control child in control.Controls)
        {
            result.AddRange(FindVisibleDropDownsStatic(child));
        }
        
        return result;
    }
    
    // 查找所有可见的ContextMenuStrip
    private System.Collections.Generic.List<ContextMenuStrip> FindVisibleContextMenus(System.Windows.Forms.Control control)
    {
        // Collects visible ContextMenuStrips, both those that are controls in the tree and those
        // assigned to a control's ContextMenuStrip property.
        var result = new System.Collections.Generic.List<ContextMenuStrip>();
        
        // A ContextMenuStrip found as a control is added here. The property check below can add
        // the same menu again.
        if (control is ContextMenuStrip contextMenu && contextMenu.Visible)
        {
            result.Add(contextMenu);
        }
        
        // 同时检查控件的ContextMenuStrip属性
        if (control.ContextMenuStrip != null && control.ContextMenuStrip.Visible)
        {
            // If one menu is assigned to several controls, it appears once for each of those
            // controls while it is shown.
            result.Add(control.ContextMenuStrip);
        }
        
        foreach (Control child in control.Controls)
        {
            result.AddRange(FindVisibleContextMenus(child));
        }
        
        return result;
    }
    
    // 静态方法：查找所有可见的ContextMenuStrip
    private static System.Collections.Generic.List<ContextMenuStrip> FindVisibleContextMenusStatic(System.Windows.Forms.Control control)
    {
        // Static twin of FindVisibleContextMenus with the same rules.
        var result = new System.Collections.Generic.List<ContextMenuStrip>();
        
        if (control is ContextMenuStrip contextMenu && contextMenu.Visible)
        {
            result.Add(contextMenu);
        }
        
        // 同时检查控件的ContextMenuStrip属性
        if (control.ContextMenuStrip != null && control.ContextMenuStrip.Visible)
        {
            // The same duplicate rule applies: one entry per owning control.
            result.Add(control.ContextMenuStrip);
        }
        
        foreach (Control child in control.Controls)
        {
            result.AddRange(FindVisibleContextMenusStatic(child));
        }
        
        return result;
    }
    
    // 强制汉化菜单项目
    private void ForceTranslateMenuItems(ToolStripItemCollection items)
    {
        // Replaces each item's text with its translation and recurses into submenus. Nothing is
        // stored in originalTexts, so a restore through that map cannot undo these changes.
        foreach (ToolStripItem item in items)
        {
            // Separators and blank items are skipped, along with their children. A submenu under
            // an item with blank text is therefore not visited.
            if (item is ToolStripSeparator || string.IsNullOrWhiteSpace(item.Text)) continue;
            
            // The full text, including any ampersand, is passed to the lookup. Unlike the control
            // paths, this path does not strip mnemonics here.
            string translatedText = GetTranslatedText(item.Text);
            
            // GetTranslatedText returns its input on a miss, so this comparison means "a
            // translation was found". Items with no translation keep their text untouched.
            if (item.Text != translatedText)
            {
                item.Text = translatedText;
            }
            
            // 递归处理子菜单
            if (item is ToolStripMenuItem menuItem && menuItem.HasDropDownItems)
            {
                // Recursion continues even when the parent item had no translation.
                ForceTranslateMenuItems(menuItem.DropDownItems);
            }
        }
    }
    
    // 获取翻译文本
    private string GetTranslatedText(string englishText)
    {
        // 查找翻译
        if (TryGetTranslation(englishText, out string directTranslation))
        {
            return directTranslation;
        }

        // Returning the input unchanged on a miss lets callers detect a hit by comparing the
        // result with what they passed in.
        return englishText; // 如果没有找到翻译，返回原文
    }
    
    // 静态方法：获取翻译文本
    private static string GetTranslatedTextStatic(string englishText)
    {
        // 查找翻译
        if (TryGetTranslation(englishText, out string directTranslation))
        {
            return directTranslation;
        }

        // Same contract as the instance version, so the static menu pass can detect hits by
        // comparison.
        return englishText; // 如果没有找到翻译，返回原文
    }
    
    // 静态方法：强制汉化菜单项目
    private static void ForceTranslateMenuItemsStatic(ToolStripItemCollection items)
    {
        // Returns early when the collection or the dictionary is null, unlike the instance
        // version, which has no such guard.
        if (items == null || translations == null) return;
        
        foreach (ToolStripItem item in items)
        {
            if (item is ToolStripSeparator || string.IsNullOrWhiteSpace(item.Text)) continue;
            
            // The text is captured before it is overwritten so the log line can show both sides.
            string originalText = item.Text;
            string translatedText = GetTranslatedTextStatic(originalText);
            
            if (item.Text != translatedText)
            {
                item.Text = translatedText;
                // Only actual changes are logged, so a pass over already translated menus writes
                // nothing.
                WriteLog($"静态方法汉化右键菜单项: {originalText} -> {translatedText}");
            }
            
            // 递归处理子菜单
            if (item is ToolStripMenuItem menuItem && menuItem.HasDropDownItems)
            {
                ForceTranslateMenuItemsStatic(menuItem.DropDownItems);
            }
        }
    }

    // 全新的自动化右键菜单汉化方法 - 主动汉化所有可见菜单
    private void ForceTranslateAllVisibleMenus()
    {
        // Runs every translation strategy over all visible forms: the strips in each control tree,
        // visible dropdowns and context menus, controls whose type names look like menus, and
        // finally the fixed Grasshopper table.
        try
        {
            WriteLog("开始强制翻译所有可见菜单...");
            
            // Nothing is done unless Chinese mode is on and the dictionary has entries. An empty
            // dictionary gives the same early return as a missing one.
            if (!isChinese || translations == null || translations.Count == 0)
            {
                WriteLog("ForceTranslateAllVisibleMenus: 汉化未启用或词库为空");
                return;
            }
            
            // 简化方法：主要针对右键菜单和工具栏菜单进行汉化
            foreach (Form form in Application.OpenForms)
            {
                if (form != null && form.Visible)
                {
                    WriteLog($"检查窗体: {form.GetType().Name}");
                    // This only touches strips that are currently visible, plus context menus
                    // assigned to controls.
                    ForceTranslateMenusInControl(form);
                }
            }
            
            // 特别检查弹出菜单的显示状态
            var allControls = new List<Control>();
            // The tree is flattened once, and that list is reused by the two scans below.
            foreach (Form form in Application.OpenForms)
            {
                if (form != null && form.Visible)
                {
                    allControls.AddRange(GetAllControlsRecursive(form));
                }
            }
            
            // 查找并汉化可见的弹出菜单
            foreach (var control in allControls)
            {
                // Visible is checked at scan time, so a menu that closes partway through the pass
                // is skipped by later checks.
                if (control is ToolStripDropDown dropDown && dropDown.Visible)
                {
                    WriteLog($"找到可见的ToolStripDropDown: {dropDown.GetType().Name}");
                    ForceTranslateMenuItems(dropDown.Items);
                }
                else if (control is ContextMenuStrip contextMenu && contextMenu.Visible)
                {
                    WriteLog($"找到可见的ContextMenuStrip: {contextMenu.GetType().Name}");
                    ForceTranslateMenuItems(contextMenu.Items);
                }
            }
            
            // 特别处理：查找所有类型为ToolStripDropDownMenu的控件
            string[] menuTypes = { "ToolStripDropDownMenu", "ContextMenuStrip", "MenuStrip", "ToolStripDropDown", "DropDownMenu" };
            // Matching is by substring of the runtime type name. For example, a type named
            // "ToolStripDropDownMenu" matches both that entry and "ToolStripDropDown".
            foreach (var control in allControls)
            {
                string typeName = control.GetType().Name;
                // Only visible controls are searched, even when the type name matches.
                if (menuTypes.Any(mt => typeName.Contains(mt)) && control.Visible)
                {
                    WriteLog($"找到菜单类型控件: {typeName}");
                    
                    // 尝试通过Items属性访问菜单项
                    var itemsProperty = control.GetType().GetProperty("Items");
                    // Reflection reads a public Items property whatever the declaring type, so
                    // custom menu controls are covered without referencing their types.
                    if (itemsProperty != null)
                    {
                        // The as-cast leaves null for other collection types, such as a list box's
                        // object collection, so those controls are skipped.
                        var items = itemsProperty.GetValue(control) as ToolStripItemCollection;
                        if (items != null)
                        {
                            ForceTranslateMenuItems(items);
                        }
                    }
                }
            }
            
            // 特殊处理Grasshopper的右键菜单
            TranslateGrasshopperContextMenus();
            
            WriteLog("强制翻译所有可见菜单完成");
        }
        catch (Exception ex)
        {
            WriteLog($"ForceTranslateAllVisibleMenus异常: {ex.Message}");
        }
    }
    
    // 特殊翻译Grasshopper的右键菜单
    private void TranslateGrasshopperContextMenus()
    {
        // Translates every item in every visible form. It checks a small fixed table first, then
        // the shared dictionary, and logs each change.
        try
        {
            WriteLog("开始翻译Grasshopper特有的右键菜单...");
            
            // Grasshopper右键菜单的固定英文文本和对应的中文翻译
            var specificTranslations = new Dictionary<string, string>
            {
                // Preview相关
                { "Preview On", "预览开启" },
                { "Preview Off", "预览关闭" },
                
                // Enable/Disable相关
                { "Enable", "启用" },
                { "Disable", "禁用" },
                
                // 其他常见菜单项
                { "Bake", "烘焙" },
                { "Zoom", "缩放" },
                { "Group", "分组" },
                { "Cluster", "集群" },
                { "Recompute", "重新计算" },
                { "Lock Solver", "锁定求解器" },
                { "Preferences...", "首选项..." },
                { "Navigate", "导航" },
                { "Find", "查找" }
            };
            
            // 遍历所有Form查找菜单
            foreach (Form form in Application.OpenForms)
            {
                // Hidden forms are skipped entirely, including any menus they own.
                if (form != null && form.Visible)
                {
                    // The list can hold the same item more than once, so an item may be processed
                    // again after its text has changed.
                    var menuItems = FindAllMenuItemsInForm(form);
                    foreach (var item in menuItems)
                    {
                        if (item is ToolStripItem menuItem && !string.IsNullOrEmpty(menuItem.Text))
                        {
                            // Lookup uses trimmed text. For example, " Bake " is trimmed to "Bake"
                            // and becomes "烘焙".
                            string currentText = menuItem.Text.Trim();
                            
                            // 首先尝试精确匹配特定翻译
                            if (specificTranslations.ContainsKey(currentText))
                            {
                                string newText = specificTranslations[currentText];
                                // Compares against the untrimmed text, so an item differing only
                                // by surrounding spaces is still rewritten to the table value.
                                if (menuItem.Text != newText)
                                {
                                    menuItem.Text = newText;
                                    WriteLog($"翻译Grasshopper菜单项: {currentText} -> {newText}");
                                }
                            }
                            else
                            {
                                // 尝试通过词典翻译
                                string translatedText = GetTranslatedText(currentText);
                                // The second condition blocks a rewrite on a miss. For example,
                                // "Zoom Extents " with no dictionary entry returns "Zoom Extents",
                                // which differs from the item text but equals currentText, so the
                                // trailing space is kept.
                                if (menuItem.Text != translatedText && translatedText != currentText)
                                {
                                    menuItem.Text = translatedText;
                                    WriteLog($"翻译菜单项: {currentText} -> {translatedText}");
                                }
                            }
                        }
                    }
                }
            }
            
            WriteLog("Grasshopper右键菜单翻译完成");
        }
        catch (Exception ex)
        {
            WriteLog($"TranslateGrasshopperContextMenus异常: {ex.Message}");
        }
    }
    
    // 在窗体中查找所有菜单项
    private System.Collections.Generic.List<object> FindAllMenuItemsInForm(Form form)
    {
        // Collects the items of strips, assigned context menus and any control whose Items
        // property is exactly a ToolStripItemCollection, flattened with all submenu items. A
        // ToolStrip passes both the type test and the property test, so its items are listed
        // twice.
        var menuItems = new System.Collections.Generic.List<object>();
        
        try
        {
            // 查找所有控件中的菜单项
            var allControls = GetAllControlsRecursive(form);
            foreach (var control in allControls)
            {
                // 查找工具栏和菜单栏中的项目
                if (control is ToolStrip toolStrip)
                {
                    foreach (ToolStripItem item in toolStrip.Items)
                    {
                        menuItems.Add(item);
                        AddSubMenuItems(item, menuItems);
                    }
                }
                
                // 查找右键菜单
                if (control.ContextMenuStrip != null)
                {
                    foreach (ToolStripItem item in control.ContextMenuStrip.Items)
                    {
                        menuItems.Add(item);
                        AddSubMenuItems(item, menuItems);
                    }
                }
                
                // 查找可能是菜单项的任何属性
                var itemsProperty = control.GetType().GetProperty("Items");
                // The exact PropertyType test excludes Items properties of other collection types,
                // so list boxes and combo boxes add nothing here.
                if (itemsProperty != null && itemsProperty.PropertyType == typeof(ToolStripItemCollection))
                {
                    var items = itemsProperty.GetValue(control) as ToolStripItemCollection;
                    if (items != null)
                    {
                        foreach (ToolStripItem item in items)
                        {
                            menuItems.Add(item);
                            AddSubMenuItems(item, menuItems);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception stops the scan but keeps the items already collected, and these are
            // still returned.
            WriteLog($"FindAllMenuItemsInForm异常: {ex.Message}");
        }
        
        return menuItems;
    }
    
    // 递归添加子菜单项
    private void AddSubMenuItems(ToolStripItem item, System.Collections.Generic.List<object> items)
    {
        try
        {
            // Depth-first: each subitem is added before its own children. A three-level menu
            // therefore lists parent, child, grandchild, then the next child.
            if (item is ToolStripMenuItem menuItem && menuItem.HasDropDownItems)
            {
                foreach (ToolStripItem subItem in menuItem.DropDownItems)
                {
                    items.Add(subItem);
                    AddSubMenuItems(subItem, items);
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog($"AddSubMenuItems异常: {ex.Message}");
        }
    }
    
    // 强制翻译控件中的所有菜单
    private void ForceTranslateMenusInControl(System.Windows.Forms.Control control)
    {
        try
        {
            // Recursively translates the visible strips and visible assigned context menus in a
            // control tree, logging each strip that it handles.
            if (control == null) return;
            
            // 翻译控件自己的右键菜单
            if (control.ContextMenuStrip != null && control.ContextMenuStrip.Visible)
            {
                WriteLog($"翻译控件的ContextMenuStrip: {control.GetType().Name}");
                ForceTranslateMenuItems(control.ContextMenuStrip.Items);
            }
            
            // 翻译ToolStrip
            if (control is ToolStrip toolStrip && toolStrip.Visible)
            {
                WriteLog($"翻译ToolStrip: {toolStrip.GetType().Name}");
                ForceTranslateMenuItems(toolStrip.Items);
            }
            
            // 翻译MenuStrip
            if (control is MenuStrip menuStrip && menuStrip.Visible)
            {
                WriteLog($"翻译MenuStrip: {menuStrip.GetType().Name}");
                ForceTranslateMenuItems(menuStrip.Items);
            }
            
            // 递归处理子控件
            foreach (Control child in control.Controls)
            {
                // Each child has its own try block, so an exception in one subtree does not stop
                // its siblings.
                ForceTranslateMenusInControl(child);
            }
        }
        catch (Exception ex)
        {
            WriteLog($"ForceTranslateMenusInControl异常: {ex.Message}");
        }
    }
    
    // 获取控件及其所有子控件
    private System.Collections.Generic.List<Control> GetAllControlsRecursive(Control parent)
    {
        // Pre-order list that starts with the parent itself. A null parent gives an empty list
        // rather than an exception.
        var controls = new System.Collections.Generic.List<Control>();
        
        if (parent == null) return controls;
        
        controls.Add(parent);
        
        foreach (Control child in parent.Controls)
        {
            // Every level builds its own list, so a large tree allocates one list per control.
            controls.AddRange(GetAllControlsRecursive(child));
        }
        
        return controls;
    }

    // 专门查找ToolStripDropDown
    private System.Collections.Generic.List<ToolStripDropDown> FindAllDropDowns(System.Windows.Forms.Control control)
    {
        // Collects dropdowns by type, then scans controls whose lowercased type names contain
        // "dropdown", "menu" or "popup", then recurses into children. The same dropdown can appear
        // several times in the result.
        var result = new System.Collections.Generic.List<ToolStripDropDown>();
        
        if (control is ToolStripDropDown dropDown)
        {
            result.Add(dropDown);
        }
        
        // 按类型名称查找可能的菜单控件
        var allControls = GetAllControls(control);
        foreach (Control c in allControls)
        {
            var typeName = c.GetType().Name.ToLower();
            // Lowercasing makes the name test case-insensitive. For example, "ContextMenuStrip"
            // becomes "contextmenustrip" and matches "menu".
            if (typeName.Contains("dropdown") || typeName.Contains("menu") || typeName.Contains("popup"))
            {
                // Only matches that really are ToolStripDropDowns are added to the result.
                if (c is ToolStripDropDown tsdd)
                {
                    result.Add(tsdd);
                }
                else
                {
                    // 尝试通过属性获取
                    try
                    {
                        var itemsProp = c.GetType().GetProperty("Items");
                        if (itemsProp != null)
                        {
                            var items = itemsProp.GetValue(c);
                            if (items is ToolStripItemCollection)
                            {
                                var tempDropDown = new ToolStripDropDown();
                            }
                        }
                    }
                    catch { }
                }
            }
        }
        
        // Children are searched again here on top of the GetAllControls scan, which adds further
        // repeats.
        foreach (Control child in control.Controls)
        {
            result.AddRange(FindAllDropDowns(child));
        }
        
        return result;
    }
    
    // 检查是否是设置窗口
    private bool IsSettingsWindow(Form form)
    {
        // Classifies a form as a settings window by title keywords alone. A null form is never a
        // settings window.
        if (form == null) return false;
        
        // The title is lowercased once, and each keyword is lowercased as well, so for example
        // "Grasshopper Settings" contains "settings".
        string title = form.Text.ToLower();
        var settingsKeywords = new[] { 
            "settings", "preferences", "首选项", "grasshopper settings", 
            "document properties", "canvas settings", "display settings",
            "view settings", "interface settings", "options", "configuration",
            "setup", "properties", "属性", "设置", "配置",
            "parameters", "mesh parameters", "editor", "dialog", "window"
        };
        
        // Short keywords such as "window", "dialog" and "editor" make the test broad. A title like
        // "Data Viewer Window" qualifies.
        return settingsKeywords.Any(keyword => title.Contains(keyword.ToLower()));
    }
    
    // 强制汉化设置窗口
    private void ForceTranslateSettingsWindow(Form form)
    {
        // Walks every control in the form with type-specific text rules, updates list and combo
        // box entries, passes strip items to ApplyToItems, then runs the general recursive pass
        // and refreshes the form.
        if (form == null) return;
        
        try
        {
            // 翻译窗口标题
            TranslateControl(form, true);
            
            // 获取窗口内所有控件
            var allControls = GetAllControls(form);
            
            // 专门处理设置窗口中的所有控件和菜单项
            foreach (var control in allControls)
            {
                // 强制汉化所有Label控件
                if (control is Label label && !string.IsNullOrEmpty(label.Text))
                {
                    // The original is stored even when no translation exists, so untranslated
                    // labels also get entries in originalTexts.
                    if (!originalTexts.ContainsKey(label)) originalTexts[label] = label.Text;
                    // For a label, the lookup uses the cleaned text while the stored original
                    // keeps any ampersand.
                    if (translations.TryGetValue(label.Text.Replace("&", ""), out string translation))
                    {
                        label.Text = translation;
                    }
                }
                
                // 强制汉化所有可能的文本控件
                if (!string.IsNullOrEmpty(control.Text))
                {
                    // 直接检查所有文本
                    var cleanText = control.Text.Replace("&", "");
                    // This general block covers any control with text. The type-specific blocks
                    // below run after it, so for a translated control they see the replaced text,
                    // and their ContainsKey checks keep the English stored here.
                    if (translations.TryGetValue(cleanText, out string translation))
                    {
                        if (!originalTexts.ContainsKey(control)) originalTexts[control] = control.Text;
                        control.Text = translation;
                    }
                }
                
                // 特别处理GroupBox（参数类别名称）
                if (control is GroupBox groupBox && !string.IsNullOrEmpty(groupBox.Text))
                {
                    // Stores the GroupBox title even when no translation is found.
                    if (!originalTexts.ContainsKey(groupBox)) originalTexts[groupBox] = groupBox.Text;
                    if (translations.TryGetValue(groupBox.Text.Replace("&", ""), out string translation))
                    {
                        groupBox.Text = translation;
                    }
                }
                
                // 特别处理CheckBox（参数名称）
                if (control is CheckBox checkBox && !string.IsNullOrEmpty(checkBox.Text))
                {
                    // CheckBox text follows the same record-then-translate rule as labels.
                    if (!originalTexts.ContainsKey(checkBox)) originalTexts[checkBox] = checkBox.Text;
                    if (translations.TryGetValue(checkBox.Text.Replace("&", ""), out string translation))
                    {
                        checkBox.Text = translation;
                    }
                }
                
                // 特别处理RadioButton
                if (control is RadioButton radioButton && !string.IsNullOrEmpty(radioButton.Text))
                {
                    // RadioButton text follows the same record-then-translate rule.
                    if (!originalTexts.ContainsKey(radioButton)) originalTexts[radioButton] = radioButton.Text;
                    if (translations.TryGetValue(radioButton.Text.Replace("&", ""), out string translation))
                    {
                        radioButton.Text = translation;
                    }
                }
                
                // 特别处理Button
                if (control is Button button && !string.IsNullOrEmpty(button.Text))
                {
                    // Button text follows the same rule, so a button's original text is stored
                    // even when it stays in English.
                    if (!originalTexts.ContainsKey(button)) originalTexts[button] = button.Text;
                    if (translations.TryGetValue(button.Text.Replace("&", ""), out string translation))
                    {
                        button.Text = translation;
                    }
                }
                
                // 特别处理LinkLabel
                if (control is LinkLabel linkLabel && !string.IsNullOrEmpty(linkLabel.Text))
                {
                    // LinkLabel derives from Label, so it was already handled by the Label block
                    // and this block repeats the lookup on the possibly replaced text.
                    if (!originalTexts.ContainsKey(linkLabel)) originalTexts[linkLabel] = linkLabel.Text;
                    if (translations.TryGetValue(linkLabel.Text.Replace("&", ""), out string translation))
                    {
                        linkLabel.Text = translation;
                    }
                }
                
                // 特别处理TabPage
                if (control is TabPage tabPage && !string.IsNullOrEmpty(tabPage.Text))
                {
                    // A TabPage title is its Text, handled the same way as the other controls.
                    if (!originalTexts.ContainsKey(tabPage)) originalTexts[tabPage] = tabPage.Text;
                    if (translations.TryGetValue(tabPage.Text.Replace("&", ""), out string translation))
                    {
                        tabPage.Text = translation;
                    }
                }
                
                // 特别处理ListView项目
                if (control is ListView listView)
                {
                    // ListViewItems are not controls, so only this loop reaches them. They are
                    // stored in originalTexts with the item as the key.
                    foreach (ListViewItem item in listView.Items)
                    {
                        if (!string.IsNullOrEmpty(item.Text))
                        {
                            if (!originalTexts.ContainsKey(item)) originalTexts[item] = item.Text;
                            if (translations.TryGetValue(item.Text.Replace("&", ""), out string translation))
                            {
                                item.Text = translation;
                            }
                        }
                    }
                }
                
                // 特别处理ListBox项目 - 强制汉化
                if (control is ListBox listBox)
                {
                    // Loops by index because entries are replaced in place. Assigning by index
                    // keeps the count the same, so the loop bounds stay valid.
                    for (int i = 0; i < listBox.Items.Count; i++)
                    {
                        var item = listBox.Items[i];
                        // Only string entries are translated. Objects shown through ToString are
                        // left alone.
                        if (item is string itemText && !string.IsNullOrEmpty(itemText))
                        {
                            // 清理文本并尝试翻译
                            var cleanText = itemText.Replace("&", "");
                            if (translations.TryGetValue(cleanText, out string translation))
                            {
                                // Replacing the entry changes the stored object itself, and no
                                // original is recorded for list entries.
                                listBox.Items[i] = translation;
                                WriteLog($"已汉化ListBox项: {itemText} -> {translation}");
                            }
                        }
                    }
                }
                
                // 特别处理ComboBox项目
                if (control is ComboBox comboBox)
                {
                    // Combo box entries use the same by-index replacement, so any selection is
                    // kept by position.
                    for (int i = 0; i < comboBox.Items.Count; i++)
                    {
                        if (comboBox.Items[i] is string itemText && !string.IsNullOrEmpty(itemText))
                        {
                            if (translations.TryGetValue(itemText.Replace("&", ""), out string translation))
                            {
                                // As with list boxes, the replaced entry is not recorded in
                                // originalTexts.
                                comboBox.Items[i] = translation;
                            }
                        }
                    }
                }
                
                // 特别处理ToolStrip项目
                if (control is ToolStrip toolStrip)
                {
                    // The true argument is passed through to ApplyToItems unchanged for every
                    // strip found.
                    ApplyToItems(toolStrip.Items, true);
                }
                
                // 特别处理ContextMenuStrip项目
                if (control is ContextMenuStrip contextMenu)
                {
                    // ContextMenuStrip derives from ToolStrip, so a context menu found here also
                    // matched the block above, and ApplyToItems runs twice for it.
                    ApplyToItems(contextMenu.Items, true);
                }
            }
            
            // 递归处理所有子控件
            RecursiveTranslateAllControls(form);
            
            // 强制刷新窗口
            form.Refresh();
        }
        catch
        {
            // 静默处理错误
        }
    }

    
}
