// 替身：登录（user-verify-api.php）、词库（dictionary-api.php 与 translations.ini）、更新（update-api.php）、DeepSeek（/chat/completions）与 MyMemory（/get）服务器
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GHChineseServer
{
    /// <summary>
    /// 本机替身服务器：每个回答都由请求与数据目录中的 users.json、dictionary.json、version.json 算出（每次请求重新读取）
    /// </summary>
    public class StubServer : IDisposable
    {
        private class Session { public string Username; public string MachineCode; public bool Conflict; public string LastLogin; }

        private readonly string _dataDir;
        private readonly int _port;
        private readonly object _lock = new object();
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        private readonly Dictionary<string, DateTime> _vipExpiry = new Dictionary<string, DateTime>();
        private HttpListener _listener;

        public StubServer(string dataDir, int port) { _dataDir = dataDir; _port = port; }

        public string BaseUrl => "http://127.0.0.1:" + _port;

        /// <summary>仅供测试自己调用：把用户设为付费会员（一年）或取消</summary>
        public void SetVip(string username, bool isVip)
        {
            lock (_lock) { if (isVip) _vipExpiry[username] = DateTime.Now.AddDays(365); else _vipExpiry.Remove(username); }
        }

        public void Start()
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            var listener = _listener;
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try { var ctx = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Handle(ctx)); }
                    catch { break; }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { try { _listener?.Close(); } catch { } _listener = null; }

        public void Dispose() => Stop();

        private void Handle(HttpListenerContext ctx)
        {
            int status = 200;
            string contentType = "application/json; charset=utf-8", body;
            try
            {
                string path = ctx.Request.Url.AbsolutePath.ToLowerInvariant();
                var query = ParseQuery(ctx.Request.Url.Query);
                string requestBody;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) requestBody = reader.ReadToEnd();
                string auth = ctx.Request.Headers["Authorization"] ?? "";
                string bearer = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : "";
                query.TryGetValue("act", out string act);

                JToken answer;
                if (path.EndsWith("user-verify-api.php"))
                    answer = act == "login" ? Login(requestBody) : act == "get_user_info" ? UserInfo(bearer) : act == "logout" ? Logout(bearer) : null;
                else if (path.EndsWith("dictionary-api.php"))
                    answer = act == "get_dictionary" ? Result(true, "获取词库成功", JObject.FromObject(ReadDictionary())) : null;
                else if (path.EndsWith("update-api.php"))
                    answer = act == "check_update" ? CheckUpdate(requestBody, query, ctx.Request.Url) : null;
                else if (path.EndsWith("translations.ini"))
                {
                    contentType = "text/plain; charset=utf-8";
                    answer = string.Join("\n", ReadDictionary().Select(kv => kv.Key + "==" + kv.Value)) + "\n";
                }
                else if (path.EndsWith("/chat/completions"))
                {
                    // Any non-empty bearer key is accepted here, whereas DeepSeek also answers 401
                    // to a key it does not recognise.
                    if (string.IsNullOrEmpty(bearer)) { status = 401; answer = new JObject { ["error"] = new JObject { ["message"] = "缺少 API 密钥", ["type"] = "authentication_error" } }; }
                    else answer = Chat(requestBody);
                }
                else if (path.EndsWith("/get") && query.ContainsKey("q"))
                    answer = new JObject { ["responseData"] = new JObject { ["translatedText"] = Translate(query["q"], ReadDictionary()) }, ["responseStatus"] = 200 };
                else { status = 404; answer = Result(false, "接口不存在"); }

                if (answer == null) { status = 400; answer = Result(false, "未知操作: " + act); }
                body = answer.Type == JTokenType.String ? (string)answer : answer.ToString(Formatting.None);
            }
            catch (Exception ex)
            {
                status = 500;
                body = Result(false, "服务器内部错误: " + ex.Message).ToString(Formatting.None);
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = contentType;
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch { }
        }

        #region 登录

        private JObject Login(string requestBody)
        {
            var req = JObject.Parse(string.IsNullOrWhiteSpace(requestBody) ? "{}" : requestBody);
            string username = (string)req["username"], password = (string)req["password"], machineCode = (string)req["machine_code"] ?? "";
            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                return Result(false, "用户名和密码不能为空");
            var user = ReadUsers().FirstOrDefault(u => (string)u["username"] == username);
            if (user == null || (string)user["password"] != password)
                return Result(false, "用户名或密码错误");

            var session = new Session { Username = username, MachineCode = machineCode, LastLogin = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
            string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            lock (_lock)
            {
                // 同一账号在另一台设备登录：旧设备的会话被挤下线
                foreach (var old in _sessions.Values.Where(s => s.Username == username && s.MachineCode != machineCode))
                    old.Conflict = true;
                _sessions[token] = session;
            }
            return Result(true, "登录成功", UserData(user, token, session));
        }

        private JObject UserInfo(string token)
        {
            Session session;
            lock (_lock) _sessions.TryGetValue(token ?? "", out session);
            var user = session == null ? null : ReadUsers().FirstOrDefault(u => (string)u["username"] == session.Username);
            if (user == null)
                return Result(false, "令牌无效或已过期，请重新登录");
            return Result(true, "获取用户信息成功", UserData(user, token, session));
        }

        private JObject Logout(string token)
        {
            bool removed;
            lock (_lock) removed = _sessions.Remove(token ?? "");
            return removed ? Result(true, "已退出登录") : Result(false, "令牌无效或已过期");
        }

        private JObject UserData(JObject user, string token, Session session)
        {
            DateTime expiry;
            bool isVip;
            lock (_lock) isVip = _vipExpiry.TryGetValue(session.Username, out expiry) && expiry > DateTime.Now;
            return new JObject
            {
                ["user_id"] = user["user_id"],
                ["username"] = user["username"],
                ["email"] = user["email"],
                ["display_name"] = user["display_name"],
                ["role"] = user["role"],
                ["registered_date"] = user["registered_date"],
                ["last_login"] = session.LastLogin,
                ["token"] = token,
                ["vip_info"] = new JObject
                {
                    ["is_vip"] = isVip,
                    ["user_type"] = isVip ? 1 : 0,
                    ["vip_type_name"] = isVip ? "年度会员" : "普通用户",
                    ["expiration_time"] = isVip ? expiry.ToString("yyyy-MM-dd HH:mm:ss") : "",
                    ["remaining_days"] = isVip ? (int?)Math.Ceiling((expiry - DateTime.Now).TotalDays) : null
                },
                ["device_conflict"] = session.Conflict,
                ["conflict_message"] = session.Conflict ? "您的账号已在其他设备登录，当前设备已被强制下线" : "",
                ["login_type"] = "normal"
            };
        }

        #endregion

        #region 更新、翻译

        private JObject CheckUpdate(string requestBody, Dictionary<string, string> query, Uri url)
        {
            var req = string.IsNullOrWhiteSpace(requestBody) ? new JObject() : JObject.Parse(requestBody);
            string current = (string)req["current_version"] ?? (query.TryGetValue("current_version", out string q) ? q : "0.0.0");
            var info = JObject.Parse(File.ReadAllText(Path.Combine(_dataDir, "version.json"), Encoding.UTF8));
            string latest = (string)info["latest_version"], minimum = (string)info["minimum_version"] ?? "0.0.0";
            string downloadUrl = (string)info["download_url"] ?? "";
            if (downloadUrl.StartsWith("/")) downloadUrl = url.GetLeftPart(UriPartial.Authority) + downloadUrl;
            return Result(true, "检查更新成功", new JObject
            {
                ["has_update"] = ParseVersion(current) < ParseVersion(latest),
                ["important_update"] = ParseVersion(current) < ParseVersion(minimum),
                ["version"] = latest,
                ["release_notes"] = info["release_notes"],
                ["download_url"] = downloadUrl,
                ["update_date"] = info["update_date"]
            });
        }

        /// <summary>DeepSeek 替身：最后一条用户消息的每一行是一个待译词条，逐行回答译文</summary>
        private JObject Chat(string requestBody)
        {
            // This returns no model output. Each line of the last user message is looked up in
            // dictionary.json, blank lines stay blank, and the line count is kept, so two lines in
            // give two lines out. The reply lacks the id, created and usage fields DeepSeek
            // returns, and a body that is not JSON ends in a 500.
            var req = JObject.Parse(requestBody);
            var last = (req["messages"] as JArray)?.LastOrDefault(m => (string)m["role"] == "user");
            string text = (string)last?["content"] ?? "";
            var dict = ReadDictionary();
            string content = string.Join("\n", text.Replace("\r", "").Split('\n').Select(line => line.Trim().Length == 0 ? "" : Translate(line.Trim(), dict)));
            return new JObject
            {
                ["object"] = "chat.completion",
                ["model"] = req["model"],
                ["choices"] = new JArray(new JObject { ["index"] = 0, ["message"] = new JObject { ["role"] = "assistant", ["content"] = content }, ["finish_reason"] = "stop" })
            };
        }

        /// <summary>词库中有则用词库译文，否则返回带"[译]"标记的原文</summary>
        private static string Translate(string text, Dictionary<string, string> dict)
        {
            var hit = dict.FirstOrDefault(kv => string.Equals(kv.Key, text, StringComparison.OrdinalIgnoreCase));
            return hit.Key != null ? hit.Value : "[译]" + text;
        }

        #endregion

        #region 数据文件与工具

        private Dictionary<string, string> ReadDictionary() =>
            JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Path.Combine(_dataDir, "dictionary.json"), Encoding.UTF8));

        private List<JObject> ReadUsers() =>
            JArray.Parse(File.ReadAllText(Path.Combine(_dataDir, "users.json"), Encoding.UTF8)).Cast<JObject>().ToList();

        private static JObject Result(bool success, string message, JToken data = null)
        {
            var result = new JObject { ["success"] = success, ["message"] = message };
            if (data != null) result["data"] = data;
            return result;
        }

        private static Version ParseVersion(string v) =>
            Version.TryParse(v, out var p) ? new Version(p.Major, p.Minor, Math.Max(p.Build, 0), Math.Max(p.Revision, 0)) : new Version(0, 0, 0, 0);

        private static Dictionary<string, string> ParseQuery(string query)
        {
            var result = new Dictionary<string, string>();
            foreach (var part in query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                string key = eq < 0 ? part : part.Substring(0, eq), value = eq < 0 ? "" : part.Substring(eq + 1);
                result[Uri.UnescapeDataString(key.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
            }
            return result;
        }

        #endregion
    }

    public static class Program
    {
        /// <summary>用法：GHChineseServer.exe 端口 [数据目录]（默认为程序旁的 data 目录）</summary>
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            string dataDir = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            var server = new StubServer(dataDir, port);
            server.Start();
            Console.WriteLine("GHChineseServer 替身服务器已启动: " + server.BaseUrl + "（数据目录: " + dataDir + "）");
            new ManualResetEvent(false).WaitOne();
        }
    }
}
