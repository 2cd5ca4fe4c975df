/*
 * Checks the singleton store's encrypted dictionary file with an independent AES decryption and
 * its merge with a supplied server dictionary. It also checks that failed or empty server loads
 * leave the file byte for byte unchanged. Each test first overwrites the local file with
 * SaveLocalDictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

namespace GHChinese.Tests
{
    // 加密本地词库 local_dict.encrypted：保存/读取、与服务器同步合并（服务器优先）、同步失败不动本地词库
    public class DictionaryStoreTests
    {
        private static EncryptedDictionaryManager Store => EncryptedDictionaryManager.Instance;
        private static string PluginDir => Path.GetDirectoryName(typeof(EncryptedDictionaryManager).Assembly.Location);
        private static string DictPath => Path.Combine(PluginDir, "local_dict.encrypted");

        [Fact]
        public void SaveAndLoad_RoundTripInDocumentedFormat()
        {
            var dict = new Dictionary<string, string> { ["Curve"] = "曲线", ["Number Slider"] = "数值滑块" };
            Store.SaveLocalDictionary(dict);

            // AES-256-CBC，全零 IV，密钥 UTF8(key.PadRight(32).Substring(0, 32))，内容为 UTF-8 JSON
            string keyPath = Path.Combine(PluginDir, "dict_key.dat");
            // The key file next to the plugin is used when it exists; otherwise the built-in
            // default text is used.
            string key = File.Exists(keyPath) ? File.ReadAllText(keyPath) : "DICT_KEY_PLACEHOLDER";
            byte[] data = File.ReadAllBytes(DictPath);
            using (var aes = Aes.Create())
            {
                // PadRight followed by Substring always gives 32 characters: a 10-character key
                // gets 22 spaces, and a 40-character key is cut to 32. For ASCII text that is the
                // 32 bytes AES-256 needs.
                aes.Key = Encoding.UTF8.GetBytes(key.PadRight(32).Substring(0, 32));
                aes.IV = new byte[16];
                using (var decryptor = aes.CreateDecryptor())
                    Assert.Equal(dict, JsonConvert.DeserializeObject<Dictionary<string, string>>(
                        Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length))));
            }
            Assert.Equal(dict, Store.LoadLocalDictionary());
        }

        [Fact]
        public async Task Sync_ServerWins_AndCountsMerge()
        {
            Store.SaveLocalDictionary(new Dictionary<string, string> { ["Curve"] = "旧译名", ["Local Only"] = "仅本地" });

            var result = await Store.SyncDictionariesAsync(() => Task.FromResult(new Dictionary<string, string> { ["Curve"] = "曲线", ["Mesh"] = "网格" }));

            // Server 2 and local 2 merge into 3 keys (Curve, Local Only and Mesh). NewCount 1 is
            // Mesh, the only server key missing locally, and Curve takes the server's 曲线.
            Assert.Equal(new[] { 2, 2, 3, 1 }, new[] { result.ServerCount, result.LocalCount, result.MergedCount, result.NewCount });
            var expected = new Dictionary<string, string> { ["Curve"] = "曲线", ["Local Only"] = "仅本地", ["Mesh"] = "网格" };
            Assert.Equal(expected, result.MergedDictionary);
            Assert.Equal(expected, Store.LoadLocalDictionary());
        }

        [Fact]
        public async Task FailedOrEmptyServerLoad_KeepsLocalDictionary()
        {
            var dict = new Dictionary<string, string> { ["Curve"] = "曲线" };
            Store.SaveLocalDictionary(dict);
            byte[] before = File.ReadAllBytes(DictPath);

            // A loader that throws and a loader that returns an empty dictionary both surface as
            // exceptions from SyncDictionariesAsync.
            await Assert.ThrowsAsync<HttpRequestException>(() => Store.SyncDictionariesAsync(() => throw new HttpRequestException("连接失败")));
            await Assert.ThrowsAsync<InvalidOperationException>(() => Store.SyncDictionariesAsync(() => Task.FromResult(new Dictionary<string, string>())));
            Environment.SetEnvironmentVariable("GHCHINESE_SERVER", "http://127.0.0.1:1");
            try
            {
                // The core's own sync against the unreachable address reports false instead of
                // throwing.
                Assert.Equal(false, CoreEncryptor.Instance.InvokeMethod("GHChinese.Core.GHChineseCore", "SyncServerTranslationsAsync"));
            }
            finally
            {
                TestServer.Start();
            }

            // Comparing raw bytes shows that none of the three failures rewrote the file.
            Assert.Equal(before, File.ReadAllBytes(DictPath));
            Assert.Equal(dict, Store.GetCurrentDictionary());
        }
    }
}
