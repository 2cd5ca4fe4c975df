using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace GHChinese.Tests
{
    // 构建加密的核心模块：由 CoreEncryptor 解密加载，经 InvokeMethod 调用 GHChineseCore（登录、更新检查走替身服务器）
    public class CoreModuleTests
    {
        private const string Core = "GHChinese.Core.GHChineseCore";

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
                Invoke("DisableChinese");
            }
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
