/*
 * Tests the second loader's own "GHChinese" menu, which works through the encrypted core: login
 * and logout, ribbon translation in Chinese, bilingual and English modes, server sync, opening the
 * log and translating a component. The constructor waits for that menu to appear, clears saved
 * auto-login, switches the main plugin back to English and restores English through the loader, so
 * ribbon names depend on the loader alone. It then saves a three-entry dictionary. Core members
 * are called by name through CoreEncryptor, including property getters through their get_ accessor
 * names. Items that open modal windows are clicked with ClickLater, and WaitForMessage reads the
 * message box and closes it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI.Ribbon;
using Grasshopper.Kernel;
using Xunit;

namespace GHChinese.Tests
{
    /// <summary>
    /// 第二个启动类 GHChineseLoader：它的“GHChinese”菜单经加密核心登录、汉化与还原功能区、同步词库
    /// </summary>
    public class LoaderTests : IDisposable
    {
        /// <summary>
        /// Type name passed to every CoreEncryptor call; property reads use their get_ accessor
        /// names, such as "get_IsUserLoggedIn".
        /// </summary>
        private const string Core = "GHChinese.Core.GHChineseCore";

        public LoaderTests()
        {
            PluginHost.Start();
            // Blocks until the loader's menu is on the menu bar, so Menus()[0] is safe in every
            // test.
            PluginHost.WaitUntil(() => PluginHost.Invoke(() => Menus().Count > 0));
            LoginForm.ClearAutoLoginSettings();
            // 主插件（GHChineseMenu）也翻译功能区：先让它处于英文模式
            if ((bool)typeof(GHChineseMenu).GetField("isChinese", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))
                PluginHost.Invoke(() => Find(PluginHost.Editor.MainMenuStrip.Items["GHChineseMenu"], "还原英文").PerformClick());
            // The loader also translates the ribbon, so it is reset to English too before any tab
            // names are checked.
            Click("恢复英文");
            // "Vector" is absent here, so its tab stays in English until the sync test pulls it
            // from the server.
            EncryptedDictionaryManager.Instance.SaveLocalDictionary(new Dictionary<string, string> { ["Params"] = "参数", ["Maths"] = "数学", ["Input"] = "输入" });
        }

        public void Dispose()
        {
            // Logs out of the core only when it reports a login, then ends the plugin's own
            // session and clears any saved login.
            if ((bool)CoreEncryptor.Instance.InvokeMethod(Core, "get_IsUserLoggedIn")) CoreEncryptor.Instance.InvokeMethod(Core, "Logout");
            UserAuthService.Instance.Logout();
            LoginForm.ClearAutoLoginSettings();
            PluginHost.CloseDialogs();
        }

        [Fact]
        public void Start_AddsItsMenuOnce_BesideThePluginMenu()
        {
            var texts = PluginHost.Invoke(() =>
            {
                // Exactly one loader menu must exist, even though every test constructor calls
                // PluginHost.Start.
                Assert.Single(Menus());
                Assert.NotNull(PluginHost.Editor.MainMenuStrip.Items["GHChineseMenu"]);
                return Menus()[0].DropDownItems.Cast<ToolStripItem>().Select(i => i.Text).ToList();
            });
            foreach (var text in new[] { "用户", "启用汉化", "双语模式", "恢复英文", "刷新界面翻译", "同步服务器词库", "日志", "关于" })
                Assert.Contains(text, texts);
        }

        [Fact]
        public void Login_ThroughCore_RightAndWrongPassword_UserInfoAndLogout()
        {
            // A wrong password keeps the login window open and returns its red status text.
            Assert.Equal("用户名或密码错误", LoginThroughMenu("test", "wrong"));
            Assert.False((bool)CoreEncryptor.Instance.InvokeMethod(Core, "get_IsUserLoggedIn"));
            Assert.Equal("未登录", PluginHost.Invoke(() => Find(Menus()[0], "用户").DropDownItems[0].Text));

            // Null means the window closed, so the login succeeded.
            Assert.Null(LoginThroughMenu("test", "test123"));
            Assert.Equal("登录成功：登录成功", WaitForMessage());
            Assert.True((bool)CoreEncryptor.Instance.InvokeMethod(Core, "get_IsUserLoggedIn"));
            // The user label switches from "未登录" to the core user's name and plan.
            Assert.Equal("测试用户 (免费用户)", PluginHost.Invoke(() => Find(Menus()[0], "用户").DropDownItems[0].Text));

            // 用户信息：显示核心的当前用户
            ClickLater("用户信息");
            PluginHost.WaitUntil(() => PluginHost.Invoke(() => Application.OpenForms.OfType<UserInfoForm>().Any()));
            // Joins the text of every control in the info window, so the checks hold wherever the
            // name and email appear.
            var info = PluginHost.Invoke(() => string.Join(" ", Application.OpenForms.OfType<UserInfoForm>().First().Controls.Cast<Control>().Select(c => c.Text)));
            Assert.Contains("测试用户", info);
            Assert.Contains("test@example.com", info);
            // Closes the info window before logging out, so the logout message is the next box on
            // screen.
            PluginHost.CloseDialogs();

            ClickLater("登出");
            Assert.Equal("已登出", WaitForMessage());
            Assert.False((bool)CoreEncryptor.Instance.InvokeMethod(Core, "get_IsUserLoggedIn"));
            Assert.Equal("未登录", PluginHost.Invoke(() => Find(Menus()[0], "用户").DropDownItems[0].Text));
        }

        [Fact]
        public void EnableBilingualAndRestore_OnTheRibbon()
        {
            Click("启用汉化");
            // Params and Maths are in the dictionary and become Chinese; Vector is not and keeps
            // its name.
            Assert.Equal(new[] { "参数", "数学", "Vector" }, TabNames());
            Assert.Contains("输入", PanelNames());

            Click("双语模式");
            // Bilingual mode shows names as Chinese(English) for translated tabs only.
            Assert.Equal(new[] { "参数(Params)", "数学(Maths)", "Vector" }, TabNames());

            Click("恢复英文");
            Assert.Equal(new[] { "Params", "Maths", "Vector" }, TabNames());
            Assert.Contains("Input", PanelNames());
            // Restoring must also undo panel titles, not just tab names.
            Assert.DoesNotContain("输入", PanelNames());
        }

        [Fact]
        public void Sync_MergesServerDictionary()
        {
            ClickLater("同步服务器词库");
            Assert.Equal("词库同步成功", WaitForMessage());
            var dict = EncryptedDictionaryManager.Instance.GetCurrentDictionary();
            // "Vector" now comes from the server, while the saved "Params" entry keeps its text.
            Assert.Equal("矢量", dict["Vector"]);
            Assert.Equal("参数", dict["Params"]);
        }

        // 打开日志：日志文件还不存在时提示；打不开时（这里没有打开文件的程序）提示并给出 Logger 的文件位置
        [Fact]
        public void OpenLog_SaysWhenMissing_ElseNamesLoggersFile()
        {
            Click("启用日志");
            // Clears the log after enabling it, so the next open finds no entries.
            Logger.ClearLog();
            ClickLater("打开日志");
            Assert.Equal("还没有日志记录。", WaitForMessage());

            Logger.Log("测试");
            ClickLater("打开日志");
            // Once an entry exists, opening fails in this environment and the message ends with
            // the log path under the roaming AppData folder.
            Assert.EndsWith("文件位置: " + System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper", "Libraries", "GHChinese", "update_check.log"), WaitForMessage());
        }

        // 核心翻译组件时，参数只读的 TypeName 不得中断翻译
        [Fact]
        public void CoreTranslatesComponentWithReadOnlyParamTypeName()
        {
            EncryptedDictionaryManager.Instance.SaveLocalDictionary(new Dictionary<string, string> { ["Addition"] = "加法", ["Result"] = "结果" });
            // A fresh instance made from the component proxy, not one placed on the canvas.
            var component = (IGH_Component)Instances.ComponentServer.ObjectProxies.First(p => p.Desc.Name == "Addition").CreateInstance();
            // Turns core Chinese mode on; the finally block turns it off again even if translation
            // throws, so later tests start in English.
            CoreEncryptor.Instance.InvokeMethod(Core, "EnableChinese", false);
            try
            {
                CoreEncryptor.Instance.InvokeMethod(Core, "TranslateComponent", component);
            }
            finally
            {
                CoreEncryptor.Instance.InvokeMethod(Core, "DisableChinese");
            }
            // Both the component name and its output parameter name must be translated, which
            // means translation got past the parameters.
            Assert.Equal("加法", component.Name);
            Assert.Equal("结果", component.Params.Output[0].Name);
        }

        // 主菜单栏上 GHChineseLoader 的菜单（文字为 GHChinese，名称不是 GHChineseMenu）
        private static List<ToolStripMenuItem> Menus() =>
            PluginHost.Editor.MainMenuStrip.Items.OfType<ToolStripMenuItem>().Where(i => i.Text == "GHChinese" && i.Name != "GHChineseMenu").ToList();

        /// <summary>
        /// Depth-first search over submenus; returns the first item whose text matches, or null.
        /// Items other than menu items, such as separators, are skipped.
        /// </summary>
        private static ToolStripMenuItem Find(ToolStripItem parent, string text) =>
            ((ToolStripMenuItem)parent).DropDownItems.OfType<ToolStripMenuItem>()
                .Select(i => i.Text == text ? i : i.DropDownItems.Count > 0 ? Find(i, text) : null).FirstOrDefault(i => i != null);

        /// <summary>
        /// Runs the click synchronously on the UI thread; only for items that open no modal window,
        /// which would block the Invoke.
        /// </summary>
        private static void Click(string text) => PluginHost.Invoke(() => Find(Menus()[0], text).PerformClick());

        // 会弹出模态窗口的菜单项：排到界面线程上点击，不等待
        private static void ClickLater(string text) => PluginHost.Editor.BeginInvoke(new Action(() => Find(Menus()[0], text).PerformClick()));

        /// <summary>
        /// The ribbon is taken to be the editor's first control; NameFull is the tab's displayed
        /// name.
        /// </summary>
        private static string[] TabNames() => PluginHost.Invoke(() => ((GH_Ribbon)PluginHost.Editor.Controls[0]).Tabs.Select(t => t.NameFull).ToArray());

        /// <summary>
        /// Flattens the panel titles of all tabs into one list.
        /// </summary>
        private static string[] PanelNames() => PluginHost.Invoke(() => ((GH_Ribbon)PluginHost.Editor.Controls[0]).Tabs.SelectMany(t => t.Panels).Select(p => p.Title).ToArray());

        /// <summary>点“用户 › 登录”，在登录窗口中填入账号并登录；窗口关闭（成功）返回 null，否则返回红色状态文字并关闭窗口</summary>
        private static string LoginThroughMenu(string username, string password)
        {
            ClickLater("登录");
            PluginHost.WaitUntil(() => PluginHost.Invoke(() => Application.OpenForms.OfType<LoginForm>().Any()));
            var form = PluginHost.Invoke(() => Application.OpenForms.OfType<LoginForm>().First());
            var status = PluginHost.Invoke(() =>
            {
                Field<TextBox>(form, "txtUsername").Text = username;
                Field<TextBox>(form, "txtPassword").Text = password;
                // Unchecks remember-me, so a successful login leaves no auto-login behind for
                // later tests.
                Field<CheckBox>(form, "chkRememberMe").Checked = false;
                Field<Button>(form, "btnLogin").PerformClick();
                return Field<Label>(form, "lblStatus");
            });
            // ShowDialog 打开的窗口关闭后只隐藏不释放
            PluginHost.WaitUntil(() => PluginHost.Invoke(() => !form.Visible || status.ForeColor == Color.Red));
            // The wait above ends either when the window hides after a successful login or when
            // the status turns red after a failed one.
            return PluginHost.Invoke(() =>
            {
                if (!form.Visible) return null;
                // On failure the window is still open, so it is closed here and the status text
                // returned.
                form.Close();
                return status.Text;
            });
        }

        /// <summary>
        /// Reads a private field of the login window by name.
        /// </summary>
        private static T Field<T>(LoginForm form, string name) =>
            (T)typeof(LoginForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        /// <summary>等待消息框出现，返回其文字并关闭它</summary>
        private static string WaitForMessage()
        {
            Form box = null;
            // Matches by the type name "MessageBoxForm" and takes the first one open.
            PluginHost.WaitUntil(() => (box = PluginHost.Invoke(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm"))) != null);
            return PluginHost.Invoke(() =>
            {
                // Reads the message text before closing the box.
                string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                box.Close();
                return text;
            });
        }
    }
}
