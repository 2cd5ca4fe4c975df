using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace GHChinese.Core
{
    /// <summary>
    /// AI翻译服务：调用 DeepSeek 的 chat/completions 接口，把 Grasshopper 界面词条译成简体中文
    /// </summary>
    public class CoreAIService
    {
        private const string API_URL = "https://api.deepseek.com/chat/completions";
        private const string SYSTEM_PROMPT = "你是 Grasshopper（Rhino 参数化建模插件）界面的专业翻译。把用户给出的英文界面词条翻译成简体中文，只输出译文，不要解释、引号或原文。";
        /// <summary>
        /// One HttpClient is shared by all instances so connections are reused. Per-call settings
        /// go on the HttpRequestMessage, never on the client.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        /// <summary>翻译单条文本，失败时抛出异常</summary>
        public async Task<string> TranslateOneAsync(string apiKey, string model, string text, CancellationToken ct)
        {
            var body = new JObject
            {
                ["model"] = model,
                ["messages"] = new JArray(
                    new JObject { ["role"] = "system", ["content"] = SYSTEM_PROMPT },
                    new JObject { ["role"] = "user", ["content"] = text }),
                ["stream"] = false
            };
            using (var request = new HttpRequestMessage(HttpMethod.Post, GHChinese.ServerSettings.Resolve(API_URL)))
            {
                // A null key is sent as an empty bearer value instead of throwing.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey ?? string.Empty);
                request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
                using (var response = await client.SendAsync(request, ct))
                {
                    // The body is read before the status check so the exception message can
                    // include the server's reply.
                    string json = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException($"DeepSeek 请求失败 ({(int)response.StatusCode}): {json}");
                    // Missing choices, message or content yields an empty string. A body that is
                    // not JSON makes JObject.Parse throw.
                    return ((string)JObject.Parse(json)["choices"]?[0]?["message"]?["content"] ?? string.Empty).Trim();
                }
            }
        }

        /// <summary>并发批量翻译，返回 原文 → 译文</summary>
        public Task<Dictionary<string, string>> TranslateBatchAsync(string apiKey, string model, IEnumerable<string> texts,
            IProgress<(int completed, int total, string current)> progress, CancellationToken ct, int concurrency)
        {
            return RunBatchAsync(texts, text => TranslateOneAsync(apiKey, model, text, ct), progress, ct, concurrency);
        }

        /// <summary>按并发数逐条翻译（AI 与网络翻译共用）；取消或任一条失败时抛出异常</summary>
        internal static async Task<Dictionary<string, string>> RunBatchAsync(IEnumerable<string> texts, Func<string, Task<string>> translate,
            IProgress<(int completed, int total, string current)> progress, CancellationToken ct, int concurrency)
        {
            // Blank texts are dropped and duplicates removed by ordinal comparison. Progress
            // totals count what remains; ["a", "a", " "] gives a total of 1.
            var list = texts.Where(t => !string.IsNullOrWhiteSpace(t)).Distinct().ToList();
            var results = new Dictionary<string, string>();
            int completed = 0;
            // Concurrency of zero or less still allows one request at a time.
            using (var throttler = new SemaphoreSlim(Math.Max(1, concurrency)))
            {
                // WhenAll waits for every task before rethrowing the first failure, and any
                // partial results are then discarded.
                await Task.WhenAll(list.Select(async text =>
                {
                    // WaitAsync sits outside the try because a cancelled wait never acquires a
                    // slot, so there is nothing to release.
                    await throttler.WaitAsync(ct);
                    try
                    {
                        ct.ThrowIfCancellationRequested();
                        string translation = await translate(text);
                        // Tasks finish on pool threads at the same time, and Dictionary is not
                        // thread-safe, so writes are locked.
                        lock (results) results[text] = translation;
                        // Interlocked gives every report a distinct count, but reports can arrive
                        // out of order.
                        progress?.Report((Interlocked.Increment(ref completed), list.Count, text));
                    }
                    finally { throttler.Release(); }
                }));
            }
            return results;
        }
    }
}
