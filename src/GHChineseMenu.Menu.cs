/*
 * Builds the plugin's own top-level menu in the Grasshopper main menu bar and wires every item's
 * behaviour. CreatePluginMenu creates the main item, shown as an icon when image/menu.png loads
 * and as text otherwise. It then creates the login, translation-mode, dictionary, diagnostic,
 * restart, upgrade and about items, attaches click handlers, hands them to BuildMenuItems and
 * appends the main item to the given MenuStrip. The handlers share class state: isChinese means a
 * translation is applied, isBilingual picks bilingual over pure Chinese, and translations,
 * hasImportantUpdate, lastSyncTime and authService gate or feed them. Menu state is refreshed on
 * each DropDownOpening and when UpdateService reports a forced update. ShowLoginDialog and
 * ShowAutoLoginDialog poll a non-modal LoginForm until it closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Components;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Attributes;
using GHChinese;
using HarmonyLib;
using System.Net.Http;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Brushes = System.Drawing.Brushes;

public partial class GHChineseMenu : GH_AssemblyPriority
{
    // =================================================================
    // 动态菜单创建
    // =================================================================
    private void CreatePluginMenu(MenuStrip mainMenu)
    {
        // 创建插件总菜单 - 直接添加到主菜单栏，显示方形图标
        ToolStripMenuItem mainToolMenu = new ToolStripMenuItem(VersionInfo.GetDisplayName()) { Name = "GHChineseMenu" };
        
        // 尝试加载方形菜单图标（大尺寸版本）
        Image menuIcon = null;
        // Any exception while building the path or loading the image is caught below and logged,
        // and the item keeps its text label. Image.FromFile throws before menuIcon is assigned, so
        // menuIcon stays null in that case.
        try
        {
            // The path is resolved relative to the folder of the running assembly, so the image
            // folder must sit next to the plugin DLL for the icon to appear.
            string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string iconPath = Path.Combine(pluginDir, "image", "menu.png");
            
            // 添加调试日志
            WriteLog($"尝试加载顶部菜单图标: {iconPath}");
            // These log lines record the resolved folder and whether the file exists, which is
            // what tells icon and text mode apart when the menu looks wrong.
            WriteLog($"插件目录: {pluginDir}");
            WriteLog($"图标文件是否存在: {File.Exists(iconPath)}");
            
            // A missing file throws nothing here; menuIcon just stays null and the item keeps the
            // display-name text from its constructor.
            if (File.Exists(iconPath))
            {
                // Image.FromFile keeps the source file locked for as long as the Image object
                // lives, and this image is kept as the menu icon.
                menuIcon = Image.FromFile(iconPath);
                WriteLog($"图标加载成功，尺寸: {menuIcon.Width}x{menuIcon.Height}");
                
                // 设置顶部菜单栏图标大小 - 使用方形图标
                mainToolMenu.Image = menuIcon;
                // 强制设置为图标模式，优先显示图标，不显示文字
                mainToolMenu.DisplayStyle = ToolStripItemDisplayStyle.Image;
                // With scaling off, the icon draws at its own pixel size, so the item size
                // computed below must be large enough to hold it.
                mainToolMenu.ImageScaling = ToolStripItemImageScaling.None; // 不缩放图标
                mainToolMenu.ImageAlign = ContentAlignment.MiddleCenter; // 图标居中对齐
                // AutoSize is turned off so the explicit Size set below is kept instead of being
                // recomputed from the (empty) text.
                mainToolMenu.AutoSize = false; // 禁用自动大小调整
                
                // 顶部菜单栏设置方形尺寸大小 - 根据图片大小自适应，加大8px
                int padding = 8; // 顶部菜单内边距
                // The item is the icon plus 8 px, but at least 32 wide and 24 high. For example, a
                // 24x24 icon gives 32x32, while a 16x16 icon gives max(24,32)=32 by max(24,24)=24.
                int width = Math.Max(menuIcon.Width + padding, 32); // 使用原图宽度+8px内边距
                int height = Math.Max(menuIcon.Height + padding, 24); // 使用原图高度+8px内边距
                mainToolMenu.Size = new Size(width, height);
                
                // 确保文字完全为空，这样工具栏图标模式生效
                mainToolMenu.Text = "";
                
                // 设置提示信息
                mainToolMenu.ToolTipText = VersionInfo.GetDisplayName();
                
                // Logs the final display style, text and size so the icon-only setup can be
                // checked from the log.
                WriteLog($"顶部菜单设置完成 - DisplayStyle: {mainToolMenu.DisplayStyle}, Text: '{mainToolMenu.Text}', Size: {width}x{height}");
            }
        }
        catch (Exception ex)
        {
            // Only the message and stack trace are logged; the menu is still built and added in
            // text mode.
            WriteLog("加载顶部菜单图标失败: " + ex.Message);
            WriteLog("异常堆栈: " + ex.StackTrace);
        }
        
        // 最终确认图标是否设置正确
        if (menuIcon != null)
        {
            // Image-only mode is set again outside the try so it holds whenever an icon was
            // obtained, whatever happened after the load.
            WriteLog($"最终确认：主菜单设置为图标模式，图标尺寸: {menuIcon.Width}x{menuIcon.Height}");
            // 强制确保图标模式生效
            mainToolMenu.DisplayStyle = ToolStripItemDisplayStyle.Image;
            mainToolMenu.Text = "";
            mainToolMenu.Image = menuIcon;
        }
        else
        {
            // Without an icon the item keeps the text from VersionInfo.GetDisplayName and the
            // default display style.
            WriteLog("警告：主菜单图标加载失败，将显示文字模式");
        }
        
        // 设置主菜单提示信息
        mainToolMenu.ToolTipText = VersionInfo.GetDisplayName();
        
        // 创建登录子菜单
        ToolStripMenuItem loginSubMenu = new ToolStripMenuItem("登录");
        // These items are assigned to fields, not locals, so other methods can reach them. The
        // status line is disabled so it only shows text, which UpdateLoginSubMenu rewrites each
        // time the login submenu opens.
        loginStatusMenu = new ToolStripMenuItem("未登录") { Enabled = false };
        loginMenu = new ToolStripMenuItem("登录");
        userInfoMenu = new ToolStripMenuItem("用户信息");
        logoutMenu = new ToolStripMenuItem("注销");
        
        // 创建功能菜单
        enableMenu = new ToolStripMenuItem("纯中文汉化");
        ToolStripMenuItem bilingualMenu = new ToolStripMenuItem("双语汉化");
        ToolStripMenuItem restoreMenu = new ToolStripMenuItem("还原英文");
        ToolStripMenuItem refreshMenu = new ToolStripMenuItem("刷新汉化");
        ToolStripMenuItem syncServerMenu = new ToolStripMenuItem("同步服务器词库");
        ToolStripMenuItem exportAllTermsMenu = new ToolStripMenuItem("导出所有词条");
        ToolStripMenuItem dictManageMenu = new ToolStripMenuItem("词库管理");
        ToolStripMenuItem backupMenu = new ToolStripMenuItem("备份词库");
        ToolStripMenuItem validateMenu = new ToolStripMenuItem("验证词库");
        ToolStripMenuItem infoMenu = new ToolStripMenuItem("词库信息");
        ToolStripMenuItem autoFixMenu = new ToolStripMenuItem("自动修复词库");

        // 创建AI相关菜单
        ToolStripMenuItem aiMenu = AITranslateMenu.CreateMenu();
        
        // 创建右键菜单监控相关菜单
        ToolStripMenuItem startMenuMonitorMenu = new ToolStripMenuItem("开始监控右键菜单");
        ToolStripMenuItem stopMenuMonitorMenu = new ToolStripMenuItem("停止监控右键菜单");
        ToolStripMenuItem openMenuLogMenu = new ToolStripMenuItem("打开菜单日志文件");
        ToolStripMenuItem restartRhinoMenu = new ToolStripMenuItem("重启Rhino");
        
        // 创建升级VIP菜单
        ToolStripMenuItem upgradeVipMenu = new ToolStripMenuItem("升级VIP");
        
        // 创建关于菜单
        ToolStripMenuItem aboutMenu = new ToolStripMenuItem("关于");
        // The about dialog is modal and is disposed by the using block when it closes.
        aboutMenu.Click += (s, e) => {
            using (AboutForm aboutForm = new AboutForm())
            {
                aboutForm.ShowDialog();
            }
        };
        
        // 升级VIP菜单点击事件
        upgradeVipMenu.Click += (s, e) => {
            try
            {
                // 打开定价页面
                string pricingUrl = "https://www.vendor.example/vip/";
                // UseShellExecute = true makes the shell open the address with the default
                // browser; without it, Process.Start would try to run the address as an
                // executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = pricingUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                // 如果打开浏览器失败，尝试使用cmd
                try
                {
                    // The fallback hands the address to cmd's start command; if that also fails,
                    // the message box below shows the address for manual entry.
                    System.Diagnostics.Process.Start("cmd", "/c start https://www.vendor.example/vip/");
                }
                catch
                {
                    MessageBox.Show("无法自动打开升级页面。\n\n请手动访问: https://www.vendor.example/vip/", 
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        };
        
        // 登录菜单点击事件
        loginMenu.Click += async (s, e) => {
            // 如果有重要更新，禁用登录功能
            if (hasImportantUpdate)
            {
                // While a forced update is pending, clicking Login does nothing and shows nothing.
                return; // 直接返回，不显示任何提示
            }
            
            // ShowLoginDialog returns only after the login window closes, because it polls the
            // non-modal form.
            await ShowLoginDialog();
        };
        
        // 用户信息菜单点击事件
        userInfoMenu.Click += (s, e) => {
            // The user info dialog is modal and is disposed when it closes.
            using (var userInfoForm = new UserInfoForm())
            {
                userInfoForm.ShowDialog();
            }
        };
        
        // 注销菜单点击事件
        logoutMenu.Click += (s, e) => {
            // Logout clears the local session, turns translation off, forgets auto-login and
            // refreshes the toolbar, then confirms with a message.
            try
            {
                // 调用API注销
                Task.Run(async () => {
                    // The server logout runs on a thread-pool task that is not awaited, so the
                    // local steps below run at once without waiting for the API call.
                    await CallUserLogoutApi();
                });
                
                // The local session is cleared right after starting the API task, whatever the API
                // call ends up returning.
                authService.Logout();
                
                // 注销后还原为英文
                if (isChinese)
                {
                    // isChinese is cleared before ApplyTranslation(false) restores the English
                    // text. isBilingual is not touched, so the last chosen mode is kept.
                    isChinese = false;
                    // This restores English using the dictionary currently in memory.
                    ApplyTranslation(false);
                }
                
                // 清除自动登录设置
                LoginForm.ClearAutoLoginSettings();
                
                // 更新工具栏按钮状态
                UpdateToolbarButtonsState();
                
                // The success message is shown after all local cleanup is done.
                MessageBox.Show("已注销登录", "注销成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception)
            {
                // 即使API调用失败，也要本地注销
                authService.Logout();
                
                // 注销后还原为英文
                if (isChinese)
                {
                    isChinese = false;
                    ApplyTranslation(false);
                }
                
                // 清除自动登录设置
                LoginForm.ClearAutoLoginSettings();
                
                // 更新工具栏按钮状态
                UpdateToolbarButtonsState();
                
                // The catch path repeats the same local cleanup as the try block, so the user
                // still ends up logged out locally, with English text and no auto-login.
                MessageBox.Show($"已注销登录（API调用失败，但不影响本地注销）", "注销成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        };
            

        // Switching to pure Chinese passes gates in order: pending forced update, VIP check,
        // forced-offline account, and already being in this mode. Each failed gate returns without
        // changing any state.
        enableMenu.Click += async (s, e) => {
            // 如果有重要更新，禁用使用功能
            if (hasImportantUpdate)
            {
                // 尝试找到Grasshopper窗口作为父窗口
                Form parentForm = null;
                try 
                {
                    // DocumentEditor can be null when the editor is not open; the message box is
                    // then shown without an owner window.
                    if (Instances.DocumentEditor != null)
                    {
                        parentForm = Instances.DocumentEditor.FindForm();
                    }
                }
                catch { }
                
                // Blocks the mode switch until the user updates; no state has been changed at this
                // point.
                MessageBox.Show(parentForm, "为了给您更好的使用体验，请先更新到最新版本后再使用汉化功能。", 
                    "需要更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            
            // 检查登录和VIP权限
            if (!CheckVipRequired())
            {
                return;
            }
            
            // 检查是否被强制下线
            if (authService.IsForceOffline)
            {
                // A forced-offline account is stopped here, after the VIP check and before any
                // translation state is touched.
                MessageBox.Show("您的账号已被强制下线，汉化功能已禁用。\n请重新登录后再试。", 
                    "账号已被强制下线", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            
            // It returns only when pure Chinese is already active. With isChinese=true and
            // isBilingual=true, the switch goes on, so bilingual can change to pure Chinese.
            if (isChinese && !isBilingual) return; // 如果已经是纯中文模式，直接返回
            
            try
            {
                // 如果当前是其他模式，先强制还原为英文
                if (isChinese)
                {
                    // Any current translation is undone first, while the old dictionary is still
                    // loaded, so bilingual text is restored to English before pure Chinese is
                    // applied.
                    isChinese = false;
                    isBilingual = false;
                    ApplyTranslation(false);
                    
                    // 强制刷新画布
                    ForceRefreshAllComponents();
                    // ActiveCanvas is null when no canvas is shown, so the refresh is skipped
                    // then.
                    Instances.ActiveCanvas?.Refresh();
                    WriteLog("已暂时还原为英文，准备应用纯中文汉化");
                }
                
                // 设置为纯中文模式
                isBilingual = false;
                
                // 强制重新加载词库（无论内存中是否已有数据）
                translations = null;
                // Setting translations to null first forces LoadTranslations to read the
                // dictionary again instead of reusing what is in memory.
                LoadTranslations();
                
                // 检查词库是否加载成功
                if (translations == null || translations.Count == 0)
                {
                    // A null or empty dictionary after loading triggers a server sync before
                    // anything is translated.
                    WriteLog("词库不存在，开始自动同步服务器词库...");
                    
                    // 自动同步服务器词库 - 异步同步
                    bool syncSuccess = await AutoSyncDictionaryIfNeeded();
                    
                    // If the sync fails, the handler stops with isChinese still false, so the
                    // canvas stays in English.
                    if (!syncSuccess)
                    {
                        MessageBox.Show("自动同步服务器词库失败。\n\n请检查网络连接或手动点击菜单栏中的\"同步服务器词库\"", 
                            "词库同步失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    
                    // 同步成功后重新加载词库
                    LoadTranslations();
                    // After a successful sync, the dictionary is loaded again and checked again;
                    // an empty result still aborts with English shown.
                    if (translations == null || translations.Count == 0)
                    {
                        MessageBox.Show("同步成功但词库仍然无法加载。\n\n请联系技术支持或手动点击菜单栏中的\"同步服务器词库\"", 
                            "词库加载失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    
                    // Reached only when the sync succeeded and the reload produced a non-empty
                    // dictionary.
                    WriteLog("自动同步成功，词库已加载");
                }
                
                // 启用纯中文汉化
                isChinese = true;
                // isChinese and isBilingual are both set before the translation is applied. The
                // library dropdown and component refresh follow it.
                ApplyTranslation(true);
                // Sets up translation of the component library dropdown after the canvas text has
                // been translated.
                SetupComponentLibraryDropdownTranslation();
                
                // 强制刷新所有组件
                ForceRefreshAllComponents();
                
                // 启动菜单栏电池组件翻译定时器
                try
                {
                    // The ribbon timer is started, then refreshed once right away. A failure here
                    // is only logged, so the canvas translation applied above stays in effect.
                    GHChinese.Patches.RibbonLayoutPatch.StartRibbonTranslation();
                    GHChinese.Patches.RibbonLayoutPatch.RefreshRibbonTranslation();
                    WriteLog("菜单栏纯中文汉化模式已启用，电池栏翻译定时器已启动");
                }
                catch (Exception ribbonEx)
                {
                    WriteLog($"菜单栏电池栏翻译启动失败: {ribbonEx.Message}");
                }
                
                WriteLog("纯中文汉化模式已启用");
            }
            catch (Exception ex)
            {
                // Any exception from the reload, sync, apply or refresh steps is shown to the
                // user. Flags set before the failure keep their new values.
                MessageBox.Show($"启用纯中文汉化失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };

        // 双语汉化菜单
        bilingualMenu.Click += async (s, e) => {
            // 如果有重要更新，禁用使用功能
            if (hasImportantUpdate)
            {
                // 尝试找到Grasshopper窗口作为父窗口
                Form parentForm = null;
                // As in the pure Chinese handler, DocumentEditor may be null, and then the message
                // has no owner window.
                try 
                {
                    if (Instances.DocumentEditor != null)
                    {
                        parentForm = Instances.DocumentEditor.FindForm();
                    }
                }
                catch { }
                
                // Blocks the bilingual switch until the user updates.
                MessageBox.Show(parentForm, "为了给您更好的使用体验，请先更新到最新版本后再使用汉化功能。", 
                    "需要更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            
            // 检查登录和VIP权限
            if (!CheckVipRequired())
            {
                // This handler goes straight from the VIP check to the same-mode check, with no
                // IsForceOffline check between them.
                return;
            }
            
            // It returns only when bilingual is already active; from pure Chinese the switch goes
            // on.
            if (isChinese && isBilingual) return; // 如果已经是双语汉化模式，直接返回
            
            try
            {
                // 如果当前是其他模式，先强制还原为英文
                if (isChinese)
                {
                    // Pure Chinese text is reverted with the current dictionary before bilingual
                    // text is applied.
                    isChinese = false;
                    isBilingual = false;
                    ApplyTranslation(false);
                    
                    // 强制刷新画布
                    ForceRefreshAllComponents();
                    // Redraws the canvas after the revert so English shows before the new mode is
                    // applied.
                    Instances.ActiveCanvas?.Refresh();
                    WriteLog("已暂时还原为英文，准备应用双语汉化");
                }
                
                // 设置为双语汉化模式
                isBilingual = true;
                
                // 强制重新加载词库（无论内存中是否已有数据）
                translations = null;
                // Forced reload, same as the pure Chinese handler: translations is nulled first so
                // the file is read again.
                LoadTranslations();
                
                // 检查词库是否加载成功
                if (translations == null || translations.Count == 0)
                {
                    // An empty or missing dictionary starts the same automatic sync as the pure
                    // Chinese handler.
                    WriteLog("词库不存在，开始自动同步服务器词库...");
                    
                    // 自动同步服务器词库 - 异步同步
                    bool syncSuccess = await AutoSyncDictionaryIfNeeded();
                    
                    // A failed sync leaves isChinese false with isBilingual already true, so the
                    // next Refresh log reports bilingual mode.
                    if (!syncSuccess)
                    {
                        MessageBox.Show("自动同步服务器词库失败。\n\n请检查网络连接或手动点击菜单栏中的\"同步服务器词库\"", 
                            "词库同步失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    
                    // 同步成功后重新加载词库
                    LoadTranslations();
                    // Rechecks the reloaded dictionary; an empty result aborts and the canvas
                    // stays in English.
                    if (translations == null || translations.Count == 0)
                    {
                        MessageBox.Show("同步成功但词库仍然无法加载。\n\n请联系技术支持或手动点击菜单栏中的\"同步服务器词库\"", 
                            "词库加载失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    
                    WriteLog("自动同步成功，词库已加载");
                }
                
                // 启用双语汉化
                isChinese = true;
                // The apply uses isBilingual=true, which was set before the dictionary reload
                // above.
                ApplyTranslation(true);
                SetupComponentLibraryDropdownTranslation();
                
                // 强制刷新所有组件
                ForceRefreshAllComponents();
                
                // 启动菜单栏电池组件翻译定时器
                try
                {
                    // The ribbon timer is started and refreshed as in the pure Chinese handler; a
                    // failure is only logged.
                    GHChinese.Patches.RibbonLayoutPatch.StartRibbonTranslation();
                    GHChinese.Patches.RibbonLayoutPatch.RefreshRibbonTranslation();
                    WriteLog("菜单栏双语汉化模式已启用，电池栏翻译定时器已启动");
                }
                catch (Exception ribbonEx)
                {
                    WriteLog($"菜单栏电池栏翻译启动失败: {ribbonEx.Message}");
                }
                
                WriteLog("双语汉化模式已启用");
            }
            catch (Exception ex)
            {
                // Any failure in the bilingual steps is shown; flags changed earlier in the
                // handler are not rolled back.
                MessageBox.Show($"启用双语汉化失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };

        // 还原菜单
        restoreMenu.Click += (s, e) => {
            // Restore has no VIP or update gate and does nothing when no translation is active.
            if (!isChinese) return; // 如果已经是英文模式，直接返回
            
            isChinese = false;
            isBilingual = false; // 重置为纯中文模式
            // English is restored with the dictionary in memory, after both flags are cleared.
            ApplyTranslation(false);
            
            // 强制刷新所有组件
            ForceRefreshAllComponents();
            
            // 强制刷新画布
            Instances.ActiveCanvas?.Refresh();
            
            // 停止菜单栏电池组件翻译定时器并恢复英文显示
            try
            {
                // The ribbon timer is stopped before RestoreEnglishDisplay and the final refresh,
                // the reverse of the start-then-refresh order used when a mode is enabled.
                GHChinese.Patches.RibbonLayoutPatch.StopTranslationTimer();
                GHChinese.Patches.RibbonLayoutPatch.RestoreEnglishDisplay();
                GHChinese.Patches.RibbonLayoutPatch.RefreshRibbonTranslation();
                WriteLog("菜单栏还原英文模式，电池栏翻译定时器已停止，英文显示已恢复");
            }
            catch (Exception ribbonEx)
            {
                // A ribbon failure is only logged; the canvas has already been restored to English
                // above.
                WriteLog($"菜单栏还原英文模式失败: {ribbonEx.Message}");
            }
            
            WriteLog("已还原为英文，汉化功能已关闭");
        };

        // 刷新菜单
        refreshMenu.Click += (s, e) => {
            // 检查登录和VIP权限
            if (!CheckVipRequired())
                    return;
            
            // Refresh keeps the current mode and only swaps the dictionary under it.
            try
            {
                // The revert must come before translations is nulled, because it needs the old
                // dictionary.
                if (isChinese)
                {
                    ApplyTranslation(false); // 先恢复原始文本（还原需用旧词库反查）
                }
                
                // 重新加载词库
                translations = null;
                // With isChinese false, only the dictionary is reloaded and nothing on the canvas
                // changes.
                LoadTranslations(); // 刷新词库
                
                if (isChinese)
                {
                    ApplyTranslation(true);  // 重新应用翻译
                    // The ribbon is refreshed only when a translation is active, so in English
                    // mode the ribbon is left alone.
                    GHChinese.Patches.RibbonLayoutPatch.RefreshRibbonTranslation(); // 电池栏按钮也按新词库刷新
                }
                
                // The mode name is used only for the log line, and is based on isBilingual even
                // when no translation is active.
                string mode = isBilingual ? "双语汉化" : "纯中文汉化";
                WriteLog($"已成功刷新{mode}词库");
            }
            catch (Exception ex)
            {
                // Any failure in revert, reload or re-apply is shown to the user; the canvas may
                // then be left partly reverted.
                MessageBox.Show($"刷新汉化失败: {ex.Message}", "刷新失败", 
                               MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };
            
        // 同步服务器词库菜单
        syncServerMenu.Click += async (s, e) => {
            // 检查登录和VIP权限
            if (!CheckVipRequired())
                    return;
            
            // 检查同步频率限制（1分钟1次）
            TimeSpan timeSinceLastSync = DateTime.Now - lastSyncTime;
            // Syncs are limited to one per minute after lastSyncTime. For example, a sync 20 s ago
            // gives TotalMinutes of about 0.33, so the user is told to wait 60-20=40 s; at 59.6 s,
            // (int) truncation gives 59, so the wait shown is 1 s.
            if (timeSinceLastSync.TotalMinutes < 1)
            {
                int remainingSeconds = 60 - (int)timeSinceLastSync.TotalSeconds;
                MessageBox.Show($"同步过于频繁，请等待 {remainingSeconds} 秒后再试。\n\n上次同步时间: {lastSyncTime:yyyy-MM-dd HH:mm:ss}", 
                    "同步限制", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            
            // The sync is awaited on the UI event, so the click returns only when the sync has
            // finished.
            await SyncServerTranslationsAsync();
        };
            
        // 导出所有词条菜单
        exportAllTermsMenu.Click += (s, e) => {
            // 检查登录和VIP权限
            if (!CheckVipRequired())
                    return;
            
            // Exporting needs the same VIP check as the other dictionary actions.
            ExportAllTerms();
        };
            
        // 调试右键菜单
        ToolStripMenuItem debugContextMenu = new ToolStripMenuItem("调试右键菜单");
        // The debug and monitoring items are gated by CheckAdminRequired instead of the VIP check.
        debugContextMenu.Click += (s, e) => {
            if (!CheckAdminRequired()) return;
            DebugContextMenus();
        };

        // 右键菜单监控菜单项点击事件
        startMenuMonitorMenu.Click += (s, e) => {
                    // Each monitor item repeats the admin check on its own, since any of them can
                    // be clicked directly.
                    if (!CheckAdminRequired()) return;
            GHChinese.RightClickMenuMonitor.StartMonitoring();
        };

        stopMenuMonitorMenu.Click += (s, e) => {
                    if (!CheckAdminRequired()) return;
            GHChinese.RightClickMenuMonitor.StopMonitoring();
        };

        openMenuLogMenu.Click += (s, e) => {
                    if (!CheckAdminRequired()) return;
            GHChinese.RightClickMenuMonitor.OpenLogFile();
        };

        // 重启Rhino菜单点击事件
        restartRhinoMenu.Click += (s, e) => {
            // The outer try catches failures in the confirmation or in reading the process path;
            // the inner try covers starting and ending processes.
            try
            {
                var result = MessageBox.Show(
                    "确定要重启Rhino吗？\n\n重启后所有未保存的文件将丢失，请确认文件已经保存。\n\n注意：这将关闭并重新启动Rhino，可能需要几秒钟时间。",
                    "确认重启Rhino",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                
                // Nothing happens unless the user confirms with Yes.
                if (result == DialogResult.Yes)
                {
                    // 记录重启操作
                    WriteLog("用户请求重启Rhino");
                    
                    // 获取当前Rhino进程路径
                    var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
                    // MainModule.FileName is the path of the running executable. The new process
                    // is started with no command-line arguments, so options the current session
                    // was launched with are not passed on.
                    var rhinoPath = currentProcess.MainModule.FileName;
                    
                    WriteLog($"当前Rhino进程路径: {rhinoPath}");
                    
                    // 先启动新进程，再关闭当前进程
                    try
                    {
                        WriteLog("正在启动新的Rhino进程...");
                        
                        // 启动新的Rhino进程
                        var newProcess = System.Diagnostics.Process.Start(rhinoPath);
                        
                        // Process.Start can return null when no new process is created; the
                        // current process is then kept alive and the user is told to restart by
                        // hand.
                        if (newProcess != null)
                        {
                            // 等待一小段时间确保新进程启动
                            System.Threading.Thread.Sleep(3000);
                            
                            // The 3 s sleep above runs on the UI thread, so the interface is
                            // frozen while it waits.
                            WriteLog("正在关闭当前Rhino进程...");
                            
                            // 显示重启成功消息
                            MessageBox.Show(
                                "Rhino已成功重启！\n\n新的Rhino窗口应该已经打开，Grasshopper插件会自动加载。\n\n如果新窗口没有出现，请手动打开Rhino。",
                                "重启成功",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
                            
                            // This is logged just before Kill, because Kill ends the process at
                            // once with no normal shutdown; that is why the confirmation warns
                            // that unsaved files are lost.
                            WriteLog("Rhino重启成功 - 新进程已启动，旧进程已关闭");
                            
                            // 关闭当前进程
                            currentProcess.Kill();
                        }
                        else
                        {
                            // When no new process started, the old one stays open so the user does
                            // not lose the session.
                            MessageBox.Show(
                                "启动新的Rhino进程失败。\n\n请手动重启Rhino。",
                                "重启失败",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Warning);
                            
                            WriteLog("启动新的Rhino进程失败");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures from Process.Start or Kill are logged and shown, and the
                        // current process keeps running.
                        WriteLog($"重启Rhino过程中出错: {ex.Message}");
                        MessageBox.Show(
                            $"重启Rhino失败: {ex.Message}\n\n请手动重启Rhino。",
                            "错误",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the inner try, such as reading MainModule, and reports
                // them the same way.
                WriteLog($"重启Rhino失败: {ex.Message}");
                MessageBox.Show($"重启Rhino失败: {ex.Message}", "错误", 
                               MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };

        // 词库管理菜单
        backupMenu.Click += (s, e) => {
            // 检查登录和VIP权限
            if (!CheckVipRequired())
                    return;
            
            // Backup is done by the encrypted dictionary manager singleton; any exception it
            // throws is shown as a failed backup.
            try
            {
                EncryptedDictionaryManager.Instance.BackupDictionary();
                MessageBox.Show("词库备份成功！", "备份成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"备份词库失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };

        // Validation gives one of three results: valid with a record count, invalid, or an
        // exception message.
        validateMenu.Click += (s, e) => {
            // 检查登录和VIP权限
            if (!CheckVipRequired())
                    return;
            
            try
            {
                // The same singleton manager is used for backup, validation and info.
                var manager = EncryptedDictionaryManager.Instance;
                if (manager.ValidateDictionary())
                {
                    var dict = manager.GetCurrentDictionary();
                    // The count comes from GetCurrentDictionary after validation passed, not from
                    // the in-memory translations field.
                    MessageBox.Show($"词库验证成功！\n\n词库包含 {dict.Count} 条翻译记录\n词库状态：正常", 
                        "验证成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("词库验证失败！\n\n词库可能已损坏或不存在", 
                        "验证失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"验证词库失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };

        // The info dialog compares the count of the locally stored dictionary with the dictionary
        // in use.
        infoMenu.Click += (s, e) => {
            // 检查登录和VIP权限
            if (!CheckVipRequired())
                    return;
            
            try
            {
                var manager = EncryptedDictionaryManager.Instance;
                // LoadLocalDictionary reads the stored dictionary again; its count can differ from
                // translations, which is null-guarded and shown as 0 when not loaded.
                var currentDict = manager.LoadLocalDictionary();
                var info = $"词库信息：\n\n" +
                          $"本地词库（加密）：{currentDict.Count} 条\n" +
                          $"当前使用词库：{translations?.Count ?? 0} 条\n\n" +
                          $"存储方式：\n" +
                          $"? 本地词库：AES加密存储\n" +
                          $"? 服务器词库：内存中处理，不保存明文文件\n" +
                          $"? 同步策略：服务器词库覆盖本地词库\n\n" +
                          $"安全特性：\n" +
                          $"? 本地词库使用AES-256加密\n" +
                          $"? 加密密钥独立存储\n" +
                          $"? 不保存任何明文文件\n" +
                          $"? 防止词库被盗用";
                // The rest of the text is fixed wording shown as is, not values read from the
                // manager.
                MessageBox.Show(info, "词库信息", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"获取词库信息失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };

        // Auto-fix opens its dialog without any VIP or login check, unlike the other dictionary
        // actions.
        autoFixMenu.Click += (s, e) => {
            try
            {
                AutoFixDictionary.ShowAutoFixDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"启动自动修复失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };

        // The dictionary manager needs the VIP check; closing it with OK triggers a server sync.
        dictManageMenu.Click += (s, e) => {
            // 检查登录和VIP权限
            if (!CheckVipRequired())
                    return;
            
            try
            {
                // The form is modal, so the code below runs only after it closes.
                using (var managementForm = new DictionaryManagementForm())
                {
                    // 显示词库管理器
                    var result = managementForm.ShowDialog();
                    
                    // 如果词库被修改（通过检查结果），自动触发同步
                    if (result == DialogResult.OK)
                    {
                        // 延迟一小段时间确保词库管理器完全关闭
                        Task.Delay(100).ContinueWith(_ => {
                            // The continuation runs on a thread-pool thread after a 100 ms delay,
                            // so UI work must be passed back to the editor's thread.
                            try
                            {
                                // 在主线程中触发同步，避免跨线程问题
                                if (Instances.DocumentEditor != null)
                                {
                                    // BeginInvoke queues the sync on the editor's UI thread. The
                                    // async lambda becomes an async void delegate, so this try
                                    // does not see exceptions thrown after its first await.
                                    Instances.DocumentEditor.BeginInvoke(new Action(async () => {
                                        await SyncServerTranslationsAsync();
                                    }));
                                }
                                else
                                {
                                    // 如果没有文档编辑器，直接执行
                                    SyncServerTranslationsAsync().Wait();
                                }
                            }
                            catch (Exception syncEx)
                            {
                                // Sync failures on this path go only to the console, with no
                                // message box.
                                Console.WriteLine($"自动同步失败: {syncEx.Message}");
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Only failures in creating or showing the manager form are reported here.
                MessageBox.Show($"打开词库管理器失败: {ex.Message}", "错误", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        };

        // 构建登录子菜单结构
        loginSubMenu.DropDownItems.AddRange(new ToolStripItem[] {
            loginStatusMenu,
            new ToolStripSeparator(),
            loginMenu,
            userInfoMenu,
            logoutMenu
        });

        // 构建菜单结构
        BuildMenuItems(mainToolMenu, loginSubMenu, enableMenu, bilingualMenu, restoreMenu, refreshMenu, syncServerMenu, aiMenu, 
            dictManageMenu, exportAllTermsMenu, debugContextMenu, startMenuMonitorMenu, stopMenuMonitorMenu, openMenuLogMenu, 
            restartRhinoMenu, upgradeVipMenu, aboutMenu);
        
        // 直接添加到主菜单栏末尾，显示为方形图标
        mainMenu.Items.Add(mainToolMenu);
        
        // 确保主菜单图标模式生效 - 在添加到主菜单栏后重新确认
        if (mainToolMenu.Image != null)
        {
            // Image-only mode is set again after adding the item to the menu bar.
            mainToolMenu.DisplayStyle = ToolStripItemDisplayStyle.Image;
            mainToolMenu.Text = "";
            // The image is assigned to itself, setting the Image property again with the same
            // object.
            mainToolMenu.Image = mainToolMenu.Image; // 重新设置图标确保生效
            // Logs the state after adding, so a missing icon at this stage can be told apart from
            // a load failure.
            WriteLog($"主菜单添加到主菜单栏后，重新确认设置 - DisplayStyle: {mainToolMenu.DisplayStyle}, Text: '{mainToolMenu.Text}', Image: {(mainToolMenu.Image != null ? "已设置" : "未设置")}");
        }
        else
        {
            // Reached when no icon was loaded; the item then appears as text in the menu bar.
            WriteLog("警告：主菜单添加到主菜单栏后，图标为空！");
        }
        
        // 确保提示信息保留
        mainToolMenu.ToolTipText = VersionInfo.GetDisplayName();
        
        // 添加登录子菜单的事件处理
        loginSubMenu.DropDownOpening += (s, e) => {
            // The login submenu text and visibility are rebuilt each time it opens, so they always
            // match the login state at that moment.
            UpdateLoginSubMenu(loginSubMenu, loginStatusMenu, loginMenu, userInfoMenu, logoutMenu);
        };
        
        // 监听强制更新状态变化
        UpdateService.OnForceUpdateChanged += (sender, hasForceUpdate) => {
            // The flag is updated whatever thread raises the event. The UI refresh is queued on
            // the editor thread only when an update turns on and an editor exists; when the flag
            // clears, the menu updates the next time it opens.
            hasImportantUpdate = hasForceUpdate;
            
            // 如果检测到重要更新，立即刷新菜单状态
            if (hasForceUpdate && Instances.DocumentEditor != null)
            {
                Instances.DocumentEditor.BeginInvoke(new Action(() => {
                    // RefreshMenuItems gets the same items that were passed to BuildMenuItems, so
                    // both see one set of objects.
                    RefreshMenuItems(mainToolMenu, loginSubMenu, enableMenu, bilingualMenu, restoreMenu, refreshMenu, 
                        syncServerMenu, aiMenu, 
                        dictManageMenu, exportAllTermsMenu, debugContextMenu, startMenuMonitorMenu, 
                        stopMenuMonitorMenu, openMenuLogMenu, restartRhinoMenu, upgradeVipMenu, aboutMenu);
                    // Toolbar buttons are updated together with the menu when a forced update is
                    // detected.
                    UpdateToolbarButtonsState();
                }));
            }
        };
            
        // 添加事件处理 - 动态更新登录状态
        mainToolMenu.DropDownOpening += (s, e) => {
            // Each time the main menu opens, its items are refreshed from current login and update
            // state before they are shown.
            RefreshMenuItems(mainToolMenu, loginSubMenu, enableMenu, bilingualMenu, restoreMenu, refreshMenu, 
                syncServerMenu, aiMenu, 
                dictManageMenu, exportAllTermsMenu, debugContextMenu, startMenuMonitorMenu, 
                stopMenuMonitorMenu, openMenuLogMenu, restartRhinoMenu, upgradeVipMenu, aboutMenu);
        };
    }

    // 显示登录对话框
    private async Task ShowLoginDialog()
    {
        // Any exception from creating, showing or polling the login form is shown as a login
        // error.
        try
        {
            // The using block disposes the form once polling ends and the result has been read.
            using (var loginForm = new LoginForm())
            {
                // 使用非模态方式显示，允许访问网站
                loginForm.Show();
                
                // 等待窗口关闭
                while (!loginForm.IsDisposed && loginForm.Visible)
                {
                    // Polls every 100 ms and calls DoEvents so the non-modal form and the rest of
                    // the UI keep handling messages while this method waits.
                    await Task.Delay(100);
                    Application.DoEvents();
                }
                
                // The toolbar is refreshed and success is shown only when the form reports a
                // successful login; a cancelled or failed login ends silently.
                if (loginForm.IsLoginSuccessful)
                {
                    // 更新工具栏按钮状态
                    UpdateToolbarButtonsState();
                    
                    // The success message appears after the toolbar state has been updated.
                    MessageBox.Show("登录成功！", "登录成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"登录过程中发生错误：{ex.Message}", "登录错误", 
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    
    // 显示自动登录对话框
    private async Task ShowAutoLoginDialog()
    {
        // Same polling pattern as ShowLoginDialog, but errors are only logged so plugin loading
        // goes on.
        try
        {
            // The form is shown non-modally and disposed when polling ends.
            using (var loginForm = new LoginForm())
            {
                // 使用非模态方式显示，允许访问网站
                loginForm.Show();
                
                // 等待窗口关闭
                while (!loginForm.IsDisposed && loginForm.Visible)
                {
                    await Task.Delay(100);
                    // DoEvents keeps the message loop running during the 100 ms polls.
                    Application.DoEvents();
                }
                
                // 不管登录是否成功，都不阻止插件加载
                if (loginForm.IsLoginSuccessful && authService.IsVip)
                {
                    // 登录成功后，自动切换到纯中文汉化模式
                    isChinese = true;
                    // Translation turns on only when login succeeds and the account is VIP. This
                    // path skips the dictionary reload, sync and component refresh used by the
                    // menu handlers, and keeps whatever isBilingual was.
                    ApplyTranslation(true);
                    // The ribbon timer is started here without the extra immediate
                    // RefreshRibbonTranslation call the menu handlers make.
                    GHChinese.Patches.RibbonLayoutPatch.StartRibbonTranslation(); // 与纯中文菜单相同，电池栏按钮也汉化
                    // Logged only when the automatic switch to translation actually happened.
                    WriteLog("自动登录成功，已自动切换到汉化模式");
                }
                // 如果登录失败，直接继续，不显示任何提示
            }
        }
        catch (Exception ex)
        {
            // 不阻止插件加载，只记录错误
            WriteLog($"自动登录对话框发生错误：{ex.Message}");
        }
    }

    // 更新登录子菜单状态
    private void UpdateLoginSubMenu(ToolStripMenuItem loginSubMenu, ToolStripMenuItem statusMenu, 
                                   ToolStripMenuItem loginMenu, ToolStripMenuItem userInfoMenu, ToolStripMenuItem logoutMenu)
    {
        // Login and logged-out states show opposite sets of items, so exactly one of Login or
        // Logout/User info is visible.
        if (authService.IsLoggedIn)
        {
            string vipStatus = authService.GetVipStatusText();
            // The status line combines the display name with the VIP text from authService, for
            // example "已登录: name (status)".
            statusMenu.Text = $"已登录: {authService.CurrentDisplayName} ({vipStatus})";

            loginMenu.Visible = false;   // 已登录时隐藏登录按钮
            userInfoMenu.Visible = true; // 已登录时显示用户信息按钮
            logoutMenu.Visible = true;   // 已登录时显示注销按钮

            // 菜单项名称保持固定，不需要动态更新
        }
        else
        {
            // When logged out, only Login stays visible below the status line.
            statusMenu.Text = "未登录";
            loginMenu.Visible = true;    // 未登录时显示登录按钮  
            userInfoMenu.Visible = false; // 未登录时隐藏用户信息按钮
            logoutMenu.Visible = false;  // 未登录时隐藏注销按钮
        }
    }
    
    // 检查登录状态（用于需要登录才能使用的功能）
    private bool CheckLoginRequired()
    {
        // Returns true only when already logged in.
        if (!authService.IsLoggedIn)
        {
            var result = MessageBox.Show("使用汉化功能需要先登录。是否现在登录？", 
                "需要登录", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            
            // Choosing Yes queues the login dialog on the editor's UI thread and returns at once.
            if (result == DialogResult.Yes)
            {
                // 在界面线程上异步显示登录对话框
                Instances.DocumentEditor.BeginInvoke(new Action(async () => await ShowLoginDialog()));
            }
            // False is returned even after the user chooses to log in, because the dialog opens
            // later; the caller stops, and the user must start the action again after logging in.
            return false;
        }
        // Only a logged-in user reaches this point.
        return true;
    }
}
