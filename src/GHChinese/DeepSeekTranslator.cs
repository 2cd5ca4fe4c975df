/*
 * Provides a progress dialog and a DeepSeek translation front end. The dialog shows total, done
 * and remaining counts, the current source text and its translation, and has a cancel button that
 * trips a cancellation token. The translator keeps apiKey, model and concurrency in a JSON file
 * under the user's application data folder. It forwards single and batch translation requests by
 * type and method name to GHChinese.Core.CoreAIService through CoreEncryptor.InvokeCoreMethod,
 * substituting the default model when none is given. The form and the translator share no state in
 * this code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace GHChinese
{
    /// <summary>
    /// AI进度窗体 - 显示原文和译文对比
    /// </summary>
    public class AITranslateProgressForm : Form
    {
        private ProgressBar progressBar;
        private Label lblOriginal;
        private Label lblTranslation;
        private Label lblSummary;
        private Button btnCancel;
        /// <summary>
        /// Created once in the constructor; Token and IsCancelled both read this source.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Never negative, and it only grows, because Report keeps the larger of this value and
        /// each total it receives.
        /// </summary>
        private int totalCount;

        public CancellationToken Token => cts.Token;
        public bool IsCancelled => cts.IsCancellationRequested;

        public AITranslateProgressForm(int total, string translatorType = "AI")
        {
            totalCount = Math.Max(0, total);
            this.Text = translatorType + "翻译进行中";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ClientSize = new Size(520, 200);
            this.TopMost = true; // 置顶显示，方便查看进度

            // The maximum is kept at least 1, so a total of 0 still yields a bar with a non-empty
            // range.
            progressBar = new ProgressBar
            {
                Location = new Point(20, 20),
                Size = new Size(480, 20),
                Minimum = 0,
                Maximum = Math.Max(1, totalCount),
                Value = 0
            };

            lblSummary = new Label
            {
                Location = new Point(20, 50),
                Size = new Size(480, 20),
                Text = $"未翻译: {totalCount}，已翻译: 0，剩余: {totalCount}"
            };

            lblOriginal = new Label
            {
                Location = new Point(20, 80),
                Size = new Size(480, 25),
                Text = "原文: 准备开始...",
                AutoEllipsis = true,
                ForeColor = Color.Blue
            };

            lblTranslation = new Label
            {
                Location = new Point(20, 110),
                Size = new Size(480, 25),
                Text = "译文: ",
                AutoEllipsis = true,
                ForeColor = Color.Green
            };

            btnCancel = new Button
            {
                Text = "取消",
                Location = new Point(425, 150),
                Size = new Size(75, 25)
            };

            cts = new CancellationTokenSource();
            // Cancels the token before closing, so work observing Token sees the request. Any
            // exception here is swallowed so the click handler never throws.
            btnCancel.Click += (s, e) => 
            { 
                try 
                { 
                    cts.Cancel(); 
                    this.DialogResult = DialogResult.Cancel;  // 设置Cancel结果
                    this.Close(); 
                } 
                catch { } 
            };

            Controls.Add(progressBar);
            Controls.Add(lblSummary);
            Controls.Add(lblOriginal);
            Controls.Add(lblTranslation);
            Controls.Add(btnCancel);
        }

        public void Report(int completed, int total, string current, string translation = "")
        {
            // Report may be called from worker threads. BeginInvoke queues the same call on the UI
            // thread without blocking the caller.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => Report(completed, total, current, translation)));
                return;
            }

            // 取内部计数与调用方传入total中的较大值
            totalCount = Math.Max(totalCount, total);
            progressBar.Maximum = Math.Max(1, totalCount);
            // Clamps completed into 0..Maximum before assigning Value. For example, with total 10,
            // completed 12 shows 10 done and 0 remaining, and completed -1 shows 0 done and 10
            // remaining.
            int done = Math.Min(progressBar.Maximum, Math.Max(0, completed));
            progressBar.Value = done;
            int remaining = Math.Max(0, totalCount - done);
            lblSummary.Text = $"未翻译: {totalCount}，已翻译: {done}，剩余: {remaining}";
            lblOriginal.Text = $"原文: {current}";
            
            // A blank translation shows a placeholder, meaning the current text is still being
            // translated.
            if (!string.IsNullOrWhiteSpace(translation))
            {
                lblTranslation.Text = $"译文: {translation}";
            }
            else
            {
                lblTranslation.Text = "译文: 翻译中...";
            }
        }
    }

    /// <summary>
    /// DeepSeek 翻译器（经 CoreAIService 编排）
    /// 设置文件：%AppData%\GHChinese\ai_config.json
    /// 字段：apiKey, model(可选), concurrency(可选)
    /// </summary>
    public class DeepSeekTranslator
    {
        private const string ConfigDirName = "GHChinese";
        private const string ConfigFileName = "ai_config.json";
        private const string DefaultModel = "deepseek-chat";

        /// <summary>
        /// Creates the directory as a side effect, so SaveSettings can write the file without
        /// checking for the folder first.
        /// </summary>
        public static string GetConfigPath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ConfigDirName);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, ConfigFileName);
        }

        public class AISettings
        {
            public string ApiKey { get; set; } = string.Empty;
            public string Model { get; set; } = DefaultModel;
            public int Concurrency { get; set; } = 5;
        }

        /// <summary>
        /// A missing file, unreadable JSON or a value that fails conversion (such as a non-numeric
        /// concurrency) discards the whole file and returns defaults. Fields absent from the file
        /// default individually. Loaded values are not range-checked, so a stored concurrency of 0
        /// comes back as 0.
        /// </summary>
        public static AISettings LoadSettings()
        {
            try
            {
                string path = GetConfigPath();
                if (!File.Exists(path))
                    return new AISettings();
                string json = File.ReadAllText(path, Encoding.UTF8);
                var config = JObject.Parse(json);
                return new AISettings
                {
                    ApiKey = (string)config["apiKey"] ?? string.Empty,
                    Model = (string)config["model"] ?? DefaultModel,
                    Concurrency = (int?)config["concurrency"] ?? 5
                };
            }
            catch { return new AISettings(); }
        }

        /// <summary>
        /// Blank models and non-positive concurrency are normalised before writing: concurrency 0
        /// or -2 is saved as 5. Unlike LoadSettings, write errors are not caught and reach the
        /// caller.
        /// </summary>
        public static void SaveSettings(AISettings settings)
        {
            var config = new JObject
            {
                ["apiKey"] = settings.ApiKey ?? string.Empty,
                ["model"] = string.IsNullOrWhiteSpace(settings.Model) ? DefaultModel : settings.Model,
                ["concurrency"] = settings.Concurrency <= 0 ? 5 : settings.Concurrency
            };
            File.WriteAllText(GetConfigPath(), config.ToString(), Encoding.UTF8);
        }

        /// <summary>翻译单条文本（经 Core）</summary>
        public async Task<string> TranslateAsync(string apiKey, string text, CancellationToken ct, string model = null)
        {
            // Arguments are passed in the order apiKey, model, text, token, and a null or
            // whitespace model becomes deepseek-chat.
            return await CoreEncryptor.InvokeCoreMethod<Task<string>>(
                "GHChinese.Core.CoreAIService", "TranslateOneAsync",
                apiKey, string.IsNullOrWhiteSpace(model) ? DefaultModel : model, text, ct);
        }

        /// <summary>并发批量翻译（经 Core）</summary>
        public async Task<Dictionary<string, string>> TranslateBatchAsync(
            string apiKey,
            IEnumerable<string> texts,
            IProgress<(int completed, int total, string current)> progress,
            CancellationToken ct,
            int concurrency = 3,
            string model = null)
        {
            // The concurrency default here is 3, while AISettings defaults to 5. The value is
            // forwarded unchanged and is not clamped in this method.
            return await CoreEncryptor.InvokeCoreMethod<Task<Dictionary<string, string>>>(
                "GHChinese.Core.CoreAIService", "TranslateBatchAsync",
                apiKey, string.IsNullOrWhiteSpace(model) ? DefaultModel : model,
                texts, progress, ct, concurrency);
        }
    }
}
