/*
 * Holds the shared state of a Grasshopper plugin class: translation mode flags, timestamps,
 * caches, timers, and the menu and toolbar controls it builds. It also switches the plugin back to
 * English and runs two modal login flows. English mode clears the mode flags first, then reverts
 * component text through the patch classes, and then handles the ribbon on its own. After a
 * successful login, both login flows refresh the toolbar buttons.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Threading.Tasks;
using Grasshopper;
using GHChinese;
using GHChinese.Patches;
using Grasshopper.Kernel;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using HarmonyLib;
using Grasshopper.GUI.Ribbon;
using System.Management;
using Grasshopper.Kernel.Attributes;

public partial class GHChineseMenu : GH_AssemblyPriority
{
    /// <summary>
    /// 记录菜单项原始文本的字典
    /// </summary>
    static Dictionary<object, string> originalTexts = new Dictionary<object, string>();

    /// <summary>
    /// 汉化状态标志
    /// </summary>
    static bool isChinese = false;

    /// <summary>
    /// 补丁状态标志
    /// </summary>
    static bool isPatched = false;

    static bool enableLogging = false;

    /// <summary>
    /// Starting at DateTime.MinValue means no sync time has been recorded yet.
    /// </summary>
    static DateTime lastSyncTime = DateTime.MinValue;

    /// <summary>
    /// 上次更新检测时间
    /// </summary>
    static DateTime lastUpdateCheckTime = DateTime.MinValue;

    /// <summary>
    /// 记录是否有重要更新
    /// </summary>
    static bool hasImportantUpdate = false;

    /// <summary>
    /// 记录是否检测失败（断网等情况）
    /// </summary>
    static bool isUpdateCheckFailed = false;

    /// <summary>
    /// Cleared together with isChinese whenever the plugin switches to English.
    /// </summary>
    static bool isBilingual = false;

    /// <summary>
    /// Starts at DateTime.MinValue, so no component check has been recorded yet.
    /// </summary>
    static DateTime lastComponentCheck = DateTime.MinValue;

    /// <summary>
    /// 记录每个窗口最后一次翻译的时间
    /// </summary>
    static Dictionary<Form, DateTime> lastTranslateTime = new Dictionary<Form, DateTime>();

    /// <summary>
    /// Matches the Win32 EnumWindows callback signature, where returning true continues the
    /// enumeration.
    /// </summary>
    internal delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    /// <summary>
    /// 翻译词库：英文 -> "中文"（纯中文）或 "中文 | English"（双语），null 表示未加载
    /// </summary>
    static Dictionary<string, string> translations;

    /// <summary>
    /// Reads UserAuthService.Instance on every access instead of keeping its own copy.
    /// </summary>
    static UserAuthService authService => UserAuthService.Instance;

    // 登录与汉化菜单项（CreatePluginMenu 中创建）
    ToolStripMenuItem loginStatusMenu;
    ToolStripMenuItem loginMenu;
    ToolStripMenuItem userInfoMenu;
    ToolStripMenuItem logoutMenu;
    ToolStripMenuItem enableMenu;

    // 工具栏汉化模式按钮
    ToolStripButton loginButton;
    ToolStripButton chineseModeButton;
    ToolStripButton bilingualModeButton;
    ToolStripButton englishModeButton;

    /// <summary>
    /// Grasshopper 创建的插件实例（静态方法经它调用实例方法）
    /// </summary>
    static GHChineseMenu instance;

    /// <summary>
    /// 菜单与工具栏是否已创建
    /// </summary>
    static bool isMenuCreated = false;

    /// <summary>
    /// 启动时的更新检查任务
    /// </summary>
    static Task updateCheckTask = Task.CompletedTask;

    /// <summary>
    /// 统一定时器：汉化模式下翻译之后打开的窗口、菜单与画布新组件
    /// </summary>
    static System.Windows.Forms.Timer unifiedTimer;

    /// <summary>
    /// 登录令牌（注销时本地会话先被清除，服务器注销使用此前记下的令牌）
    /// </summary>
    static string sessionToken;

    private void SwitchToEnglishMode()
    {
        try
        {
            // Returns early when isChinese is false, so calling this while already in English does
            // nothing.
            if (!isChinese) return;

            isChinese = false;
            isBilingual = false;
            // The flags are already cleared at this point, and the component patch is disabled
            // before all components are force-refreshed.
            ApplyTranslation(false);
            TranslationPatch.DisableTranslation();
            TranslationPatch.ForceRefreshAllComponents();

            // 工具栏还原英文
            try
            {
                // Ribbon reverting has its own try block, so a failure here is only logged and the
                // final success log below is still written.
                GHChinese.Patches.RibbonLayoutPatch.StopTranslationTimer();
                GHChinese.Patches.RibbonLayoutPatch.RestoreEnglishDisplay();
                GHChinese.Patches.RibbonLayoutPatch.RefreshRibbonTranslation();
                WriteLog("工具栏还原英文模式，电池栏翻译定时器已停止，英文显示已恢复");
            }
            catch (Exception ex)
            {
                WriteLog($"工具栏还原英文模式失败: {ex.Message}");
            }
            WriteLog("已还原为英文，汉化功能已关闭");
        }
        catch (Exception ex)
        {
            // If a later call throws, both flags may already be false, even though the reverting
            // steps did not finish.
            System.Windows.Forms.MessageBox.Show($"还原英文失败: {ex.Message}", "错误",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// The body contains no await, so it runs synchronously and blocks on the modal dialog. Any
    /// exception is discarded without a message.
    /// </summary>
    async Task LoginAsync()
    {
        try
        {
            // The using declaration disposes the form when the method exits, whatever the dialog
            // result.
            using var loginForm = new LoginForm(false);
            if (loginForm.ShowDialog() == DialogResult.OK)
            {
                this.UpdateToolbarButtonsState();
                // Menu text and visibility change only when all four menu items exist. The toolbar
                // update above runs regardless.
                if (this.loginStatusMenu != null && this.loginMenu != null && this.userInfoMenu != null && this.logoutMenu != null)
                {
                    string statusText = authService.GetVipStatusText();
                    this.loginStatusMenu.Text = $"已登录: {authService.CurrentDisplayName} ({statusText})";
                    this.loginMenu.Visible = false;
                    this.userInfoMenu.Visible = true;
                    this.logoutMenu.Visible = true;
                }
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Unlike LoginAsync, this passes true to LoginForm, shows a success or error box, and leaves
    /// the menu items unchanged.
    /// </summary>
    private async Task ShowLoginFormAsync()
    {
        try
        {
            using var loginForm = new LoginForm(true);
            if (loginForm.ShowDialog() == DialogResult.OK)
            {
                MessageBox.Show("登录成功！现在可以使用汉化功能了。", "登录成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                this.UpdateToolbarButtonsState();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"登录失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
