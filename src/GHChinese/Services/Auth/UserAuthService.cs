/*
 * Turns a loosely typed login reply into a typed LoginResponse by reading its members through
 * dynamic binding. The success and message members are read first; user data, with its nested VIP
 * block, is read only when the reply says success and carries a data member. Each member is read
 * in its own try block, so a missing or unconvertible member gets its own default instead of
 * failing the whole login. Exceptions are not passed to the caller: they are turned into a
 * response with success false and an error message.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using Grasshopper.Kernel;
using Microsoft.CSharp.RuntimeBinder;

namespace GHChinese
{
    /// <summary>
    /// 用户认证服务 - GH汉化专用
    /// </summary>
    public partial class UserAuthService
    {

        #region 私有方法
        
        /// <summary>
        /// Accepts any object whose members can be read by dynamic binding, such as a deserialized
        /// JSON object. Returns a LoginResponse that is never null; callers should check success
        /// before reading data.
        /// </summary>
        private LoginResponse ConvertCoreLoginResponse(object coreResponse)
        {
            try
            {
                // A null reply is rejected before any dynamic access, because every later member
                // lookup on null would throw.
                if (coreResponse == null)
                {
                    return new LoginResponse { success = false, message = "登录失败: 服务器返回空响应" };
                }

                // 序列化响应对象（结果不使用）
                try
                {
                    var jsonStr = JsonConvert.SerializeObject(coreResponse);
                }
                catch (Exception err) { }

                var response = new LoginResponse();

                // 根据JSON响应结构获取字段
                bool successFlag = false;
                // These flags record only whether each member could be read and was non-null, not
                // its value. A reply with success set to false still sets successFlag to true.
                bool messageExists = false;
                bool dataExists = false;

                try
                {
                    // 通过dynamic访问属性
                    try
                    {
                        // A RuntimeBinderException from a type that lacks the member is caught
                        // here, so a missing success member counts the same as a null one.
                        successFlag = ((dynamic)coreResponse).success != null;
                    }
                    catch
                    {
                        successFlag = false;
                    }

                    try
                    {
                        messageExists = ((dynamic)coreResponse).message != null;
                    }
                    catch
                    {
                        messageExists = false;
                    }

                    try
                    {
                        dataExists = ((dynamic)coreResponse).data != null;
                    }
                    catch
                    {
                        dataExists = false;
                    }

                    // Conversion happens only when the member exists. For example, a boolean true
                    // or the number 1 gives true, while the string "yes" makes Convert.ToBoolean
                    // throw and gives false.
                    if (successFlag)
                    {
                        try
                        {
                            response.success = Convert.ToBoolean(((dynamic)coreResponse).success);
                        }
                        catch
                        {
                            response.success = false;
                        }
                    }
                    else
                    {
                        response.success = false;
                    }

                    // The two fallback texts tell apart a message that could not be converted from
                    // one that was absent or null.
                    if (messageExists)
                    {
                        try
                        {
                            response.message = Convert.ToString(((dynamic)coreResponse).message);
                        }
                        catch
                        {
                            response.message = "Unknown response";
                        }
                    }
                    else
                    {
                        response.message = "No message provided";
                    }
                }
                catch (Exception parseEx)
                {
                    // Catches anything the inner per-member catches let through. This overrides
                    // any success already set, so a partly read reply is reported as a failure.
                    response.success = false;
                    response.message = $"响应处理错误: {parseEx.Message}";
                }


                // 转换用户数据
                if (response.success && dataExists)
                {
                    // Reading the data member is inside this try, so if it fails, the catch below
                    // puts a fully defaulted UserData into the response instead of leaving data
                    // unset. The response keeps success true in that case.
                    try
                    {
                        var userData = new UserData();
                        
                        // 从dynamic对象获取属性
                        dynamic dataObj = ((dynamic)coreResponse).data;
                        
                        // 逐个字段安全获取，确保容错性
                        try
                        {
                            // For example, 42 or the string "42" gives 42; a value such as "abc"
                            // throws FormatException and the id falls back to 0.
                            userData.user_id = Convert.ToInt32(dataObj.user_id);
                        }
                        catch (Exception)
                        {
                            userData.user_id = 0;
                        }
                        
                        try
                        {
                            userData.username = Convert.ToString(dataObj.username);
                        }
                        catch (Exception)
                        {
                            userData.username = "";
                        }
                        
                        try
                        {
                            userData.email = Convert.ToString(dataObj.email);
                        }
                        catch (Exception)
                        {
                            userData.email = "";
                        }
                        
                        try
                        {
                            userData.display_name = Convert.ToString(dataObj.display_name);
                        }
                        catch (Exception)
                        {
                            // This fallback reads the username set just above, so username must
                            // stay before display_name in this sequence, or the fallback would use
                            // an unset value.
                            userData.display_name = userData.username; // 默认使用用户名
                        }
                        
                        try
                        {
                            userData.role = Convert.ToString(dataObj.role);
                        }
                        catch (Exception)
                        {
                            userData.role = "user";
                        }
                        
                        try
                        {
                            userData.registered_date = Convert.ToString(dataObj.registered_date);
                        }
                        catch (Exception)
                        {
                            // The fallback is the local time formatted with the current culture,
                            // so its text format may differ from the dates the server sends.
                            userData.registered_date = DateTime.Now.ToString();
                        }
                        
                        try
                        {
                            userData.last_login = Convert.ToString(dataObj.last_login);
                        }
                        catch (Exception)
                        {
                            userData.last_login = DateTime.Now.ToString();
                        }
                        
                        try
                        {
                            userData.token = Convert.ToString(dataObj.token);
                        }
                        catch (Exception)
                        {
                            userData.token = "";
                        }

                        // 解析VIP信息 - 完全安全的方式
                        try
                        {
                            // If reading vip_info itself throws, the outer catch below installs
                            // the same non-VIP defaults as the null branch, so userData.vip_info
                            // is never left unset.
                            if (dataObj.vip_info != null)
                            {
                                var vipInfo = new VipInfo();
                                
                                // 逐个字段安全获取VIP信息
                                try
                                {
                                    // Each VIP member is read through the vip_info member again
                                    // rather than through a saved local variable. A failure on one
                                    // member therefore affects only that member.
                                    vipInfo.is_vip = Convert.ToBoolean(dataObj.vip_info.is_vip);
                                }
                                catch (Exception)
                                {
                                    vipInfo.is_vip = false;
                                }
                                
                                try
                                {
                                    vipInfo.user_type = Convert.ToInt32(dataObj.vip_info.user_type);
                                }
                                catch (Exception)
                                {
                                    vipInfo.user_type = 0;
                                }
                                
                                try
                                {
                                    vipInfo.vip_type_name = Convert.ToString(dataObj.vip_info.vip_type_name);
                                }
                                catch (Exception)
                                {
                                    vipInfo.vip_type_name = "普通用户";
                                }
                                
                                try
                                {
                                    vipInfo.expiration_time = Convert.ToString(dataObj.vip_info.expiration_time);
                                }
                                catch (Exception)
                                {
                                    vipInfo.expiration_time = "";
                                }

                                try
                                {
                                    // remaining_days falls back to null, not 0, so a missing or
                                    // unconvertible count stays separate from a real count of zero
                                    // days.
                                    vipInfo.remaining_days = Convert.ToInt32(dataObj.vip_info.remaining_days);
                                }
                                catch (Exception)
                                {
                                    vipInfo.remaining_days = null;
                                }

                                userData.vip_info = vipInfo;
                            }
                            else
                            {
                                // vip_info为null时的默认处理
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
                            // 如果VIP信息解析失败，使用默认的普通用户VIP信息
                            userData.vip_info = new VipInfo
                            {
                                is_vip = false,
                                user_type = 0,
                                vip_type_name = "普通用户",
                                expiration_time = "",
                                remaining_days = null
                            };
                        }
                        
                        // 解析设备冲突信息 - 安全处理
                        try
                        {
                            // A missing or unconvertible device_conflict member becomes false, so
                            // the result reports no conflict unless the reply clearly says there
                            // is one.
                            userData.device_conflict = Convert.ToBoolean(dataObj.device_conflict);
                        }
                        catch (Exception)
                        {
                            // 默认值
                            userData.device_conflict = false;
                        }
                        
                        try
                        {
                            userData.conflict_message = Convert.ToString(dataObj.conflict_message);
                        }
                        catch (Exception)
                        {
                            userData.conflict_message = "";
                        }
                        
                        // 解析登录类型 - 安全处理
                        try
                        {
                            // login_type defaults to "normal" when the member cannot be read or
                            // converted.
                            userData.login_type = Convert.ToString(dataObj.login_type);
                        }
                        catch (Exception)
                        {
                            userData.login_type = "normal";
                        }

                        // The user data is attached only after every member has been read, so the
                        // response never holds a partly filled UserData object.
                        response.data = userData;
                    }
                    catch (Exception)
                    {
                        // 完全降级：创建默认用户数据
                        response.data = new UserData
                        {
                            user_id = 0,
                            username = "",
                            email = "",
                            display_name = "",
                            role = "user",
                            registered_date = DateTime.Now.ToString(),
                            last_login = DateTime.Now.ToString(),
                            token = "",
                            vip_info = new VipInfo
                            {
                                is_vip = false,
                                user_type = 0,
                                vip_type_name = "普通用户",
                                expiration_time = "",
                                remaining_days = null
                            },
                            device_conflict = false,
                            conflict_message = "",
                            login_type = "normal"
                        };
                    }
                }

                // When success is false, or the reply had no data, this method never assigns data,
                // so it keeps whatever LoginResponse gives it on construction.
                return response;
            }
            catch (Exception ex)
            {
                // This catch handles failures outside the inner blocks, such as an exception while
                // building the response. It uses the same message prefix as the parse failure
                // above, so callers see one error form.
                return new LoginResponse
                {
                    success = false,
                    message = $"响应处理错误: {ex.Message}"
                };
            }
        }

        #endregion
    }
}
