/*
 * Moves a plain JSON dictionary beside the plugin DLL into the encrypted store. It looks for
 * translations.json, then dict.json, and deserializes the first file found as a string-to-string
 * map. The map is handed to EncryptedDictionaryManager to save. The source file is left in place,
 * so NeedsMigration still returns true after a successful migration.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace GHChinese
{
    /// <summary>
    /// 明文词库迁移 - 将插件目录下的 translations.json / dict.json 迁移到加密词库
    /// </summary>
    public static class DictionaryMigrationTool
    {
        // 插件目录下的明文词库文件（translations.json 优先），不存在时返回 null
        private static string FindPlainDictionaryFile()
        {
            string dllDir = Path.GetDirectoryName(typeof(DictionaryMigrationTool).Assembly.Location);
            foreach (var name in new[] { "translations.json", "dict.json" })
            {
                string path = Path.Combine(dllDir, name);
                if (File.Exists(path)) return path;
            }
            return null;
        }

        /// <summary>
        /// 是否存在需要迁移的明文词库
        /// </summary>
        public static bool NeedsMigration()
        {
            return FindPlainDictionaryFile() != null;
        }

        /// <summary>
        /// 读取明文词库并保存到加密词库，成功迁移出词条时返回 true
        /// </summary>
        public static bool MigrateToEncrypted()
        {
            string path = FindPlainDictionaryFile();
            if (path == null) return false;
            // Malformed JSON throws out of this method. A file holding just null deserializes to
            // null and is treated as empty.
            var dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path));
            if (dict == null || dict.Count == 0) return false;
            // The save replaces the whole encrypted file, so local entries missing from the JSON
            // are lost.
            EncryptedDictionaryManager.Instance.SaveLocalDictionary(dict);
            return true;
        }
    }
}
