/*
 * Turns a loosely typed response object from the core login component into a typed
 * UserInfoResponse, copying top-level status, user fields and a nested VIP record one member at a
 * time. Each field read is wrapped in its own try/catch so that a member that fails to read or
 * convert gets a fixed fallback instead of aborting the whole conversion. The layers of try blocks
 * decide how far a failure reaches: one field, the whole VIP record, the whole user record, or the
 * entire response. The method never throws; every failure path still returns a UserInfoResponse
 * with success and message set.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GHChinese
{
    /// <summary>
    /// 用户认证服务类
    /// 负责处理用户登录、验证和注销等认证相关功能
    /// </summary>
    public partial class UserAuthService
    {
        /// <summary>
        /// 处理Core.dll返回的原始响应数据
        /// 将dynamic类型转换为具体的C#类型
        /// </summary>
        /// <param name="coreResponse">Core.dll返回的响应对象</param>
        /// <returns>转换后的用户信息响应对象</returns>
        private UserInfoResponse ConvertCoreUserInfoResponse(dynamic coreResponse)
        {
            try
            {
                // A null response returns early with success false and no data, so none of the
                // member reads below run on a null object.
                if (coreResponse == null)
                {
                    return new UserInfoResponse
                    {
                        success = false,
                        message = "获取用户信息失败: 服务器返回空响应"
                    };
                }

                // 创建返回对象
                var result = new UserInfoResponse();

                // 安全地转换基本字段
                try
                {
                    // The two reads share one try, so if either fails, both success and message
                    // are replaced by the failure values in the catch.
                    result.success = Convert.ToBoolean(coreResponse.success);
                    result.message = Convert.ToString(coreResponse.message);
                }
                catch (Exception ex)
                {
                    // Processing still continues into the data section after this failure, so a
                    // response can end up with success false yet a fully populated data object.
                    result.success = false;
                    result.message = "获取用户信息失败: 无法处理服务器响应: " + ex.Message;
                }

                // 转换用户数据（如果存在）
                if (coreResponse.data != null)
                {
                    // This try covers creating and filling the whole user record, and its catch
                    // picks a fallback based on the success value already decided above.
                    try
                    {
                        // Fields are filled on a local object and only attached to result after
                        // the VIP step, so a failure midway never leaves a half-filled record on
                        // result.
                        var userData = new UserData();

                        // 安全地转换用户数据字段
                        try { userData.user_id = Convert.ToInt32(coreResponse.data.user_id); } catch { userData.user_id = 0; }
                        // Each fallback applies only when the read or conversion throws; a value
                        // that reads as null is passed to Convert as is and does not trigger the
                        // fallback.
                        try { userData.username = Convert.ToString(coreResponse.data.username); } catch { userData.username = "unknown"; }
                        try { userData.email = Convert.ToString(coreResponse.data.email); } catch { userData.email = ""; }
                        try { userData.token = Convert.ToString(coreResponse.data.token); } catch { userData.token = ""; }
                        // The display name falls back to the username already set on the line
                        // above, which may itself be the "unknown" fallback.
                        try { userData.display_name = Convert.ToString(coreResponse.data.display_name); } catch { userData.display_name = userData.username; }
                        try { userData.role = Convert.ToString(coreResponse.data.role); } catch { userData.role = "user"; }
                        // The ?? prefers registration_date and uses registered_date only when the
                        // first reads as null, for example null then "2020-01-01" gives
                        // "2020-01-01".
                        try { userData.registered_date = Convert.ToString(coreResponse.data.registration_date ?? coreResponse.data.registered_date); } catch { userData.registered_date = DateTime.Now.ToString(); }
                        // On failure this records the local clock time at conversion, not a time
                        // from the server.
                        try { userData.last_login = Convert.ToString(coreResponse.data.last_login); } catch { userData.last_login = DateTime.Now.ToString(); }
                        try { userData.device_conflict = Convert.ToBoolean(coreResponse.data.device_conflict); } catch { userData.device_conflict = false; }
                        try { userData.conflict_message = Convert.ToString(coreResponse.data.conflict_message); } catch { userData.conflict_message = ""; }
                        try { userData.login_type = Convert.ToString(coreResponse.data.login_type); } catch { userData.login_type = "normal"; }

                        // 转换VIP信息
                        try
                        {
                            // With no VIP object present, the else branch attaches the same
                            // default VIP record used by the catch below, so data always carries a
                            // non-null vip_info.
                            if (coreResponse.data.vip_info != null)
                            {
                                var vipInfo = new VipInfo();

                                try { vipInfo.is_vip = Convert.ToBoolean(coreResponse.data.vip_info.is_vip); } catch { vipInfo.is_vip = false; }
                                try { vipInfo.user_type = Convert.ToInt32(coreResponse.data.vip_info.user_type); } catch { vipInfo.user_type = 0; }

                                // 处理VIP类型名称
                                // 首先尝试从vip_info中直接获取
                                try
                                {
                                    // The name is chosen in order: vip_type_name, then vip_type,
                                    // then the literal ordinary-user label. For example, a null
                                    // vip_type_name with vip_type "月卡" gives "月卡".
                                    if (coreResponse.data.vip_info.vip_type_name != null)
                                    {
                                        vipInfo.vip_type_name = Convert.ToString(coreResponse.data.vip_info.vip_type_name);
                                    }
                                    else
                                    {
                                        // 如果vip_type_name不存在，尝试从其他字段获取
                                        if (coreResponse.data.vip_info.vip_type != null)
                                        {
                                            vipInfo.vip_type_name = Convert.ToString(coreResponse.data.vip_info.vip_type);
                                        }
                                        else
                                        {
                                            // 默认为普通用户
                                            vipInfo.vip_type_name = "普通用户";
                                        }
                                    }
                                }
                                catch
                                {
                                    vipInfo.vip_type_name = "普通用户";
                                }

                                // 处理VIP过期时间
                                try
                                {
                                    // The expiry uses the same first-non-null order,
                                    // expiration_time before expire_date, and ends with an empty
                                    // string when neither is present or reading throws.
                                    if (coreResponse.data.vip_info.expiration_time != null)
                                    {
                                        vipInfo.expiration_time = Convert.ToString(coreResponse.data.vip_info.expiration_time);
                                    }
                                    else if (coreResponse.data.vip_info.expire_date != null)
                                    {
                                        vipInfo.expiration_time = Convert.ToString(coreResponse.data.vip_info.expire_date);
                                    }
                                    else
                                    {
                                        vipInfo.expiration_time = "";
                                    }
                                }
                                catch
                                {
                                    vipInfo.expiration_time = "";
                                }

                                try
                                {
                                    // remaining_days stays nullable so "not provided" (null) is
                                    // kept apart from a real count of zero; a value that fails
                                    // conversion also ends up null.
                                    var remainingDaysObj = coreResponse.data.vip_info.remaining_days;
                                    if (remainingDaysObj != null)
                                    {
                                        vipInfo.remaining_days = Convert.ToInt32(remainingDaysObj);
                                    }
                                    else
                                    {
                                        vipInfo.remaining_days = null;
                                    }
                                }
                                catch { vipInfo.remaining_days = null; }

                                // The VIP record is attached only once all its fields are set.
                                userData.vip_info = vipInfo;
                            }
                            else
                            {
                                // 设置默认VIP信息
                                userData.vip_info = new VipInfo
                                {
                                    is_vip = false,
                                    user_type = 0,
                                    vip_type_name = "普通用户",
                                    expiration_time = "",
                                    remaining_days = null
                                };
                            }
                        }
                        catch (Exception)
                        {
                            // VIP信息处理失败时使用默认VIP信息
                            userData.vip_info = new VipInfo
                            {
                                is_vip = false,
                                user_type = 0,
                                vip_type_name = "普通用户",
                                expiration_time = "",
                                remaining_days = null
                            };
                        }

                        // Reaching this line means the user record is complete and replaces any
                        // earlier value of result.data.
                        result.data = userData;
                    }
                    catch (Exception ex)
                    {
                        // 如果数据转换失败而响应本身成功，则使用默认用户数据
                        if (result.success)
                        {
                            // 创建一个完整的默认用户数据
                            result.data = new UserData
                            {
                                username = "user",
                                token = "default_token",
                                vip_info = new VipInfo { is_vip = false }
                            };
                            // 保持原有的success状态，不覆盖
                        }
                        else
                        {
                            // When the response already reported failure, the earlier message is
                            // overwritten with this data-error text and data is cleared, so
                            // callers see no user record.
                            result.message = "获取用户信息失败: 用户数据处理错误: " + ex.Message;
                            result.data = null;
                        }
                    }
                }

                // On this path data is null when the response had no data member, because the
                // conversion block above is skipped entirely.
                return result;
            }
            catch (Exception ex)
            {
                // Catches anything thrown outside the inner blocks, such as evaluating
                // coreResponse.data itself, and discards any partial result in favour of a plain
                // failure response.
                return new UserInfoResponse
                {
                    success = false,
                    message = "获取用户信息失败: 响应处理错误: " + ex.Message
                };
            }
        }
    }
}
