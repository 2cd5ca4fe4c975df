using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace GHChinese.Core
{
    /// <summary>
    /// 免费网络翻译服务：调用 MyMemory 的 get 接口（英文 → 简体中文），无需密钥
    /// </summary>
    public class CoreNetworkService
    {
        private const string API_URL = "https://api.mymemory.translated.net/get";
        private static readonly HttpClient client = new HttpClient();

        /// <summary>翻译单条文本，失败时抛出异常</summary>
        public async Task<string> TranslateOneAsync(string text, CancellationToken ct)
        {
            // The text is URL-escaped and null is sent as an empty query. The language pair is
            // fixed to English into simplified Chinese.
            string url = GHChinese.ServerSettings.Resolve(API_URL + "?q=" + Uri.EscapeDataString(text ?? string.Empty) + "&langpair=en|zh-CN");
            using (var response = await client.GetAsync(url, ct))
            {
                string json = await response.Content.ReadAsStringAsync();
                // A non-success HTTP status skips parsing; a success with a non-JSON body still
                // makes JObject.Parse throw. A missing responseStatus counts as 200.
                var result = response.IsSuccessStatusCode ? JObject.Parse(json) : null;
                // MyMemory 出错（如超出免费额度）时 responseStatus 不为 200，translatedText 为错误信息
                if (result == null || ((int?)result["responseStatus"] ?? 200) != 200)
                    throw new HttpRequestException($"网络翻译请求失败 ({(int)response.StatusCode}): {json}");
                return ((string)result["responseData"]?["translatedText"] ?? string.Empty).Trim();
            }
        }

        /// <summary>并发批量翻译，返回 原文 → 译文</summary>
        public Task<Dictionary<string, string>> TranslateBatchAsync(IEnumerable<string> texts,
            IProgress<(int completed, int total, string current)> progress, CancellationToken ct, int concurrency)
        {
            // Shares the deduplication, throttling and progress rules of the AI batch path.
            return CoreAIService.RunBatchAsync(texts, text => TranslateOneAsync(text, ct), progress, ct, concurrency);
        }
    }
}
