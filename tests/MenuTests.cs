/*
 * Clicks the main plugin menu as a user would and checks what the ribbon, canvas, menus and
 * toolbar show after pure-Chinese, bilingual and English modes. Other tests cover refreshing,
 * syncing an empty dictionary, the forced-update lockout, exporting terms, right-click monitoring,
 * the name and description patch, and watching settings dialogs. Most tests save a dictionary,
 * make a user paid on the in-process server, log in through SignInPaid and then use Click. Click
 * opens the drop-down so the menu rebuilds, then queues the item's click on the UI thread. Names
 * reads thirteen fixed UI texts in one pass, and private members of GHChineseMenu are reached by
 * reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI.Ribbon;
using Grasshopper.Kernel;
using Xunit;

namespace GHChinese.Tests
{
    /// <summary>
    /// 插件菜单：启动、纯中文/双语/还原、刷新、空词库自动同步、强制更新锁定、导出所有词条、右键菜单监控（像用户一样点击菜单）
    /// </summary>
    public class MenuTests : IDisposable
    {
        /// <summary>
        /// The plugin's auth service, used for unpaid logins, the paid sign-in and logout.
        /// </summary>
        private static readonly UserAuthService Auth = UserAuthService.Instance;

        // 测试词库：功能区标签页、面板、组件按钮、画布组件及参数、菜单、工具栏提示各有一个在词库中的词条
        private static readonly Dictionary<string, string> TestDictionary = new Dictionary<string, string>
        {
            ["Params"] = "参数", ["Input"] = "输入", ["Number Slider"] = "数值滑块", ["Addition"] = "加法",
            ["Result"] = "结果", ["File"] = "文件", ["Open File"] = "打开文件"
        };

        public MenuTests()
        {
            PluginHost.Start();
            TestServer.Start();
            PluginHost.CloseDialogs(); // 之前的测试留下的消息框（如核心更新检查的提示）
        }

        // 还原英文并注销，不给其他测试留下汉化状态和会话
        public void Dispose()
        {
            // The restore is queued, and the empty Invoke waits until it has run, so logout only
            // happens once English is back.
            Click("还原英文");
            PluginHost.Invoke(() => { });
            Auth.Logout();
            // Clears the paid flag for both accounts these tests may mark.
            foreach (var user in new[] { "test", "admin" }) TestServer.Server.SetVip(user, false);
        }

        [Fact]
        public void Start_PutsMenuAndToolbarButtonsInPlace()
        {
            // Start is called again here and returns the editor used for the lookups.
            var editor = PluginHost.Start();
            var names = PluginHost.Invoke(() =>
            {
                var menu = (ToolStripMenuItem)editor.MainMenuStrip.Items["GHChineseMenu"];
                // The first ToolStrip that is not the menu bar is taken as the toolbar holding the
                // mode buttons.
                var toolbar = editor.Controls.OfType<ToolStrip>().First(t => !(t is MenuStrip));
                return menu.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text)
                    .Concat(toolbar.Items.Cast<ToolStripItem>().Where(i => i.Name.StartsWith("GHChinese")).Select(i => i.Text)).ToList();
            });
            Assert.Contains("关于", names);
            Assert.Contains("纯中文", names);
            Assert.Contains("英文", names);
        }

        [Fact]
        public void PureChineseBilingualAndRestore_BehindVipCheck()
        {
            EncryptedDictionaryManager.Instance.SaveLocalDictionary(TestDictionary);
            // English baseline in Names order; Maths, Operators, Subtraction, Panel, A and Edit
            // have no dictionary entry and stay English in every mode.
            string[] english = { "Params", "Maths", "Input", "Operators", "Number Slider", "Subtraction", "Addition", "Panel", "Result", "A", "File", "Edit", "Open File" };

            // 已登录但未付费：VIP 提示，界面不变
            Assert.True(Auth.LoginAsync("test", "test123").Result.success);
            var before = Names();
            // Logged in but unpaid: the click only shows the VIP prompt.
            Assert.Contains("需要VIP权限", ClickForDialog("纯中文汉化"));
            Assert.Equal(before, Names());

            SignInPaid("test", "test123");
            Click("纯中文汉化");
            // Only the seven dictionary terms change; the six without an entry keep their English
            // text.
            Assert.Equal(new[] { "参数", "Maths", "输入", "Operators", "数值滑块", "Subtraction", "加法", "Panel", "结果", "A", "文件", "Edit", "打开文件" }, Names());
            Assert.Equal("纯中文", CheckedModeButton());

            Click("双语汉化");
            // Bilingual mode shows translated items as "中文 | English" and leaves untranslated ones
            // as they are.
            Assert.Equal(new[] { "参数 | Params", "Maths", "输入 | Input", "Operators", "数值滑块 | Number Slider", "Subtraction", "加法 | Addition", "Panel",
                "结果 | Result", "A", "文件 | File", "Edit", "打开文件 | Open File" }, Names());

            Click("还原英文");
            Assert.Equal(english, Names());
            Assert.Equal("英文", CheckedModeButton());
        }

        [Fact]
        public void TranslateComponent_RestoresNickNameDescriptionAndParameters()
        {
            EncryptedDictionaryManager.Instance.SaveLocalDictionary(new Dictionary<string, string>(TestDictionary)
                { ["A+B"] = "甲加乙", ["Mathematical addition"] = "数学加法", ["R"] = "结", ["Result of addition"] = "加法的结果" });
            SignInPaid("test", "test123");
            // Translating once loads the dictionary; the restore that follows resets the UI before
            // the direct calls below.
            Click("纯中文汉化"); // 载入词库
            Click("还原英文");

            // 汉化组件后再还原：名称、昵称、描述及参数的三项都回到英文
            var translate = typeof(GHChineseMenu).GetMethod("TranslateComponent", BindingFlags.NonPublic | BindingFlags.Static);
            var (translated, restored) = PluginHost.Invoke(() =>
            {
                // A new Addition instance that is not on the canvas, so only the direct calls
                // touch it.
                var addition = (GH_Component)Instances.ComponentServer.ObjectProxies.First(p => p.Desc.Name == "Addition").CreateInstance();
                var result = addition.Params.Output[0];
                // Joins six texts: component name, nickname and description, then the same three
                // for the output parameter.
                Func<string> texts = () => string.Join(";", addition.Name, addition.NickName, addition.Description, result.Name, result.NickName, result.Description);
                // True translates and false restores; each step is read back through texts.
                translate.Invoke(null, new object[] { addition, true });
                string chinese = texts();
                translate.Invoke(null, new object[] { addition, false });
                return (chinese, texts());
            });
            // The extra entries give the nickname, description and parameter texts their own
            // translations, so every one of the six fields visibly changes.
            Assert.Equal("加法;甲加乙;数学加法;结果;结;加法的结果", translated);
            Assert.Equal("Addition;A+B;Mathematical addition;Result;R;Result of addition", restored);
        }

        [Fact]
        public void ForcedToolbarTooltip_RestoresTextAndTooltip()
        {
            EncryptedDictionaryManager.Instance.SaveLocalDictionary(TestDictionary);
            SignInPaid("test", "test123");
            Click("纯中文汉化");

            // 强制翻译一个文字与提示不同的工具栏按钮，再还原英文：两者各回到自己的原文
            var force = typeof(GHChineseMenu).GetMethod("ForceTranslateToolStripItemTooltip", BindingFlags.NonPublic | BindingFlags.Static);
            // Text and tooltip are different dictionary keys with different translations, so
            // swapped restores would show.
            var button = PluginHost.Invoke(() => new ToolStripButton("File") { ToolTipText = "Open File" });
            var toolbar = PluginHost.Invoke(() => PluginHost.Editor.Controls.OfType<ToolStrip>().First(t => !(t is MenuStrip)));
            try
            {
                PluginHost.Invoke(() =>
                {
                    // The button is placed on the real toolbar before being forced, so the later
                    // restore click can reach it.
                    toolbar.Items.Add(button);
                    force.Invoke(null, new object[] { button });
                });
                Assert.Equal(("文件", "打开文件"), PluginHost.Invoke(() => (button.Text, button.ToolTipText)));
                Click("还原英文");
                Assert.Equal(("File", "Open File"), PluginHost.Invoke(() => (button.Text, button.ToolTipText)));
            }
            finally
            {
                // Removed in finally, so the extra button does not stay behind for other tests.
                PluginHost.Invoke(() => toolbar.Items.Remove(button));
            }
        }

        [Fact]
        public void Refresh_ShowsChangedDictionary()
        {
            EncryptedDictionaryManager.Instance.SaveLocalDictionary(TestDictionary);
            SignInPaid("test", "test123");
            Click("纯中文汉化");
            // Index 6 of Names is the Addition component on the canvas.
            Assert.Equal("加法", Names()[6]);

            // 改一条、加两条：标签页、组件按钮与画布组件都换成新词库
            EncryptedDictionaryManager.Instance.SaveLocalDictionary(new Dictionary<string, string>(TestDictionary) { ["Addition"] = "相加", ["Maths"] = "数学", ["Subtraction"] = "减法" });
            // After the dictionary changes on disk, refresh must pick them up without switching
            // modes.
            Click("刷新汉化");
            var names = Names();
            // Indices 1, 5 and 6 are the Maths tab, the Subtraction ribbon button and the canvas
            // Addition, covering each changed and added entry.
            Assert.Equal(new[] { "数学", "减法", "相加" }, new[] { names[1], names[5], names[6] });
        }

        [Fact]
        public void EmptyDictionary_SyncsFromServerWhenTranslating()
        {
            // An empty dictionary makes the translate click sync from the server first.
            EncryptedDictionaryManager.Instance.SaveLocalDictionary(new Dictionary<string, string>());
            SignInPaid("test", "test123");

            Click("纯中文汉化");
            // The sync completes after the click, so the UI is polled until the Maths tab shows
            // "数学".
            PluginHost.WaitUntil(() => Names()[1] == "数学");
            // "Operators" is not in TestDictionary, so "运算符" can only come from the server's data.
            Assert.Equal(new[] { "参数", "数学", "输入", "运算符" }, Names().Take(4));
            Assert.Equal("数学", EncryptedDictionaryManager.Instance.LoadLocalDictionary()["Maths"]);
        }

        [Fact]
        public async Task ForcedUpdate_LeavesOnlyAbout()
        {
            // The server's version file is saved here and written back in finally.
            string versionFile = Path.Combine(TestServer.DataDir, "version.json");
            string version = File.ReadAllText(versionFile);
            var check = typeof(GHChineseMenu).GetMethod("CheckForUpdatesAtStartAsync", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                // 与启动时相同的更新检查，服务器要求的最低版本高于 2.1.2
                File.WriteAllText(versionFile, "{\"latest_version\":\"2.2.0\",\"minimum_version\":\"2.2.0\",\"download_url\":\"/download/GHChinese_v2.2.0.zip\",\"release_notes\":\"安全更新\"}");
                // Runs the same private startup check that the plugin runs.
                await (Task)check.Invoke(null, null);
                // CloseDialogs returns the text of each box it closes; polling ends once the
                // important-update notice has been closed.
                PluginHost.WaitUntil(() => PluginHost.CloseDialogs().Any(d => d.StartsWith("重要更新")));

                var (enabled, buttons) = PluginHost.Invoke(() =>
                {
                    var menu = (ToolStripMenuItem)PluginHost.Editor.MainMenuStrip.Items["GHChineseMenu"];
                    // Opening the drop-down makes the menu rebuild with the update state before
                    // the items are read.
                    menu.ShowDropDown();
                    menu.HideDropDown();
                    var toolbar = PluginHost.Editor.Controls.OfType<ToolStrip>().First(t => !(t is MenuStrip));
                    return (menu.DropDownItems.OfType<ToolStripMenuItem>().Where(i => i.Enabled).Select(i => i.Text).ToList(),
                        toolbar.Items.OfType<ToolStripButton>().Where(b => b.Name.StartsWith("GHChinese")).Count(b => b.Enabled));
                });
                // Only "关于" stays enabled, and none of the plugin's toolbar buttons do.
                Assert.Equal(new[] { "关于" }, enabled);
                Assert.Equal(0, buttons);
            }
            finally
            {
                File.WriteAllText(versionFile, version);
                // Writes back the real version data and checks again, so the lockout is lifted for
                // later tests.
                await (Task)check.Invoke(null, null);
            }
        }

        [Fact]
        public void ExportAllTerms_WritesFilteredTermsToFile()
        {
            EncryptedDictionaryManager.Instance.SaveLocalDictionary(TestDictionary);
            string exportFile = Path.Combine(PluginHost.PluginFolder, "已过滤词条导出.txt");
            // Deletes any earlier export, so the assertions read this run's file.
            File.Delete(exportFile);
            SignInPaid("test", "test123");

            Click("导出所有词条");
            PluginHost.WaitUntil(() => PluginHost.Invoke(() => Application.OpenForms.OfType<TermsFilterDialog>().Any()));
            // The filter dialog is modal, so its export button is clicked through a queued action.
            PluginHost.Editor.BeginInvoke(new Action(() =>
                Application.OpenForms.OfType<TermsFilterDialog>().Single().Controls.OfType<Button>().Single(b => b.Text == "确定导出").PerformClick()));
            PluginHost.WaitUntil(() => PluginHost.CloseDialogs().Any(d => d.StartsWith("导出所有词条")));

            // 组件、参数和菜单的词条；词库中已有的和中文的被过滤
            var terms = File.ReadAllLines(exportFile);
            // The export must contain at least these component, parameter and menu terms.
            Assert.Superset(new HashSet<string> { "Subtraction", "Mathematical subtraction", "First item for addition", "Edit", "Zoom Extents" }, new HashSet<string>(terms));
            // "Addition" is already in the dictionary, so it is filtered out.
            Assert.DoesNotContain("Addition", terms);
            // Chinese text such as "关于" is filtered out.
            Assert.DoesNotContain("关于", terms);
        }

        [Fact]
        public void ExportFilterDialog_AsAdminShowsButtonsAndFiltersWholeDictionary()
        {
            // 后台线程与界面线程的过滤都初始化词库缓存：每次打开都缓存整个词库并滤掉其中的词条
            var dictionary = Enumerable.Range(0, 20000).ToDictionary(i => $"Term {i}", i => $"词条{i}");
            EncryptedDictionaryManager.Instance.SaveLocalDictionary(dictionary);
            // 20,000 dictionary keys plus one term outside the dictionary, so a correct filter
            // leaves exactly "Zoom Extents".
            var terms = dictionary.Keys.Concat(new[] { "Zoom Extents" }).ToList();
            // Twenty openings: each one must rebuild the cache with the full dictionary.
            for (int i = 0; i < 20; i++)
            {
                // The second argument is true, which selects the admin layout checked below.
                var dialog = PluginHost.Invoke(() => { var d = new TermsFilterDialog(terms, true); d.Show(); return d; });
                Func<string> status = () => PluginHost.Invoke(() => dialog.Controls.OfType<Label>().Single(l => l.Text.StartsWith("词库状态")).Text);
                // Waits until the status label no longer reports that initialization is running.
                PluginHost.WaitUntil(() => !status().Contains("正在初始化"));
                try
                {
                    Assert.Equal("词库状态: 已缓存 20000 条词库记录 ✓", status());
                    Assert.Equal(new[] { "Zoom Extents" }, dialog.GetFilteredTerms());
                    // 管理员多一个选项、控件下移：按钮仍在窗口内
                    Assert.True(PluginHost.Invoke(() => dialog.Controls.OfType<Button>().All(b => b.Bottom <= dialog.ClientSize.Height)));
                }
                finally { PluginHost.Invoke(() => dialog.Close()); }
            }
        }

        [Fact]
        public void RightClickMonitor_RecordsMenuTermsForAiTranslation()
        {
            string logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper", "Libraries", "GHChinese", "right_click_menus.txt");
            // Deletes the old log, so the first lines checked below come from this run.
            File.Delete(logFile);
            // This test logs in as admin without any paid flag.
            Assert.True(Auth.LoginAsync("admin", "admin123").Result.success);

            Assert.Contains("右键菜单监控", ClickForDialog("开始监控右键菜单"));
            // 画布上的右键菜单
            PluginHost.Invoke(() =>
            {
                var menu = new ContextMenuStrip();
                menu.Items.AddRange(new ToolStripItem[] { new ToolStripMenuItem("Bake..."), new ToolStripMenuItem("Wire Display") });
                // Shows and closes a context menu on the canvas while monitoring is on, so its two
                // items are recorded.
                menu.Show(Instances.ActiveCanvas, new System.Drawing.Point(10, 10));
                menu.Close();
            });
            Assert.Contains("右键菜单监控", ClickForDialog("停止监控右键菜单"));

            // 其后是监控期间打开的插件菜单的词条
            var lines = File.ReadAllLines(logFile);
            // The file starts with a "#" header line, and the canvas menu items follow it in
            // order.
            Assert.StartsWith("#", lines[0]);
            Assert.Equal(new[] { "Bake...", "Wire Display" }, lines.Skip(1).Take(2));
        }

        // 名称与描述补丁：汉化后新建的组件显示译名与译文描述；未汉化时含括号的描述原样显示；刷新不清空组件自己的名称类字段
        [Fact]
        public void NamePatch_TranslatesComponents_KeepsParenthesesAndOwnFields()
        {
            EncryptedDictionaryManager.Instance.SaveLocalDictionary(new Dictionary<string, string>(TestDictionary) { ["Mathematical addition"] = "数学加法" });
            var (toggle, additionProxy) = PluginHost.Invoke(() => (Proxy("Boolean Toggle"), Proxy("Addition")));
            // Before translation, a description containing parentheses is shown as it is.
            Assert.Equal("Boolean (true/false) toggle", PluginHost.Invoke(() => toggle.CreateInstance().Description));

            // A component with its own private "_description" field is put on the canvas before
            // translation, so the refresh passes over it.
            var noted = new NotedComponent();
            var objects = Instances.ActiveCanvas.Document.Objects;
            PluginHost.Invoke(() => objects.Add(noted));
            try
            {
                SignInPaid("test", "test123");
                Click("纯中文汉化");
                // Instances created after translation show the translated name and description.
                Assert.Equal(new[] { "加法", "数学加法" }, PluginHost.Invoke(() => { var addition = additionProxy.CreateInstance(); return new[] { addition.Name, addition.Description }; }));
                // The component's own field keeps its value after translation.
                Assert.Equal("own note", noted.Note);
            }
            finally
            {
                PluginHost.Invoke(() => objects.Remove(noted));
            }
        }

        // 汉化时的设置窗口监控：下拉框与列表框中的对象项（如枚举值）保持原对象，文字项照常翻译
        [Fact]
        public void SettingsDialog_KeepsItemObjectsInComboAndListBoxes()
        {
            EncryptedDictionaryManager.Instance.SaveLocalDictionary(TestDictionary);
            SignInPaid("test", "test123");
            Click("纯中文汉化");
            // A plain form titled "Settings", with a combo box, a list box and a label, is shown
            // after Chinese mode is on.
            var (dialog, combo, list, label) = PluginHost.Invoke(() =>
            {
                var c = new ComboBox();
                var l = new ListBox();
                var t = new Label { Text = "Input" };
                // Mixes an enum object and a plain string, so both kinds of item are covered.
                c.Items.AddRange(new object[] { Choice.Input, "Result" });
                l.Items.Add(Choice.Result);
                var f = new Form { Text = "Settings" };
                f.Controls.AddRange(new Control[] { c, l, t });
                f.Show();
                return (f, c, l, t);
            });
            try
            {
                // Once the label shows "输入", the form has been processed, so the item checks below
                // are not made too early.
                PluginHost.WaitUntil(() => PluginHost.Invoke(() => label.Text) == "输入");
                // Enum items stay the same objects while the string "Result" becomes "结果".
                Assert.Equal(new object[] { Choice.Input, "结果", Choice.Result }, PluginHost.Invoke(() => combo.Items.Cast<object>().Concat(list.Items.Cast<object>()).ToArray()));
            }
            finally
            {
                PluginHost.Invoke(dialog.Close);
            }
        }

        /// <summary>
        /// Enum names equal dictionary keys, so translating items by their text would replace these
        /// objects with strings.
        /// </summary>
        private enum Choice { Input, Result }

        // 组件自己声明的名为 _description 的字段（不是 Description）
        private class NotedComponent : GH_Component
        {
            private string _description = "own note";
            /// <summary>
            /// Name, nickname, description, then category "Params" and subcategory "Input".
            /// </summary>
            public NotedComponent() : base("Noted", "N", "Component with a note", "Params", "Input") { }
            /// <summary>
            /// Exposes the private field so the test can check it after translation.
            /// </summary>
            public string Note => _description;
        }

        /// <summary>
        /// Throws if no registered component has that name.
        /// </summary>
        private static IGH_ObjectProxy Proxy(string name) => Instances.ComponentServer.ObjectProxies.First(p => p.Desc.Name == name);

        // 付费用户：只有测试自己对进程内服务器的调用能标记付费，再经插件自己的登录
        private static void SignInPaid(string user, string password)
        {
            // Marks the user paid on the server before logging in, then checks that the plugin
            // sees the VIP status.
            TestServer.Server.SetVip(user, true);
            Assert.True(Auth.LoginAsync(user, password).Result.success);
            Assert.True(Auth.IsVip);
        }

        // 像用户一样打开插件菜单（菜单按登录与更新状态重建）并点击菜单项；点击排入界面线程，其后的 Invoke 在它完成后执行
        private static void Click(string text)
        {
            PluginHost.Invoke(() =>
            {
                // The drop-down is opened before searching, so the menu first rebuilds for the
                // current login and update state.
                var menu = (ToolStripMenuItem)PluginHost.Editor.MainMenuStrip.Items["GHChineseMenu"];
                menu.ShowDropDown();
                // Searches all nested items; when several share the text, Last picks the final one
                // in depth-first order.
                var item = AllItems(menu.DropDownItems).Last(i => i.Text == text);
                menu.HideDropDown();
                PluginHost.Editor.BeginInvoke(new Action(item.PerformClick));
            });
        }

        /// <summary>
        /// Pre-order flattening: each item comes before its own submenu items.
        /// </summary>
        private static IEnumerable<ToolStripItem> AllItems(ToolStripItemCollection items) =>
            items.Cast<ToolStripItem>().SelectMany(i => new[] { i }.Concat(i is ToolStripMenuItem m ? AllItems(m.DropDownItems) : Enumerable.Empty<ToolStripItem>()));

        // 点击会弹出模态框的菜单项：等到框出现后关闭它，返回其标题与文字
        private static string ClickForDialog(string text)
        {
            Click(text);
            string[] dialogs = null;
            // Polls until at least one dialog has been closed and keeps the texts of those closed
            // in that pass.
            PluginHost.WaitUntil(() => (dialogs = PluginHost.CloseDialogs()).Length > 0);
            // Joins all the closed dialogs' texts, so checks with Contains can match any of them.
            return string.Join("\n", dialogs);
        }

        // 工具栏上按下的模式按钮
        private static string CheckedModeButton() => PluginHost.Invoke(() =>
            PluginHost.Editor.Controls.OfType<ToolStrip>().SelectMany(t => t.Items.OfType<ToolStripButton>()).Single(b => b.Name.StartsWith("GHChinese") && b.Checked).Text);

        // 标签页 Params、Maths；面板 Input、Operators；按钮 Number Slider、Subtraction；画布组件 Addition、Panel；
        // Addition 的参数 Result、A；菜单 File、Edit；工具栏按钮 Open File 的提示
        private static string[] Names() => PluginHost.Invoke(() =>
        {
            var tabs = PluginHost.Editor.Controls.OfType<GH_Ribbon>().Single().Tabs;
            var objects = Instances.ActiveCanvas.Document.Objects;
            // Canvas objects are looked up by position: index 2 is Addition and index 1 is Panel.
            var addition = (GH_Component)objects[2];
            var menus = PluginHost.Editor.MainMenuStrip.Items;
            var toolbar = PluginHost.Editor.Controls.OfType<ToolStrip>().First(t => !(t is MenuStrip));
            // Thirteen texts in the order given in the comment above, which the expected arrays in
            // the mode tests follow.
            return new[] { tabs[0].Name, tabs[1].Name, tabs[0].Panels[0].Name, tabs[1].Panels[0].Name,
                tabs[0].Panels[0].AllItems[0].Proxy.Desc.Name, tabs[1].Panels[0].AllItems[1].Proxy.Desc.Name,
                addition.Name, objects[1].Name, addition.Params.Output[0].Name, addition.Params.Input[0].Name,
                menus[0].Text, menus[1].Text, toolbar.Items[0].ToolTipText };
        });
    }
}
