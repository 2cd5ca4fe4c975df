/*
 * Keeps the signed-in user's state: login posts credentials and a machine code to a
 * user-verification endpoint, and a successful reply becomes the in-memory CoreUserData and a JSON
 * session file under the roaming application-data folder. LoadSavedSession rebuilds a minimal user
 * from that file, and GetUserInfoAsync re-validates the token and replaces it with the server's
 * full record. Both offline paths raise OnForceOffline: a device conflict latches _isForceOffline,
 * which also makes IsLoggedIn false, while a network failure only sets _isNetworkError so
 * reconnecting stays possible. Nested snake_case classes mirror the server JSON and
 * ConvertToUserData maps them to the public types.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;
using System.Text;

namespace GHChinese.Core
{
    /// <summary>
    /// 强制离线事件参数
    /// </summary>
    public class CoreForceOfflineEventArgs : EventArgs
    {
        public string Reason { get; set; }
        /// <summary>
        /// True from HandleForceOffline (device conflict), where handlers should drop the session;
        /// false from HandleNetworkErrorOffline, where a reconnect is allowed.
        /// </summary>
        public bool ForceLogout { get; set; }
        public bool NetworkError { get; set; }
    }
    
    /// <summary>
    /// 用户认证结果
    /// </summary>
    public class CoreUserAuthResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Set only on the successful paths of LoginAsync and GetUserInfoAsync; every failure
        /// result leaves it null.
        /// </summary>
        public CoreUserData Data { get; set; }
    }

    /// <summary>
    /// 用户数据
    /// </summary>
    public class CoreUserData
    {
        public int UserId { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string DisplayName { get; set; }
        public string Role { get; set; }
        public string RegisteredDate { get; set; }
        public string LastLogin { get; set; }
        /// <summary>
        /// IsLoggedIn requires this to be non-empty, so a user record without a token counts as
        /// logged out.
        /// </summary>
        public string Token { get; set; }
        /// <summary>
        /// Null when the server reply has no vip_info; after LoadSavedSession it is a non-VIP
        /// placeholder until the server record replaces it.
        /// </summary>
        public CoreVipInfo VipInfo { get; set; }
        
        // 设备冲突相关
        public bool DeviceConflict { get; set; }
        /// <summary>
        /// Used as both the offline reason and the failure message when DeviceConflict is set; a
        /// fixed Chinese fallback text is used when it is null.
        /// </summary>
        public string ConflictMessage { get; set; }
        public string LoginType { get; set; }
    }

    /// <summary>
    /// VIP信息
    /// </summary>
    public class CoreVipInfo
    {
        public bool IsVip { get; set; }
        public int UserType { get; set; }
        public string VipTypeName { get; set; }
        /// <summary>
        /// Kept as the server's string and shown verbatim by GetVipStatusText.
        /// </summary>
        public string ExpirationTime { get; set; }
        /// <summary>
        /// When null, GetVipStatusText leaves the day count out entirely.
        /// </summary>
        public int? RemainingDays { get; set; }
    }

    /// <summary>
    /// 用户认证服务
    /// </summary>
    public class CoreUserAuthService
    {
        /// <summary>
        /// Each request appends its own act query parameter to this base, and the combined string
        /// is passed through ServerSettings.Resolve before it is used.
        /// </summary>
        private static readonly string API_BASE_URL = "https://www.plugin-service.example/api/user-verify-api.php";
        private static readonly string CONFIG_FILE = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "GHChinese", "user_config.json");

        // 当前状态
        private bool _isForceOffline = false;
        private bool _isNetworkError = false; // 网络错误标记，区分设备冲突和心跳超时
        /// <summary>
        /// Snapshot of the persisted session; GetUserInfoAsync falls back to its token when no
        /// token is passed in.
        /// </summary>
        private UserConfig _currentConfig;
        /// <summary>
        /// Null means no session; it is replaced as a whole by a successful login or user-info
        /// call, never merged.
        /// </summary>
        private CoreUserData _currentUser;

        // 事件
        public event EventHandler<CoreForceOfflineEventArgs> OnForceOffline;

        // 属性
        public bool IsForceOffline => _isForceOffline;
        public bool IsNetworkError => _isNetworkError;
        /// <summary>
        /// A network-error offline does not affect this; only the device-conflict latch does.
        /// </summary>
        public bool IsLoggedIn => _currentUser != null && !string.IsNullOrEmpty(_currentUser.Token) && !_isForceOffline;
        /// <summary>
        /// Comparing with true makes a missing user or missing VipInfo count as not VIP.
        /// </summary>
        public bool IsVip => _currentUser?.VipInfo?.IsVip == true;
        public string CurrentUsername => _currentUser?.Username ?? "";
        public string CurrentDisplayName => _currentUser?.DisplayName ?? "";
        public CoreVipInfo CurrentVipInfo => _currentUser?.VipInfo;
        
        /// <summary>
        /// 获取当前用户数据
        /// </summary>
        public CoreUserData CurrentUser => _currentUser;

        /// <summary>
        /// The config folder is created up front because File.WriteAllText in SaveUserConfig does
        /// not create missing directories; a failure to create it is not caught, so it escapes the
        /// constructor.
        /// </summary>
        public CoreUserAuthService()
        {
            // 确保配置目录存在
            var configDir = Path.GetDirectoryName(CONFIG_FILE);
            if (!Directory.Exists(configDir))
            {
                Directory.CreateDirectory(configDir);
            }
        }

        /// <summary>
        /// 用户登录
        /// </summary>
        public async Task<CoreUserAuthResult> LoginAsync(string username, string password)
        {
            try
            {
                // The same machine code is sent to the server and stored in the session file, so
                // it is computed once before the request.
                var machineCode = MachineCodeGenerator.GenerateMachineCode();
                var deviceInfo = MachineCodeGenerator.GetDeviceInfo();

                var request = new LoginRequest
                {
                    username = username,
                    password = password,
                    machine_code = machineCode,
                    device_info = deviceInfo
                };

                // A new HttpClient is created per call and disposed when the using block ends.
                using (var client = new HttpClient())
                {
                    var json = JsonConvert.SerializeObject(request);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    
                    var response = await client.PostAsync(GHChinese.ServerSettings.Resolve(API_BASE_URL + "?act=login"), content);
                    
                    // A non-success HTTP status yields a failure carrying the status code; the
                    // body is not read in that case.
                    if (response.IsSuccessStatusCode)
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();
                        // If the body deserializes to null, reading result.success throws and the
                        // catch below turns it into a 登录异常 failure.
                        var result = JsonConvert.DeserializeObject<LoginResponse>(responseContent);
                        
                        if (result.success)
                        {
                            // If the reply has no data, ConvertToUserData returns null, the
                            // following _currentUser.Token read throws, and the catch returns a
                            // failure with _currentUser left null.
                            _currentUser = ConvertToUserData(result.data);
                            // Expiry is the local clock plus 30 days, independent of the server;
                            // logging in at 10:00 keeps the file valid for LoadSavedSession until
                            // 10:00 thirty days later.
                            _currentConfig = new UserConfig
                            {
                                token = _currentUser.Token,
                                username = _currentUser.Username,
                                loginTime = DateTime.Now,
                                tokenExpiry = DateTime.Now.AddDays(30),
                                machine_code = machineCode
                            };
                            
                            // Save errors are swallowed, so login still succeeds even if the
                            // session could not be persisted.
                            SaveUserConfig();
                            // Clearing both flags here is the only way shown to lift a
                            // device-conflict latch, which otherwise keeps IsLoggedIn false and
                            // suppresses further offline events.
                            _isForceOffline = false;
                            _isNetworkError = false;
                            
                            return new CoreUserAuthResult
                            {
                                Success = true,
                                Message = result.message,
                                Data = _currentUser
                            };
                        }
                        else
                        {
                            return new CoreUserAuthResult
                            {
                                Success = false,
                                Message = result.message
                            };
                        }
                    }
                    else
                    {
                        return new CoreUserAuthResult
                        {
                            Success = false,
                            Message = $"服务器错误: {response.StatusCode}"
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                return new CoreUserAuthResult
                {
                    Success = false,
                    Message = $"登录异常: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 用户登出
        /// </summary>
        public void Logout()
        {
            // Only the user and file are cleared; the offline flags stay as they are until the
            // next successful LoginAsync.
            _currentUser = null;
            _currentConfig = null;
            
            // 删除配置文件
            try
            {
                if (File.Exists(CONFIG_FILE))
                {
                    // Deletion failures are ignored, so a leftover file would be picked up again
                    // by LoadSavedSession.
                    File.Delete(CONFIG_FILE);
                }
            }
            catch
            {
                // 忽略删除失败
            }
        }

        /// <summary>
        /// 处理强制离线（设备冲突）
        /// </summary>
        public void HandleForceOffline(string reason)
        {
            // One-shot latch: only the first conflict raises the event, and later calls do nothing
            // until LoginAsync clears the flag.
            if (_isForceOffline) return;
            
            _isForceOffline = true;
            // Handlers run synchronously on the caller's thread before this returns; this method
            // itself leaves _currentUser in place.
            OnForceOffline?.Invoke(this, new CoreForceOfflineEventArgs
            {
                Reason = reason,
                ForceLogout = true,
                NetworkError = false
            });
        }
        
        /// <summary>
        /// 处理网络错误导致的离线（多个心跳失败后，可自动重连）
        /// </summary>
        public void HandleNetworkErrorOffline(string reason)
        {
            // 网络错误状态可以重置，允许重连
            if (_isNetworkError) return;
            
            // Same one-shot guard as the conflict path; within this class only LoginAsync resets
            // the flag.
            _isNetworkError = true;
            // 注意：网络错误导致的离线并不设置_isForceOffline，允许后续重连
            OnForceOffline?.Invoke(this, new CoreForceOfflineEventArgs
            {
                Reason = reason,
                ForceLogout = false, // 网络错误不强制登出，允许重连
                NetworkError = true
            });
        }

        /// <summary>
        /// 更新VIP信息（供心跳服务回调）
        /// </summary>
        public void UpdateVipInfo(CoreVipInfo vipInfo)
        {
            if (_currentUser != null)
            {
                // Replaces the whole object, so passing null makes IsVip false and
                // GetVipStatusText return 未登录.
                _currentUser.VipInfo = vipInfo;
            }
        }

        /// <summary>
        /// 加载保存的会话
        /// </summary>
        public bool LoadSavedSession()
        {
            // Any read or JSON error is caught and reported as no session.
            try
            {
                if (!File.Exists(CONFIG_FILE))
                    return false;

                var configJson = File.ReadAllText(CONFIG_FILE);
                // The config is stored before it is validated, so on a false return for an expired
                // or token-less file it still holds that content.
                _currentConfig = JsonConvert.DeserializeObject<UserConfig>(configJson);
                
                if (_currentConfig == null || string.IsNullOrEmpty(_currentConfig.token))
                    return false;
                
                // 检查是否过期
                if (_currentConfig.tokenExpiry < DateTime.Now)
                    return false;

                // 创建基本用户数据（实际数据需要从服务器验证）
                _currentUser = new CoreUserData
                {
                    Username = _currentConfig.username,
                    Token = _currentConfig.token,
                    VipInfo = new CoreVipInfo { IsVip = false }
                };
                
                // The placeholder user has UserId 0, no role and a non-VIP record, yet IsLoggedIn
                // is already true because it has a token.
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 保存用户配置
        /// </summary>
        private void SaveUserConfig(string machineCode = null)
        {
            try
            {
                if (_currentConfig == null) return;
                
                // A non-empty machineCode overwrites the stored one; null or empty keeps the value
                // already in the config.
                if (!string.IsNullOrEmpty(machineCode))
                {
                    _currentConfig.machine_code = machineCode;
                }
                
                var configJson = JsonConvert.SerializeObject(_currentConfig);
                // Rewrites the whole file each time; any serialization or IO error is swallowed.
                File.WriteAllText(CONFIG_FILE, configJson);
            }
            catch
            {
                // 忽略保存失败
            }
        }

        /// <summary>
        /// 获取用户信息（验证令牌）
        /// </summary>
        public async Task<CoreUserAuthResult> GetUserInfoAsync(string token = null)
        {
            try
            {
                // An explicit token takes precedence; otherwise the saved session's token is used.
                token = token ?? _currentConfig?.token;
                if (string.IsNullOrEmpty(token))
                {
                    return new CoreUserAuthResult { Success = false, Message = "未提供有效令牌" };
                }
                
                using (var client = new HttpClient())
                {
                    // The bearer header is set on this short-lived client only.
                    client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
                    
                    var response = await client.GetAsync(GHChinese.ServerSettings.Resolve(API_BASE_URL + "?act=get_user_info"));
                    if (response.IsSuccessStatusCode)
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();
                        // A null body or missing data fails the same way as in LoginAsync, landing
                        // in the catch below.
                        var result = JsonConvert.DeserializeObject<UserInfoResponse>(responseContent);
                        
                        if (result.success)
                        {
                            // 转换数据
                            var userData = ConvertToUserData(result.data);
                            
                            // 检查设备冲突
                            if (userData.DeviceConflict)
                            {
                                // A conflict raises the forced-offline event and returns failure
                                // without replacing _currentUser.
                                HandleForceOffline(userData.ConflictMessage ?? "设备冲突，请重新登录");
                                return new CoreUserAuthResult
                                {
                                    Success = false,
                                    Message = userData.ConflictMessage ?? "设备冲突，请重新登录"
                                };
                            }
                            
                            // The server record replaces the placeholder, including its Token; if
                            // the reply carries no token, IsLoggedIn becomes false. The session
                            // file is not rewritten here.
                            _currentUser = userData;
                            return new CoreUserAuthResult
                            {
                                Success = true,
                                Message = result.message,
                                Data = userData
                            };
                        }
                        else
                        {
                            return new CoreUserAuthResult
                            {
                                Success = false,
                                Message = result.message
                            };
                        }
                    }
                    else
                    {
                        return new CoreUserAuthResult
                        {
                            Success = false,
                            Message = $"服务器错误: {response.StatusCode}"
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                return new CoreUserAuthResult
                {
                    Success = false,
                    Message = $"获取用户信息异常: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// 刷新用户信息
        /// </summary>
        public async Task<bool> RefreshUserInfoAsync()
        {
            // Only the success flag is returned; the message is dropped.
            var result = await GetUserInfoAsync();
            return result.Success;
        }

        /// <summary>
        /// 获取VIP状态文本
        /// </summary>
        public string GetVipStatusText()
        {
            // A missing user or missing VipInfo both give 未登录.
            if (_currentUser?.VipInfo == null)
                return "未登录";
            
            if (!_currentUser.VipInfo.IsVip)
                return "免费用户";
            
            var vipType = _currentUser.VipInfo.VipTypeName ?? "VIP";
            var expiry = _currentUser.VipInfo.ExpirationTime ?? "";
            var days = _currentUser.VipInfo.RemainingDays.HasValue 
                ? $"({_currentUser.VipInfo.RemainingDays.Value}天)" 
                : "";
            
            // Example: name null, expiry null and RemainingDays 12 produce "VIP  (12天)", with two
            // spaces because the empty expiry still has its separators.
            return $"{vipType} {expiry} {days}";
        }

        /// <summary>
        /// 判断是否是管理员
        /// </summary>
        public bool IsAdmin()
        {
            // Exact, case-sensitive match against two role strings; a missing user or null role
            // gives false.
            return _currentUser?.Role == "administrator" || _currentUser?.Role == "admin";
        }

        /// <summary>
        /// 转换API返回的数据到用户数据
        /// </summary>
        private CoreUserData ConvertToUserData(UserData apiData)
        {
            // Null input yields null output, which callers then dereference.
            if (apiData == null) return null;
            
            return new CoreUserData
            {
                UserId = apiData.user_id,
                Username = apiData.username,
                Email = apiData.email,
                DisplayName = apiData.display_name,
                Role = apiData.role,
                RegisteredDate = apiData.registered_date,
                LastLogin = apiData.last_login,
                Token = apiData.token,
                VipInfo = apiData.vip_info != null ? new CoreVipInfo
                {
                    IsVip = apiData.vip_info.is_vip,
                    UserType = apiData.vip_info.user_type,
                    VipTypeName = apiData.vip_info.vip_type_name,
                    ExpirationTime = apiData.vip_info.expiration_time,
                    RemainingDays = apiData.vip_info.remaining_days
                } : null,
                DeviceConflict = apiData.device_conflict,
                ConflictMessage = apiData.conflict_message,
                LoginType = apiData.login_type
            };
        }

        #region 内部类

        // API请求/响应模型
        private class LoginRequest
        {
            /// <summary>
            /// Lower-case snake_case names are the JSON keys, since Json.NET serializes property
            /// names as written.
            /// </summary>
            public string username { get; set; }
            public string password { get; set; }
            public string machine_code { get; set; }
            public string device_info { get; set; }
        }

        private class VipInfo
        {
            public bool is_vip { get; set; }
            public int user_type { get; set; }
            public string vip_type_name { get; set; }
            public string expiration_time { get; set; }
            public int? remaining_days { get; set; }
        }

        /// <summary>
        /// Shared by the login and user-info replies; missing JSON fields keep their defaults (0,
        /// false or null).
        /// </summary>
        private class UserData
        {
            public int user_id { get; set; }
            public string username { get; set; }
            public string email { get; set; }
            public string display_name { get; set; }
            public string role { get; set; }
            public string registered_date { get; set; }
            public string last_login { get; set; }
            public string token { get; set; }
            public VipInfo vip_info { get; set; }
            
            // 设备冲突相关字段
            public bool device_conflict { get; set; }
            public string conflict_message { get; set; }
            public string login_type { get; set; }
        }

        private class LoginResponse
        {
            public bool success { get; set; }
            public string message { get; set; }
            public UserData data { get; set; }
        }

        private class UserInfoResponse
        {
            public bool success { get; set; }
            public string message { get; set; }
            public UserData data { get; set; }
        }

        /// <summary>
        /// Shape of the persisted session file; both DateTime values are written and read by
        /// Json.NET.
        /// </summary>
        private class UserConfig
        {
            public string token { get; set; }
            public string username { get; set; }
            public DateTime loginTime { get; set; }
            public DateTime tokenExpiry { get; set; }
            public string machine_code { get; set; }
        }

        #endregion
    }
}
