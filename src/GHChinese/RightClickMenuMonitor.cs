/*
 * Records the text of pop-up menu items to a UTF-8 text file under the roaming application data
 * folder while monitoring is on. Starting loads every line already in the file into a set, appends
 * a header line and adds a Harmony postfix to ToolStripDropDown.OnOpened. Each opened menu then
 * appends only item texts not yet in the set. Stopping removes the postfix and drops the set. A
 * non-null set is the only sign that monitoring is on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using HarmonyLib;

namespace GHChinese
{
    /// <summary>
    /// 右键菜单监控 - 监控期间把弹出菜单中出现的词条（每行一个）记录到 right_click_menus.txt，供AI翻译收集未翻译词条
    /// </summary>
    public static class RightClickMenuMonitor
    {
        private static readonly string LogFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Grasshopper", "Libraries", "GHChinese", "right_click_menus.txt");

        // 在所有弹出菜单（ToolStripDropDown，含ContextMenuStrip）打开后记录其菜单项
        private static readonly MethodInfo OnOpenedMethod = typeof(ToolStripDropDown).GetMethod("OnOpened", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// One Harmony instance with a fixed id, so unpatching by that id removes only this class's
        /// postfix.
        /// </summary>
        private static readonly Harmony harmony = new Harmony("GHChinese.RightClickMenuMonitor");

        // 已记录的词条（监控中不为 null）
        private static HashSet<string> recordedTerms;

        private static bool IsMonitoring => recordedTerms != null;

        /// <summary>
        /// 开始监控右键菜单
        /// </summary>
        public static void StartMonitoring()
        {
            if (IsMonitoring)
            {
                MessageBox.Show("右键菜单监控已在运行。", "右键菜单监控", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                // Earlier lines, header lines included, seed the set, so terms logged in past
                // sessions are not written again.
                recordedTerms = new HashSet<string>(File.Exists(LogFilePath) ? File.ReadAllLines(LogFilePath) : new string[0]);
                File.AppendAllText(LogFilePath, $"# 右键菜单监控开始: {DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}", Encoding.UTF8);
                // Patching comes last, after the set and file are ready. If any earlier step
                // throws, the catch clears the set and no postfix is left installed.
                harmony.Patch(OnOpenedMethod, postfix: new HarmonyMethod(typeof(RightClickMenuMonitor), nameof(RecordMenuItems)));
                MessageBox.Show($"右键菜单监控已开始，请打开需要记录的右键菜单。\n记录文件: {LogFilePath}", "右键菜单监控", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                recordedTerms = null;
                MessageBox.Show($"启动右键菜单监控失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 停止监控右键菜单
        /// </summary>
        public static void StopMonitoring()
        {
            if (!IsMonitoring)
            {
                MessageBox.Show("右键菜单监控未在运行。", "右键菜单监控", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The postfix is removed before the set is cleared; a menu opened in between is still
            // recorded normally.
            harmony.Unpatch(OnOpenedMethod, HarmonyPatchType.Postfix, harmony.Id);
            recordedTerms = null;
            MessageBox.Show($"右键菜单监控已停止。\n记录文件: {LogFilePath}", "右键菜单监控", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// 打开右键菜单记录文件
        /// </summary>
        public static void OpenLogFile()
        {
            try
            {
                if (!File.Exists(LogFilePath))
                {
                    MessageBox.Show("还没有右键菜单记录，请先开始监控右键菜单。", "右键菜单监控", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // UseShellExecute opens the text file in its associated application instead of
                // starting it as a program.
                Process.Start(new ProcessStartInfo(LogFilePath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"打开记录文件失败: {ex.Message}\n文件位置: {LogFilePath}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ToolStripDropDown.OnOpened 的后置补丁：记录未记录过的菜单项文本
        private static void RecordMenuItems(ToolStripDropDown __instance)
        {
            try
            {
                // The field is read once, so a stop between the check and the loop cannot leave a
                // null set in use.
                var terms = recordedTerms;
                if (terms == null) return;
                var newLines = new StringBuilder();
                foreach (ToolStripItem item in __instance.Items)
                {
                    // Line breaks become spaces so each term stays on one line, e.g. "Bake\nAll"
                    // becomes "Bake All". Separators and items with empty text are skipped by the
                    // length check.
                    string text = (item.Text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
                    // HashSet.Add returns false for a term already present, using the default
                    // case-sensitive string comparison.
                    if (text.Length > 0 && terms.Add(text))
                        newLines.AppendLine(text);
                }
                if (newLines.Length > 0)
                    File.AppendAllText(LogFilePath, newLines.ToString(), Encoding.UTF8);
            }
            catch
            {
                // 记录失败不影响菜单显示
            }
        }
    }
}
