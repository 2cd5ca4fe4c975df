/*
 * Holds the signed-in user's session in memory. LoginAsync posts credentials with the machine code
 * and device info, keeps the returned user and writes a token record to a JSON file under
 * application data. GetUserInfoAsync sends the stored token as a bearer header to refresh the
 * user. A device conflict sets only the force-offline flag, a network failure sets both flags, and
 * a successful refresh clears both. Each request creates and disposes its own HttpClient.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GHChinese
{
    /// <summary>
    /// 用户认证服务 - 登录会话（与核心 CoreUserAuthService 同一接口、同一会话文件）
    /// </summary>
    public partial class UserAuthService
    {
        /// <summary>
        /// Each request appends an act query parameter and passes the result through
        /// ServerSettings.Resolve before sending.
        /// </summary>
        private static readonly string API_BASE_URL = "https://www.plugin-service.example/api/user-verify-api.php";
        private static readonly string CONFIG_FILE = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GHChinese", "user_config.json");

        public static UserAuthService Instance { get; } = new UserAuthService();

        // 当前状态
        private bool _isForceOffline = false;
        private bool _isNetworkError = false; // 网络错误标记，区分设备冲突和网络断开
        /// <summary>
        /// Only its token is read back here, by GetUserInfoAsync; the other fields go to the config
        /// file.
        /// </summary>
        private UserConfig _currentConfig;
        private UserData _currentUser;

        // 属性
        public bool IsForceOffline => _isForceOffline;
        public bool IsNetworkError => _isNetworkError;
        /// <summary>
        /// A network failure also sets force offline, so the user counts as logged out until a
        /// refresh succeeds, even though CurrentUser is kept.
        /// </summary>
        public bool IsLoggedIn => _currentUser != null && !string.IsNullOrEmpty(_currentUser.token) && !_isForceOffline;
        /// <summary>
        /// True only when is_vip is true; a missing user or VIP record gives false.
        /// </summary>
        public bool IsVip => _currentUser?.vip_info?.is_vip == true;
        public string CurrentDisplayName => _currentUser?.display_name ?? "";

        /// <summary>
        /// 获取当前用户数据
        /// </summary>
        public UserData CurrentUser => _currentUser;

        /// <summary>
        /// Creates the config folder up front so the later WriteAllText does not fail on a missing
        /// directory.
        /// </summary>
        private UserAuthService()
        {
            // 确保配置目录存在
            Directory.CreateDirectory(Path.GetDirectoryName(CONFIG_FILE));
        }

        /// <summary>
        /// 用户登录
        /// </summary>
        public async Task<LoginResponse> LoginAsync(string username, string password)
        {
            try
            {
                // The same machine code is sent to the server and stored in the saved config.
                var machineCode = MachineCodeGenerator.GenerateMachineCode();
                var request = new
                {
                    username = username,
                    password = password,
                    machine_code = machineCode,
                    device_info = MachineCodeGenerator.GetDeviceInfo()
                };

                using (var client = new HttpClient())
                {
                    var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
                    var response = await client.PostAsync(ServerSettings.Resolve(API_BASE_URL + "?act=login"), content);
                    // A non-success status returns a failure without reading the body and leaves
                    // the session unchanged.
                    if (!response.IsSuccessStatusCode)
                    {
                        return new LoginResponse { success = false, message = $"服务器错误: {response.StatusCode}" };
                    }

                    // The body is parsed as JSON and mapped by ConvertCoreLoginResponse; a body
                    // that is not JSON throws and reaches the catch below.
                    var result = ConvertCoreLoginResponse(JObject.Parse(await response.Content.ReadAsStringAsync()));
                    if (result.success && result.data != null)
                    {
                        _currentUser = result.data;
                        // tokenExpiry is computed locally as 30 days from now, not taken from the
                        // reply.
                        _currentConfig = new UserConfig
                        {
                            token = _currentUser.token,
                            username = _currentUser.username,
                            loginTime = DateTime.Now,
                            tokenExpiry = DateTime.Now.AddDays(30),
                            machine_code = machineCode
                        };
                        // If the write fails, the user stays logged in for this run but the file
                        // keeps its previous contents.
                        try { File.WriteAllText(CONFIG_FILE, JsonConvert.SerializeObject(_currentConfig)); } catch { } // 忽略保存失败
                        _isForceOffline = false;
                        _isNetworkError = false;
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including network and JSON errors, becomes a failed response, and
                // the session state stays as it was.
                return new LoginResponse { success = false, message = $"登录异常: {ex.Message}" };
            }
        }

        /// <summary>
        /// 获取用户信息（验证令牌）：设备冲突时强制离线，网络断开时标记网络离线
        /// </summary>
        public async Task<UserInfoResponse> GetUserInfoAsync()
        {
            // With no token, nothing is sent and the flags stay as they are.
            var token = _currentConfig?.token;
            if (string.IsNullOrEmpty(token))
            {
                return new UserInfoResponse { success = false, message = "未提供有效令牌" };
            }

            try
            {
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
                    var response = await client.GetAsync(ServerSettings.Resolve(API_BASE_URL + "?act=get_user_info"));
                    if (!response.IsSuccessStatusCode)
                    {
                        // An error status leaves the flags unchanged, unlike a thrown
                        // HttpRequestException.
                        return new UserInfoResponse { success = false, message = $"服务器错误: {response.StatusCode}" };
                    }

                    var result = ConvertCoreUserInfoResponse(JObject.Parse(await response.Content.ReadAsStringAsync()));
                    if (result.success && result.data != null)
                    {
                        // 检查设备冲突
                        if (result.data.device_conflict)
                        {
                            // The old _currentUser is kept, but IsLoggedIn turns false; the
                            // network flag is not touched, so the cause reads as a conflict.
                            _isForceOffline = true;
                            return new UserInfoResponse { success = false, message = result.data.conflict_message ?? "设备冲突，请重新登录" };
                        }

                        // 网络恢复后重新上线
                        _currentUser = result.data;
                        _isForceOffline = false;
                        _isNetworkError = false;
                    }
                    return result;
                }
            }
            catch (HttpRequestException ex)
            {
                // 网络断开：离线并标记为网络原因，可重新连接
                _isNetworkError = true;
                // Setting both flags lets callers tell a reconnectable outage from a device
                // conflict; the next successful refresh clears both.
                _isForceOffline = true;
                return new UserInfoResponse { success = false, message = $"获取用户信息异常: {ex.Message}" };
            }
            catch (Exception ex)
            {
                // Other failures, such as invalid JSON, leave both flags as they were.
                return new UserInfoResponse { success = false, message = $"获取用户信息异常: {ex.Message}" };
            }
        }

        /// <summary>
        /// 用户登出
        /// </summary>
        public void Logout()
        {
            // The flags are not reset here, but IsLoggedIn is false anyway because the user is
            // null.
            _currentUser = null;
            _currentConfig = null;

            // 删除配置文件
            try
            {
                if (File.Exists(CONFIG_FILE))
                {
                    File.Delete(CONFIG_FILE);
                }
            }
            catch
            {
                // 忽略删除失败
            }
        }

        /// <summary>
        /// 获取VIP状态文本
        /// </summary>
        public string GetVipStatusText()
        {
            if (_currentUser?.vip_info == null)
                return "未登录";

            if (!_currentUser.vip_info.is_vip)
                return "免费用户";

            var vipType = _currentUser.vip_info.vip_type_name ?? "VIP";
            var expiry = _currentUser.vip_info.expiration_time ?? "";
            var days = _currentUser.vip_info.remaining_days.HasValue
                ? $"({_currentUser.vip_info.remaining_days.Value}天)"
                : "";

            // Parts are joined with single spaces even when empty, so type "VIP", no expiry and 12
            // days gives "VIP  (12天)".
            return $"{vipType} {expiry} {days}";
        }

        /// <summary>
        /// 判断是否是管理员
        /// </summary>
        public bool IsAdmin()
        {
            // Either role string counts; a missing user gives false.
            return _currentUser?.role == "administrator" || _currentUser?.role == "admin";
        }

        // 会话配置（与核心相同的 user_config.json 格式）
        private class UserConfig
        {
            public string token { get; set; }
            public string username { get; set; }
            public DateTime loginTime { get; set; }
            public DateTime tokenExpiry { get; set; }
            public string machine_code { get; set; }
        }
    }
}
