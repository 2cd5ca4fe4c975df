/*
 * Exercises the encrypted core module through CoreEncryptor, which loads it and calls its methods
 * by type name and method name. The tests cover translation from the local dictionary, restoring
 * translated control text, and update checks against the test server's version.json, which each
 * case rewrites and then restores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace GHChinese.Tests
{
    // 构建加密的核心模块：由 CoreEncryptor 解密加载，经 InvokeMethod 调用 GHChineseCore（登录、更新检查走替身服务器）
    public class CoreModuleTests
    {
        private const string Core = "GHChinese.Core.GHChineseCore";

        /// <summary>
        /// Results come back as object, so the assertions compare them with boxed values such as
        /// false or a string.
        /// </summary>
        private static object Invoke(string method, params object[] args) => CoreEncryptor.Instance.InvokeMethod(Core, method, args);

        [Fact]
        public void EncryptedModule_Loads_AndCoreTranslatesFromLocalDictionary()
        {
            Assert.True(CoreEncryptor.Instance.LoadEncryptedCoreAssembly());
            EncryptedDictionaryManager.Instance.SaveLocalDictionary(new Dictionary<string, string> { ["Curve"] = "曲线" });

            Invoke("EnableChinese", false);
            try
            {
                Assert.Equal("曲线", Invoke("GetTranslation", "Curve"));
            }
            finally
            {
                // DisableChinese runs even when the assertion fails, so later tests do not start
                // with Chinese enabled.
                Invoke("DisableChinese");
            }
        }

        // 核心翻译控件后再还原：字符串 Tag、树节点与菜单项的提示都回到原文（控件建在插件的界面线程上）
        [Fact]
        public void CoreRestoresTagAndTooltipsOfTranslatedControl()
        {
            const string Manager = "GHChinese.Core.CoreTranslationManager";
            EncryptedDictionaryManager.Instance.SaveLocalDictionary(new Dictionary<string, string> { ["Curve"] = "曲线" });
            PluginHost.Start();
            var (translated, restored) = PluginHost.Invoke(() =>
            {
                var tree = new TreeView();
                tree.Nodes.Add(new TreeNode("Point") { ToolTipText = "Curve" });
                var menu = new MenuStrip();
                menu.Items.Add(new ToolStripMenuItem("Point") { ToolTipText = "Curve" });
                var panel = new Panel { Tag = "Curve" };
                panel.Controls.AddRange(new Control[] { tree, menu });
                string[] Texts() => new[] { (string)panel.Tag, tree.Nodes[0].ToolTipText, menu.Items[0].ToolTipText };

                CoreEncryptor.InvokeCoreMethod<object>(Manager, "LoadTranslations", false);
                // Translating the panel also reaches its child tree and menu, as the three
                // translated values show.
                CoreEncryptor.InvokeCoreMethod<object>(Manager, "TranslateControl", panel, false);
                var before = Texts();
                CoreEncryptor.InvokeCoreMethod<object>(Manager, "RestoreControlText", panel);
                return (before, Texts());
            });
            Assert.Equal(new[] { "曲线", "曲线", "曲线" }, translated);
            Assert.Equal(new[] { "Curve", "Curve", "Curve" }, restored);
        }

        // CheckForUpdatesAsync：重要更新返回 false（锁定），可选更新与检查失败返回 true
        [Theory]
        [InlineData("99.0.0", "99.0.0", false)]
        [InlineData("99.0.0", "0.0.1", true)]
        public void UpdateCheck_ImportantUpdateLocks_OptionalDoesNot(string latest, string minimum, bool expected)
        {
            TestServer.Start();
            string versionFile = Path.Combine(TestServer.DataDir, "version.json");
            string original = File.ReadAllText(versionFile);
            File.WriteAllText(versionFile, $"{{\"latest_version\":\"{latest}\",\"minimum_version\":\"{minimum}\",\"download_url\":\"/download/x.zip\",\"release_notes\":\"说明\"}}");
            try
            {
                Assert.Equal(expected, Invoke("CheckForUpdatesAsync"));
            }
            finally
            {
                File.WriteAllText(versionFile, original);
            }
        }

        [Fact]
        public void UpdateCheck_FailedCheckDoesNotLock()
        {
            // Port 1 on loopback normally has no listener, so the check fails to connect and must
            // still return true.
            Environment.SetEnvironmentVariable("GHCHINESE_SERVER", "http://127.0.0.1:1");
            try
            {
                Assert.Equal(true, Invoke("CheckForUpdatesAsync"));
            }
            finally
            {
                TestServer.Start();
            }
        }
    }
}
