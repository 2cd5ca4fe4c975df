/*
 * Data shapes for the JSON replies of the login and user-info requests. Property names match the
 * JSON keys, so Json.NET maps them by name without attributes. The two response types have the
 * same members, and UserData carries the session token and the device-conflict fields.
 */
namespace GHChinese
{
    /// <summary>
    /// VIP信息（字段名与登录接口JSON一致）
    /// </summary>
    public class VipInfo
    {
        public bool is_vip { get; set; }
        public int user_type { get; set; }
        public string vip_type_name { get; set; }
        public string expiration_time { get; set; }
        /// <summary>
        /// Null when the server sends no day count, in which case GetVipStatusText leaves the count
        /// out.
        /// </summary>
        public int? remaining_days { get; set; }
    }

    /// <summary>
    /// 用户数据
    /// </summary>
    public class UserData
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
        /// <summary>
        /// Shown as the failure message on a conflict; a fixed text replaces it when it is null.
        /// </summary>
        public string conflict_message { get; set; }
        public string login_type { get; set; }
    }

    /// <summary>
    /// 登录响应
    /// </summary>
    public class LoginResponse
    {
        public bool success { get; set; }
        public string message { get; set; }
        public UserData data { get; set; }
    }

    /// <summary>
    /// 用户信息响应
    /// </summary>
    public class UserInfoResponse
    {
        public bool success { get; set; }
        public string message { get; set; }
        public UserData data { get; set; }
    }
}
