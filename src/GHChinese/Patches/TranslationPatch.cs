/*
 * Rewrites the text Grasshopper returns for document objects' names and descriptions and for
 * ribbon tab and panel names, through Harmony postfixes that read three shared static fields: an
 * enabled flag, a bilingual flag and an English-keyed dictionary. EnableTranslation,
 * DisableTranslation and SetBilingualMode change those fields and then call RefreshAllComponents,
 * which turns cached name fields back to English, re-reads the patched getters and repaints, so
 * the postfixes run again with the new settings. ExtractOriginalEnglishName undoes earlier
 * formatting so lookups start from the English key. Tooltip helpers use a fixed built-in table and
 * reflection surveys of the Grasshopper assembly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;
using HarmonyLib;

namespace GHChinese.Patches
{
    /// <summary>
    /// Patch Grasshopper的核心方法来实现真正的组件翻译
    /// Minimal translation patch for component UI
    /// </summary>
    [HarmonyPatch] 
    public static class TranslationPatch
    {
        // 静态变量保存翻译数据
        private static bool _isEnabled = false;
        /// <summary>
        /// When true, translated text is shown as "Chinese | English" (or "Chinese(English)" on the
        /// ribbon); when false only the Chinese part. It is read on every getter call, so a change
        /// shows at the next repaint.
        /// </summary>
        private static bool _isBilingual = false;
        /// <summary>
        /// Maps English text to Chinese text; a value may itself already be "Chinese | English".
        /// Null means no translation: the name and description postfixes then fall back to English
        /// even while _isEnabled is true. The caller's dictionary instance is kept by reference.
        /// </summary>
        private static Dictionary<string, string> _translations = null;

        /// <summary>
        /// 启用翻译
        /// </summary>
        public static void EnableTranslation(Dictionary<string, string> translations, bool isBilingual)
        {
            // The postfixes read these fields on each getter call, so nothing else is cached here;
            // the refresh below is what makes the new values visible on objects already drawn.
            // Passing null still sets _isEnabled, but the name, description and ribbon postfixes
            // also test _translations and leave text untranslated.
            _translations = translations;
            _isBilingual = isBilingual;
            _isEnabled = true;
            
            // 初始化tooltip结构分析和拦截
            if (translations != null)
            {
                // Only with a dictionary. The type survey and tooltip setup run on every enable,
                // not once, so enabling twice repeats them.
                DebugGHTooltipStructure();
                InterceptTooltipMethods();
            }
            
            // 强制刷新画布
            RefreshAllComponents();
        }

        /// <summary>
        /// 禁用翻译
        /// </summary>
        public static void DisableTranslation()
        {
            // After this the name and description postfixes reduce whatever the getter returns to
            // its English part through ExtractOriginalEnglishName, and the ribbon postfixes return
            // names unchanged; the refresh also rewrites cached fields so translated text does not
            // linger.
            _isEnabled = false;
            _translations = null;
            
            // 强制刷新画布
            RefreshAllComponents();
        }
        
        /// <summary>
        /// 设置双语模式
        /// </summary>
        public static void SetBilingualMode(bool isBilingual)
        {
            // Repaints only when the flag really changes and translation is on; otherwise the new
            // value takes effect the next time a patched getter runs.
            if (_isBilingual != isBilingual)
            {
                _isBilingual = isBilingual;
                
                // 如果已启用翻译，强制刷新
                if (_isEnabled)
                {
                    RefreshAllComponents();
                }
            }
        }
        
        /// <summary>
        /// 强制刷新所有组件翻译 - 暴露给外部调用
        /// </summary>
        public static void ForceRefreshAllComponents()
        {
            // Same refresh that the enable, disable and bilingual setters run, exposed so a
            // repaint can be requested without changing any setting.
            RefreshAllComponents();
        }
        
        /// <summary>
        /// 从显示名称中提取原始英文名称
        /// </summary>
        internal static string ExtractOriginalEnglishName(string displayName)
        {
            // Null and empty come back unchanged. The format checks below run in order and the
            // first one that matches decides the result.
            if (string.IsNullOrEmpty(displayName)) 
                return displayName;
                
            try
            {
                // 格式1: "ChineseTranslation | EnglishName" -> 返回 "EnglishName"
                if (displayName.Contains(" | "))
                {
                    // Example: "圆 | Circle" splits to ["圆", "Circle"] and gives "Circle"; with
                    // several separators the last part is taken. RemoveEmptyEntries makes "圆 | "
                    // yield one part, so it falls through to the later checks.
                    string[] parts = displayName.Split(new string[] { " | " }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2)
                    {
                        return parts[parts.Length - 1].Trim(); // 返回最后一部分（英文）
                    }
                }
                
                // 格式2: "ChineseTranslation(EnglishName)" -> 返回 "EnglishName"（括号在末尾且前面是中文；英文原文里的括号不算）
                if (displayName.Contains("(") && displayName.Contains(")"))
                {
                    // Uses the last pair of parentheses, stripped only when ')' is the final
                    // character and the text before '(' holds a CJK character. Example: in
                    // "圆(Circle)" '(' is at 1 and ')' at 8, the last index, and "圆" is Chinese, so
                    // "Circle" is returned; "Area (Mesh)" keeps its parentheses because "Area "
                    // has no CJK character.
                    int openParen = displayName.LastIndexOf('(');
                    int closeParen = displayName.LastIndexOf(')');
                    if (openParen < closeParen && openParen >= 0 && closeParen == displayName.Length - 1 && ContainsChinese(displayName.Substring(0, openParen)))
                    {
                        // Length closeParen - openParen - 1 takes only the text between the
                        // brackets: for "圆(Circle)" that is 8 - 1 - 1 = 6 characters.
                        return displayName.Substring(openParen + 1, closeParen - openParen - 1);
                    }
                }
                
                // 格式3: 纯英文名称，直接返回
                if (!ContainsChinese(displayName))
                {
                    // Text with no character in the checked CJK range, including English carrying
                    // its own parentheses or separators that did not match above, is treated as
                    // already English.
                    return displayName;
                }
                
                // 格式4: 纯中文名称，查找对应的英文名
                if (_translations != null)
                {
                    // Reverse lookup by value, a linear scan of the whole dictionary on each call.
                    // If several keys share this Chinese value, whichever pair the enumeration
                    // reaches first wins. Chinese text with no matching value, or with no
                    // dictionary, is returned as given.
                    foreach (var kvp in _translations)
                    {
                        if (kvp.Value == displayName)
                        {
                            return kvp.Key; // 返回英文键
                        }
                    }
                }
                
                // 如果都不匹配，返回原名
                return displayName;
            }
            catch (Exception)
            {
                // Any exception leaves the input unchanged, so callers need no guard of their own.
                return displayName;
            }
        }
        
        /// <summary>
        /// 检查字符串是否包含中文字符
        /// </summary>
        private static bool ContainsChinese(string text)
        {
            // Null or empty text counts as holding no Chinese.
            if (string.IsNullOrEmpty(text))
                return false;
                
            foreach (char c in text)
            {
                // Counts only U+4E00 to U+9FBB, so Chinese punctuation such as the full-width '（',
                // and CJK characters outside that block, do not make a string Chinese.
                if (c >= 0x4E00 && c <= 0x9FBB) // 中文字符范围
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// 拦截组件名称获取 - 翻译右侧RAG文档窗口标题和内容
        /// </summary>
        // 接口属性没有方法体，补丁打在实现它的 GH_InstanceDescription 上；运算器库条目（Proxy.Desc）也是它的实例，不在此翻译
        [HarmonyPatch(typeof(GH_InstanceDescription), "get_Name")]
        [HarmonyPostfix]
        private static void PatchComponentName(GH_InstanceDescription __instance, ref string __result)
        {
            // Runs after the original getter, with its return value in __result. Empty results,
            // and descriptions whose instance is not an IGH_DocumentObject, are left as returned.
            // Because the lookup key comes from ExtractOriginalEnglishName, a result already
            // holding "圆 | Circle" maps back to "Circle", so running the postfix again on
            // translated text gives the same output.
            if (string.IsNullOrEmpty(__result) || !(__instance is IGH_DocumentObject)) 
                return;
                
            try
            {
                // 提取原始英文名称用于字典查找
                string originalName = ExtractOriginalEnglishName(__result);
                
                // 如果中文翻译未启用，应该显示原始名称
                if (!_isEnabled || _translations == null)
                {
                    // Disabled or no dictionary: the English part is shown even if a stored field
                    // still holds translated text; Chinese with no known English stays as it is.
                    __result = originalName;
                    return;
                }
                
                // 翻译右侧RAG文档窗口的标题
                if (_translations.TryGetValue(originalName, out string translation))
                {
                    // 检查翻译是否已经是双语格式
                    if (translation.Contains(" | "))
                    {
                        // 已经是双语格式，根据当前设置决定显示
                        if (_isBilingual)
                        {
                            __result = translation; // 显示完整双语
                        }
                        else
                        {
                            // 只显示中文部分
                            string[] parts = translation.Split(new string[] { " | " }, StringSplitOptions.RemoveEmptyEntries);
                            // Keeps the part before the first separator, e.g. "圆 | Circle" becomes
                            // "圆"; if splitting leaves no part, as with " | ", the whole
                            // translation is shown.
                            __result = parts.Length > 0 ? parts[0].Trim() : translation;
                        }
                    }
                    else
                    {
                        // 单语翻译，根据设置格式化
                        if (_isBilingual)
                        {
                            // Builds the same "Chinese | English" form that format 1 of
                            // ExtractOriginalEnglishName splits, e.g. "圆" and "Circle" give "圆 |
                            // Circle".
                            __result = $"{translation} | {originalName}"; // 双语
                        }
                        else
                        {
                            __result = translation; // 纯中文
                        }
                    }
                }
                else
                {
                    // 没有中文翻译时，确保显示原始英文
                    __result = originalName;
                }
            }
            catch (Exception)
            {
                // 忽略错误，不影响主程序运行
            }
        }

        /// <summary>
        /// 拦截组件描述获取 - 翻译右侧RAG文档窗口描述
        /// </summary>
        // 接口属性没有方法体，补丁打在实现它的 GH_InstanceDescription 上；运算器库条目（Proxy.Desc）也是它的实例，不在此翻译
        [HarmonyPatch(typeof(GH_InstanceDescription), "get_Description")]
        [HarmonyPostfix]  
        private static void PatchComponentDescription(GH_InstanceDescription __instance, ref string __result)
        {
            // Same steps as the name postfix, but the dictionary key is the whole English
            // description, so a description is translated only when that exact sentence is a key;
            // otherwise its English form is shown.
            if (string.IsNullOrEmpty(__result) || !(__instance is IGH_DocumentObject)) 
                return;
                
            try
            {
                // 提取原始英文名称用于字典查找
                string originalName = ExtractOriginalEnglishName(__result);
                
                // 如果中文翻译未启用，应该显示原始名称
                if (!_isEnabled || _translations == null)
                {
                    __result = originalName;
                    return;
                }

                // 翻译右侧RAG文档窗口的描述
                if (_translations.TryGetValue(originalName, out string translation))
                {
                    // 检查翻译是否已经是双语格式
                    if (translation.Contains(" | "))
                    {
                        // 已经是双语格式，根据当前设置决定显示
                        if (_isBilingual)
                        {
                            __result = translation; // 显示完整双语
                        }
                        else
                        {
                            // 只显示中文部分
                            string[] parts = translation.Split(new string[] { " | " }, StringSplitOptions.RemoveEmptyEntries);
                            // As for names, bilingual-off mode shows only the text before the
                            // first " | " of a stored two-language value.
                            __result = parts.Length > 0 ? parts[0].Trim() : translation;
                        }
                    }
                    else
                    {
                        // 单语翻译，根据设置格式化
                        if (_isBilingual)
                        {
                            __result = $"{translation} | {originalName}"; // 双语
                        }
                        else
                        {
                            __result = translation; // 纯中文
                        }
                    }
                }
                else
                {
                    // 没有中文翻译时，确保显示原始英文
                    __result = originalName;
                }
            }
            catch (Exception)
            {
                // 忽略错误，不影响主程序运行
            }
        }

        /// <summary>
        /// 硬编码的tooltip翻译表 - 专门用于右键分析功能
        /// </summary>
        private static Dictionary<string, string> GetHardcodedTooltipTranslations()
        {
            // Built anew on every call, so each tooltip prefix and postfix allocates its own copy.
            // Lookups need the whole string to match exactly and case-sensitively: "Circle" maps
            // to "圆", but "circle" or "Circles" have no entry.
            return new Dictionary<string, string>
            {
                // 基础类型翻译
                {"Circle", "圆"},
                {"Rectangle", "矩形"},
                {"Curve", "曲线"},
                {"Plane", "平面"},
                {"Point", "点"},
                {"Line", "线"},
                {"Box", "盒体"},
                {"Brep", "面域对象"},
                {"Surface", "曲面"},
                {"Mesh", "网格"},
                {"Vector", "向量"},
                {"Number", "数字"},
                {"Text", "文本"},
                {"Boolean", "布尔值"},
                {"Geometry", "几何体"},
                
                // 常用的tooltip描述翻译
                {"Contains a collection of circles", "包含一组圆的集合"},
                {"Contains a collection of rectangles", "包含一组矩形的集合"},
                {"Contains a collection of curves", "包含一组曲线的集合"},
                {"Contains a collection of planes", "包含一组平面的集合"},
                {"Contains a collection of points", "包含一组点的集合"},
                {"Contains a collection of lines", "包含一组直线的集合"},
                {"Contains a collection of boxes", "包含一组盒体的集合"},
                {"Contains a collection of breps", "包含一组面域对象的集合"},
                {"Contains a collection of surfaces", "包含一组曲面的集合"},
                {"Contains a collection of meshes", "包含一组网格的集合"},
                {"Contains a collection of vectors", "包含一组向量的集合"},
                {"Contains a collection of numbers", "包含一组数字的集合"},
                {"Contains a collection of text strings", "包含一组文本字符串的集合"},
                {"Contains a collection of boolean values", "包含一组布尔值的集合"},
                {"Contains a collection of geometry", "包含一组几何体的集合"}
            };
        }
        
        /// <summary>
        /// 简单的tooltip日志记录
        /// </summary>
        private static void WriteTooltipLog(string message)
        {
            // Formats the message with a local timestamp to the millisecond inside its own try, so
            // a formatting failure never reaches the tooltip code that calls it.
            try
            {
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                string logEntry = $"[{timestamp}] {message}";
            }
            catch (Exception)
            {
                // 忽略日志错误
            }
        }

        /// <summary>
        /// 主动拦截tooltip方法 - 先不应用补丁
        /// </summary>
        public static void InterceptTooltipMethods()
        {
            // Installs no patch; it only passes three status messages to WriteTooltipLog, and
            // EnableTranslation calls it after the type survey.
            try
            {
                WriteTooltipLog("=== 应用简化tooltip拦截器 ===");
                WriteTooltipLog("跳过Harmony补丁，只记录tooltip结构信息");
                WriteTooltipLog("✅ 基本tooltip分析完成");
                
            }
            catch (Exception ex)
            {
                WriteTooltipLog($"简化tooltip拦截器错误: {ex.Message}");
            }
        }

        /// <summary>
        /// tooltip字段前置拦截 - 翻译标题、文本和描述
        /// </summary>
        private static void AssignTooltipFields_Prefix(ref string title, ref string text, ref string description)
        {
            // Prefix with ref parameters: changes here replace the arguments before the original
            // method runs. Returns at once when translation is off, but unlike the name postfix it
            // does not need _translations, since it uses only the built-in table. Each string is
            // translated on its own by exact match, e.g. title "Circle" becomes "圆", or "圆 |
            // Circle" in bilingual mode.
            if (!_isEnabled) return;
            
            try
            {
                WriteTooltipLog($"[AssignTooltipFields] 拦截到调用 - Title: '{title}', Text: '{text}', Description: '{description}'");
                
                // One table serves all three fields in this call.
                var tooltipTranslations = GetHardcodedTooltipTranslations();
                
                // 翻译Title
                if (!string.IsNullOrEmpty(title) && tooltipTranslations.TryGetValue(title, out string titleTranslation))
                {
                    string originalTitle = title;
                    title = _isBilingual ? $"{titleTranslation} | {originalTitle}" : titleTranslation;
                    WriteTooltipLog($"[AssignTooltipFields] ✅ Title翻译: '{originalTitle}' -> '{title}'");
                }
                
                // 翻译Text
                if (!string.IsNullOrEmpty(text) && tooltipTranslations.TryGetValue(text, out string textTranslation))
                {
                    string originalText = text;
                    text = _isBilingual ? $"{textTranslation} | {originalText}" : textTranslation;
                    WriteTooltipLog($"[AssignTooltipFields] ✅ Text翻译: '{originalText}' -> '{text}'");
                }
                
                // 翻译Description
                if (!string.IsNullOrEmpty(description) && tooltipTranslations.TryGetValue(description, out string descriptionTranslation))
                {
                    string originalDescription = description;
                    description = _isBilingual ? $"{descriptionTranslation} | {originalDescription}" : descriptionTranslation;
                    WriteTooltipLog($"[AssignTooltipFields] ✅ Description翻译: '{originalDescription}' -> '{description}'");
                }
            }
            catch (Exception ex)
            {
                WriteTooltipLog($"[AssignTooltipFields] 拦截器错误: {ex.Message}");
            }
        }
        
        /// <summary>
        /// tooltip后置拦截 - 修改事件参数中的标题、文本和描述
        /// </summary>
        private static void SetupTooltip_Postfix(object __instance, System.Drawing.PointF canvasPoint, object e)
        {
            // Postfix working by reflection on the event-arguments object, whose type is not
            // referenced at compile time. Null arguments do nothing. For each of Title, Text and
            // Description it needs a public instance property that can be read and written and
            // holds a string listed in the built-in table; anything else is left untouched.
            if (!_isEnabled) return;
            
            try
            {
                WriteTooltipLog($"[SetupTooltip] 后置拦截，参数类型: {e?.GetType().Name}");
                
                if (e != null)
                {
                    var eventArgsType = e.GetType();
                    var tooltipTranslations = GetHardcodedTooltipTranslations();
                    
                    // 修改EventArgs对象的属性
                    var titleProp = eventArgsType.GetProperty("Title");
                    if (titleProp != null && titleProp.CanRead && titleProp.CanWrite)
                    {
                        // A value that is not a string gives null from the 'as' cast and is
                        // skipped by the empty check.
                        var originalTitle = titleProp.GetValue(e) as string;
                        if (!string.IsNullOrEmpty(originalTitle) && tooltipTranslations.TryGetValue(originalTitle, out string titleTranslation))
                        {
                            string translatedTitle = _isBilingual ? $"{titleTranslation} | {originalTitle}" : titleTranslation;
                            titleProp.SetValue(e, translatedTitle);
                            WriteTooltipLog($"[SetupTooltip] ✅ EventArgs Title翻译: '{originalTitle}' -> '{translatedTitle}'");
                        }
                    }
                    
                    var textProp = eventArgsType.GetProperty("Text");
                    if (textProp != null && textProp.CanRead && textProp.CanWrite)
                    {
                        var originalText = textProp.GetValue(e) as string;
                        if (!string.IsNullOrEmpty(originalText) && tooltipTranslations.TryGetValue(originalText, out string textTranslation))
                        {
                            string translatedText = _isBilingual ? $"{textTranslation} | {originalText}" : textTranslation;
                            textProp.SetValue(e, translatedText);
                            WriteTooltipLog($"[SetupTooltip] ✅ EventArgs Text翻译: '{originalText}' -> '{translatedText}'");
                        }
                    }
                    
                    var descProp = eventArgsType.GetProperty("Description");
                    if (descProp != null && descProp.CanRead && descProp.CanWrite)
                    {
                        var originalDesc = descProp.GetValue(e) as string;
                        if (!string.IsNullOrEmpty(originalDesc) && tooltipTranslations.TryGetValue(originalDesc, out string descTranslation))
                        {
                            string translatedDesc = _isBilingual ? $"{descTranslation} | {originalDesc}" : descTranslation;
                            descProp.SetValue(e, translatedDesc);
                            WriteTooltipLog($"[SetupTooltip] ✅ EventArgs Description翻译: '{originalDesc}' -> '{translatedDesc}'");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WriteTooltipLog($"[SetupTooltip] 拦截器错误: {ex.Message}");
            }
        }
        
        /// <summary>
        /// GH_PropertyDialog.TT_Title拦截器
        /// </summary>
        private static void TT_Title_Prefix(ref string Value)
        {
            // Prefix on a single ref value: empty input or disabled translation returns before the
            // table is built. An unmatched value is only passed to the log helper and reaches the
            // original unchanged.
            if (!_isEnabled || string.IsNullOrEmpty(Value)) return;
            
            try
            {
                var tooltipTranslations = GetHardcodedTooltipTranslations();
                if (tooltipTranslations.TryGetValue(Value, out string translation))
                {
                    var originalValue = Value;
                    Value = _isBilingual ? $"{translation} | {originalValue}" : translation;
                    WriteTooltipLog($"[TT_Title] ✅ 翻译: '{originalValue}' -> '{Value}'");
                }
                else
                {
                    WriteTooltipLog($"[TT_Title] 原始值: '{Value}'");
                }
            }
            catch (Exception ex)
            {
                WriteTooltipLog($"[TT_Title] 错误: {ex.Message}");
            }
        }
        
        /// <summary>
        /// GH_PropertyDialog.TT_Text拦截器
        /// </summary>
        private static void TT_Text_Prefix(ref string Value)
        {
            // Same rule as the title prefix, applied to the text value.
            if (!_isEnabled || string.IsNullOrEmpty(Value)) return;
            
            try
            {
                var tooltipTranslations = GetHardcodedTooltipTranslations();
                if (tooltipTranslations.TryGetValue(Value, out string translation))
                {
                    var originalValue = Value;
                    Value = _isBilingual ? $"{translation} | {originalValue}" : translation;
                    WriteTooltipLog($"[TT_Text] ✅ 翻译: '{originalValue}' -> '{Value}'");
                }
                else
                {
                    WriteTooltipLog($"[TT_Text] 原始值: '{Value}'");
                }
            }
            catch (Exception ex)
            {
                WriteTooltipLog($"[TT_Text] 错误: {ex.Message}");
            }
        }
        
        /// <summary>
        /// GH_PropertyDialog.TT_Description拦截器
        /// </summary>
        private static void TT_Description_Prefix(ref string Value)
        {
            // Same rule as the title prefix, applied to the description value.
            if (!_isEnabled || string.IsNullOrEmpty(Value)) return;
            
            try
            {
                var tooltipTranslations = GetHardcodedTooltipTranslations();
                if (tooltipTranslations.TryGetValue(Value, out string translation))
                {
                    var originalValue = Value;
                    Value = _isBilingual ? $"{translation} | {originalValue}" : translation;
                    WriteTooltipLog($"[TT_Description] ✅ 翻译: '{originalValue}' -> '{Value}'");
                }
                else
                {
                    WriteTooltipLog($"[TT_Description] 原始值: '{Value}'");
                }
            }
            catch (Exception ex)
            {
                WriteTooltipLog($"[TT_Description] 错误: {ex.Message}");
            }
        }

        /// <summary>
        /// 拦截Ribbon标签页名称获取 - 用于翻译顶部工具栏
        /// </summary>
        [HarmonyPatch(typeof(Grasshopper.GUI.Ribbon.GH_RibbonTab), "get_Name")]
        [HarmonyPostfix]
        private static void PatchRibbonTabName(Grasshopper.GUI.Ribbon.GH_RibbonTab __instance, ref string __result)
        {
            // Unlike the component postfixes, this one does not strip earlier formatting: it looks
            // up __result exactly as returned, and when disabled, without a dictionary or with an
            // empty name it leaves the name as the getter gave it.
            if (!_isEnabled || _translations == null || string.IsNullOrEmpty(__result))
                return;
                
            try
            {
                // 检查是否有翻译
                string originalTabName = __result;
                if (_translations.TryGetValue(originalTabName, out string translation))
                {
                    // Ribbon tab翻译：显示格式为"翻译(原文)"
                    if (_isBilingual)
                    {
                        // The ribbon form puts the English in parentheses with no space, e.g. "曲线"
                        // for "Curve" gives "曲线(Curve)", the shape ExtractOriginalEnglishName
                        // recognises as format 2; a value already holding " | " is used whole
                        // instead.
                        __result = translation.Contains(" | ") ? translation : $"{translation}({originalTabName})"; // 已是双语格式时直接使用
                    }
                    else
                    {
                        __result = translation;
                    }
                }
            }
            catch (Exception)
            {
                // 忽略错误，不影响主程序运行
            }
        }

        /// <summary>
        /// 拦截Ribbon面板名称获取 - 用于翻译顶部工具栏面板
        /// </summary>
        [HarmonyPatch(typeof(Grasshopper.GUI.Ribbon.GH_RibbonPanel), "get_Name")]
        [HarmonyPostfix]
        private static void PatchRibbonPanelName(Grasshopper.GUI.Ribbon.GH_RibbonPanel __instance, ref string __result)
        {
            // Same rules as the tab postfix, applied to panel names; a name with no dictionary
            // entry keeps its original text.
            if (!_isEnabled || _translations == null || string.IsNullOrEmpty(__result))
                return;
                
            try
            {
                // 检查是否有翻译
                string originalPanelName = __result;
                if (_translations.TryGetValue(originalPanelName, out string translation))
                {
                    // Ribbon panel翻译：显示格式为"翻译(原文)"
                    if (_isBilingual)
                    {
                        // Example: "网格" for panel "Mesh" gives "网格(Mesh)" in bilingual mode.
                        __result = translation.Contains(" | ") ? translation : $"{translation}({originalPanelName})"; // 已是双语格式时直接使用
                    }
                    else
                    {
                        __result = translation;
                    }
                }
            }
            catch (Exception)
            {
                // 忽略错误，不影响主程序运行
            }
        }

        /// <summary>
        /// 搜索并分析所有GH相关的tooltip类
        /// </summary>
        public static void DebugGHTooltipStructure()
        {
            // Survey only: it reads type, method and field metadata of the Grasshopper assembly
            // and hands descriptions to WriteTooltipLog; nothing is patched or changed. An
            // exception from GetTypes, such as when some types fail to load, ends the whole survey
            // in the outer catch.
            try
            {
                WriteTooltipLog("=== 开始搜索所有Tooltip相关类 ===");
                
                // 获取GH程序集
                var ghAssembly = typeof(Grasshopper.Instances).Assembly;
                WriteTooltipLog($"Grasshopper程序集: {ghAssembly.FullName}");
                
                // 搜索所有包含"Tooltip"的类型
                WriteTooltipLog("--- 搜索Tooltip相关类 ---");
                // Case-insensitive via ToLower. The "tip" test already covers every name
                // containing "tooltip", so the kept set is names containing "tip", "popup" or
                // "help".
                var tooltipTypes = ghAssembly.GetTypes()
                    .Where(t => t.Name.ToLower().Contains("tooltip") || 
                               t.Name.ToLower().Contains("tip") ||
                               t.Name.ToLower().Contains("popup") ||
                               t.Name.ToLower().Contains("help"))
                    .ToList();
                
                WriteTooltipLog($"找到 {tooltipTypes.Count} 个可能的Tooltip类:");
                
                foreach (var type in tooltipTypes)
                {
                    WriteTooltipLog($"类名: {type.FullName}");
                    
                    // 列出类的所有方法
                    var methods = type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
                        .Where(m => m.Name.ToLower().Contains("setup") || 
                                   m.Name.ToLower().Contains("show") || 
                                   m.Name.ToLower().Contains("display") ||
                                   m.Name.ToLower().Contains("text") ||
                                   m.Name.ToLower().Contains("title") ||
                                   m.Name.ToLower().Contains("description"))
                        .ToList();
                    
                    // The method list took public and non-public, instance and static methods,
                    // inherited public ones included, kept only when the lowered name contains one
                    // of the six fragments; types with no such method print no method section.
                    if (methods.Any())
                    {
                        WriteTooltipLog($"  相关方法 ({methods.Count}个):");
                        foreach (var method in methods)
                        {
                            // Each parameter as short type name and name, e.g. "String title,
                            // Int32 x"; the return type also by short name.
                            var parameters = string.Join(", ", method.GetParameters().Select(p => $"{p.ParameterType.Name} {p.Name}"));
                            WriteTooltipLog($"    {method.Name}({parameters}) -> {method.ReturnType.Name}");
                        }
                    }
                    
                    // 列出类的字符串字段
                    var stringFields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                        .Where(f => f.FieldType == typeof(string))
                        .ToList();
                    
                    // Only instance string fields, public or not, were collected; static string
                    // fields are left out of this listing.
                    if (stringFields.Any())
                    {
                        WriteTooltipLog($"  字符串字段 ({stringFields.Count}个):");
                        foreach (var field in stringFields)
                        {
                            WriteTooltipLog($"    {field.Name} ({(field.IsPublic ? "Public" : "Private")})");
                        }
                    }
                    
                    WriteTooltipLog($"  ---");
                }
                
                // 特别检查GH_Tooltip类
                WriteTooltipLog("--- 检查GH_Tooltip类 ---");
                try
                {
                    // This overload returns null rather than throwing when the name is not found,
                    // which takes the not-found branch.
                    var ghTooltipType = ghAssembly.GetType("Grasshopper.GUI.GH_Tooltip");
                    if (ghTooltipType != null)
                    {
                        WriteTooltipLog($"找到GH_Tooltip类: {ghTooltipType.FullName}");
                        AnalyzeSpecificTooltipClass(ghTooltipType);
                    }
                    else
                    {
                        WriteTooltipLog($"未找到Grasshopper.GUI.GH_Tooltip类");
                    }
                }
                catch (Exception ex)
                {
                    WriteTooltipLog($"检查GH_Tooltip类时出错: {ex.Message}");
                }
                
                WriteTooltipLog("=== Tooltip类搜索完成 ===");
            }
            catch (Exception ex)
            {
                WriteTooltipLog($"搜索Tooltip类失败: {ex.Message}");
                WriteTooltipLog($"堆栈跟踪: {ex.StackTrace}");
            }
        }
        
        /// <summary>
        /// 分析特定的tooltip类
        /// </summary>
        private static void AnalyzeSpecificTooltipClass(Type tooltipType)
        {
            try
            {
                WriteTooltipLog($"=== 分析类: {tooltipType.Name} ===");
                
                // 获取所有方法（包括继承的）
                var methods = tooltipType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                // Lists every method, instance field and instance property of the given type, each
                // group headed by its count; a failure part way stops the rest of the listing for
                // this type only.
                WriteTooltipLog($"所有方法 ({methods.Length}个):");
                foreach (var method in methods)
                {
                    var parameters = string.Join(", ", method.GetParameters().Select(p => $"{p.ParameterType.Name} {p.Name}"));
                    WriteTooltipLog($"  {method.Name}({parameters}) -> {method.ReturnType.Name}");
                }
                
                // 获取所有字段
                var fields = tooltipType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                WriteTooltipLog($"所有字段 ({fields.Length}个):");
                foreach (var field in fields)
                {
                    WriteTooltipLog($"  {field.Name} ({field.FieldType.Name}) - {(field.IsPublic ? "Public" : "Private")}");
                }
                
                // 获取所有属性
                var properties = tooltipType.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                WriteTooltipLog($"所有属性 ({properties.Length}个):");
                foreach (var prop in properties)
                {
                    WriteTooltipLog($"  {prop.Name} ({prop.PropertyType.Name}) - CanRead: {prop.CanRead}, CanWrite: {prop.CanWrite}");
                }
            }
            catch (Exception ex)
            {
                WriteTooltipLog($"分析类 {tooltipType.Name} 失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Makes current settings visible on everything already drawn: for each object on the
        /// active canvas it expires the solution, turns known cached name fields back to English
        /// and reads Name and Description so the postfixes run; then it starts one new solution and
        /// repaints the canvas, the ribbon and every open form. Any exception ends the refresh
        /// silently, so later steps may be left undone.
        /// </summary>
        private static void RefreshAllComponents()
        {
            try
            {
                // 刷新画布强制重新加载组件显示
                var canvas = Grasshopper.Instances.ActiveCanvas;
                if (canvas != null)
                {
                    // 刷新画布文档
                    var doc = canvas.Document;
                    if (doc != null)
                    {
                        // 强制重新计算所有组件
                        foreach (var docObj in doc.Objects)
                        {
                            // Each active object is expired one by one here, before the single
                            // NewSolution call after the loop.
                            if (docObj is Grasshopper.Kernel.IGH_ActiveObject activeObj)
                            {
                                // 使组件失效，强制重新获取Name属性
                                activeObj.ExpireSolution(true);
                            }
                            
                            // 强制重新获取组件的Name和Description属性
                            if (docObj != null)
                            {
                                // 通过反射把缓存的名称和描述还原为英文
                                try
                                {
                                    // GetField with Instance | NonPublic finds fields declared on
                                    // the runtime type and inherited non-private ones; a private
                                    // field declared on a base class is not found and is left
                                    // alone.
                                    var type = docObj.GetType();
                                    
                                    // 可能缓存的译文还原为英文原文（不清空，字段里是对象真正的名称与描述）
                                    foreach (var fieldName in new[] { "m_name", "m_description", "m_nickname", "_name", "_description", "_nickname" })
                                    {
                                        // Each listed string field is passed through
                                        // ExtractOriginalEnglishName, so "圆 | Circle" or
                                        // "圆(Circle)" is written back as "Circle" and an English
                                        // value keeps its text; missing or non-string fields are
                                        // skipped.
                                        var field = type.GetField(fieldName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                                        if (field != null && field.FieldType == typeof(string))
                                        {
                                            field.SetValue(docObj, ExtractOriginalEnglishName(field.GetValue(docObj) as string));
                                        }
                                    }
                                    
                                    // 强制重新获取属性以触发Harmony补丁
                                    try
                                    {
                                        // Results are discarded; the reads make the patched
                                        // getters run now.
                                        _ = docObj.Name;
                                        _ = docObj.Description;
                                    }
                                    catch
                                    {
                                        // 忽略属性读取错误
                                    }
                                }
                                catch
                                {
                                    // 忽略反射错误
                                }
                            }
                        }
                        
                        // 触发文档解决方案更新
                        doc.NewSolution(true);
                    }
                    
                    // 强制重绘画布
                    for (int i = 0; i < 3; i++) // 多次刷新确保生效
                    {
                        // Three rounds of Refresh and Invalidate with a 10 ms sleep after each, so
                        // the calling thread is blocked for at least 30 ms.
                        canvas.Refresh();
                        canvas.Invalidate();
                        System.Threading.Thread.Sleep(10);
                    }
                }
                
                // 强制刷新编辑器 - 获取GH主窗口
                var mainWindow = Grasshopper.Instances.DocumentEditor;
                if (mainWindow != null)
                {
                    // 刷新Ribbon按钮
                    var ribbon = mainWindow.Controls.OfType<Grasshopper.GUI.Ribbon.GH_Ribbon>().FirstOrDefault();
                    // Only a ribbon that is a direct child control of the editor window is found;
                    // deeper nesting gives null and the ribbon is skipped.
                    if (ribbon != null)
                    {
                        ribbon.Invalidate();
                        ribbon.Refresh();
                    }
                }
                
                // 刷新所有打开的窗体
                foreach (System.Windows.Forms.Form form in System.Windows.Forms.Application.OpenForms)
                {
                    // Every form in Application.OpenForms is repainted, not only Grasshopper's own
                    // windows.
                    form.Refresh();
                    form.Invalidate();
                }
            }
            catch (Exception)
            {
                // 忽略刷新错误
            }
        }
    }
}
