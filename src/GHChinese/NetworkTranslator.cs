/*
 * Stores a single translation concurrency setting as JSON under the user's application data
 * folder, and forwards single and batch translation requests to methods of
 * GHChinese.Core.CoreNetworkService through CoreEncryptor.InvokeCoreMethod. Loading falls back to
 * a concurrency of 5 whenever the file is missing, unreadable or lacks the value, and saving
 * replaces zero or negative values with 5.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace GHChinese
{
    public class NetworkTranslator
    {
        /// <summary>
        /// A directly constructed instance has concurrency 5, the same value LoadSettings and
        /// SaveSettings fall back to.
        /// </summary>
        public class NetworkSettings
        {
            public int Concurrency { get; set; } = 5;
        }

        private const string ConfigDirName = "GHChinese";
        private const string ConfigFileName = "network_config.json";

        /// <summary>
        /// 获取配置文件路径
        /// </summary>
        public static string GetConfigPath()
        {
            // Calling this creates the GHChinese folder if needed, so even LoadSettings may create
            // it.
            string folderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ConfigDirName);
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }
            return Path.Combine(folderPath, ConfigFileName);
        }

        /// <summary>
        /// 加载设置
        /// </summary>
        public static NetworkSettings LoadSettings()
        {
            try
            {
                string path = GetConfigPath();
                if (!File.Exists(path))
                {
                    return new NetworkSettings();
                }

                string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
                JObject config = JObject.Parse(json);

                return new NetworkSettings
                {
                    Concurrency = (int?)config["concurrency"] ?? 5
                };
            }
            catch
            {
                return new NetworkSettings();
            }
        }

        /// <summary>
        /// 保存设置
        /// </summary>
        public static void SaveSettings(NetworkSettings settings)
        {
            // Example: a Concurrency of 0 or -2 is saved as 5, while 8 is saved as 8; file errors
            // are not caught and reach the caller.
            JObject config = new JObject
            {
                ["concurrency"] = settings.Concurrency <= 0 ? 5 : settings.Concurrency
            };
            File.WriteAllText(GetConfigPath(), config.ToString(), System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// 联网翻译单个文本
        /// </summary>
        public async Task<string> TranslateAsync(string text, CancellationToken ct)
        {
            // The named method receives the text and token, and its result, typed as Task<string>,
            // is awaited here.
            return await CoreEncryptor.InvokeCoreMethod<Task<string>>("GHChinese.Core.CoreNetworkService", "TranslateOneAsync",
                new object[] { text, ct });
        }

        /// <summary>
        /// 联网批量翻译
        /// </summary>
        public async Task<Dictionary<string, string>> TranslateBatchAsync(
            IEnumerable<string> texts,
            IProgress<(int done, int total, string current)> progress,
            CancellationToken ct,
            int concurrency = 3)
        {
            // The concurrency argument defaults to 3 and is passed through as given; it is not
            // read from the saved settings here.
            return await CoreEncryptor.InvokeCoreMethod<Task<Dictionary<string, string>>>(
                "GHChinese.Core.CoreNetworkService", "TranslateBatchAsync",
                new object[] { texts, progress, ct, concurrency });
        }
    }
}
