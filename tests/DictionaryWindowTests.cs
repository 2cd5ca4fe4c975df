/*
 * Drives the dictionary management form end to end from the test thread. Each test marks a user
 * paid on the in-process server, signs in, writes a starting dictionary through the encrypted
 * store and shows a new form on the UI thread. It then clicks buttons, fills dialogs and answers
 * message boxes. Any click that opens a modal window is queued with Later, so the test thread
 * stays free to find that window in Application.OpenForms and press its buttons. Results are read
 * back from the form's private fields by reflection and by reloading the encrypted file, so each
 * check covers what was actually saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GHChinese.Tests
{
    /// <summary>
    /// 词库管理窗口（核心模块已加载）：增删改、搜索过滤、导入导出、备份恢复、同步、分页排序；词库诊断窗口
    /// </summary>
    public class DictionaryWindowTests : IDisposable
    {
        /// <summary>
        /// Tests write through SaveLocalDictionary and read back through Saved, which reloads the
        /// file rather than trusting the grid.
        /// </summary>
        private static EncryptedDictionaryManager Store => EncryptedDictionaryManager.Instance;
        /// <summary>
        /// Static, so every test in the class shares one folder for exported files, backups and
        /// reports; the GUID keeps separate runs apart.
        /// </summary>
        private static readonly string Work = Path.Combine(Path.GetTempPath(), "GHChineseDictWindow_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Set by Open; Get, Select, GridEnglish and Search all read this instance.
        /// </summary>
        private DictionaryManagementForm form;
        /// <summary>
        /// Stays null when a test never signs in, so Dispose only clears the VIP flag of a user it
        /// actually marked.
        /// </summary>
        private string user;

        /// <summary>
        /// xUnit builds a new instance for each test method, so this runs before every test;
        /// creating a folder that already exists does nothing.
        /// </summary>
        public DictionaryWindowTests()
        {
            PluginHost.Start();
            TestServer.Start();
            Directory.CreateDirectory(Work);
        }

        /// <summary>
        /// Closes leftover dialogs and logs out, then turns the VIP flag back off so the next test
        /// starts as an unpaid user.
        /// </summary>
        public void Dispose()
        {
            PluginHost.CloseDialogs();
            UserAuthService.Instance.Logout();
            if (user != null) TestServer.Server.SetVip(user, false);
        }

        [Fact]
        public void AddEditDelete_RoundTripToEncryptedFile()
        {
            // The form opens over a two-entry dictionary, so every later full-dictionary assertion
            // can only differ by the entries this test adds, edits or deletes.
            Open("test", new Dictionary<string, string> { ["Curve"] = "曲线", ["Mesh"] = "网格" });

            // 添加：对话框拒绝空的英文词条
            Later(() => Get<Button>("btnAdd").PerformClick());
            // The click was queued, so the add dialog is only found once it becomes visible.
            var dialog = WaitFor("添加词条");
            // Only the Chinese field is filled, which makes OK hit the empty-English check.
            PluginHost.Invoke(() => dialog.Controls["txtChinese"].Text = "点");
            Later(() => ((Button)dialog.Controls["btnOK"]).PerformClick());
            // The message box is answered but the add dialog stays open, so the English field can
            // be filled next and OK pressed again.
            Assert.Equal("英文词条不能为空", Answer("提示"));
            PluginHost.Invoke(() => dialog.Controls["txtEnglish"].Text = "Point");
            Later(() => ((Button)dialog.Controls["btnOK"]).PerformClick());
            // Saving may finish after the click returns, so the file is polled until the new key
            // shows up.
            PluginHost.WaitUntil(() => Saved().ContainsKey("Point"));
            // A partial English query under "全部" matches by substring: "Poi" finds "Point" and
            // nothing else.
            Assert.Equal(new[] { "Point" }, Search("Poi", "全部"));

            // 对话框编辑
            Select("Point");
            Later(() => Get<Button>("btnEdit").PerformClick());
            // Edit opens a dialog with a different title from Add; only the Chinese text changes
            // here, so the key stays "Point".
            dialog = WaitFor("编辑词条");
            PluginHost.Invoke(() => dialog.Controls["txtChinese"].Text = "点位");
            Later(() => ((Button)dialog.Controls["btnOK"]).PerformClick());
            PluginHost.WaitUntil(() => Saved().TryGetValue("Point", out var zh) && zh == "点位");

            // 单元格内改英文：旧键换成新键
            Select("Point");
            // Column 1 holds the English text, the same column whose header the paging test
            // clicks, so this edits the key itself rather than the translation.
            Later(() =>
            {
                var grid = Get<DataGridView>("dgvDictionary");
                grid.CurrentCell = grid.CurrentRow.Cells[1];
                grid.BeginEdit(true);
                grid.EditingControl.Text = "Point3d";
                grid.EndEdit();
            });
            PluginHost.WaitUntil(() => Saved().ContainsKey("Point3d"));
            // Full equality shows that the old "Point" key is gone and that "点位" moved over to
            // "Point3d".
            Assert.Equal(new Dictionary<string, string> { ["Curve"] = "曲线", ["Mesh"] = "网格", ["Point3d"] = "点位" }, Saved());

            // 删除：先删勾选的（本次新增的词条带新增标记），再删选中的
            Later(() => Get<Button>("btnDelete").PerformClick());
            Answer("确认批量删除", "Yes");
            Answer("删除成功");
            // Only "Point3d" came from this run, so the batch delete removes just that entry and
            // leaves the two starting entries.
            Assert.Equal(new[] { "Curve", "Mesh" }, Saved().Keys);
            PluginHost.WaitUntil(() => GridEnglish().SequenceEqual(new[] { "Curve", "Mesh" })); // 删除后表格刷新完再选中
            Select("Mesh");
            Later(() => Get<Button>("btnDelete").PerformClick());
            // The single-delete prompt names the selected key, which shows the delete acted on the
            // row chosen by Select.
            Assert.Equal("确定要删除词条 'Mesh' 吗？", Answer("确认删除", "Yes"));
            Answer("删除成功");
            Assert.Equal(new[] { "Curve" }, Saved().Keys);
            PluginHost.WaitUntil(() => GridEnglish().SequenceEqual(new[] { "Curve" }));

            // 关闭时保存
            Later(() => Get<Button>("btnClose").PerformClick());
            // Polls on the UI thread until the close button has disposed the form; the file must
            // then still hold "Curve".
            PluginHost.WaitUntil(() => PluginHost.Invoke(() => form.IsDisposed));
            Assert.Equal(new Dictionary<string, string> { ["Curve"] = "曲线" }, Saved());
        }

        [Fact]
        public void Search_WithEachFilter()
        {
            // Four entries, two of which share "Loft", so a single query can match several rows.
            Store.SaveLocalDictionary(new Dictionary<string, string> { ["Loft"] = "放样", ["Loft Options"] = "放样选项", ["Sweep"] = "扫掠", ["Extrude"] = "挤出" });
            // 本次运行中新增一条、修改一条（核心服务记录新增与修改时间）
            Assert.True(CoreEncryptor.InvokeCoreMethod<bool>("GHChinese.Core.CoreDictionaryManagementService", "AddEntry", "Loft Plane", "放样平面"));
            // Old and new English are both "Sweep", so only the translation changes, and the entry
            // is recorded as modified rather than new.
            Assert.True(CoreEncryptor.InvokeCoreMethod<bool>("GHChinese.Core.CoreDictionaryManagementService", "UpdateEntry", "Sweep", "Sweep", "单轨扫掠"));
            // A null dictionary keeps the five entries now in the store.
            Open("test", null);

            // Lowercase "loft" still finds all three Loft entries, so the English match ignores
            // case.
            Assert.Equal(new[] { "Loft", "Loft Options", "Loft Plane" }, Search("loft", "全部"));
            Assert.Equal(new[] { "Loft", "Loft Options", "Loft Plane" }, Search("放样", "全部"));
            // The next four checks pair each field-only filter with a query in that field and with
            // one in the other field, which must then return nothing.
            Assert.Equal(new[] { "Sweep" }, Search("Sweep", "仅英文"));
            Assert.Empty(Search("扫掠", "仅英文"));
            Assert.Equal(new[] { "Sweep" }, Search("扫掠", "仅中文"));
            Assert.Empty(Search("Sweep", "仅中文"));
            // Only the entry added through the core counts as new; the four saved entries do not.
            Assert.Equal(new[] { "Loft Plane" }, Search("", "新增词条"));
            // "最近修改" covers both the added and the updated entry; their order is not checked, so
            // they are sorted first.
            Assert.Equal(new[] { "Loft Plane", "Sweep" }, Search("", "最近修改").OrderBy(e => e));
            // 4 saved entries plus 1 added through the core gives 5.
            Assert.Equal(5, Search("", "全部").Length);

            // 在过滤或搜索下添加词条后，"全部"显示词库中的所有词条
            Search("", "新增词条");
            AddThroughDialog("Sweep Two", "双轨扫掠");
            // 5 + "Sweep Two" = 6, although the add was made while the "新增词条" filter was active.
            Assert.Equal(6, Search("", "全部").Length);
            Search("Loft", "全部");
            AddThroughDialog("Extrude Linear", "线性挤出");
            // Clearing after a search and an add must put every saved entry back, 7 in all, into
            // filteredEntries.
            PluginHost.Invoke(() => Get<Button>("btnClear").PerformClick());
            // Compares sorted keys on both sides, so only membership counts, not grid order.
            Assert.Equal(Saved().Keys.OrderBy(e => e), PluginHost.Invoke(() => Get<List<DictionaryEntry>>("filteredEntries").Select(e => e.English).OrderBy(e => e).ToArray()));
        }

        [Fact]
        public void SearchRelated_FiltersWhileBoxShowsPlaceholder()
        {
            // "Loft" and "Loft Options" both contain "Loft", so a related search that matched by
            // plain substring on "Loft" would return two rows.
            Open("test", new Dictionary<string, string> { ["Loft"] = "放样", ["Loft Options"] = "放样选项", ["Sweep"] = "扫掠" });
            Select("Loft Options");
            // A gray search box means it still shows its hint text and holds no query.
            Assert.Equal(System.Drawing.Color.Gray, PluginHost.Invoke(() => Get<TextBox>("txtSearch").ForeColor)); // 搜索框仍是灰色提示
            PluginHost.Invoke(() => Get<DataGridView>("dgvDictionary").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "搜索相关词条").PerformClick());
            // The context-menu search takes its term from the selected row, not from the empty
            // box, and returns only that entry.
            Assert.Equal(new[] { "Loft Options" }, GridEnglish());
        }

        /// <summary>
        /// Fills both fields in one UI-thread call, then waits until the entry has been saved to
        /// the file.
        /// </summary>
        private void AddThroughDialog(string english, string chinese)
        {
            Later(() => Get<Button>("btnAdd").PerformClick());
            var dialog = WaitFor("添加词条");
            PluginHost.Invoke(() => { dialog.Controls["txtEnglish"].Text = english; dialog.Controls["txtChinese"].Text = chinese; });
            Later(() => ((Button)dialog.Controls["btnOK"]).PerformClick());
            PluginHost.WaitUntil(() => Saved().ContainsKey(english));
        }

        [Fact]
        public void ImportAndExport_BothWaysForEachFormat()
        {
            // Each format runs in its own form: open as admin, export, import into a different
            // dictionary, then close.
            foreach (var format in new[] { "txt", "ini", "json" })
            {
                Open("admin", new Dictionary<string, string> { ["Export A"] = "导出甲", ["Export B"] = "导出乙" });
                // Gives names such as dict_txt.txt, so the extension matches the chosen format.
                string file = Path.Combine(Work, "dict_" + format + "." + format);
                Later(() => Get<Button>("btnExport").PerformClick());
                ChooseFile("选择导出位置", file);
                Answer("导出完成");
                var expected = new Dictionary<string, string> { ["Export A"] = "导出甲", ["Export B"] = "导出乙" };
                // JSON exports are read as a plain object; txt and ini exports go through the
                // key-value parser.
                Assert.Equal(expected, format == "json"
                    ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file))
                    : DictionaryFormatConverter.ParseKeyValueFormat(File.ReadAllText(file)));

                // 导入到另一词库：一条新增，一条重复（以文件为准）
                Store.SaveLocalDictionary(new Dictionary<string, string> { ["Export A"] = "旧译名", ["Other"] = "其他" });
                // The store now holds a conflicting "Export A" and an extra "Other", while the
                // open form still shows the exported pair.
                Later(() => Get<Button>("btnImport").PerformClick());
                ChooseFile("选择要导入的词库文件", file);
                // The file has 2 entries: "Export B" is new and "Export A" is a duplicate, so the
                // counts are 2, 1 and 1.
                Assert.Equal("词库导入成功！\n导入: 2 条\n新增: 1 条\n重复: 1 条", Answer("导入完成"));
                // The duplicate takes the file's text, "导出甲", and "Other" survives, giving 3
                // entries.
                Assert.Equal(new Dictionary<string, string> { ["Export A"] = "导出甲", ["Export B"] = "导出乙", ["Other"] = "其他" }, Saved());
                PluginHost.WaitUntil(() => GridEnglish().Length == 3);
                // Closes this form so the next loop iteration's Open creates a fresh one.
                Close();
            }

            // 管理员右键菜单：导出选中词条
            Open("admin", new Dictionary<string, string> { ["Export A"] = "导出甲", ["Export B"] = "导出乙" });
            // Selects exactly one row, so the dialog title below reports 1 entry.
            Select("Export B");
            string selected = Path.Combine(Work, "selected.json");
            // This context-menu item is found by text; it is expected for admin users.
            Later(() => Get<DataGridView>("dgvDictionary").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "导出选中词条").PerformClick());
            ChooseFile("导出 1 个选中词条", selected);
            Answer("导出成功");
            // The selected-entry export writes an object whose Entries array holds English/Chinese
            // pairs, unlike the flat dictionary of the full export.
            var entries = JObject.Parse(File.ReadAllText(selected))["Entries"];
            Assert.Equal("Export B", (string)entries.Single()["English"]);
            Assert.Equal("导出乙", (string)entries.Single()["Chinese"]);
        }

        [Fact]
        public void Backup_ThenRestore()
        {
            Open("test", new Dictionary<string, string> { ["Backup A"] = "备份甲" });
            Later(() => Get<Button>("btnBackup").PerformClick());
            // The completion message ends with the backup path after a full-width colon, so the
            // last piece after splitting on it is the path.
            string backup = Answer("备份完成").Split('：').Last();
            Assert.True(File.Exists(backup));

            // Overwrites the store so that the restore has something to undo.
            Store.SaveLocalDictionary(new Dictionary<string, string> { ["Changed"] = "已改" });
            Later(() => Get<Button>("btnRestore").PerformClick());
            ChooseFile("选择要恢复的加密备份文件", backup);
            Answer("确认恢复", "Yes");
            Answer("恢复完成");
            // The restore must replace the file, the grid and the in-memory dictionary; the three
            // checks cover each one.
            Assert.Equal(new Dictionary<string, string> { ["Backup A"] = "备份甲" }, Saved());
            Assert.Equal(new[] { "Backup A" }, GridEnglish());
            Assert.Equal("备份甲", Store.GetCurrentDictionary()["Backup A"]);
        }

        [Fact]
        public void Sync_FromStandInServer_OncePerMinute()
        {
            // "Local Only" is the one entry the server lacks, which accounts for the +1 below.
            Open("test", new Dictionary<string, string> { ["Local Only"] = "仅本地" });
            Later(() => Get<Button>("btnSync").PerformClick());
            Assert.Contains("新增", Answer("同步完成"));
            // Reads the server's own data file, so the expected counts follow whatever the test
            // server holds.
            var server = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Path.Combine(TestServer.DataDir, "dictionary.json")));
            var saved = Saved();
            // The merged result is the server's entries plus the local-only one.
            Assert.Equal(server.Count + 1, saved.Count);
            Assert.Equal(server["Maths"], saved["Maths"]);
            // Only holds while the merged dictionary fits on one grid page, because GridEnglish
            // reads the current page.
            Assert.Equal(saved.Count, GridEnglish().Length);

            Later(() => Get<Button>("btnSync").PerformClick());
            // A second sync straight after the first is refused with a cooldown message.
            Assert.Contains("冷却中", Answer("冷却中"));
        }

        [Fact]
        public void PagingAndSort()
        {
            // Zero-padded numbers make string order equal numeric order; 250 entries at 100 per
            // page give pages of 100, 100 and 50.
            Open("test", Enumerable.Range(0, 250).ToDictionary(i => $"Term {i:000}", i => $"词条{i}"));
            Assert.Equal("第 1 页，共 3 页", Get<Label>("lblPageInfo").Text);
            PluginHost.Invoke(() => Get<Button>("btnNextPage").PerformClick());
            // The second page starts at index 100.
            Assert.Equal("Term 100", GridEnglish()[0]);
            PluginHost.Invoke(() => Get<Button>("btnLastPage").PerformClick());
            // The last page holds the remaining 250 − 200 = 50 rows.
            Assert.Equal(50, GridEnglish().Length);

            // 点击英文列头两次：降序
            PluginHost.Invoke(() =>
            {
                var grid = Get<DataGridView>("dgvDictionary");
                // OnColumnHeaderMouseClick is protected, so it is invoked by reflection; column 1
                // with row −1 is the English header.
                var onClick = typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick", BindingFlags.NonPublic | BindingFlags.Instance);
                for (int i = 0; i < 2; i++)
                    onClick.Invoke(grid, new object[] { new DataGridViewCellMouseEventArgs(1, -1, 5, 5, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)) });
                // Jumps back to page 1 so the first row shows where the new sort order begins.
                Get<Button>("btnFirstPage").PerformClick();
            });
            // Descending order puts the highest key, "Term 249", first.
            Assert.Equal("Term 249", GridEnglish()[0]);
            Assert.Equal("英文词条 ↓", PluginHost.Invoke(() => Get<DataGridView>("dgvDictionary").Columns[1].HeaderText));
        }

        [Fact]
        public void MissingDictionary_PromptsThenMenuSyncs()
        {
            // Deletes the encrypted file and reloads it, so the store starts out empty.
            File.Delete(Path.Combine(PluginHost.PluginFolder, "local_dict.encrypted"));
            Store.LoadLocalDictionary();
            SignInPaid("test");

            PluginHost.Invoke(() =>
            {
                // The drop-down is shown before the search, which lets the menu build its items.
                var menu = (ToolStripMenuItem)PluginHost.Editor.MainMenuStrip.Items["GHChineseMenu"];
                menu.ShowDropDown();
                var item = menu.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "词库管理");
                menu.HideDropDown();
                // Queued, because the click opens a modal prompt that must be answered from this
                // thread.
                Later(item.PerformClick);
            });
            // Answering Yes starts a server sync; the result box follows, and "Maths" then comes
            // from the server's data.
            Assert.Contains("是否现在同步服务器词库", Answer("需要同步词库", "Yes"));
            Assert.StartsWith("同步成功", Answer("同步结果"));
            Assert.Equal("数学", Saved()["Maths"]);
        }

        [Fact]
        public void DiagnosticWindow_ReportAutoFixAndSave()
        {
            // 自己的密钥文件：自动修复改回默认密钥
            File.WriteAllText(Path.Combine(PluginHost.PluginFolder, "dict_key.dat"), "DIAG_TEST_KEY");
            Store.SaveLocalDictionary(new Dictionary<string, string> { ["Curve"] = "曲线", ["Mesh"] = "网格" });
            // The diagnostic window is modal, so it is opened through Later.
            Later(DictionaryDiagnosticTool.ShowDiagnosticDialog);
            var window = WaitFor("词库诊断报告");
            // Re-reads the report text on every call, so the polling below sees the window's
            // refreshed content.
            Func<string> report = () => PluginHost.Invoke(() => window.Controls.OfType<TextBox>().Single().Text);
            Assert.Contains("直接解密测试: 成功", report());
            Assert.Contains("解密后词条数量: 2", report());

            // The window's buttons sit in its single Panel and are found by caption.
            Later(() => window.Controls.OfType<Panel>().Single().Controls.OfType<Button>().Single(b => b.Text == "自动修复").PerformClick());
            Answer("确认修复", "Yes");
            Answer("修复成功");
            // The fix removes the dictionary file, so the refreshed report shows 0 entries.
            Assert.False(File.Exists(Path.Combine(PluginHost.PluginFolder, "local_dict.encrypted")));
            PluginHost.WaitUntil(() => report().Contains("词库词条数量: 0"));
            // The key file holds the expected default key text after the fix, no longer the test's
            // own key.
            Assert.Equal("DICT_KEY_PLACEHOLDER", File.ReadAllText(Path.Combine(PluginHost.PluginFolder, "dict_key.dat")));

            string saved = Path.Combine(Work, "report.txt");
            Later(() => window.Controls.OfType<Panel>().Single().Controls.OfType<Button>().Single(b => b.Text == "保存报告").PerformClick());
            // A null title accepts any file dialog, because this save dialog is matched only by
            // type.
            ChooseFile(null, saved);
            Answer("保存成功");
            // The saved file must equal the report exactly as the window shows it.
            Assert.Equal(report(), File.ReadAllText(saved));
        }

        // 付费用户：只有测试自己对进程内服务器的调用能标记付费，再经插件自己的登录
        private void SignInPaid(string name)
        {
            // Stored before the login assert, so Dispose still clears the VIP flag if the login
            // fails.
            user = name;
            TestServer.Server.SetVip(name, true);
            // Blocks on the async login; these tests use the user name followed by "123" as the
            // password.
            Assert.True(UserAuthService.Instance.LoginAsync(name, name + "123").Result.success);
        }

        // 付费用户登录后（VIP 检查仍在）打开词库管理窗口；dictionary 为 null 时用当前词库
        private void Open(string name, Dictionary<string, string> dictionary)
        {
            SignInPaid(name);
            // A null dictionary leaves the store unchanged.
            if (dictionary != null) Store.SaveLocalDictionary(dictionary);
            // Show rather than ShowDialog, so the Invoke returns and the test can keep driving the
            // form.
            form = PluginHost.Invoke(() => { var f = new DictionaryManagementForm(); f.Show(); return f; });
        }

        private void Close() => PluginHost.Invoke(() => form.Close());

        /// <summary>
        /// Reads a private instance field by name; a name that does not exist gives a null
        /// FieldInfo and throws.
        /// </summary>
        private T Get<T>(string field) => (T)typeof(DictionaryManagementForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        /// <summary>
        /// Reloads from disk on every call, which is why WaitUntil can poll it for saves that have
        /// not finished yet.
        /// </summary>
        private static Dictionary<string, string> Saved() => Store.LoadLocalDictionary();

        // 在界面线程上排入操作（其中弹出的模态框由测试线程应答）
        private static void Later(Action action) => PluginHost.Editor.BeginInvoke(action);

        /// <summary>
        /// Matches the window title exactly.
        /// </summary>
        private static Form WaitFor(string title) => WaitFor(f => f.Text == title);

        private static Form WaitFor(Func<Form, bool> match)
        {
            Form found = null;
            // LastOrDefault picks the most recently opened visible match, so a dialog stacked on
            // the form wins over an older form with the same title.
            PluginHost.WaitUntil(() => (found = PluginHost.Invoke(() => Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && match(f)))) != null);
            return found;
        }

        // 应答消息框：点击按钮，返回消息文字
        private static string Answer(string title, string button = "OK")
        {
            // Reads the private message-text field before clicking, because the click closes the
            // box; the default button is OK.
            var box = WaitFor(title);
            return PluginHost.Invoke(() =>
            {
                string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                box.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
                return text;
            });
        }

        // 文件对话框（title 为 null 时为任一文件对话框）：输入完整路径并确定
        private static void ChooseFile(string title, string path)
        {
            // File dialogs are matched by their form type name "DialogForm" and, when a title is
            // given, by that title too.
            var dialog = WaitFor(f => f.GetType().Name == "DialogForm" && (title == null || f.Text == title));
            PluginHost.Invoke(() =>
            {
                // The path goes into the one editable combo box; combos of style DropDownList are
                // skipped.
                dialog.Controls.OfType<ComboBox>().Single(c => c.DropDownStyle != ComboBoxStyle.DropDownList).Text = path;
                ((Button)dialog.AcceptButton).PerformClick();
            });
        }

        /// <summary>
        /// Throws unless exactly one row on the current page has that English key; clears the
        /// selection first and sets the current cell on column 2, so edit and delete act on this
        /// row alone.
        /// </summary>
        private void Select(string english) => PluginHost.Invoke(() =>
        {
            var grid = Get<DataGridView>("dgvDictionary");
            var row = grid.Rows.Cast<DataGridViewRow>().Single(r => ((DictionaryEntry)r.DataBoundItem).English == english);
            grid.ClearSelection();
            grid.CurrentCell = row.Cells[2];
            row.Selected = true;
        });

        /// <summary>
        /// Reads only the rows of the current page, unlike Search, which returns every filtered
        /// entry.
        /// </summary>
        private string[] GridEnglish() => PluginHost.Invoke(() =>
            Get<DataGridView>("dgvDictionary").Rows.Cast<DataGridViewRow>().Select(r => ((DictionaryEntry)r.DataBoundItem).English).ToArray());

        // 在搜索框输入关键词、选择过滤类型并点击搜索，返回结果
        private string[] Search(string text, string filter) => PluginHost.Invoke(() =>
        {
            // The box is focused before its text is set, as when a user clicks into it, so any
            // handling tied to focus runs before the query changes.
            var box = Get<TextBox>("txtSearch");
            box.Focus();
            box.Text = text;
            Get<ComboBox>("cmbFilter").SelectedItem = filter;
            Get<Button>("btnSearch").PerformClick();
            // Returns filteredEntries, the full filtered list, so the results are not cut off at
            // the page size.
            return Get<List<DictionaryEntry>>("filteredEntries").Select(e => e.English).ToArray();
        });
    }
}
