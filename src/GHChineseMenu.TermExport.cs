/*
 * Extends the GHChineseMenu plugin class with three jobs: replacing English interface text with
 * entries from the shared translations lookup, rebuilding the plugin's own drop-down menu for the
 * current update and login state, and collecting strings from Grasshopper's components and editor
 * controls into text files. The translation methods read each candidate string either through
 * reflection or through a control's Text. They look the string up in translations and write any
 * hit back, logging hits and misses through WriteLog. RefreshMenuItems sets each item's text and
 * Enabled state and then calls BuildMenuItems, which clears the main menu and fills it again. The
 * collection methods all feed one HashSet, so a repeated string is kept only once. Every
 * collection and export method catches its own exceptions and logs them or shows them in a message
 * box.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.GUI.Ribbon;
using Grasshopper.Kernel.Special;
using Grasshopper.GUI.Gradient;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using System.IO;
using Microsoft.Win32;
using System.Net.Http;
using System.Security.Cryptography;
using System.Drawing;
using System.Management;
using System.Linq;
using System.Collections.Concurrent;

// 使用别名避免冲突
using Font = System.Drawing.Font;
using FontStyle = System.Drawing.FontStyle;
using File = System.IO.File;
using GHChinese;

// 基于Grasshopper程序集优先级的自动加载类
public partial class GHChineseMenu : GH_AssemblyPriority
{
    // 添加超轻量级翻译工具提示窗体的方法
    private static void TranslateTooltipFormUltraLight(Form form)
    {
        // Any exception from a property getter, setter or lookup ends in the outer catch and is
        // only logged, so a tooltip that fails part-way keeps whatever was already replaced.
        try
        {
            // Returns at once when there is no form or no lookup table has been loaded; in that
            // case nothing is changed and only this one message is logged.
            if (form == null || translations == null)
            {
                WriteLog("TranslateTooltipFormUltraLight: form或translations为空");
                return;
            }
            
            WriteLog("开始翻译工具提示窗体: " + form.GetType().Name + ", 标题: '" + form.Text + "'");
            
            // 使用更轻量级的方法查找工具提示窗体的文本控件
            var formType = form.GetType();
            
            // This flag is set by any replaced property or title, and it alone decides whether a
            // repaint is queued below.
            bool anyTranslated = false;
            
            // 方法1：直接翻译工具提示窗体的属性（如果存在TT_Text和TT_Title属性）
            var textProperties = new string[] { "TT_Text", "TT_Title", "Text", "Caption", "Description", "ToolTipText", "HelpText" };
            // Each name is looked up on the form's own runtime type, public or not. A name the
            // type lacks gives null and is skipped, and so is a read-only property, since its
            // translated value could not be written back.
            foreach (var propName in textProperties)
            {
                var prop = formType.GetProperty(propName, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (prop != null && prop.CanWrite)
                {
                    // The 'as string' cast gives null for a property of another type, and the
                    // emptiness check then rejects it.
                    var value = prop.GetValue(form) as string;
                    if (!string.IsNullOrEmpty(value) && value.Length > 0)
                    {
                        WriteLog("检查属性 " + propName + ": '" + value + "'");
                        string translated;
                        // The lookup uses the exact value with no trimming, so 'Curve ' and
                        // 'Curve' are different keys; on a miss the property is left unchanged.
                        if (translations.TryGetValue(value, out translated))
                        {
                            prop.SetValue(form, translated);
                            anyTranslated = true;
                            WriteLog("超轻量级翻译工具提示属性 " + propName + ": " + value + " -> " + translated);
                        }
                        else
                        {
                            WriteLog("未找到翻译: '" + value + "'");
                        }
                    }
                }
            }
            
            // 方法2：翻译窗体标题
            if (!string.IsNullOrEmpty(form.Text))
            {
                // Text is also in the property list above, so by this point form.Text may already
                // hold a translated string, and this lookup then runs on that string.
                WriteLog("检查窗体标题: '" + form.Text + "'");
                string translatedTitle;
                if (translations.TryGetValue(form.Text, out translatedTitle))
                {
                    form.Text = translatedTitle;
                    anyTranslated = true;
                    WriteLog("超轻量级翻译窗体标题: " + form.Text + " -> " + translatedTitle);
                }
                else
                {
                    WriteLog("未找到窗体标题翻译: '" + form.Text + "'");
                }
            }
            
            // 如果有翻译，延迟刷新窗体以优化性能
            if (anyTranslated)
            {
                // 使用BeginInvoke异步刷新，避免阻塞UI线程
                form.BeginInvoke((Action)(() =>
                {
                    // This block runs later on the form's UI thread, after the outer try has
                    // exited, so its failures must be logged here. Invalidate marks the whole
                    // window for repainting and Refresh forces that repaint at once.
                    try
                    {
                        form.Invalidate();
                        form.Refresh();
                        WriteLog("工具提示窗体翻译完成并已刷新");
                    }
                    catch (Exception refreshEx)
                    {
                        WriteLog("刷新工具提示窗体失败: " + refreshEx.Message);
                    }
                }));
            }
            else
            {
                WriteLog("工具提示窗体没有找到需要翻译的内容");
            }
        }
        catch (Exception ex)
        {
            WriteLog("超轻量级翻译工具提示窗体失败: " + ex.Message);
        }
    }
    
    /// <summary>
    /// Walks every proxy registered with Grasshopper's component server and checks four
    /// tooltip-like property names that the proxy's runtime type exposes as writable. Any non-empty
    /// value with an exact translation is replaced, and only hits are logged. If translations is
    /// null, the first lookup throws and the whole pass ends in the catch with one log line.
    /// </summary>
    private static void TryTranslateComponentLibraryTooltips()
    {
        try
        {
            var compServer = Grasshopper.Instances.ComponentServer;
            // With no component server, nothing is registered yet, so the method does nothing.
            if (compServer == null) return;
            foreach (var proxy in compServer.ObjectProxies)
            {
                var proxyType = proxy.GetType();
                string[] props = new[] { "ToolTipText", "ToolTip", "Description", "HelpText" };
                foreach (var propName in props)
                {
                    var prop = proxyType.GetProperty(propName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    if (prop != null && prop.CanWrite)
                    {
                        var value = prop.GetValue(proxy) as string;
                        if (!string.IsNullOrEmpty(value))
                        {
                            string translated;
                            if (translations.TryGetValue(value, out translated))
                            {
                                prop.SetValue(proxy, translated);
                                WriteLog("翻译组件工具提示属性 " + propName + ": " + value + " -> " + translated);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog("翻译组件库工具提示失败: " + ex.Message);
        }
    }
    
    private List<Form> FindRibbonDropdowns(Control control)
    {
        var dropdowns = new List<Form>();
        
        // 简化版本，直接返回空列表
        
        return dropdowns;
    }
    
    private void TranslateRibbonDropdown(Form dropdown)
    {
    }
    
    // 添加调试方法来检查GH_RibbonDropdown窗口
    private static void TranslateGrasshopperDropdowns()
{
    // These counters feed the summary line at the end: foundCount counts every GH_RibbonDropdown
    // window, visible or not, and translatedCount counts labels that were either translated or
    // restored.
    int foundCount = 0;
    int translatedCount = 0;
    
    WriteLog("=== 检查所有窗口类型 ===");
    // This first pass over Application.OpenForms is diagnostic only; it logs the type, title and
    // visibility of every open window.
    foreach (Form window in Application.OpenForms)
    {
        WriteLog($"窗口类型: {window.GetType().Name}, 标题: {window.Text}, 可见性: {window.Visible}");
    }
    
    WriteLog("=== 开始处理GH_RibbonDropdown ===");
    foreach (Form window in Application.OpenForms)
    {
        // Windows are matched by the simple name of their runtime type, so only a class named
        // exactly GH_RibbonDropdown is handled.
        if (window.GetType().Name == "GH_RibbonDropdown")
        {
            foundCount++;
            WriteLog($"找到GH_RibbonDropdown窗口: {window.Text}, 可见性: {window.Visible}");
            // A hidden drop-down is counted but left untouched, so its labels keep their current
            // text until a later call finds it visible.
            if (window.Visible)
            {
                // 查找pnlContent面板
                var pnlContent = window.Controls.OfType<Panel>().FirstOrDefault(p => p.Name == "pnlContent");
                // Only direct Panel children named pnlContent are searched, and only their direct
                // children are visited; labels nested deeper are not reached.
                if (pnlContent != null)
                {
                    WriteLog($"找到pnlContent面板，子控件数量: {pnlContent.Controls.Count}");
                    
                    // 遍历GH_RibbonX children
                    foreach (Control child in pnlContent.Controls)
                    {
                        WriteLog($"子控件类型: {child.GetType().Name}, 文本: {child.Text}");
                        // Only children whose type is named GH_Label are changed, and their Text
                        // is read and written through reflection on the public Text property.
                        if (child.GetType().Name == "GH_Label")
                        {
                            var propText = child.GetType().GetProperty("Text");
                            if (propText != null)
                            {
                                var originalText = propText.GetValue(child) as string;
                                WriteLog($"GH_Label文本: {originalText}");
                                
                                // isChinese picks the direction: true translates the labels, and
                                // false puts back the text saved in originalTexts.
                                if (isChinese)
                                {
                                    // 查找翻译，使用Trim()去除可能的前后空格
                                    var trimmedText = originalText.Trim();
                                    // The text is trimmed before the lookup, so ' Curve ' finds
                                    // the 'Curve' key, while originalTexts keeps the untrimmed
                                    // text.
                                    if (translations.TryGetValue(trimmedText, out string translatedText))
                                    {
                                        // Only the first text seen for a control is stored, so
                                        // translating the same label again never overwrites the
                                        // saved original that the restore branch puts back.
                                        if (!originalTexts.ContainsKey(child))
                                        {
                                            originalTexts[child] = originalText;
                                        }
                                        propText.SetValue(child, translatedText);
                                        translatedCount++;
                                        WriteLog($"已汉化GH_RibbonDropdown菜单项: {originalText} -> {translatedText}");
                                    }
                                    else
                                    {
                                        WriteLog($"未找到翻译: {originalText} (trimmed: '{trimmedText}')");
                                    }
                                }
                                else if (originalTexts.ContainsKey(child))
                                {
                                    // The entry stays in originalTexts after a restore, so a later
                                    // switch back to Chinese keeps the same saved original.
                                    propText.SetValue(child, originalTexts[child]);
                                    translatedCount++;
                                    WriteLog($"已还原GH_RibbonDropdown菜单项: {originalText} -> {originalTexts[child]}");
                                }
                            }
                        }
                    }
                }
                else
                {
                    WriteLog("未找到pnlContent面板");
                }
            }
        }
    }
    WriteLog($"总共找到 {foundCount} 个GH_RibbonDropdown窗口，翻译了 {translatedCount} 个项目");
}

    /// <summary>
    /// Clears the main menu and adds the supplied items back in a fixed order. The items are passed
    /// in, not created here, so the same ToolStripMenuItem objects are reused on every rebuild and
    /// keep the text and Enabled state that RefreshMenuItems gave them.
    /// </summary>
    private void BuildMenuItems(ToolStripMenuItem mainMenu, ToolStripMenuItem loginSubMenu, ToolStripMenuItem enableMenu, ToolStripMenuItem bilingualMenu, ToolStripMenuItem restoreMenu, ToolStripMenuItem refreshMenu, ToolStripMenuItem syncServerMenu, ToolStripMenuItem aiMenu, ToolStripMenuItem dictManageMenu, ToolStripMenuItem exportAllTermsMenu, ToolStripMenuItem debugContextMenu, ToolStripMenuItem startMenuMonitorMenu, ToolStripMenuItem stopMenuMonitorMenu, ToolStripMenuItem openMenuLogMenu, ToolStripMenuItem restartRhinoMenu, ToolStripMenuItem upgradeVipMenu, ToolStripMenuItem aboutMenu)
    {
        // Clearing first is what lets this method run again and again without duplicating entries.
        mainMenu.DropDownItems.Clear();
        
        // 如果有重要更新待处理，只显示关于菜单
        if (hasImportantUpdate)
        {
            // While an important update is pending, the menu shows only two disabled notice lines,
            // a separator and About; every other item passed in is left out.
            var limitedItems = new List<ToolStripItem>();
            
            // 根据更新检查失败状态显示不同的警告信息
            if (isUpdateCheckFailed)
            {
                // isUpdateCheckFailed selects the wording for a network failure instead of the
                // wording for a required update.
                limitedItems.Add(new ToolStripMenuItem("⚠️ 网络连接失败，使用插件需保持网络畅通") { Enabled = false });
                limitedItems.Add(new ToolStripMenuItem("请关闭防火墙或更换网络畅通的环境使用本插件") { Enabled = false });
            }
            else
            {
                limitedItems.Add(new ToolStripMenuItem("⚠️ 检测到重要更新，插件功能已被禁用") { Enabled = false });
                limitedItems.Add(new ToolStripMenuItem("请先更新到最新版本后再使用") { Enabled = false });
            }
            
            limitedItems.Add(new ToolStripSeparator());
            limitedItems.Add(aboutMenu);
            mainMenu.DropDownItems.AddRange(limitedItems.ToArray());
            // Returning here skips every login and role check below.
            return;
        }
        
        // 构建菜单项列表
        var menuItems = new List<ToolStripItem>
        {
            loginSubMenu,
            new ToolStripSeparator(), // 登录区，后面层叠分割线，分组分明
            bilingualMenu,
            enableMenu,
            restoreMenu,
            new ToolStripSeparator(), // 汉化刷新区，后面层叠分割线，分组分明
            refreshMenu,
            syncServerMenu
};

// AI翻译和词库管理菜单（不需要VIP权限）
menuItems.Add(aiMenu);
// The AI and dictionary items are added for every user, whether logged in or not.
menuItems.Add(dictManageMenu);

    // 如果用户已登录且是VIP用户，添加分割线
    if (authService.IsLoggedIn && authService.IsVip)
    {
        menuItems.Add(new ToolStripSeparator());
    }
    
    // 如果用户已登录且是VIP用户，添加导出所有词条菜单（独立分割线确保在最下排）
    if (authService.IsLoggedIn && authService.IsVip)
    {
        menuItems.Add(new ToolStripSeparator());
        // The export item appears only for a logged-in VIP user.
        menuItems.Add(exportAllTermsMenu);
    }
    
    // 如果用户已登录且是管理员，显示调试菜单
    if (authService.IsLoggedIn && authService.IsAdmin())
    {
        // For administrators this adds the debug item, then a separator, then the three
        // menu-monitor items.
        menuItems.Add(new ToolStripSeparator());
        menuItems.Add(debugContextMenu);
        menuItems.Add(new ToolStripSeparator());
        menuItems.Add(startMenuMonitorMenu);
        menuItems.Add(stopMenuMonitorMenu);
        menuItems.Add(openMenuLogMenu);
    }
    
    // 添加重启功能独立分割线，方便新手用户
    menuItems.Add(new ToolStripSeparator());
    // Restart is added in every state except a pending update.
    menuItems.Add(restartRhinoMenu);
    
    // 根据VIP状态添加菜单项
    if (authService.IsLoggedIn && !authService.IsVip)
    {
        // 非VIP用户添加升级按钮（独立分割线）
        menuItems.Add(new ToolStripSeparator());
        // The upgrade item shows only for a logged-in user who is not a VIP, so a logged-out user
        // sees neither the export item nor the upgrade item.
        menuItems.Add(upgradeVipMenu);
    }
    
    // For a logged-out user the finished menu has 14 entries: login, separator, bilingual, enable,
    // restore, separator, refresh, sync, AI, dictionary, separator, restart, separator, About.
    menuItems.Add(new ToolStripSeparator());
    menuItems.Add(aboutMenu);
        
        // 添加所有菜单项
        mainMenu.DropDownItems.AddRange(menuItems.ToArray());
    }
    
    /// <summary>
    /// Checks three states in this order: a pending important update, then forced offline, then
    /// normal. It sets text and Enabled on the passed items for that state and then rebuilds the
    /// menu from them. The login-area items (loginStatusMenu, loginMenu, userInfoMenu, logoutMenu)
    /// are fields, not parameters, so they must exist before this runs.
    /// </summary>
    private void RefreshMenuItems(ToolStripMenuItem mainMenu, ToolStripMenuItem loginSubMenu, ToolStripMenuItem enableMenu, ToolStripMenuItem bilingualMenu, ToolStripMenuItem restoreMenu, ToolStripMenuItem refreshMenu, ToolStripMenuItem syncServerMenu, ToolStripMenuItem aiMenu, ToolStripMenuItem dictManageMenu, ToolStripMenuItem exportAllTermsMenu, ToolStripMenuItem debugContextMenu, ToolStripMenuItem startMenuMonitorMenu, ToolStripMenuItem stopMenuMonitorMenu, ToolStripMenuItem openMenuLogMenu, ToolStripMenuItem restartRhinoMenu, ToolStripMenuItem upgradeVipMenu, ToolStripMenuItem aboutMenu)
    {
        // 根据更新状态控制菜单启用状态
        if (hasImportantUpdate)
        {
            // 如果有重要更新待处理，禁用所有功能菜单项
            enableMenu.Enabled = false;
            bilingualMenu.Enabled = false;
            restoreMenu.Enabled = false;
            refreshMenu.Enabled = false;
            syncServerMenu.Enabled = false;
            aiMenu.Enabled = false;
            dictManageMenu.Enabled = false;
            
            // 根据更新检查失败状态显示不同的菜单文本
            if (isUpdateCheckFailed)
            {
                enableMenu.Text = "纯中文汉化 (网络连接失败)";
                bilingualMenu.Text = "双语汉化 (网络连接失败)";
            }
            else
            {
                enableMenu.Text = "纯中文汉化 (需要更新)";
                bilingualMenu.Text = "双语汉化 (需要更新)";
            }
            restoreMenu.Text = "还原英文 (需要更新)";
            refreshMenu.Text = "刷新汉化 (需要更新)";
            syncServerMenu.Text = "同步服务器词库 (需要更新)";
            aiMenu.Text = "AI翻译 (需要更新)";
            dictManageMenu.Text = "词库管理 (需要更新)";
            
            // 重置登录菜单为未登录状态
            loginStatusMenu.Text = "未登录";
            // The login area is switched to its logged-out look by visibility and text alone;
            // authService itself is not touched.
            loginMenu.Visible = true;
            userInfoMenu.Visible = false;
            logoutMenu.Visible = false;
        }
        else if (authService.IsForceOffline)
        {
            // 如果在线验证失败，禁用所有汉化功能
            enableMenu.Enabled = false;
            // Only the two translation switches are changed here; the restore, refresh, sync, AI
            // and dictionary items keep whatever Text and Enabled values an earlier call gave
            // them.
            bilingualMenu.Enabled = false;
            
            // 根据失败原因显示不同的菜单文本
            if (authService.IsNetworkError)
            {
                // IsNetworkError picks the network wording; any other cause of forced offline gets
                // the generic disabled text.
                enableMenu.Text = "网络已断开，功能禁用";
                bilingualMenu.Text = "网络已断开，功能禁用";
            }
            else
            {
                enableMenu.Text = "汉化功能已禁用";
                bilingualMenu.Text = "汉化功能已禁用";
            }
            
            // 重置登录菜单为未登录状态
            loginStatusMenu.Text = "未登录";
            loginMenu.Visible = true;
            userInfoMenu.Visible = false;
            logoutMenu.Visible = false;
        }
        else
        {
            // 正常状态，启用所有功能
            enableMenu.Text = "纯中文汉化";
            bilingualMenu.Text = "双语汉化";
            restoreMenu.Text = "还原英文";
            refreshMenu.Text = "刷新汉化";
            syncServerMenu.Text = "同步服务器词库";
            aiMenu.Text = "AI翻译";
            dictManageMenu.Text = "词库管理";
            
            // All seven function items are enabled again, which undoes both the update branch and
            // the offline branch.
            enableMenu.Enabled = true;
            bilingualMenu.Enabled = true;
            restoreMenu.Enabled = true;
            refreshMenu.Enabled = true;
            syncServerMenu.Enabled = true;
            aiMenu.Enabled = true;
            dictManageMenu.Enabled = true;
            
            // 更新登录状态显示
            UpdateLoginSubMenu(loginSubMenu, loginStatusMenu, loginMenu, userInfoMenu, logoutMenu);
        }
        
        // 重新构建菜单项
        BuildMenuItems(mainMenu, loginSubMenu, enableMenu, bilingualMenu, restoreMenu, refreshMenu, syncServerMenu, aiMenu, dictManageMenu, exportAllTermsMenu, debugContextMenu, startMenuMonitorMenu, stopMenuMonitorMenu, openMenuLogMenu, restartRhinoMenu, upgradeVipMenu, aboutMenu);
    }
    
    // 导出所有词条方法
    private void ExportAllTerms()
    {
        // Gathers strings from every component proxy and from the editor's controls into one set
        // and lets the user filter them in TermsFilterDialog. It then writes the kept terms,
        // sorted and one per line, next to the plugin assembly. Any failure outside the
        // per-component loop shows an error box, and no file is written.
        try
        {
            // HashSet<string> compares case-sensitively, so 'Curve' shared by many components is
            // kept once, but 'Curve' and 'curve' both stay. Every entry is trimmed first, so
            // padding does not create near-duplicates.
            var allTermsSet = new System.Collections.Generic.HashSet<string>();
            
            // 1. 收集组件词条
            foreach (var proxy in Grasshopper.Instances.ComponentServer.ObjectProxies)
            {
                try
                {
                    // CreateInstance builds a full component object only to read its strings. If
                    // one proxy throws, its Desc.Name is logged and the loop moves on.
                    var instance = proxy.CreateInstance();
                    if (instance == null)
                    {
                        continue;
                    }

                    // 组件名称和描述
                    if (!string.IsNullOrWhiteSpace(instance.Name))
                    {
                        allTermsSet.Add(instance.Name.Trim());
                    }
                    if (!string.IsNullOrWhiteSpace(instance.Description))
                    {
                        allTermsSet.Add(instance.Description.Trim());
                    }

                    // 输入输出参数
                    if (instance is IGH_Component component)
                    {
                        // 输入参数
                        foreach (var input in component.Params.Input)
                        {
                            if (!string.IsNullOrWhiteSpace(input.Name))
                            {
                                allTermsSet.Add(input.Name.Trim());
                            }
                            if (!string.IsNullOrWhiteSpace(input.Description))
                            {
                                allTermsSet.Add(input.Description.Trim());
                            }
                        }

                        // 输出参数
                        foreach (var output in component.Params.Output)
                        {
                            if (!string.IsNullOrWhiteSpace(output.Name))
                            {
                                allTermsSet.Add(output.Name.Trim());
                            }
                            if (!string.IsNullOrWhiteSpace(output.Description))
                            {
                                allTermsSet.Add(output.Description.Trim());
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // 单个组件实例化失败不影响整体导出
                    WriteLog("处理组件 " + proxy.Desc.Name + " 时出错: " + ex.Message);
                }
            }
            
            // 2. 收集菜单栏词条
            var mainEditor = Grasshopper.Instances.DocumentEditor;
            // With no open editor, only component strings are collected.
            if (mainEditor != null)
            {
                // 收集菜单栏 (MainMenuStrip) 词条
                if (mainEditor.MainMenuStrip != null)
                {
                    CollectMenuStripTerms(mainEditor.MainMenuStrip, allTermsSet);
                }
                
                // 收集Ribbon菜单项
                var ribbonFound = mainEditor.Controls.OfType<GH_Ribbon>().FirstOrDefault();
                if (ribbonFound != null)
                {
                    CollectRibbonTerms(ribbonFound, allTermsSet);
                }
                
                // 收集下拉菜单词条
                CollectDropdownTerms(allTermsSet);
                
                // 收集工具栏词条
                CollectToolbarTerms(mainEditor, allTermsSet);
                // The toolbar and group-name calls each walk the entire editor control tree, which
                // also covers the ribbon visited above; the set absorbs the repeats.
                CollectGroupNameTerms(mainEditor, allTermsSet);
            }
            
            WriteLog($"收集完成，共找到 {allTermsSet.Count} 个词条");

            // 3. 弹出过滤窗口
            var isAdmin = authService.IsLoggedIn && authService.IsAdmin();
            // isAdmin is passed to the dialog, which decides what it changes. The using block
            // disposes the dialog whether or not the user confirms.
            using (var filterDialog = new TermsFilterDialog(allTermsSet.ToList(), isAdmin))
            {
                // If the user cancels, nothing is written and no message is shown.
                if (filterDialog.ShowDialog() == DialogResult.OK)
                {
                    // 4. 获取过滤后的词条并导出
                    var filteredTerms = filterDialog.GetFilteredTerms();
                    
                    // 5. 导出到txt文件
                    string exportPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "已过滤词条导出.txt");
                    
                    // The file name is fixed and false means overwrite, so each export replaces
                    // the previous file. Encoding.UTF8 also writes a byte-order mark.
                    using (var writer = new StreamWriter(exportPath, false, Encoding.UTF8))
                    {
                        // OrderBy uses the default culture-aware string comparison, so the
                        // relative order of Chinese and English lines depends on the current
                        // culture.
                        foreach (var term in filteredTerms.OrderBy(t => t))
                        {
                            writer.WriteLine(term);
                        }
                    }
                    
                    MessageBox.Show($"导出成功！\n文件路径: {exportPath}\n原始词条: {allTermsSet.Count} 个\n过滤后词条: {filteredTerms.Count} 个", 
                        "导出所有词条", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("导出失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    // 收集菜单栏词条
    private void CollectMenuStripTerms(MenuStrip menuStrip, HashSet<string> terms)
    {
        try
        {
            // OfType skips separators and other items at the top level that are not menu items.
            foreach (var mainItem in menuStrip.Items.OfType<ToolStripMenuItem>())
            {
                CollectMenuItemTerms(mainItem, terms);
            }
        }
        catch (Exception ex)
        {
            WriteLog("收集菜单栏词条时出错: " + ex.Message);
        }
    }

    // 收集菜单项词条
    private void CollectMenuItemTerms(ToolStripMenuItem item, HashSet<string> terms)
    {
        // Walks a menu item depth-first: first its text and tooltip, then each child. Submenus
        // recurse, while separators and other plain items add only their Text. An exception aborts
        // only the call it happens in, so at most the remaining children of one item are skipped.
        try
        {
            // 收集菜单项文本
            if (!string.IsNullOrWhiteSpace(item.Text))
            {
                terms.Add(item.Text.Trim());
            }
            
            // 收集工具提示
            if (!string.IsNullOrWhiteSpace(item.ToolTipText))
            {
                terms.Add(item.ToolTipText.Trim());
            }
            
            // 递归处理子菜单项
            foreach (ToolStripItem subItem in item.DropDownItems)
            {
                if (subItem is ToolStripMenuItem subMenuItem)
                {
                    CollectMenuItemTerms(subMenuItem, terms);
                }
                else if (!string.IsNullOrWhiteSpace(subItem.Text))
                {
                    terms.Add(subItem.Text.Trim());
                }
            }
        }
        catch (Exception ex)
        {
            WriteLog("收集菜单项词条时出错: " + ex.Message);
        }
    }

    // 收集Ribbon词条
    private void CollectRibbonTerms(GH_Ribbon ribbon, HashSet<string> terms)
    {
        try
        {
            // Each direct child's Text is added here and then again by
            // CollectControlTermsRecursive, which starts with its own parent's Text; the set keeps
            // one copy.
            foreach (Control control in ribbon.Controls)
            {
                if (!string.IsNullOrWhiteSpace(control.Text))
                {
                    terms.Add(control.Text.Trim());
                }
                CollectControlTermsRecursive(control, terms);
            }
        }
        catch (Exception ex)
        {
            WriteLog("收集Ribbon词条时出错: " + ex.Message);
        }
    }

    // 收集下拉菜单词条
    private void CollectDropdownTerms(HashSet<string> terms)
    {
        // Only forms open at this moment are seen, so drop-downs the user has not opened
        // contribute nothing. Any type name containing 'Dropdown' matches, which already covers
        // 'RibbonDropdown', and ToList takes a snapshot of the matching forms before the walk.
        try
        {
            // 方法1：收集打开的窗口
            foreach (Form openForm in Application.OpenForms.Cast<Form>().Where(f => 
                f.GetType().Name.Contains("RibbonDropdown") || f.GetType().Name.Contains("Dropdown")).ToList())
            {
                CollectControlTermsRecursive(openForm, terms);
            }
        }
        catch (Exception ex)
        {
            WriteLog("收集下拉菜单词条时出错: " + ex.Message);
        }
    }

    // 收集工具栏词条
    private void CollectToolbarTerms(Control parent, HashSet<string> terms)
    {
        try
        {
            // This wrapper only adds its own log message around the full recursive walk of the
            // given control.
            CollectControlTermsRecursive(parent, terms);
        }
        catch (Exception ex)
        {
            WriteLog("收集工具栏词条时出错: " + ex.Message);
        }
    }

    // 收集分组名称词条
    private void CollectGroupNameTerms(Control parent, HashSet<string> terms)
    {
        try
        {
            // Same full walk as the toolbar pass, with a different log message; when both run on
            // the same editor, the second adds nothing new.
            CollectControlTermsRecursive(parent, terms);
        }
        catch (Exception ex)
        {
            WriteLog("收集分组名称词条时出错: " + ex.Message);
        }
    }

    // 递归收集控件词条
    private void CollectControlTermsRecursive(Control parent, HashSet<string> terms)
    {
        // Adds the parent's Text, then each child's Text, then recurses into that child, which
        // adds its Text again as its own parent; the set collapses the repeat. An exception deep
        // in the tree stops only that subtree.
        try
        {
            if (!string.IsNullOrWhiteSpace(parent.Text))
            {
                terms.Add(parent.Text.Trim());
            }
            
            foreach (Control child in parent.Controls)
            {
                if (!string.IsNullOrWhiteSpace(child.Text))
                {
                    terms.Add(child.Text.Trim());
                }
                CollectControlTermsRecursive(child, terms);
            }
        }
        catch (Exception ex)
        {
            WriteLog("递归收集控件词条时出错: " + ex.Message);
        }
    }
    
    // 导出所有组件说明到TXT文件
    private void ExportAllTooltipsToTxt()
    {
        // Unlike ExportAllTerms, this writes raw lines in proxy order, untrimmed, unsorted and
        // with repeats kept. Each component gives its name and description, then the name and
        // description of each input and each output. A null string becomes an empty line, and a
        // proxy that throws adds an 'Error: ...' line instead.
        try
        {
            var sb = new System.Text.StringBuilder();
            
            foreach (var proxy in Grasshopper.Instances.ComponentServer.ObjectProxies)
            {
                try
                {
                    var instance = proxy.CreateInstance();
                    // A null instance is skipped without writing any line.
                    if (instance == null) continue;

                    sb.AppendLine(instance.Name);
                    sb.AppendLine(instance.Description);
                    
                    // 输入输出参数
                    if (instance is IGH_Component component)
                    {
                        // 输入参数
                        foreach (var input in component.Params.Input)
                        {
                            sb.AppendLine(input.Name);
                            sb.AppendLine(input.Description);
                        }
                        
                        // 输出参数
                        foreach (var output in component.Params.Output)
                        {
                            sb.AppendLine(output.Name);
                            sb.AppendLine(output.Description);
                        }
                    }
                    
                    // 释放组件
                    if (instance is System.IDisposable disposable) 
                        disposable.Dispose();
                }
                catch (System.Exception ex)
                {
                    sb.AppendLine("Error: " + ex.Message);
                }
            }
            
            // 保存到文件
            string exportPath = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), 
                "GH_Tooltips.txt");
                
            // File.WriteAllText without an encoding writes UTF-8 with no byte-order mark and
            // replaces any existing file.
            System.IO.File.WriteAllText(exportPath, sb.ToString());
            
            // The number shown is the proxy count, which includes proxies that threw or produced
            // no instance.
            System.Windows.Forms.MessageBox.Show(
                $"导出成功！\n文件路径: {exportPath}\n共处理了 {Grasshopper.Instances.ComponentServer.ObjectProxies.Count} 个组件",
                "导出所有组件说明",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
        }
        catch (System.Exception ex)
        {
            System.Windows.Forms.MessageBox.Show("导出失败: " + ex.Message, "错误", 
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
    }
    
    // 导出菜单栏描述到TXT
    private void ExportMenuTooltipsToTxt()
    {
        // Collects only ToolTipText values, not item text, and does not trim them. Each distinct
        // tooltip appears once, in the HashSet's enumeration order, which is not sorted.
        try
        {
            var tooltips = new System.Collections.Generic.HashSet<string>();
            var mainEditor = Grasshopper.Instances.DocumentEditor;
            
            // Without an editor, an error box is shown and the method returns before any file is
            // written.
            if (mainEditor == null)
            {
                System.Windows.Forms.MessageBox.Show("无法获取主编辑器，请确保Grasshopper已启动", "错误", 
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }
            
            // 1. 处理主菜单栏 (MainMenuStrip)
            if (mainEditor.MainMenuStrip != null)
            {
                ExportMenuStripTooltips(mainEditor.MainMenuStrip, tooltips);
            }
            
            // 2. 收集Ribbon菜单项
            var ribbon = mainEditor.Controls.OfType<GH_Ribbon>().FirstOrDefault();
            if (ribbon != null)
            {
                ExportRibbonTooltips(ribbon, tooltips);
            }
            
            // 3. 方法1：直接尝试获取GH_RibbonDropdown窗口的菜单内容
            ExportDropdownTooltips(tooltips);
            
            // 4. 方法2：直接从MainMenuStrip获取所有菜单项的文本内容
            CollectAllMenuTooltips(mainEditor.MainMenuStrip, tooltips);
            
            // The file name is fixed and placed next to the plugin assembly, so each export
            // overwrites the last.
            string exportPath = System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), 
                "GH_Menu_Tooltips.txt");
                
            // Entries are joined with the platform newline, and because Encoding.UTF8 is passed
            // explicitly, a byte-order mark is written.
            System.IO.File.WriteAllText(exportPath, string.Join(Environment.NewLine, tooltips), System.Text.Encoding.UTF8);
            
            System.Windows.Forms.MessageBox.Show(
                $"导出成功！\n文件路径: {exportPath}\n共找到 {tooltips.Count} 个工具提示",
                "导出菜单栏描述",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
        }
        catch (System.Exception ex)
        {
            System.Windows.Forms.MessageBox.Show("导出失败: " + ex.Message, "错误", 
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
    }
    
    /// <summary>
    /// A null strip returns at once; this matters because ExportMenuTooltipsToTxt passes
    /// MainMenuStrip here without checking it. Errors are swallowed without any log.
    /// </summary>
    private void CollectAllMenuTooltips(MenuStrip menuStrip, HashSet<string> tooltips)
    {
        try
        {
            if (menuStrip == null) return;
            
            // 直接从MainMenuStrip收集所有菜单项的文本内容
            foreach (ToolStripItem item in menuStrip.Items)
            {
                CollectToolStripItemTooltips(item, tooltips);
            }
        }
        catch (Exception)
        {
            // 忽略错误
        }
    }
    
    /// <summary>
    /// Adds the item's own non-empty tooltip as it is, then recurses only into menu items that have
    /// drop-down children; an exception drops just the rest of that item's subtree.
    /// </summary>
    private void CollectToolStripItemTooltips(ToolStripItem item, HashSet<string> tooltips)
    {
        try
        {
            if (item == null) return;
            
            // 收集菜单项本身的工具提示
            if (!string.IsNullOrEmpty(item.ToolTipText))
            {
                tooltips.Add(item.ToolTipText);
            }
            
            // 如果是菜单项，递归处理子菜单项
            if (item is ToolStripMenuItem menuItem && menuItem.HasDropDownItems)
            {
                foreach (ToolStripItem subItem in menuItem.DropDownItems)
                {
                    CollectToolStripItemTooltips(subItem, tooltips);
                }
            }
        }
        catch (Exception)
        {
            // 忽略错误，继续处理其他菜单项
        }
    }
    
    /// <summary>
    /// Handles the top level itself, adding each item's tooltip and passing its drop-down
    /// collection to ExportToolStripItemCollection. Any exception ends the walk over the remaining
    /// top-level items without a log.
    /// </summary>
    private void ExportMenuStripTooltips(MenuStrip menuStrip, System.Collections.Generic.HashSet<string> tooltips)
    {
        try
        {
            foreach (ToolStripItem item in menuStrip.Items)
            {
                if (!string.IsNullOrEmpty(item.ToolTipText))
                {
                    tooltips.Add(item.ToolTipText);
                }
                
                if (item is ToolStripMenuItem menuItem && menuItem.HasDropDownItems)
                {
                    ExportToolStripItemCollection(menuItem.DropDownItems, tooltips);
                }
            }
        }
        catch (Exception)
        {
            // 忽略错误
        }
    }
}
