using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Grasshopper.GUI;

namespace GHChinese.Tests
{
    /// <summary>
    /// 在专用界面线程上用替身宿主启动插件（与 GrasshopperHost 的启动相同），测试通过 Invoke 在该线程上操作界面
    /// </summary>
    public static class PluginHost
    {
        /// <summary>
        /// Set only at the end of Launch, after the UI thread has signalled; it stays null until
        /// Start first runs.
        /// </summary>
        public static GH_DocumentEditor Editor { get; private set; }
        public static string PluginFolder => Path.GetDirectoryName(typeof(GHChineseMenu).Assembly.Location);

        private static readonly object startLock = new object();
        /// <summary>
        /// Written by the unload handler on another thread and read by the UI loop, so volatile
        /// keeps the loop from missing the change.
        /// </summary>
        private static volatile bool stopped;

        /// <summary>启动插件（只启动一次）</summary>
        public static GH_DocumentEditor Start()
        {
            lock (startLock)
            {
                if (Editor == null) Launch();
                return Editor;
            }
        }

        // 不用静态构造：界面线程在静态构造结束前访问本类会死锁
        private static void Launch()
        {
            TestServer.Start();
            // Signalled as soon as Setup returns, so the caller does not wait for Show or for the
            // loop.
            var ready = new ManualResetEventSlim();
            string plugin = typeof(GHChineseMenu).Assembly.Location;
            string catalogue = Path.Combine(PluginFolder, "catalogue.json");
            GH_DocumentEditor editor = null;
            var thread = new Thread(() =>
            {
                editor = GrasshopperHost.Host.Setup(plugin, catalogue);
                ready.Set();
                editor.Show();
                // 消息循环：Sleep 可被中断，测试进程结束时线程能退出
                while (!stopped)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }
                editor.Dispose();
            }) { IsBackground = true };
            // Windows Forms needs a single-threaded apartment, and it must be set before the
            // thread starts.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Bounded to 60 seconds; the captured editor is read only after this wait.
            ready.Wait(TimeSpan.FromSeconds(60));
            Editor = editor;
            // 测试结束时关闭仍打开的对话框（可能稍后才弹出），让界面线程退出消息循环并释放窗口（否则 Mono 卸载时挂起或崩溃）
            AppDomain.CurrentDomain.DomainUnload += (s, e) =>
            {
                stopped = true;
                // Up to 100 rounds of a 100 ms join, so about 10 seconds at most. Each round posts
                // CloseOtherForms again, because a dialog that opens late keeps the thread from
                // reaching the stopped check.
                for (int i = 0; i < 100 && thread.IsAlive; i++)
                {
                    try { editor.BeginInvoke(new Action(() => CloseOtherForms(editor))); }
                    catch { }
                    thread.Join(100);
                }
            };
            // The plugin counts as loaded once the editor's main menu holds an item keyed
            // "GHChineseMenu". The check runs on the UI thread while this thread polls.
            WaitUntil(() => Invoke(() => Editor.MainMenuStrip.Items.ContainsKey("GHChineseMenu")));
        }

        /// <summary>
        /// Runs synchronously on the editor's thread and returns once the action has finished
        /// there.
        /// </summary>
        public static void Invoke(Action action) => Editor.Invoke(action);

        public static T Invoke<T>(Func<T> func) => (T)Editor.Invoke(func);

        /// <summary>等待条件成立（界面线程继续处理消息）</summary>
        public static void WaitUntil(Func<bool> condition, int timeoutMs = 20000)
        {
            // Call this from a test thread. Sleeping here leaves the UI thread free to pump its
            // own loop. With the default, the condition is checked every 50 ms for about 20
            // seconds.
            var end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > end) throw new TimeoutException("等待超时");
                Thread.Sleep(50);
            }
        }

        /// <summary>关闭编辑器以外打开的窗口（如消息框），返回它们的文字</summary>
        public static string[] CloseDialogs()
        {
            return Invoke(() => CloseOtherForms(Editor));
        }

        private static string[] CloseOtherForms(Form editor)
        {
            // A snapshot, because closing forms changes Application.OpenForms during enumeration.
            var forms = Application.OpenForms.Cast<Form>().Where(f => f != editor).ToList();
            // Each entry is the form's title followed by the text of its direct child controls, so
            // the message of a message box ends up in the result. Text is read before Close
            // disposes the forms.
            var texts = forms.Select(f => f.Text + " " + string.Join(" ", f.Controls.Cast<Control>().Select(c => c.Text))).ToArray();
            foreach (var form in forms) form.Close();
            return texts;
        }
    }
}
