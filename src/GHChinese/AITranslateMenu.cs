/*
 * Adds a Grasshopper menu that gathers English interface text, filters out noise and terms the
 * dictionary from EncryptedDictionaryManager already covers, and sends the rest to a translator:
 * either DeepSeekTranslator, which uses a stored API key, or NetworkTranslator, which needs no
 * key. Both runs follow one path. CheckVipRequired gates entry, CollectUntranslatedKeys builds the
 * candidate list, and a SemaphoreSlim caps parallel requests. Each non-blank result is stored
 * under its GetPreferredKey form and saved under a lock. Lookups go through GetCandidateKeys, so a
 * dictionary entry still matches text decorated with ampersands, a trailing ellipsis or colon, or
 * camel case. The settings dialogs save what the run methods load when they start.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Ribbon;
using Grasshopper.Kernel;

namespace GHChinese
{
    /// <summary>
    /// All members are static, and each run keeps its dictionary reference, counters and semaphore
    /// in locals. Two runs started from the menu therefore keep separate counts, though both save
    /// through EncryptedDictionaryManager.Instance.
    /// </summary>
    public static class AITranslateMenu
    {
        /// <summary>
        /// Returns true only when the user is both logged in and VIP. Every other path shows a
        /// dialog and returns false, so callers simply return on false. The login branch only
        /// points the user to the main menu and never logs in itself. A "Yes" on the upgrade prompt
        /// opens the upgrade page but still returns false, so the user must start the command again
        /// afterwards.
        /// </summary>
        private static bool CheckVipRequired()
        {
            var authService = UserAuthService.Instance;
            
            // 检查是否已登录
            if (!authService.IsLoggedIn)
            {
                var result = MessageBox.Show("使用AI翻译功能需要先登录。是否现在登录？", "需要登录", 
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                
                if (result == DialogResult.Yes)
                {
                    MessageBox.Show("请点击GHChinese主菜单中的\"登录\"选项完成登录。", "登录提示", 
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                return false;
            }
            
            // 检查是否为VIP用户
            if (!authService.IsVip)
            {
                var result = MessageBox.Show("AI翻译功能仅限VIP用户使用。\n是否前往升级VIP？", "需要VIP权限", 
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                
                if (result == DialogResult.Yes)
                {
                    try
                    {
                        // Opening the page through the shell lets the default browser handle it.
                        // If that throws, the cmd "start" command is tried, and if that also fails
                        // the page address is shown in a message box for manual use.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "https://www.vip-portal.example/vip/",
                            UseShellExecute = true
                        });
                    }
                    catch
                    {
                        try
                        {
                            System.Diagnostics.Process.Start("cmd", "/c start https://www.vip-portal.example/vip/");
                        }
                        catch
                        {
                            MessageBox.Show("无法自动打开升级页面。\n\n请手动访问: https://www.vip-portal.example/vip/", "提示", 
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                }
                return false;
            }
            
            return true;
        }
        /// <summary>
        /// Tests keys one by one with an ordinal ignore-case comparison. This works whatever
        /// comparer the dictionary was built with, at the cost of one full pass over the keys per
        /// call. A null dictionary or null key gives false.
        /// </summary>
        private static bool ContainsKeyIgnoreCase(IDictionary<string, string> dict, string key)
        {
            if (dict == null || key == null) return false;
            // 显式比较逻辑，避免依赖 StringComparer 扩展
            foreach (var k in dict.Keys)
            {
                if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Normalizes text before matching. It removes zero-width space, non-joiner and joiner,
        /// collapses every run of whitespace (tabs, newlines and non-breaking spaces included) to
        /// one ASCII space, then trims. For example, "Move", two non-breaking spaces, "Curve" and a
        /// newline becomes "Move Curve". Null and empty strings come back unchanged.
        /// </summary>
        private static string CleanWhitespace(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // Remove common zero-width and non-breaking whitespace that block matching
            s = s.Replace("\u200B", string.Empty) // ZWSP
                 .Replace("\u200C", string.Empty) // ZWNJ
                 .Replace("\u200D", string.Empty); // ZWJ
            // Collapse any Unicode whitespace to ASCII space
            s = Regex.Replace(s, "\\s+", " ");
            return s.Trim();
        }

        // Insert spaces into simple CamelCase/PascalCase identifiers, e.g., InputRequiresDocument -> Input Requires Document
        private static string CamelSplit(string s)
        {
            // Only a lowercase ASCII letter followed by an uppercase ASCII letter gets a space, so
            // acronyms stay together. "XYPlane" is unchanged, "PlaneXY" becomes "Plane XY", and
            // "getURL" becomes "get URL". Null and whitespace-only input is returned as is.
            if (string.IsNullOrWhiteSpace(s)) return s;
            // Insert a space between a lowercase letter and an uppercase letter
            return Regex.Replace(s, "(?<=[a-z])(?=[A-Z])", " ");
        }

        /// <summary>
        /// Builds the root with four entries, a settings dialog and a run for each translator, with
        /// a separator between the API-key pair and the network pair.
        /// </summary>
        public static ToolStripMenuItem CreateMenu()
        {
            var root = new ToolStripMenuItem("AI自动翻译");
            var setItem = new ToolStripMenuItem("设置DeepSeek");
            var runItem = new ToolStripMenuItem("DeepSeek翻译");
            var setNetworkItem = new ToolStripMenuItem("设置网络翻译");
            var runNetworkItem = new ToolStripMenuItem("免费网络翻译");

            setItem.Click += (s, e) => SetupApiKey();
            // The run handlers are async, so the UI thread stays free while candidates are
            // translated. A second click starts a second, independent run with its own progress
            // window.
            runItem.Click += async (s, e) => await RunAutoTranslateAsync();
            setNetworkItem.Click += (s, e) => SetupNetworkTranslate();
            runNetworkItem.Click += async (s, e) => await RunNetworkTranslateAsync();

            root.DropDownItems.Add(setItem);
            root.DropDownItems.Add(runItem);
            root.DropDownItems.Add(new ToolStripSeparator());
            root.DropDownItems.Add(setNetworkItem);
            root.DropDownItems.Add(runNetworkItem);
            return root;
        }

        /// <summary>
        /// Finds the Grasshopper editor's form to parent dialogs and message boxes. No editor, or
        /// any exception, yields null, and each caller then uses the unparented overload.
        /// </summary>
        private static Form GetOwner()
        {
            try { return Instances.DocumentEditor?.FindForm(); } catch { return null; }
        }

        /// <summary>
        /// Edits translator settings in a modal dialog built in code. Only "保存" writes them,
        /// through DeepSeekTranslator.SaveSettings; closing the window or pressing "取消" discards
        /// edits. Callers that need the new key must reload settings afterwards, as
        /// RunAutoTranslateAsync does.
        /// </summary>
        private static void SetupApiKey()
        {
            // 检查VIP权限
            if (!CheckVipRequired()) return;

            var settings = DeepSeekTranslator.LoadSettings();
            var current = settings.ApiKey ?? string.Empty;

            using (var dlg = new Form())
            {
                dlg.Text = "设置 DeepSeek API Key";
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false; dlg.MinimizeBox = false; dlg.TopMost = true;
                dlg.Width = 520; dlg.Height = 170;
                var lblApiKey = new Label() { Text = "API Key:", Left = 20, Top = 25, Width = 70 };
                var tbApiKey = new TextBox() { Left = 90, Top = 20, Width = 330, Text = current, UseSystemPasswordChar = true };
                var btnEye = new Button() { Left = 425, Top = 19, Width = 45, Height = 24, Text = "显示" };
                // Toggles masking of the key and moves the caret to the end, so the user can check
                // the key or keep typing without the selection jumping.
                btnEye.Click += (s, e) => {
                    tbApiKey.UseSystemPasswordChar = !tbApiKey.UseSystemPasswordChar;
                    tbApiKey.Focus();
                    tbApiKey.SelectionStart = tbApiKey.Text.Length;
                };
                var lblModel = new Label() { Text = "Model:", Left = 20, Top = 60, Width = 70 };
                var tbModel = new TextBox() { Left = 90, Top = 55, Width = 200, Text = settings.Model ?? "deepseek-chat" };
                var lblConc = new Label() { Text = "并发:", Left = 300, Top = 60, Width = 50 };
                // A stored concurrency of zero or less is shown as 5. The control keeps the value
                // that is saved between 1 and 10.
                var numConcurrency = new NumericUpDown() { Left = 350, Top = 55, Width = 120, Minimum = 1, Maximum = 10, Value = settings.Concurrency <= 0 ? 5 : settings.Concurrency };
                var ok = new Button() { Text = "保存", Left = 280, Top = 105, Width = 90 };
                var cancel = new Button() { Text = "取消", Left = 380, Top = 105, Width = 90 };
                // Key and model are trimmed before saving, so pasted spaces do not reach requests.
                // An emptied model box is saved as an empty string; the "deepseek-chat" default
                // applies only when the stored model is null at load.
                ok.Click += (s, e) => { settings.ApiKey = tbApiKey.Text.Trim(); settings.Model = tbModel.Text.Trim(); settings.Concurrency = (int)numConcurrency.Value; DeepSeekTranslator.SaveSettings(settings); dlg.DialogResult = DialogResult.OK; dlg.Close(); };
                cancel.Click += (s, e) => { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };
                dlg.Controls.Add(lblApiKey); dlg.Controls.Add(tbApiKey); dlg.Controls.Add(btnEye); dlg.Controls.Add(lblModel); dlg.Controls.Add(tbModel); dlg.Controls.Add(lblConc); dlg.Controls.Add(numConcurrency); dlg.Controls.Add(ok); dlg.Controls.Add(cancel);
                // ShowDialog blocks until the dialog closes, and the using block then disposes the
                // form together with its controls.
                var owner = GetOwner(); if (owner != null) dlg.ShowDialog(owner); else dlg.ShowDialog();
            }
        }

        /// <summary>
        /// Lazily yields lookup variants of a text so a dictionary entry matches however the UI
        /// decorated it. Tracing "&amp;Open File...": first the cleaned raw text, then "Open
        /// File..." without the ampersand, then "&amp;Open File" and "Open File" without the
        /// ellipsis. Null or whitespace-only input yields nothing.
        /// </summary>
        private static IEnumerable<string> GetCandidateKeys(string text)
        {
            if (text == null) yield break;
            string raw = CleanWhitespace(text);
            if (string.IsNullOrEmpty(raw)) yield break;
            yield return raw;
            string noAmp = raw.Replace("&", string.Empty);
            if (!string.Equals(noAmp, raw)) yield return noAmp;
            if (raw.EndsWith("..."))
            {
                string noDots = raw.Substring(0, raw.Length - 3);
                yield return noDots;
                string noDotsNoAmp = noDots.Replace("&", string.Empty);
                if (!string.Equals(noDotsNoAmp, noDots)) yield return noDotsNoAmp;
            }
            // A trailing colon, as in labels like "Radius:", gets the same pair of variants. A
            // text cannot end with both "..." and ":", so at most one of these two blocks yields.
            if (raw.EndsWith(":"))
            {
                string noColon = raw.Substring(0, raw.Length - 1);
                yield return noColon;
                string noColonNoAmp = noColon.Replace("&", string.Empty);
                if (!string.Equals(noColonNoAmp, noColon)) yield return noColonNoAmp;
            }
            
            // 添加CamelCase变化
            string camel = CamelSplit(raw);
            // The camel-split form is yielded only when it differs from the raw text. For "&Open
            // File..." it does not, and its ampersand-free form repeats "Open File...", which
            // costs only a second lookup.
            if (!string.Equals(camel, raw)) yield return camel;
            string camelNoAmp = camel.Replace("&", string.Empty);
            if (!string.Equals(camelNoAmp, camel)) yield return camelNoAmp;
        }

        /// <summary>
        /// Returns true as soon as any variant from GetCandidateKeys is a dictionary key, ignoring
        /// case. So "&amp;Save..." counts as translated when the dictionary holds "save", reached
        /// through the "Save" variant.
        /// </summary>
        private static bool IsAlreadyTranslated(string text, IDictionary<string, string> dict)
        {
            foreach (var k in GetCandidateKeys(text))
            {
                if (ContainsKeyIgnoreCase(dict, k)) return true;
            }
            return false;
        }

        /// <summary>
        /// Produces the single form under which new translations are stored. The steps run in fixed
        /// order: clean whitespace, drop one trailing "...", remove every "&amp;", drop one
        /// trailing ":", then split camel case. "&amp;ExportFile..." becomes "&amp;ExportFile",
        /// then "ExportFile", then "Export File". "Radius:..." loses the ellipsis first and then
        /// the colon, giving "Radius". Null or whitespace-only input is returned as is, so callers
        /// re-check the result.
        /// </summary>
        private static string GetPreferredKey(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return text;
            string normalized = CleanWhitespace(text);
            
            if (normalized.EndsWith("...")) normalized = normalized.Substring(0, normalized.Length - 3);
            // 移除快捷键标记
            normalized = normalized.Replace("&", string.Empty);
            if (normalized.EndsWith(":")) normalized = normalized.Substring(0, normalized.Length - 1);
            
            // 对于组件名和参数名，进行CamelCase分割
            normalized = CamelSplit(normalized);
            
            return normalized;
        }

        /// <summary>
        /// Noise test used by the fallback collector, applied to cleaned text. It returns true for
        /// blank text, single characters, all-digit strings, strings of only punctuation, symbols
        /// and spaces, and digit groups joined by dots, underscores or dashes such as "4.2.2" or
        /// "10-3". It also returns true for anything without a letter, such as "#1" or "(3)". Any
        /// text with at least one letter, such as "v2", is kept.
        /// </summary>
        private static bool ShouldSkipForTranslation(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return true;
            string normalized = CleanWhitespace(text);
            
            // 只保留最基本的无意义过滤：
            // 1. 单个字符
            if (normalized.Length == 1) return true;
            
            // 2. 纯数字
            if (normalized.All(char.IsDigit)) return true;
            
            // 3. 纯符号/标点
            if (normalized.All(ch => char.IsPunctuation(ch) || char.IsSymbol(ch) || char.IsWhiteSpace(ch))) return true;
            
            // 4. 纯数字版本号（如"4.2.2"）
            if (Regex.IsMatch(normalized, @"^\d+([._-]\d+)*$")) return true;
            
            // 5. 完全无字母字符的内容（包括纯符号、纯数字、符号数字组合）
            bool hasLetters = normalized.Count(char.IsLetter) > 0;
            bool hasDigits = normalized.Count(char.IsDigit) > 0;
            bool hasSymbols = normalized.Count(ch => !char.IsLetterOrDigit(ch) && !char.IsWhiteSpace(ch)) > 0;
            
            // 如果完全没有字母，说明没有英文字符，可以跳过
            if (!hasLetters)
            {
                // 没有字母，可能是数字、符号、数字+符号的组合
                if (hasDigits || hasSymbols) return true;
            }
            
            return false;
        }

        /// <summary>
        /// Fallback harvest of raw UI strings. It creates one temporary instance of every
        /// registered component proxy and reads the name, nickname and description of the object
        /// and of its input and output parameters. It then reads the same fields from objects on
        /// the active canvas. The case-insensitive set keeps the first spelling seen, so "Curve"
        /// and "curve" count once. Strings are returned uncleaned; CollectUntranslatedKeysLegacy
        /// cleans them.
        /// </summary>
        private static IEnumerable<string> EnumerateUiTexts()
        {
            var list = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // 1) 扫描所有可用组件代理（不依赖已放置的对象）
                foreach (var proxy in Instances.ComponentServer.ObjectProxies)
                {
                    try
                    {
                        // Each proxy gets its own try, so a component whose constructor or
                        // parameter list throws is skipped without ending the scan.
                        var inst = proxy.CreateInstance();
                        if (inst == null) continue;

                        if (!string.IsNullOrWhiteSpace(inst.Name)) list.Add(inst.Name);
                        if (!string.IsNullOrWhiteSpace(inst.NickName)) list.Add(inst.NickName);
                        if (!string.IsNullOrWhiteSpace(inst.Description)) list.Add(inst.Description);

                        if (inst is IGH_Component comp)
                        {
                            foreach (var p in comp.Params.Input)
                            {
                                if (!string.IsNullOrWhiteSpace(p.Name)) list.Add(p.Name);
                                if (!string.IsNullOrWhiteSpace(p.NickName)) list.Add(p.NickName);
                                if (!string.IsNullOrWhiteSpace(p.Description)) list.Add(p.Description);
                            }
                            foreach (var p in comp.Params.Output)
                            {
                                if (!string.IsNullOrWhiteSpace(p.Name)) list.Add(p.Name);
                                if (!string.IsNullOrWhiteSpace(p.NickName)) list.Add(p.NickName);
                                if (!string.IsNullOrWhiteSpace(p.Description)) list.Add(p.Description);
                            }
                        }
                        // The temporary instance is disposed when it supports it, since it never
                        // joins a document. Errors from Dispose are ignored.
                        if (inst is IDisposable d)
                        {
                            try { d.Dispose(); } catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            // The canvas pass has its own try, so placed objects are still read after a failing
            // proxy scan. Without an active canvas it adds nothing.
            try
            {
                // 2) 扫描画布上的对象（补充当前文档中可能的本地化项）
                var doc = Instances.ActiveCanvas?.Document;
                if (doc != null)
                {
                    foreach (var obj in doc.Objects.OfType<IGH_DocumentObject>())
                    {
                        if (!string.IsNullOrWhiteSpace(obj.Name)) list.Add(obj.Name);
                        if (!string.IsNullOrWhiteSpace(obj.NickName)) list.Add(obj.NickName);
                        if (!string.IsNullOrWhiteSpace(obj.Description)) list.Add(obj.Description);

                        if (obj is IGH_Component comp)
                        {
                            foreach (var p in comp.Params.Input)
                            {
                                if (!string.IsNullOrWhiteSpace(p.Name)) list.Add(p.Name);
                                if (!string.IsNullOrWhiteSpace(p.NickName)) list.Add(p.NickName);
                                if (!string.IsNullOrWhiteSpace(p.Description)) list.Add(p.Description);
                            }
                            foreach (var p in comp.Params.Output)
                            {
                                if (!string.IsNullOrWhiteSpace(p.Name)) list.Add(p.Name);
                                if (!string.IsNullOrWhiteSpace(p.NickName)) list.Add(p.NickName);
                                if (!string.IsNullOrWhiteSpace(p.Description)) list.Add(p.Description);
                            }
                        }
                    }
                }
            }
            catch { }
            return list.Where(s => !string.IsNullOrWhiteSpace(s));
        }
        
        /// <summary>
        /// Gathers parameter names, nicknames and descriptions from components placed on the active
        /// canvas only, with the same case-insensitive de-duplication. A component that throws is
        /// skipped, and without an active document the result is empty.
        /// </summary>
        private static IEnumerable<string> CollectComponentParameters()
        {
            var list = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // 只扫描画布上已放置的组件，收集它们的参数
                var doc = Instances.ActiveCanvas?.Document;
                if (doc != null)
                {
                    foreach (var comp in doc.Objects.OfType<IGH_Component>())
                    {
                        try
                        {
                            // 收集输入参数
                            foreach (var p in comp.Params.Input)
                            {
                                if (!string.IsNullOrWhiteSpace(p.Name)) list.Add(p.Name);
                                if (!string.IsNullOrWhiteSpace(p.NickName)) list.Add(p.NickName);
                                if (!string.IsNullOrWhiteSpace(p.Description)) list.Add(p.Description);
                            }
                            // 收集输出参数
                            foreach (var p in comp.Params.Output)
                            {
                                if (!string.IsNullOrWhiteSpace(p.Name)) list.Add(p.Name);
                                if (!string.IsNullOrWhiteSpace(p.NickName)) list.Add(p.NickName);
                                if (!string.IsNullOrWhiteSpace(p.Description)) list.Add(p.Description);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return list.Where(s => !string.IsNullOrWhiteSpace(s));
        }
        
        /// <summary>
        /// Shared entry point for both runs. It collects normalized terms, drops noise and Chinese
        /// text, then drops terms already in the dictionary. If an exception escapes this chain,
        /// the legacy collector runs instead.
        /// </summary>
        private static IEnumerable<string> CollectUntranslatedKeys()
        {
            // 使用高级逻辑，但保持兼容性入口
            try
            {
                var allTerms = CollectAllTermsWithAdvancedLogic();
                var filteredTerms = ApplyTermsFilterSettings(allTerms);
                return FilterUntranslatedTerms(filteredTerms);
            }
            catch (Exception)
            {
                return CollectUntranslatedKeysLegacy();
            }
        }
        
        // 使用高级逻辑收集所有术语
        private static List<string> CollectAllTermsWithAdvancedLogic()
        {
            // Terms are stored already normalized by GetPreferredKey, so "&ExportFile..." from a
            // menu and "Export File" from elsewhere become one entry. Unlike the fallback path,
            // nicknames are not collected here. One outer try wraps all three stages, so an
            // exception returns whatever was gathered before it.
            var allTerms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            try
            {
                // 1. 收集所有组件类型及其参数（从组件代理获取）
                foreach (var proxy in Instances.ComponentServer.ObjectProxies)
                {
                    try
                    {
                        var instance = proxy.CreateInstance();
                        if (instance == null) continue;
                        
                        // 组件名称
                        if (!string.IsNullOrWhiteSpace(instance.Name))
                        {
                            var term = GetPreferredKey(instance.Name.Trim());
                            if (!string.IsNullOrWhiteSpace(term)) allTerms.Add(term);
                        }
                        
                        // 组件描述  
                        if (!string.IsNullOrWhiteSpace(instance.Description))
                        {
                            var term = GetPreferredKey(instance.Description.Trim());
                            if (!string.IsNullOrWhiteSpace(term)) allTerms.Add(term);
                        }
                        
                        // 组件参数
                        if (instance is IGH_Component component)
                        {
                            foreach (var param in component.Params.Input)
                            {
                                if (!string.IsNullOrWhiteSpace(param.Name))
                                {
                                    var term = GetPreferredKey(param.Name.Trim());
                                    if (!string.IsNullOrWhiteSpace(term)) allTerms.Add(term);
                                }
                                if (!string.IsNullOrWhiteSpace(param.Description))
                                {
                                    var term = GetPreferredKey(param.Description.Trim());
                                    if (!string.IsNullOrWhiteSpace(term)) allTerms.Add(term);
                                }
                            }
                            
                            foreach (var param in component.Params.Output)
                            {
                                if (!string.IsNullOrWhiteSpace(param.Name))
                                {
                                    var term = GetPreferredKey(param.Name.Trim());
                                    if (!string.IsNullOrWhiteSpace(term)) allTerms.Add(term);
                                }
                                if (!string.IsNullOrWhiteSpace(param.Description))
                                {
                                    var term = GetPreferredKey(param.Description.Trim());
                                    if (!string.IsNullOrWhiteSpace(term)) allTerms.Add(term);
                                }
                            }
                        }
                    }
                    catch { }
                }
                
                // 2. 收集界面菜单项
                var docEditor = Instances.DocumentEditor;
                // The editor scan covers the main menu, the ribbon's drawn tabs and panels, and
                // any open dropdown forms. It then walks the editor's whole control tree through
                // the toolbar and group-name collectors; the set absorbs repeated strings.
                if (docEditor != null)
                {
                    // 主菜单
                    if (docEditor.MainMenuStrip != null)
                    {
                        CollectMenuStripTerms(docEditor.MainMenuStrip, allTerms);
                    }
                    
                    // 功能区菜单
                    var ribbon = docEditor.Controls.OfType<GH_Ribbon>().FirstOrDefault();
                    if (ribbon != null)
                    {
                        CollectRibbonTerms(ribbon, allTerms);
                    }
                    
                    // 下拉菜单
                    CollectDropdownTerms(allTerms);
                    
                    // 工具栏菜单
                    CollectToolbarTerms(docEditor, allTerms);
                    
                    // 组名菜单
                    CollectGroupNameTerms(docEditor, allTerms);
                }

                // 3. 右键菜单监控记录的词条（每行一个，# 开头为注释）
                var rightTxt = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper", "Libraries", "GHChinese", "right_click_menus.txt");
                // The right-click list holds one entry per line, and lines whose first non-blank
                // character is "#" are comments. Every other line, blank ones included, is added
                // after GetPreferredKey; blank results are removed later by
                // ApplyTermsFilterSettings.
                if (File.Exists(rightTxt))
                    foreach (var raw in File.ReadAllLines(rightTxt).Where(l => !l.TrimStart().StartsWith("#")))
                        allTerms.Add(GetPreferredKey(raw));
            }
            catch (Exception)
            {
            }
            
            return allTerms.ToList();
        }
        
        // 应用术语过滤规则
        private static List<string> ApplyTermsFilterSettings(List<string> allTerms)
        {
            // The rules form an else-if chain, so a term is dropped by the first rule it meets.
            // They reject a single letter, a doubled letter such as "aa" (but not "ab"), text that
            // parses as a double or int such as "3.5", only symbols, symbols mixed with digits
            // such as "#3", length one or less, or any CJK ideograph. If anything throws, the
            // unfiltered list is returned.
            try
            {
                var filteredTerms = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                
                foreach (var term in allTerms)
                {
                    if (string.IsNullOrWhiteSpace(term)) continue;
                    
                    // 必须被过滤的特殊情况
                    bool mustFilter = false;
                    
                    // 单字母过滤
                    if (IsSingleLetter(term)) mustFilter = true;
                    // 双字母过滤
                    else if (IsDoubleLetter(term)) mustFilter = true;
                    // 纯数字过滤
                    else if (IsPureNumber(term)) mustFilter = true;
                    // 纯符号过滤
                    else if (IsPureSymbol(term)) mustFilter = true;
                    // 符号+数字组合过滤
                    else if (IsSymbolNumberCombo(term)) mustFilter = true;
                    // 单字符过滤
                    else if (term.Length <= 1) mustFilter = true;
                    // 包含中文的过滤（避免“已经是中文”引起AI翻译意外）
                    else if (ContainsChinese(term)) mustFilter = true;
                    
                    // 只添加未被过滤的术语
                    if (!mustFilter)
                    {
                        filteredTerms.Add(term);
                    }
                }
                
                return filteredTerms.ToList();
            }
            catch (Exception)
            {
                return allTerms;
            }
        }
        
        // 判断是否为单个字母
        private static bool IsSingleLetter(string term)
        {
            return term.Length == 1 && char.IsLetter(term[0]);
        }
        
        // 判断是否为双字母（如aa, bb等）
        private static bool IsDoubleLetter(string term)
        {
            return term.Length == 2 && char.IsLetter(term[0]) && term[0] == term[1];
        }
        
        // 判断是否为纯数字
        private static bool IsPureNumber(string term)
        {
            // double.TryParse without a format provider uses the current culture and allows group
            // separators. Under a culture with comma grouping, "1,000" is therefore treated as a
            // number and filtered.
            return double.TryParse(term, out _) || int.TryParse(term, out _);
        }
        
        // 判断是否为纯符号
        private static bool IsPureSymbol(string term)
        {
            // Every character must be neither a letter, a digit nor whitespace, so "-->" passes
            // but "- -" does not. An empty string passes, because All holds when there are no
            // elements.
            return term.All(c => !char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c));
        }
        
        // 判断是否为符号+数字组合
        private static bool IsSymbolNumberCombo(string term)
        {
            // Texts already counted as a pure number or pure symbol are excluded first. In the
            // walk, any letter or whitespace ends with false; digits set hasDigit and every other
            // character sets hasSymbol. So "#3" and "3%" give true, while "3 %" gives false
            // because of the space.
            if (string.IsNullOrWhiteSpace(term)) return false;
            
            // 排除纯数字和纯符号
            if (IsPureNumber(term) || IsPureSymbol(term)) return false;
            
            // 检查是否只包含符号和数字的组合
            bool hasDigit = false;
            bool hasSymbol = false;
            
            foreach (char c in term)
            {
                if (char.IsLetter(c) || char.IsWhiteSpace(c)) 
                    return false; // 包含字母或空白，不是简单的符号+数字组合
                
                if (char.IsDigit(c))
                    hasDigit = true;
                else
                    hasSymbol = true;
            }
            
            return hasDigit && hasSymbol; // 必须同时包含数字和符号
        }
        
        // 过滤出未翻译的术语
        private static List<string> FilterUntranslatedTerms(List<string> filteredTerms)
        {
            // A null dictionary is replaced by an empty one, which makes every term untranslated.
            // Terms over 500 characters are dropped before lookup. Each remaining term goes
            // through IsAlreadyTranslated, which scans all dictionary keys for each variant.
            var knownDict = EncryptedDictionaryManager.Instance.GetCurrentDictionary() ?? new Dictionary<string, string>();
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            foreach (var term in filteredTerms)
            {
                if (string.IsNullOrWhiteSpace(term)) continue;
                if (term.Length > 500) continue;
                if (!IsAlreadyTranslated(term, knownDict))
                {
                    result.Add(term);
                }
            }
            
            return result.ToList();
        }
        
        // 兼容性：保留原有的简单收集方法
        private static IEnumerable<string> CollectUntranslatedKeysLegacy()
        {
            // Fallback collector with its own rules. Each raw string is cleaned and then skipped
            // if it is blank, a "#" comment line (file pass only), Chinese, over 500 characters,
            // noise per ShouldSkipForTranslation, or already translated. Survivors are stored
            // under GetPreferredKey. The translation test runs on the cleaned text, not on the
            // preferred key.
            var knownDict = EncryptedDictionaryManager.Instance.GetCurrentDictionary() ?? new Dictionary<string, string>();
            var all = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 1) 右键菜单表（如果存在）
            try
            {
                var rightTxt = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper", "Libraries", "GHChinese", "right_click_menus.txt");
                if (File.Exists(rightTxt))
                {
                    foreach (var raw in File.ReadAllLines(rightTxt))
                    {
                        var cleaned = CleanWhitespace(raw ?? string.Empty);
                        if (string.IsNullOrWhiteSpace(cleaned) || cleaned.StartsWith("#")) continue;
                        if (ContainsChinese(cleaned)) continue;
                        if (cleaned.Length > 500) continue;
                        if (ShouldSkipForTranslation(cleaned)) continue;
                        if (!IsAlreadyTranslated(cleaned, knownDict)) all.Add(GetPreferredKey(cleaned));
                    }
                }
            }
            catch { }

            // 2) 扫描现有 Assemblies 中的文本（未翻译的才加入）
            try
            {
                foreach (var text in EnumerateUiTexts())
                {
                    var cleaned = CleanWhitespace(text ?? string.Empty);
                    if (string.IsNullOrWhiteSpace(cleaned)) continue;
                    if (ContainsChinese(cleaned)) continue;
                    if (cleaned.Length > 500) continue; // Avoid exceptionally long sentences
                    if (ShouldSkipForTranslation(cleaned)) continue; // Skip meaningless text
                    if (!IsAlreadyTranslated(cleaned, knownDict)) all.Add(GetPreferredKey(cleaned));
                }
            }
            catch { }

            // 3) 常见右键菜单项兜底（也仅在未翻译时加入）
            foreach (var hint in new[]{
                "File","Edit","View","Tools","Help","New","Open","Save","Close","Exit","Preferences","Settings"
            })
            {
                // Each word in this fixed list of common menu words is added when it is not yet in
                // the dictionary, so untranslated basic words reach the run even when both scans
                // found nothing.
                if (!IsAlreadyTranslated(hint, knownDict)) all.Add(GetPreferredKey(hint));
            }

            return all;
        }
        
        // 收集菜单项文本
        private static void CollectMenuStripTerms(MenuStrip menuStrip, HashSet<string> terms)
        {
            // Top-level items are read as ToolStripMenuItem, and each is walked together with its
            // whole drop-down tree.
            try
            {
                foreach (ToolStripMenuItem item in menuStrip.Items)
                {
                    CollectMenuItemTerms(item, terms);
                }
            }
            catch (Exception)
            {
            }
        }
        
        // 收集菜单项及其子项文本
        private static void CollectMenuItemTerms(ToolStripMenuItem item, HashSet<string> terms)
        {
            try
            {
                // Both caption and tooltip are stored after GetPreferredKey, so "&Open..." is
                // stored as "Open". Sub-items that are menu items recurse; other items, such as
                // separators or text boxes, contribute only their text.
                if (!string.IsNullOrWhiteSpace(item.Text))
                {
                    var term = GetPreferredKey(item.Text.Trim());
                    if (!string.IsNullOrWhiteSpace(term)) terms.Add(term);
                }
                
                // 收集提示文本
                if (!string.IsNullOrWhiteSpace(item.ToolTipText))
                {
                    var term = GetPreferredKey(item.ToolTipText.Trim());
                    if (!string.IsNullOrWhiteSpace(term)) terms.Add(term);
                }
                
                // 递归收集子菜单项
                foreach (ToolStripItem subItem in item.DropDownItems)
                {
                    if (subItem is ToolStripMenuItem subMenuItem)
                    {
                        CollectMenuItemTerms(subMenuItem, terms);
                    }
                    else if (!string.IsNullOrWhiteSpace(subItem.Text))
                    {
                        var term = GetPreferredKey(subItem.Text.Trim());
                        if (!string.IsNullOrWhiteSpace(term)) terms.Add(term);
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        
        // 收集Ribbon菜单文本
        private static void CollectRibbonTerms(Grasshopper.GUI.Ribbon.GH_Ribbon ribbon, HashSet<string> terms)
        {
            // Tab and panel names come from the ribbon's own tab model, since the ribbon draws
            // them itself rather than hosting them as child controls; tab names use NameFull. The
            // ribbon's child controls are then walked recursively for any captions they carry.
            try
            {
                // 选项卡与面板名称（功能区自绘，不在 Controls 中）
                foreach (var tab in ribbon.Tabs)
                {
                    terms.Add(GetPreferredKey(tab.NameFull));
                    foreach (var panel in tab.Panels) terms.Add(GetPreferredKey(panel.Name));
                }
                foreach (Control ribbonControl in ribbon.Controls)
                {
                    if (!string.IsNullOrWhiteSpace(ribbonControl.Text))
                    {
                        var term = GetPreferredKey(ribbonControl.Text.Trim());
                        if (!string.IsNullOrWhiteSpace(term)) terms.Add(term);
                    }
                    
                    // 递归收集子控件文本
                    CollectControlTermsRecursive(ribbonControl, terms);
                }
            }
            catch (Exception)
            {
            }
        }
        
        // 收集下拉菜单文本  
        private static void CollectDropdownTerms(HashSet<string> terms)
        {
            try
            {
                // Only forms open at the moment of collection are read, matched by a type name
                // containing "Dropdown". A dropdown the user has not opened contributes nothing.
                var dropdownForms = Application.OpenForms.Cast<Form>()
                    .Where(f => f.GetType().Name.Contains("RibbonDropdown") || f.GetType().Name.Contains("Dropdown"))
                    .ToList();
                
                foreach (var dropdown in dropdownForms)
                {
                    // 使用更强的递归收集，MenuStrip等控件可能嵌套较深
                    CollectControlTermsRecursive(dropdown, terms);
                }
            }
            catch (Exception)
            {
            }
        }
        
        // 收集工具栏文本
        private static void CollectToolbarTerms(Control parent, HashSet<string> terms)
        {
            // This method and CollectGroupNameTerms run the same recursive walk over the control
            // passed in. Each has its own try, so a failure in one walk does not stop the other.
            try
            {
                CollectControlTermsRecursive(parent, terms);
            }
            catch (Exception)
            {
            }
        }
        
        // 收集组名相关文本
        private static void CollectGroupNameTerms(Control parent, HashSet<string> terms)
        {
            try
            {
                CollectControlTermsRecursive(parent, terms);
            }
            catch (Exception)
            {
            }
        }
        
        // 递归收集控件文本
        private static void CollectControlTermsRecursive(Control parent, HashSet<string> terms)
        {
            // Adds the control's own text, then for each child adds its text and recurses. Each
            // child's text is therefore offered twice, and the set keeps one copy. An exception
            // inside a child's walk is caught by that child's own try, so its siblings are still
            // visited.
            try
            {
                if (!string.IsNullOrWhiteSpace(parent.Text))
                {
                    var term = GetPreferredKey(parent.Text.Trim());
                    if (!string.IsNullOrWhiteSpace(term)) terms.Add(term);
                }
                
                foreach (Control child in parent.Controls)
                {
                    if (!string.IsNullOrWhiteSpace(child.Text))
                    {
                        var term = GetPreferredKey(child.Text.Trim());
                        if (!string.IsNullOrWhiteSpace(term)) terms.Add(term);
                    }
                    
                    // 递归处理子控件
                    CollectControlTermsRecursive(child, terms);
                }
            }
            catch (Exception)
            {
            }
        }

        private static bool ContainsChinese(string s)
        {
            foreach (var ch in s)
            {
                // Tests only the basic CJK Unified Ideographs block, U+4E00 to U+9FFF. One
                // ideograph anywhere marks the whole text as Chinese.
                if (ch >= 0x4E00 && ch <= 0x9FFF) return true;
            }
            return false;
        }

        public static async System.Threading.Tasks.Task RunAutoTranslateAsync()
        {
            // 检查VIP权限
            if (!CheckVipRequired()) return;

            // The API key is checked before any collection. If it is blank, the user may open
            // SetupApiKey, and settings are reloaded because that dialog saves to storage rather
            // than returning values. The run stops if the key is still blank, including after a
            // cancel.
            var settings = DeepSeekTranslator.LoadSettings();
            if (string.IsNullOrWhiteSpace(settings.ApiKey))
            {
                var owner = GetOwner();
                var askRes = (owner != null)
                    ? MessageBox.Show(owner, "未配置 DeepSeek API Key，是否现在去设置？", "需要API Key", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                    : MessageBox.Show("未配置 DeepSeek API Key，是否现在去设置？", "需要API Key", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (askRes == DialogResult.Yes) { SetupApiKey(); settings = DeepSeekTranslator.LoadSettings(); }
                if (string.IsNullOrWhiteSpace(settings.ApiKey)) return;
            }

            // 收集未翻译项
            var candidates = CollectUntranslatedKeys().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Candidates were de-duplicated again ignoring case. An empty list ends the run with a
            // message instead of an empty progress window.
            if (candidates.Count == 0)
            {
                var owner = GetOwner();
                if (owner != null) MessageBox.Show(owner, "当前没有需要AI翻译的未翻译词条（遗漏的英文项请手动在“词库管理”中添加）", "无待翻译项", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else MessageBox.Show("当前没有需要AI翻译的未翻译词条（遗漏的英文项请手动在“词库管理”中添加）", "无待翻译项", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // 进度窗体 + 并发翻译
            var translator = new DeepSeekTranslator();
            // The progress form is shown modeless. Its Token carries cancellation for the whole
            // run, and the semaphore wait and each task observe it.
            var form = new AITranslateProgressForm(candidates.Count, "DeepSeek") { TopMost = true };
            var progressOwner = GetOwner(); if (progressOwner != null) form.Show(progressOwner); else form.Show();

            var manager = EncryptedDictionaryManager.Instance;
            // All tasks add to current. added changes only under the sync lock and completed only
            // through Interlocked, so both counts stay exact while tasks finish in any order.
            var current = manager.GetCurrentDictionary() ?? new Dictionary<string, string>();
            int added = 0;
            int completed = 0;
            int total = candidates.Count;
            // The semaphore starts with Concurrency slots, at least 1. The loop waits for a slot
            // before launching each task, and the task's finally returns it, so with Concurrency 5
            // and 40 candidates at most 5 requests run at once. If cancellation arrives during a
            // wait, the loop stops launching and the tasks already started are awaited.
            using (var throttler = new System.Threading.SemaphoreSlim(Math.Max(1, settings.Concurrency)))
            {
                var tasks = new List<System.Threading.Tasks.Task>();
                object sync = new object();
                foreach (var key in candidates)
                {
                    try { await throttler.WaitAsync(form.Token); } catch (OperationCanceledException) { break; }
                    var task = System.Threading.Tasks.Task.Run(async () =>
                    {
                        string translationResult = "";
                        try
                        {
                            if (form.Token.IsCancellationRequested) 
                            {
                                return;
                            }
                            // The token is passed with the key and model so the translator can
                            // observe cancellation during a request.
                            var result = await translator.TranslateAsync(settings.ApiKey, key, form.Token, settings.Model);
                            result = CleanWhitespace(result ?? string.Empty);
                            translationResult = result;
                            if (!string.IsNullOrWhiteSpace(result))
                            {
                                // Results are stored under the preferred form of the candidate,
                                // not the text as collected. A blank result is reported but never
                                // stored.
                                var normKey = GetPreferredKey(key);
                                if (!string.IsNullOrWhiteSpace(normKey))
                                {
                                    lock (sync)
                                    {
                                        // Under the lock, the key is added only if no key of any
                                        // case exists, and then the whole dictionary is saved. If
                                        // saving throws, the entry is removed again and the row
                                        // shows the save error instead of the translation. Saving
                                        // after every item means a cancelled run keeps what was
                                        // already translated.
                                        if (!ContainsKeyIgnoreCase(current, normKey)) { current[normKey] = result; try { manager.SaveLocalDictionary(current); added++; } catch (Exception ex) { current.Remove(normKey); translationResult = $"保存失败: {ex.Message}"; } }
                                    }
                                }
                            }
                        }
                        catch (OperationCanceledException) 
                        { 
                        }
                        catch (Exception ex)
                        {
                            translationResult = $"翻译失败: {ex.Message}";
                        }
                        finally
                        {
                            // The finally counts the item, reports it and releases the slot even
                            // when the item was cancelled or failed, so progress advances and
                            // capacity is freed. A blank status becomes "已取消" or "翻译失败" depending
                            // on the token. Reporting is skipped once the form is disposed, and
                            // errors from it are swallowed.
                            var nowDone = System.Threading.Interlocked.Increment(ref completed);
                            try 
                            { 
                                if (!form.IsDisposed) 
                                {
                                    if (string.IsNullOrWhiteSpace(translationResult)) translationResult = form.Token.IsCancellationRequested ? "已取消" : "翻译失败";
                                    form.Report(nowDone, total, key, translationResult);
                                } 
                            } 
                            catch { }
                            throttler.Release();
                        }
                    }, form.Token);
                    tasks.Add(task);
                }
                // Exceptions from WhenAll, including from tasks cancelled before they started, are
                // swallowed so the run continues to close the form and show the summary.
                try { await System.Threading.Tasks.Task.WhenAll(tasks); } catch (OperationCanceledException) { } catch (Exception) { }
            }

            // 关闭进度窗口
            try 
            { 
                // Close runs directly when already on the form's thread and is otherwise
                // marshalled with BeginInvoke. A form the user already closed and disposed is left
                // alone.
                if (!form.IsDisposed && !form.InvokeRequired)
                {
                    form.Close();
                }
                else if (!form.IsDisposed)
                {
                    form.BeginInvoke(new System.Action(() => { try { form.Close(); } catch { } }));
                }
            } 
            catch { }

            var ownerEnd = GetOwner();
            // Cancellation is read from the token after all tasks end, so the summary can tell a
            // cancelled run from a finished one. added counts only entries that were saved
            // successfully.
            var canceled = form.Token.IsCancellationRequested;
            var msg = canceled
                ? $"AI翻译已取消，已保存 {added} 条"
                : (added > 0 ? $"AI翻译完成，新增 {added} 条到本地词库" : "AI翻译完成，没有新增词条（已全部翻译）");
            if (ownerEnd != null) MessageBox.Show(ownerEnd, msg, canceled ? "已取消" : "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else MessageBox.Show(msg, canceled ? "已取消" : "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        
        /// <summary>
        /// Network settings hold only the concurrency. The dialog shows a stored value of zero or
        /// less as 5, and only "保存" writes the new value through NetworkTranslator.SaveSettings.
        /// </summary>
        private static void SetupNetworkTranslate()
        {
            // 检查VIP权限
            if (!CheckVipRequired()) return;

            var settings = NetworkTranslator.LoadSettings();
            
            using (var dlg = new Form())
            {
                dlg.Text = "设置网络翻译";
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false; dlg.MinimizeBox = false; dlg.TopMost = true;
                dlg.Width = 420; dlg.Height = 150;
                
                var lblConc = new Label { Text = "并发数:", Left = 20, Top = 25, Width = 60 };
                var numConcurrency = new NumericUpDown { Left = 90, Top = 20, Width = 120, Minimum = 1, Maximum = 10, Value = settings.Concurrency <= 0 ? 5 : settings.Concurrency };
                
                var lblInfo = new Label { Text = "网络翻译使用免费API，无需配置密钥，没有翻译数量限制", Left = 20, Top = 60, Width = 350, ForeColor = Color.Gray };
                
                var ok = new Button { Text = "保存", Left = 220, Top = 85, Width = 80 };
                var cancel = new Button { Text = "取消", Left = 310, Top = 85, Width = 80 };
                
                ok.Click += (s, e) => 
                { 
                    settings.Concurrency = (int)numConcurrency.Value; 
                    NetworkTranslator.SaveSettings(settings); 
                    dlg.DialogResult = DialogResult.OK; 
                    dlg.Close(); 
                };
                cancel.Click += (s, e) => { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };
                
                dlg.Controls.AddRange(new Control[] { lblConc, numConcurrency, lblInfo, ok, cancel });
                var owner = GetOwner(); 
                if (owner != null) dlg.ShowDialog(owner); 
                else dlg.ShowDialog();
            }
        }
        
        /// <summary>
        /// Follows the same pipeline as RunAutoTranslateAsync but without the key step. Candidates
        /// are collected first, and settings are read only when there is work, for their
        /// concurrency. Storing, counting, progress reporting and closing follow the same rules as
        /// that method.
        /// </summary>
        public static async System.Threading.Tasks.Task RunNetworkTranslateAsync()
        {
            // 检查VIP权限
            if (!CheckVipRequired()) return;

            // 收集未翻译项
            var candidates = CollectUntranslatedKeys().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (candidates.Count == 0)
            {
                var owner = GetOwner();
                if (owner != null) MessageBox.Show(owner, "当前没有需要翻译的未翻译词条（遗漏的英文项请手动在“词库管理”中添加）", "无待翻译项", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else MessageBox.Show("当前没有需要翻译的未翻译词条（遗漏的英文项请手动在“词库管理”中添加）", "无待翻译项", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // 读取网络翻译设置（并发数）
            var fileSettings = NetworkTranslator.LoadSettings();

            var translator = new NetworkTranslator();
            var form = new AITranslateProgressForm(candidates.Count, "网络") { TopMost = true };
            var progressOwner = GetOwner(); if (progressOwner != null) form.Show(progressOwner); else form.Show();

            var manager = EncryptedDictionaryManager.Instance;
            var current = manager.GetCurrentDictionary() ?? new Dictionary<string, string>();
            int added = 0;
            int completed = 0;
            int total = candidates.Count;
            
            using (var throttler = new System.Threading.SemaphoreSlim(Math.Max(1, fileSettings.Concurrency)))
            {
                var tasks = new List<System.Threading.Tasks.Task>();
                object sync = new object();
                
                foreach (var key in candidates)
                {
                    try { await throttler.WaitAsync(form.Token); } catch (OperationCanceledException) { break; }
                
                    var task = System.Threading.Tasks.Task.Run(async () =>
                    {
                        string translationResult = "";
                        try
                        {
                            if (form.Token.IsCancellationRequested) 
                            {
                                return;
                            }
                            // Only the text and the token are passed, so no key or model from
                            // settings is involved in these requests.
                            var result = await translator.TranslateAsync(key, form.Token);
                            result = CleanWhitespace(result ?? string.Empty);
                            translationResult = result;
                            
                            if (!string.IsNullOrWhiteSpace(result))
                            {
                                var normKey = GetPreferredKey(key);
                                if (!string.IsNullOrWhiteSpace(normKey))
                                {
                                    lock (sync) { 
                                        if (!ContainsKeyIgnoreCase(current, normKey)) { 
                                            // Same add-if-absent, save and roll-back-on-failure as
                                            // the API-key run, under this run's own lock object.
                                            current[normKey] = result; try { manager.SaveLocalDictionary(current); added++; } catch (Exception ex) { current.Remove(normKey); translationResult = $"保存失败: {ex.Message}"; }
                                        }
                                    }
                                }
                            }
                        }
                        catch (OperationCanceledException) 
                        { 
                        }
                        catch (Exception ex)
                        {
                            translationResult = $"翻译失败: {ex.Message}";
                        }
                        finally
                        {
                            var nowDone = System.Threading.Interlocked.Increment(ref completed);
                            try 
                            { 
                                if (!form.IsDisposed) 
                                {
                                    if (string.IsNullOrWhiteSpace(translationResult)) translationResult = form.Token.IsCancellationRequested ? "已取消" : "翻译失败";
                                    form.Report(nowDone, total, key, translationResult);
                                } 
                            } 
                            catch { }
                            throttler.Release();
                        }
                    }, form.Token);
                    tasks.Add(task);
                }
                try { await System.Threading.Tasks.Task.WhenAll(tasks); } catch (OperationCanceledException) { } catch (Exception) { }
            }

            // 关闭进度窗口
            try 
            { 
                if (!form.IsDisposed && !form.InvokeRequired)
                {
                    form.Close();
                }
                else if (!form.IsDisposed)
                {
                    form.BeginInvoke(new System.Action(() => { try { form.Close(); } catch { } }));
                }
            } 
            catch { }

            var ownerEnd = GetOwner();
            var canceled = form.Token.IsCancellationRequested;
            var msg = canceled
                ? $"网络翻译已取消，已保存 {added} 条"
                : (added > 0 ? $"网络翻译完成，新增 {added} 条到本地词库" : "网络翻译完成，没有新增词条（已全部翻译）");
                
            if (ownerEnd != null) MessageBox.Show(ownerEnd, msg, canceled ? "已取消" : "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else MessageBox.Show(msg, canceled ? "已取消" : "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
