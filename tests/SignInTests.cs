/*
 * Drives the plugin's login window and its authentication singleton against the in-process test
 * server. Covered cases are sign-in, remembered auto-login, VIP text, admin role, logout, device
 * conflict, network failure and a failed settings save. Windows are created on the plugin host's
 * UI thread through OnUiThread, and Pump runs DoEvents there so the form's awaited work and timers
 * progress while the test waits. Controls are reached by private field name through Field. The
 * constructor and Dispose both log out and clear auto-login, so each test starts and ends without
 * a session.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace GHChinese.Tests
{
    /// <summary>
    /// 登录：登录窗口、VIP 状态、管理员、注销、设备冲突（对进程内替身服务器）
    /// </summary>
    public class SignInTests : IDisposable
    {
        /// <summary>
        /// A process-wide singleton whose state carries across tests, which is why the constructor
        /// and Dispose reset it.
        /// </summary>
        private static readonly UserAuthService Auth = UserAuthService.Instance;
        /// <summary>
        /// The test checks that this file exists after a remembered sign-in and is gone after
        /// logout.
        /// </summary>
        private static readonly string ConfigFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GHChinese", "user_config.json");

        public SignInTests()
        {
            TestServer.Start();
            Auth.Logout();
            LoginForm.ClearAutoLoginSettings();
        }

        // 不给其他测试留下会话和自动登录设置
        public void Dispose()
        {
            Auth.Logout();
            LoginForm.ClearAutoLoginSettings();
        }

        [Fact]
        public void LoginWindowSignsInAndAutoLoginsNextTime()
        {
            // With autoLogin set, both the remember-me and auto-login boxes are ticked.
            var (success, status) = SignIn("test", "test123", autoLogin: true);
            Assert.True(success, status);
            Assert.True(Auth.IsLoggedIn);
            Assert.Equal("测试用户", Auth.CurrentDisplayName);
            Assert.True(File.Exists(ConfigFile));
            Assert.True(LoginForm.HasAutoLoginSettings());

            // 下次打开登录窗口：记住的账号自动登录
            Auth.Logout();
            bool autoSuccess = false;
            OnUiThread(() =>
            {
                // This form gets the parameterless constructor, unlike SignIn. With settings saved
                // it signs in by itself and closes, so the pump waits up to 15 seconds for it to
                // be disposed.
                var form = new LoginForm();
                form.Show();
                Pump(() => form.IsDisposed, 15000);
                autoSuccess = form.IsLoginSuccessful;
            });
            Assert.True(autoSuccess);
            Assert.True(Auth.IsLoggedIn);
        }

        [Fact]
        public void LoginWindowRefusesWrongPasswordAndEmptyFields()
        {
            // An error turns the status label red, which ends SignIn's pump early and returns the
            // label's text.
            var (success, status) = SignIn("test", "wrong");
            Assert.False(success);
            Assert.Equal("用户名或密码错误", status);
            Assert.False(Auth.IsLoggedIn);

            Assert.Equal("请输入用户名", SignIn("", "test123").status);
            Assert.Equal("请输入密码", SignIn("test", "").status);
            Assert.False(Auth.IsLoggedIn);
        }

        [Fact]
        public async Task VipStatusTextForPaidAndUnpaidUser()
        {
            Assert.True((await Auth.LoginAsync("demo", "demo123")).success);
            Assert.False(Auth.IsVip);
            Assert.Equal("免费用户", Auth.GetVipStatusText());

            // The server's flag changes only what the next login reports, so the test logs in
            // again. The finally block resets it so demo stays unpaid for other tests.
            TestServer.Server.SetVip("demo", true);
            try
            {
                Assert.True((await Auth.LoginAsync("demo", "demo123")).success);
                Assert.True(Auth.IsVip);
                // The middle of the text varies, so only its start and its "(365天)" end are
                // checked.
                Assert.StartsWith("年度会员 ", Auth.GetVipStatusText());
                Assert.EndsWith("(365天)", Auth.GetVipStatusText());
            }
            finally
            {
                TestServer.Server.SetVip("demo", false);
            }
        }

        [Fact]
        public async Task AdminComesFromRole()
        {
            // Results are not checked. IsAdmin follows the role of whichever account logged in
            // last, so the second login replaces the admin session.
            await Auth.LoginAsync("admin", "admin123");
            Assert.True(Auth.IsAdmin());
            await Auth.LoginAsync("test", "test123");
            Assert.False(Auth.IsAdmin());
        }

        [Fact]
        public void LogoutClearsSessionAndAutoLogin()
        {
            Assert.True(SignIn("test", "test123", autoLogin: true).success);
            Assert.True(LoginForm.HasAutoLoginSettings());

            // 与菜单“注销”相同的调用
            Auth.Logout();
            LoginForm.ClearAutoLoginSettings();

            Assert.False(Auth.IsLoggedIn);
            Assert.Equal("未登录", Auth.GetVipStatusText());
            Assert.False(File.Exists(ConfigFile));
            Assert.False(LoginForm.HasAutoLoginSettings());
        }

        [Fact]
        public async Task DeviceConflictForcesUserOffline()
        {
            Assert.True((await Auth.LoginAsync("test", "test123")).success);
            Assert.True((await Auth.GetUserInfoAsync()).success);

            // 同一账号在另一台设备登录
            using (var client = new HttpClient())
            {
                // A raw request with a different machine_code logs the same account in elsewhere,
                // and the service's own session stays untouched.
                var body = new StringContent("{\"username\":\"test\",\"password\":\"test123\",\"machine_code\":\"OTHER-DEVICE\"}", Encoding.UTF8, "application/json");
                (await client.PostAsync(TestServer.Url + "/api/user-verify-api.php?act=login", body)).EnsureSuccessStatusCode();
            }

            // The next info call reports the conflict. The user is forced offline and logged out,
            // but this is not counted as a network error.
            var info = await Auth.GetUserInfoAsync();
            Assert.False(info.success);
            Assert.Contains("其他设备", info.message);
            Assert.True(Auth.IsForceOffline);
            Assert.False(Auth.IsNetworkError);
            Assert.False(Auth.IsLoggedIn);

            // 重新登录后恢复
            Assert.True((await Auth.LoginAsync("test", "test123")).success);
            Assert.False(Auth.IsForceOffline);
            Assert.True(Auth.IsLoggedIn);
        }

        [Fact]
        public async Task NetworkFailureGoesOfflineUntilServerAnswers()
        {
            Assert.True((await Auth.LoginAsync("test", "test123")).success);

            // Nothing listens on port 1 locally, so the info call fails to connect. This counts as
            // a network error, not a forced logout.
            Environment.SetEnvironmentVariable("GHCHINESE_SERVER", "http://127.0.0.1:1");
            Assert.False((await Auth.GetUserInfoAsync()).success);
            Assert.True(Auth.IsNetworkError);
            Assert.False(Auth.IsLoggedIn);

            // Starting the server again lets the next info call succeed without a new login, which
            // shows the session was kept through the outage.
            TestServer.Start();
            Assert.True((await Auth.GetUserInfoAsync()).success);
            Assert.False(Auth.IsNetworkError);
            Assert.True(Auth.IsLoggedIn);
        }

        // 记住了自动登录的用户在自动登录前关闭登录窗口：不再登录
        [Fact]
        public void ClosingWindowBeforeAutoLoginCancelsIt()
        {
            Assert.True(SignIn("test", "test123", autoLogin: true).success);
            Auth.Logout();

            // 自动登录的定时器（1.5 秒）触发前关闭窗口
            OnUiThread(() =>
            {
                // The window closes at once, and Pump with a condition that is never true then
                // waits the full 2.5 seconds, past the 1.5-second timer, so a login that was not
                // cancelled would show up.
                var form = new LoginForm();
                form.Show();
                form.Close();
                Pump(() => false, 2500);
            });
            Assert.False(Auth.IsLoggedIn);
        }

        // 登录成功后保存登录信息失败（配置无法保存）：仍按登录成功关闭窗口
        [Fact]
        public void LoginSucceedsWhenSettingsCannotBeSaved()
        {
            // Settings.Default is fetched by reflection. The handler throws on any setting change,
            // so saving the login details fails.
            var settings = (System.Configuration.ApplicationSettingsBase)typeof(LoginForm).Assembly
                .GetType("GHChinese.Properties.Settings").GetProperty("Default").GetValue(null);
            System.Configuration.SettingChangingEventHandler fail = (s, e) => throw new InvalidOperationException("Unable to save config to file 'user.config'.");
            settings.SettingChanging += fail;
            try
            {
                var (success, status) = SignIn("test", "test123", autoLogin: true);
                Assert.True(success, status);
                Assert.True(Auth.IsLoggedIn);
            }
            finally
            {
                // Removed in finally so later tests can save settings again.
                settings.SettingChanging -= fail;
            }
        }

        // 菜单的“需要登录”提示中选“是”：登录窗口在界面线程上打开，并能登录
        [Fact]
        public void LoginPromptOpensLoginWindowOnUiThread()
        {
            PluginHost.Start();
            // Clears leftover dialogs so WaitForForm cannot pick up a stale one.
            PluginHost.CloseDialogs();
            var menu = typeof(GHChineseMenu).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var check = typeof(GHChineseMenu).GetMethod("CheckLoginRequired", BindingFlags.NonPublic | BindingFlags.Instance);
            // BeginInvoke rather than Invoke, because the prompt is modal and would block this
            // thread until closed.
            PluginHost.Editor.BeginInvoke(new Action(() => check.Invoke(menu, null)));
            var prompt = WaitForForm("需要登录");
            PluginHost.Invoke(() => prompt.Controls.OfType<Button>().Single(b => b.Text == "Yes").PerformClick());

            var form = (LoginForm)WaitForForm("登录 - GHChinese");
            // Queried on the UI thread, InvokeRequired is false only if the form's handle belongs
            // to that thread.
            Assert.False(PluginHost.Invoke(() => form.InvokeRequired));
            PluginHost.Invoke(() =>
            {
                Field<TextBox>(form, "txtUsername").Text = "test";
                Field<TextBox>(form, "txtPassword").Text = "test123";
                Field<Button>(form, "btnLogin").PerformClick();
            });
            // The title of the message box shown after a successful sign-in.
            WaitForForm("登录成功");
            Assert.True(Auth.IsLoggedIn);
            PluginHost.CloseDialogs();
        }

        /// <summary>
        /// 打开登录窗口，填入账号并点击“登录”，等到窗口关闭或显示错误
        /// </summary>
        private static (bool success, string status) SignIn(string username, string password, bool autoLogin = false)
        {
            bool success = false;
            string status = null;
            OnUiThread(() =>
            {
                var form = new LoginForm(true);
                form.Show();
                Field<TextBox>(form, "txtUsername").Text = username;
                Field<TextBox>(form, "txtPassword").Text = password;
                Field<CheckBox>(form, "chkRememberMe").Checked = autoLogin;
                Field<CheckBox>(form, "chkAutoLogin").Checked = autoLogin;
                var lblStatus = Field<Label>(form, "lblStatus");
                Field<Button>(form, "btnLogin").PerformClick();
                // A red status text marks an error. The pump stops once the form is disposed on
                // success or shows an error, or after 15 seconds.
                Pump(() => form.IsDisposed || lblStatus.ForeColor == Color.Red, 15000);
                success = form.IsLoginSuccessful;
                status = lblStatus.Text;
                // After an error the form is still open; closing it keeps windows from piling up
                // across calls.
                if (!form.IsDisposed) form.Close();
            });
            return (success, status);
        }

        /// <summary>
        /// Reads a private instance field by name. If the field is renamed, GetField returns null
        /// and the call throws.
        /// </summary>
        private static T Field<T>(LoginForm form, string name) =>
            (T)typeof(LoginForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        // 窗口在插件宿主的界面线程上运行，await 之后的续体由 DoEvents 执行（与插件的 ShowLoginDialog 一样）
        private static void OnUiThread(Action body)
        {
            PluginHost.Start();
            PluginHost.Invoke(body);
        }

        private static Form WaitForForm(string title)
        {
            Form found = null;
            // The assignment inside the predicate captures the match. Only a visible form with
            // exactly this title counts, polled under WaitUntil's default timeout.
            PluginHost.WaitUntil(() => (found = PluginHost.Invoke(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible))) != null);
            return found;
        }

        private static void Pump(Func<bool> done, int timeoutMs)
        {
            var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            // Returns on either the condition or the deadline without raising; callers check the
            // outcome afterwards.
            while (!done() && DateTime.Now < deadline)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }
    }
}
