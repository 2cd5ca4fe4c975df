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

    static bool isBilingual = false;

    static DateTime lastDragCheck = DateTime.MinValue;

    /// <summary>
    /// 记录每个窗口最后一次翻译的时间
    /// </summary>
    static Dictionary<Form, DateTime> lastTranslateTime = new Dictionary<Form, DateTime>();

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    private void SwitchToEnglishMode()
    {
        try
        {
            if (!isChinese) return;

            isChinese = false;
            isBilingual = false;
            ApplyTranslation(false);
            TranslationPatch.DisableTranslation();
            TranslationPatch.ForceRefreshAllComponents();

            // 工具栏还原英文
            try
            {
                BoundaryHighResImage.Patches.RibbonLayoutPatch.StopTranslationTimer();
                BoundaryHighResImage.Patches.RibbonLayoutPatch.RestoreEnglishDisplay();
                BoundaryHighResImage.Patches.RibbonLayoutPatch.RefreshRibbonTranslation();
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
            System.Windows.Forms.MessageBox.Show($"还原英文失败: {ex.Message}", "错误",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
    }

    async Task LoginAsync()
    {
        try
        {
            using var loginForm = new LoginForm(false);
            if (loginForm.ShowDialog() == DialogResult.OK)
            {
                this.UpdateToolbarButtonsState();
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
