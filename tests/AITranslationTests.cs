/*
 * Drives the plugin's AI translation menu inside the plugin host. Each test clicks menu items on
 * the editor's UI thread, waits for dialogs or message boxes by title, fills them in or closes
 * them, and then checks the encrypted dictionary and the settings files. The constructor marks the
 * demo user as VIP, logs in, resets the dictionary and writes a right-click menu list, and Dispose
 * undoes each of these. Known terms get the test server's word, and other text comes back prefixed
 * with [译].
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GHChinese.Tests
{
    /// <summary>
    /// AI自动翻译菜单：DeepSeek 与免费网络翻译未翻译词条并存入加密词库（付费用户，对进程内替身服务器）
    /// </summary>
    public class AITranslationTests : IDisposable
    {
        private static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        private static readonly string RightClickFile = Path.Combine(AppData, "Grasshopper", "Libraries", "GHChinese", "right_click_menus.txt");
        private static readonly Dictionary<string, string> BaseDict = new Dictionary<string, string> { ["Addition"] = "加法", ["File"] = "文件", ["Params"] = "参数" };
        private static EncryptedDictionaryManager Dict => EncryptedDictionaryManager.Instance;

        public AITranslationTests()
        {
            PluginHost.Start();
            TestServer.Start();
            // VIP 检查之后：测试自己把用户设为付费会员并登录
            TestServer.Server.SetVip("demo", true);
            // Task.Run moves LoginAsync onto a pool thread, so blocking on Result here does not
            // wait on a continuation that needs the calling thread.
            Assert.True(Task.Run(() => UserAuthService.Instance.LoginAsync("demo", "demo123")).Result.success);
            Assert.True(UserAuthService.Instance.IsVip);
            // The store gets a copy, so BaseDict stays the fixed three-entry baseline that the
            // count and equality checks compare against.
            Dict.SaveLocalDictionary(new Dictionary<string, string>(BaseDict));
            Directory.CreateDirectory(Path.GetDirectoryName(RightClickFile));
            // The first line is a header starting with #; AssertMissingTermsSaved checks that no
            // such line becomes a key, while Zoom Extents must become one.
            File.WriteAllLines(RightClickFile, new[] { "# 右键菜单监控开始", "Zoom Extents", "Preview" });
        }

        public void Dispose()
        {
            UserAuthService.Instance.Logout();
            TestServer.Server.SetVip("demo", false);
            File.Delete(RightClickFile);
            PluginHost.CloseDialogs();
        }

        [Fact]
        public void DeepSeek_SettingsThenRunSavesMissingTerms()
        {
            // 空密钥：运行时询问是否去设置，回答“否”后不翻译
            Assert.Equal("保存", SaveDeepSeekSettings("", "deepseek-chat", 2));
            Click("DeepSeek翻译");
            CloseMessageBox("需要API Key");
            Assert.Equal(BaseDict.Count, Dict.GetCurrentDictionary().Count);

            // The key has surrounding spaces; the config check shows it is stored trimmed and that
            // concurrency 3 is written as a number.
            SaveDeepSeekSettings(" sk-test ", "deepseek-chat", 3);
            var config = JObject.Parse(File.ReadAllText(DeepSeekTranslator.GetConfigPath()));
            Assert.Equal("sk-test", (string)config["apiKey"]);
            Assert.Equal(3, (int)config["concurrency"]);

            Click("DeepSeek翻译");
            Assert.StartsWith("AI翻译完成，新增", CloseMessageBox("完成"));
            AssertMissingTermsSaved();
        }

        [Fact]
        public void Network_SettingsThenRunSavesMissingTerms()
        {
            Click("设置网络翻译");
            var dlg = WaitForForm("设置网络翻译");
            PluginHost.Invoke(() =>
            {
                dlg.Controls.OfType<NumericUpDown>().Single().Value = 4;
                dlg.Controls.OfType<Button>().First(b => b.Text == "保存").PerformClick();
            });
            Assert.Equal(4, NetworkTranslator.LoadSettings().Concurrency);

            Click("免费网络翻译");
            Assert.StartsWith("网络翻译完成，新增", CloseMessageBox("完成"));
            AssertMissingTermsSaved();
        }

        [Fact]
        public void CancelStopsTheRun()
        {
            SaveDeepSeekSettings("sk-test", "deepseek-chat", 1);
            // The click and the cancel run inside one Invoke call, so no queued UI message runs
            // between them.
            int missing = PluginHost.Invoke(() =>
            {
                // 点击后同一消息处理中按“取消”：并发 1 时最多已开始一条
                FindItem("DeepSeek翻译").PerformClick();
                // First throws unless the click handler has already shown the progress form when
                // PerformClick returns; the bar's Maximum is the number of untranslated terms
                // found.
                var progress = Application.OpenForms.Cast<Form>().First(f => f.Text == "DeepSeek翻译进行中");
                int total = progress.Controls.OfType<ProgressBar>().Single().Maximum;
                progress.Controls.OfType<Button>().Single(b => b.Text == "取消").PerformClick();
                return total;
            });
            Assert.Matches("^AI翻译已取消，已保存 [01] 条$", CloseMessageBox("已取消"));
            Assert.True(missing > 10);
            // With at most one term finished, the dictionary holds BaseDict.Count entries or one
            // more.
            Assert.InRange(Dict.GetCurrentDictionary().Count, BaseDict.Count, BaseDict.Count + 1);
        }

        [Fact]
        public async Task ServerErrorLeavesDictionaryAsItWas()
        {
            // 没有密钥时 DeepSeek 答 401
            var ex = await Assert.ThrowsAsync<HttpRequestException>(() => new DeepSeekTranslator().TranslateAsync("", "Line", CancellationToken.None));
            Assert.Contains("401", ex.Message);

            // 词库数据文件缺失时替身服务器答 500
            string file = Path.Combine(TestServer.DataDir, "dictionary.json");
            File.Move(file, file + ".bak");
            try
            {
                SaveDeepSeekSettings("sk-test", "deepseek-chat", 5);
                Click("DeepSeek翻译");
                // Both menu runs still end with a completion box while the data file is gone; the
                // final check shows that neither run changed the local dictionary.
                CloseMessageBox("完成");
                Click("免费网络翻译");
                CloseMessageBox("完成");
                await Assert.ThrowsAsync<HttpRequestException>(() => new NetworkTranslator().TranslateBatchAsync(new[] { "Line" }, null, CancellationToken.None));
            }
            finally
            {
                File.Move(file + ".bak", file);
            }
            // Sorting by key makes the comparison independent of enumeration order, because
            // Assert.Equal compares sequences element by element.
            Assert.Equal(BaseDict.OrderBy(kv => kv.Key), Dict.GetCurrentDictionary().OrderBy(kv => kv.Key));
        }

        [Fact]
        public async Task BatchTranslatesAndStopsOnCancel()
        {
            var terms = new[] { "Line", "Vector XYZ", "Unit X" };
            // Both translators run the same three terms with concurrency 2, and each result maps
            // every input term.
            var ai = await new DeepSeekTranslator().TranslateBatchAsync("sk-test", terms, null, CancellationToken.None, 2);
            var net = await new NetworkTranslator().TranslateBatchAsync(terms, null, CancellationToken.None, 2);
            foreach (var result in new[] { ai, net })
            {
                Assert.Equal(3, result.Count);
                Assert.Equal("直线", result["Line"]);
                Assert.Equal("[译]Vector XYZ", result["Vector XYZ"]);
            }

            // 第一条完成后取消：其余不再翻译
            var cts = new CancellationTokenSource();
            int reported = 0;
            // ImmediateProgress calls the callback synchronously, unlike Progress<T>, which posts
            // to a captured context or to the thread pool. With concurrency 1 the token is
            // therefore already cancelled before a second term could be reported, and the
            // single-report assertion relies on this.
            var progress = new ImmediateProgress(p => { reported++; cts.Cancel(); });
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new NetworkTranslator().TranslateBatchAsync(terms, progress, cts.Token, 1));
            Assert.Equal(1, reported);
        }

        private static void AssertMissingTermsSaved()
        {
            var dict = Dict.GetCurrentDictionary();
            Assert.Equal("加法", dict["Addition"]);                   // 已有词条不变
            Assert.Equal("减法", dict["Subtraction"]);                // 组件名（替身按其词库作答）
            Assert.Equal("[译]Vector XYZ", dict["Vector XYZ"]);
            Assert.Equal("[译]Mathematical subtraction", dict["Mathematical subtraction"]); // 组件描述
            Assert.Equal("[译]Domain start", dict["Domain start"]);  // 参数名
            Assert.Equal("几何体", dict["Geometry"]);                 // 功能区面板
            Assert.Equal("数学", dict["Maths"]);                      // 功能区选项卡
            Assert.Equal("视图", dict["View"]);                       // 主菜单
            Assert.Equal("[译]Zoom Extents", dict["Zoom Extents"]);  // 右键菜单监控文件
            Assert.DoesNotContain(dict.Keys, k => k.StartsWith("#"));
        }

        private static string SaveDeepSeekSettings(string key, string model, int concurrency)
        {
            Click("设置DeepSeek");
            var dlg = WaitForForm("设置 DeepSeek API Key");
            return PluginHost.Invoke(() =>
            {
                // The key box must be the first TextBox in the dialog's Controls and the model box
                // the second.
                var boxes = dlg.Controls.OfType<TextBox>().ToList();
                boxes[0].Text = key;
                boxes[1].Text = model;
                dlg.Controls.OfType<NumericUpDown>().Single().Value = concurrency;
                var save = dlg.Controls.OfType<Button>().First(b => b.Text == "保存");
                save.PerformClick();
                // Returns the button's text after the click; the first test checks that it is
                // still 保存.
                return save.Text;
            });
        }

        // 菜单项的处理可能打开模态窗口，故异步点击
        private static void Click(string text) => PluginHost.Editor.BeginInvoke(new Action(() => FindItem(text).PerformClick()));

        private static ToolStripMenuItem FindItem(string text)
        {
            var root = (ToolStripMenuItem)PluginHost.Editor.MainMenuStrip.Items["GHChineseMenu"];
            // Searches only the second level, the items inside each submenu of the GHChineseMenu
            // root, matched by text; First throws when nothing matches.
            return root.DropDownItems.OfType<ToolStripMenuItem>().SelectMany(i => i.DropDownItems.OfType<ToolStripMenuItem>()).First(i => i.Text == text);
        }

        private static Form WaitForForm(string title)
        {
            Form found = null;
            // The assignment inside the lambda keeps the form that ended the wait; only a visible
            // form with that exact title counts.
            PluginHost.WaitUntil(() => (found = PluginHost.Invoke(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible))) != null, 60000);
            return found;
        }

        /// <summary>等到标题为 title 的消息框出现，关闭它并返回其文字（Mono 的消息框把文字存在 msgbox_text）</summary>
        private static string CloseMessageBox(string title)
        {
            var box = WaitForForm(title);
            return PluginHost.Invoke(() =>
            {
                // With ?. the text is null on a form that has no such field, and that null is what
                // the caller gets.
                var text = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box) as string;
                box.Close();
                return text;
            });
        }

        private class ImmediateProgress : IProgress<(int, int, string)>
        {
            private readonly Action<(int, int, string)> report;
            public ImmediateProgress(Action<(int, int, string)> report) { this.report = report; }
            public void Report((int, int, string) value) => report(value);
        }
    }
}
