using System.Collections.Generic;
using System.Linq;

namespace GHChinese.Core
{
    /// <summary>
    /// 核心词库管理器：解密 local_dict.encrypted 的数据并输出 "English==中文" 键值格式
    /// </summary>
    public class CoreDictionaryManager
    {
        private Dictionary<string, string> _dictionary = new Dictionary<string, string>();

        /// <summary>
        /// 用文本密钥解密词库数据，成功时返回 true
        /// </summary>
        public bool LoadDictionary(byte[] data, string key)
        {
            try
            {
                // On any failure this returns false and keeps the previously loaded entries.
                _dictionary = EncryptedDictionaryManager.Decrypt(data, key);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 每行一条 "English==中文"
        /// </summary>
        public string ToKeyValueFormat()
        {
            // Lines follow dictionary enumeration order.
            return string.Join("\n", _dictionary.Select(kvp => kvp.Key + "==" + kvp.Value));
        }
    }
}
