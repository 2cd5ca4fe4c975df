/*
 * Forwards parsing of the server's English==Chinese key-value text to DictionaryManagementForm's
 * parser and returns its result unchanged.
 */
using System.Collections.Generic;

namespace GHChinese
{
    /// <summary>
    /// 词库格式转换 - 解析服务器的 English==中文 键值格式（与词库管理窗口共用同一解析）
    /// </summary>
    public static class DictionaryFormatConverter
    {
        public static Dictionary<string, string> ParseKeyValueFormat(string content)
        {
            return DictionaryManagementForm.ParseKeyValueFormat(content);
        }
    }
}
