/*
 * Builds a plain-text diagnostic report about three files expected next to the plugin assembly (an
 * encrypted dictionary, a key file and a core module) and shows it in a modal dialog with buttons
 * to auto-fix, close or save it. DiagnoseDictionaryIssues runs fixed checks in order, each
 * appending a headed section to one shared StringBuilder. Two checks go beyond the file system:
 * they load the dictionary through the EncryptedDictionaryManager singleton and through
 * CoreEncryptor's by-name calls. The fix backs up files, deletes the dictionary, rewrites the key
 * file with a fixed literal and reloads the manager, after which the dialog re-runs the diagnosis.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Drawing;
using System.Windows.Forms;

namespace GHChinese
{
    /// <summary>
    /// 词库诊断工具 - 帮助用户诊断和解决词库加载问题
    /// </summary>
    public class DictionaryDiagnosticTool
    {
        /// <summary>
        /// Every method resolves these names against the executing assembly's directory, so
        /// changing one here changes what the checks, the suggestions and the fix all look at.
        /// </summary>
        private static readonly string LOCAL_DICT_FILE = "local_dict.encrypted";
        private static readonly string ENCRYPTION_KEY_FILE = "dict_key.dat";
        private static readonly string CORE_MODULE_FILE = "core_module.encrypted";

        /// <summary>
        /// 诊断词库问题
        /// </summary>
        public static string DiagnoseDictionaryIssues()
        {
            // Each check adds a heading and ends its section with a blank line, so the order of
            // the calls below is the order of the sections in the report.
            StringBuilder report = new StringBuilder();
            report.AppendLine("=== 词库诊断报告 ===");
            report.AppendLine($"诊断时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            report.AppendLine();

            try
            {
                // 获取插件目录
                string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // The directory is computed once and passed to every check except
                // ProvideFixSuggestions, which works it out again on its own.
                report.AppendLine($"插件目录: {pluginDir}");
                report.AppendLine();

                // 检查文件存在性
                CheckFileExistence(pluginDir, report);

                // 检查文件大小
                CheckFileSizes(pluginDir, report);

                // 检查密钥文件
                CheckEncryptionKey(pluginDir, report);

                // 测试词库加载
                TestDictionaryLoading(pluginDir, report);

                // 检查核心模块
                CheckCoreModule(pluginDir, report);

                // 提供修复建议
                ProvideFixSuggestions(report);

            }
            catch (Exception ex)
            {
                // The first two checks have no catch of their own, so an I/O error there lands
                // here and every later section is missing from the returned text. A report is
                // still returned rather than an exception thrown.
                report.AppendLine($"诊断过程中出现错误: {ex.Message}");
                report.AppendLine($"错误堆栈: {ex.StackTrace}");
            }

            return report.ToString();
        }

        /// <summary>
        /// 检查文件存在性
        /// </summary>
        private static void CheckFileExistence(string pluginDir, StringBuilder report)
        {
            report.AppendLine("--- 文件存在性检查 ---");

            // Only presence is reported; File.Exists returns false instead of throwing when a path
            // cannot be accessed, so an unreadable file shows as missing.
            string localDictPath = Path.Combine(pluginDir, LOCAL_DICT_FILE);
            string keyPath = Path.Combine(pluginDir, ENCRYPTION_KEY_FILE);
            string corePath = Path.Combine(pluginDir, CORE_MODULE_FILE);

            report.AppendLine($"词库文件 ({LOCAL_DICT_FILE}): {(File.Exists(localDictPath) ? "存在" : "不存在")}");
            report.AppendLine($"密钥文件 ({ENCRYPTION_KEY_FILE}): {(File.Exists(keyPath) ? "存在" : "不存在")}");
            report.AppendLine($"核心模块 ({CORE_MODULE_FILE}): {(File.Exists(corePath) ? "存在" : "不存在")}");
            report.AppendLine();
        }

        /// <summary>
        /// 检查文件大小
        /// </summary>
        private static void CheckFileSizes(string pluginDir, StringBuilder report)
        {
            report.AppendLine("--- 文件大小检查 ---");

            string localDictPath = Path.Combine(pluginDir, LOCAL_DICT_FILE);
            string keyPath = Path.Combine(pluginDir, ENCRYPTION_KEY_FILE);
            string corePath = Path.Combine(pluginDir, CORE_MODULE_FILE);

            // A missing file simply gets no lines here, since the previous section already
            // reported its absence; Length is in bytes.
            if (File.Exists(localDictPath))
            {
                var fileInfo = new FileInfo(localDictPath);
                report.AppendLine($"词库文件大小: {fileInfo.Length} 字节");
                report.AppendLine($"词库文件修改时间: {fileInfo.LastWriteTime}");
            }

            if (File.Exists(keyPath))
            {
                var fileInfo = new FileInfo(keyPath);
                report.AppendLine($"密钥文件大小: {fileInfo.Length} 字节");
                report.AppendLine($"密钥文件修改时间: {fileInfo.LastWriteTime}");
            }

            if (File.Exists(corePath))
            {
                var fileInfo = new FileInfo(corePath);
                report.AppendLine($"核心模块大小: {fileInfo.Length} 字节");
                report.AppendLine($"核心模块修改时间: {fileInfo.LastWriteTime}");
            }

            report.AppendLine();
        }

        /// <summary>
        /// 检查加密密钥
        /// </summary>
        private static void CheckEncryptionKey(string pluginDir, StringBuilder report)
        {
            report.AppendLine("--- 加密密钥检查 ---");

            string keyPath = Path.Combine(pluginDir, ENCRYPTION_KEY_FILE);
            if (File.Exists(keyPath))
            {
                try
                {
                    // Only the length, a preview of at most 20 characters and one equality test
                    // are reported. For example, an 8-character key is shown whole, followed by
                    // "...".
                    string keyContent = File.ReadAllText(keyPath);
                    report.AppendLine($"密钥内容长度: {keyContent?.Length ?? 0}");
                    report.AppendLine($"密钥内容预览: {keyContent?.Substring(0, Math.Min(20, keyContent.Length))}...");
                    
                    // The comparison is exact, so a trailing newline in the file prevents a match.
                    // FixDictionaryIssues writes this same literal, so the report refreshed after
                    // a fix shows this warning.
                    if (keyContent == "DICT_KEY_PLACEHOLDER")
                    {
                        report.AppendLine("警告: 使用的是默认密钥，可能存在安全风险");
                    }
                }
                catch (Exception ex)
                {
                    report.AppendLine($"读取密钥文件失败: {ex.Message}");
                }
            }
            else
            {
                report.AppendLine("密钥文件不存在");
            }

            report.AppendLine();
        }

        /// <summary>
        /// 测试词库加载
        /// </summary>
        private static void TestDictionaryLoading(string pluginDir, StringBuilder report)
        {
            report.AppendLine("--- 词库加载测试 ---");

            try
            {
                // 使用EncryptedDictionaryManager测试
                var dict = EncryptedDictionaryManager.Instance.GetCurrentDictionary();
                // A null dictionary from the manager counts as failure; only a non-null one has
                // its Count reported.
                report.AppendLine($"加密词库管理器加载结果: {(dict != null ? "成功" : "失败")}");
                
                if (dict != null)
                {
                    report.AppendLine($"词库词条数量: {dict.Count}");
                }

                // 直接测试解密
                string localDictPath = Path.Combine(pluginDir, LOCAL_DICT_FILE);
                if (File.Exists(localDictPath))
                {
                    try
                    {
                        byte[] encryptedData = File.ReadAllBytes(localDictPath);
                        report.AppendLine($"加密数据大小: {encryptedData.Length} 字节");
                        
                        string keyPath = Path.Combine(pluginDir, ENCRYPTION_KEY_FILE);
                        string key = File.Exists(keyPath) ? File.ReadAllText(keyPath) : "DICT_KEY_PLACEHOLDER"; // 密钥文件缺失时用备用密钥
                        
                        // This second test hands the raw encrypted bytes and the key text straight
                        // to the core loader by type and method name. It does not go through the
                        // manager's result, so the two result lines can disagree.
                        bool testResult = CoreEncryptor.InvokeCoreMethod<bool>(
                            "GHChinese.Core.CoreDictionaryManager", 
                            "LoadDictionary", 
                            encryptedData, key);
                        
                        report.AppendLine($"直接解密测试: {(testResult ? "成功" : "失败")}");
                        
                        if (testResult)
                        {
                            // ToKeyValueFormat takes no arguments and is called only after
                            // LoadDictionary reported success, so it must stay after that call.
                            string decryptedContent = CoreEncryptor.InvokeCoreMethod<string>(
                                "GHChinese.Core.CoreDictionaryManager", 
                                "ToKeyValueFormat");
                            
                            int lineCount = 0;
                            if (!string.IsNullOrEmpty(decryptedContent))
                            {
                                // Counts non-empty lines split on CRLF or LF. For example,
                                // "a=1\r\nb=2\n\n" splits into "a=1", "b=2" and two empties,
                                // giving 2.
                                lineCount = decryptedContent.Split(new[] { "\r\n", "\n" }, 
                                    StringSplitOptions.RemoveEmptyEntries).Length;
                            }
                            report.AppendLine($"解密后词条数量: {lineCount}");
                        }
                    }
                    catch (Exception decryptEx)
                    {
                        // Catching here keeps the manager result already written and lets the
                        // section end normally.
                        report.AppendLine($"直接解密测试失败: {decryptEx.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                report.AppendLine($"词库加载测试失败: {ex.Message}");
            }

            report.AppendLine();
        }

        /// <summary>
        /// 检查核心模块
        /// </summary>
        private static void CheckCoreModule(string pluginDir, StringBuilder report)
        {
            report.AppendLine("--- 核心模块检查 ---");

            try
            {
                string corePath = Path.Combine(pluginDir, CORE_MODULE_FILE);
                if (File.Exists(corePath))
                {
                    report.AppendLine("核心模块文件存在");
                    
                    // 尝试初始化核心加密器
                    try
                    {
                        // Initialization is tried only when the core module file exists; a success
                        // line means only that no exception was thrown.
                        CoreEncryptor.Initialize();
                        report.AppendLine("核心加密器初始化: 成功");
                    }
                    catch (Exception initEx)
                    {
                        report.AppendLine($"核心加密器初始化失败: {initEx.Message}");
                    }
                }
                else
                {
                    report.AppendLine("核心模块文件不存在");
                }
            }
            catch (Exception ex)
            {
                report.AppendLine($"核心模块检查失败: {ex.Message}");
            }

            report.AppendLine();
        }

        /// <summary>
        /// 提供修复建议
        /// </summary>
        private static void ProvideFixSuggestions(StringBuilder report)
        {
            report.AppendLine("--- 修复建议 ---");

            // The suggestions depend only on whether the two files exist, not on earlier results:
            // items 1 and 2 can both appear, item 3 appears whenever both files exist, and item 4
            // is always written.
            string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string localDictPath = Path.Combine(pluginDir, LOCAL_DICT_FILE);
            string keyPath = Path.Combine(pluginDir, ENCRYPTION_KEY_FILE);

            if (!File.Exists(localDictPath))
            {
                report.AppendLine("1. 词库文件不存在，请重新同步服务器词库");
            }

            if (!File.Exists(keyPath))
            {
                report.AppendLine("2. 密钥文件不存在，请重新安装插件或联系技术支持");
            }

            if (File.Exists(localDictPath) && File.Exists(keyPath))
            {
                report.AppendLine("3. 文件存在但加载失败，可能是加密密钥不匹配");
                report.AppendLine("   建议：删除词库文件，重新同步服务器词库");
            }

            report.AppendLine("4. 如果问题持续存在，请尝试以下步骤：");
            report.AppendLine("   - 重启 Grasshopper");
            report.AppendLine("   - 重新安装 GHChinese 插件");
            report.AppendLine("   - 联系技术支持");

            report.AppendLine();
        }

        /// <summary>
        /// 修复词库问题
        /// </summary>
        public static bool FixDictionaryIssues()
        {
            try
            {
                // Backups are taken before the delete and overwrite below, so the old dictionary
                // and key contents survive in copies named with a ".backup_yyyyMMdd_HHmmss"
                // suffix.
                string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string localDictPath = Path.Combine(pluginDir, LOCAL_DICT_FILE);
                string keyPath = Path.Combine(pluginDir, ENCRYPTION_KEY_FILE);

                // 备份现有文件
                if (File.Exists(localDictPath))
                {
                    string backupPath = localDictPath + $".backup_{DateTime.Now:yyyyMMdd_HHmmss}";
                    File.Copy(localDictPath, backupPath);
                }

                if (File.Exists(keyPath))
                {
                    string backupKeyPath = keyPath + $".backup_{DateTime.Now:yyyyMMdd_HHmmss}";
                    File.Copy(keyPath, backupKeyPath);
                }

                // 删除损坏的词库文件
                if (File.Exists(localDictPath))
                {
                    // Only the dictionary is removed; the key file is not deleted but overwritten
                    // below.
                    File.Delete(localDictPath);
                }

                // 重新创建密钥文件（使用默认密钥）
                string defaultKey = "DICT_KEY_PLACEHOLDER";
                // WriteAllText creates or replaces the file, so this runs whether or not a key
                // file existed. It writes no trailing newline, so the content equals the literal
                // tested in CheckEncryptionKey.
                File.WriteAllText(keyPath, defaultKey);
                EncryptedDictionaryManager.Instance.LoadLocalDictionary(); // 清除已删除词库的缓存

                return true;
            }
            catch (Exception ex)
            {
                // Any failure in copying, deleting, writing or reloading ends here with an error
                // box and false; steps already done are not undone.
                MessageBox.Show($"修复词库问题时出现错误: {ex.Message}", "修复失败", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// 显示诊断对话框
        /// </summary>
        public static void ShowDiagnosticDialog()
        {
            try
            {
                // The report is generated once before the form is built and is replaced only after
                // a successful fix.
                string report = DiagnoseDictionaryIssues();

                Form diagnosticForm = new Form
                {
                    Text = "词库诊断报告",
                    Size = new Size(800, 600),
                    StartPosition = FormStartPosition.CenterParent,
                    FormBorderStyle = FormBorderStyle.Sizable
                };

                TextBox reportTextBox = new TextBox
                {
                    Multiline = true,
                    ScrollBars = ScrollBars.Both,
                    ReadOnly = true,
                    Font = new Font("Consolas", 9),
                    Dock = DockStyle.Fill
                };
                reportTextBox.Text = report;

                Panel buttonPanel = new Panel
                {
                    Height = 50,
                    Dock = DockStyle.Bottom
                };

                Button fixButton = new Button
                {
                    Text = "自动修复",
                    Location = new Point(10, 10),
                    Size = new Size(100, 30)
                };

                Button closeButton = new Button
                {
                    Text = "关闭",
                    Location = new Point(120, 10),
                    Size = new Size(100, 30)
                };

                Button saveButton = new Button
                {
                    Text = "保存报告",
                    Location = new Point(230, 10),
                    Size = new Size(100, 30)
                };

                // When the user confirms but FixDictionaryIssues fails, it has already shown its
                // own error box, so nothing else is shown and the old report stays.
                fixButton.Click += (s, e) =>
                {
                    if (MessageBox.Show("此操作将删除现有词库文件并重新创建密钥文件。确定要继续吗？",
                        "确认修复", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        if (FixDictionaryIssues())
                        {
                            MessageBox.Show("词库问题已修复。请重新同步服务器词库。", "修复成功",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                            reportTextBox.Text = DiagnoseDictionaryIssues();
                        }
                    }
                };

                closeButton.Click += (s, e) => diagnosticForm.Close();

                saveButton.Click += (s, e) =>
                {
                    // The suggested file name carries a timestamp, and UTF-8 keeps the Chinese
                    // text of the report intact.
                    using (var saveDialog = new SaveFileDialog
                    {
                        Filter = "文本文件 (*.txt)|*.txt",
                        FileName = $"词库诊断报告_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
                    })
                    if (saveDialog.ShowDialog() == DialogResult.OK)
                    {
                        File.WriteAllText(saveDialog.FileName, reportTextBox.Text, Encoding.UTF8); // 保存当前显示的报告（修复后已更新）
                        MessageBox.Show("报告已保存", "保存成功", 
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                };

                // The buttons sit at fixed x positions 10, 120 and 230 inside the 50-pixel panel.
                buttonPanel.Controls.Add(fixButton);
                buttonPanel.Controls.Add(closeButton);
                buttonPanel.Controls.Add(saveButton);

                // The fill-docked text box is added before the bottom-docked panel. WinForms docks
                // later-added controls first, so the panel takes the bottom strip and the text box
                // fills the rest.
                diagnosticForm.Controls.Add(reportTextBox);
                diagnosticForm.Controls.Add(buttonPanel);

                using (reportTextBox.Font) // 关闭后释放窗口及其字体
                using (diagnosticForm)
                {
                    // ShowDialog blocks until the form closes, whether through the Close button or
                    // the window frame; the using blocks then dispose the form and the font.
                    diagnosticForm.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                // Failures while building or showing the dialog are reported in a message box
                // instead of reaching the caller.
                MessageBox.Show($"显示诊断对话框失败: {ex.Message}", "错误", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// 词库自动修复 - 即诊断对话框（其中提供自动修复）
    /// </summary>
    public static class AutoFixDictionary
    {
        /// <summary>
        /// There is no separate auto-fix path; this opens the same diagnostic dialog, whose fix
        /// button runs FixDictionaryIssues.
        /// </summary>
        public static void ShowAutoFixDialog() => DictionaryDiagnosticTool.ShowDiagnosticDialog();
    }
}
