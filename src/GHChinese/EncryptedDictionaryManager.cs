/*
 * Stores the translation dictionary as AES-encrypted JSON beside the plugin, with an in-memory
 * cache guarded by one lock. LoadLocalDictionary decrypts the file or falls back to an empty map,
 * and GetCurrentDictionary loads only on first use. Every read returns a copy, so callers cannot
 * alter the cache. Saving replaces file and cache together. SyncDictionariesAsync fetches the
 * server map outside the lock, then reloads, overlays and saves inside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace GHChinese
{
    /// <summary>
    /// 词库同步结果
    /// </summary>
    public class DictionarySyncResult
    {
        public int ServerCount { get; set; }
        public int LocalCount { get; set; }
        public int MergedCount { get; set; }
        /// <summary>
        /// Server keys absent locally before the merge. For example, local {a, b} plus server {b,
        /// c} gives ServerCount 2, LocalCount 2, NewCount 1 and MergedCount 3.
        /// </summary>
        public int NewCount { get; set; }
        public Dictionary<string, string> MergedDictionary { get; set; }
    }

    /// <summary>
    /// 加密本地词库管理器：插件目录下的 local_dict.encrypted（AES-256-CBC，全零IV，UTF-8 JSON {英文: 中文}）
    /// 与 dict_key.dat（文本密钥，缺失时使用默认密钥），线程安全
    /// </summary>
    public class EncryptedDictionaryManager
    {
        private static readonly string LOCAL_DICT_FILE = "local_dict.encrypted";
        private static readonly string ENCRYPTION_KEY_FILE = "dict_key.dat";
        /// <summary>
        /// Used whenever the key file is absent, so a file written with one key cannot be read once
        /// the other applies.
        /// </summary>
        private static readonly string DEFAULT_KEY = "DICT_KEY_PLACEHOLDER";

        public static EncryptedDictionaryManager Instance { get; } = new EncryptedDictionaryManager();

        /// <summary>
        /// Guards both the cache and file access. C# lock is re-entrant, which lets
        /// SyncDictionariesAsync call Load and Save while already holding it.
        /// </summary>
        private readonly object _lock = new object();
        private readonly string _pluginDir = Path.GetDirectoryName(typeof(EncryptedDictionaryManager).Assembly.Location);
        private Dictionary<string, string> _cache;

        private string DictPath => Path.Combine(_pluginDir, LOCAL_DICT_FILE);

        private string ReadKey()
        {
            string keyPath = Path.Combine(_pluginDir, ENCRYPTION_KEY_FILE);
            // Read as text on every call with no trimming, so a trailing newline in the file
            // becomes part of the key.
            return File.Exists(keyPath) ? File.ReadAllText(keyPath) : DEFAULT_KEY;
        }

        /// <summary>
        /// 当前词库（缓存的副本，从不为 null）
        /// </summary>
        public Dictionary<string, string> GetCurrentDictionary()
        {
            lock (_lock)
            {
                // The cache is null only before the first load; LoadLocalDictionary always leaves
                // it non-null.
                if (_cache == null) LoadLocalDictionary();
                return new Dictionary<string, string>(_cache);
            }
        }

        /// <summary>
        /// 从加密文件重新读取本地词库（文件不存在或无法解密时为空词库）
        /// </summary>
        public Dictionary<string, string> LoadLocalDictionary()
        {
            lock (_lock)
            {
                try
                {
                    // A missing file gives an empty map without logging. Decryption or JSON
                    // failures are logged and also give an empty map, so a later save overwrites
                    // the unreadable file.
                    _cache = File.Exists(DictPath) ? Decrypt(File.ReadAllBytes(DictPath), ReadKey()) : new Dictionary<string, string>();
                }
                catch (Exception ex)
                {
                    Logger.LogError("读取加密词库失败", ex);
                    _cache = new Dictionary<string, string>();
                }
                return new Dictionary<string, string>(_cache);
            }
        }

        /// <summary>
        /// 加密保存本地词库并更新缓存
        /// </summary>
        public void SaveLocalDictionary(Dictionary<string, string> dictionary)
        {
            lock (_lock)
            {
                // The file is written before the cache is updated, so a failed write leaves the
                // old cache. The cache stores a copy, so later changes to the caller's map do not
                // leak in.
                File.WriteAllBytes(DictPath, Encrypt(dictionary, ReadKey()));
                _cache = new Dictionary<string, string>(dictionary);
            }
        }

        /// <summary>
        /// 备份加密词库文件到文档目录下的 GHChineseBACKUP 文件夹
        /// </summary>
        public void BackupDictionary()
        {
            string backupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GHChineseBACKUP");
            Directory.CreateDirectory(backupDir);
            lock (_lock)
            {
                // The name has one-second resolution, and overwrite is true, so two backups in the
                // same second keep only the later one. A missing dictionary file throws
                // FileNotFoundException.
                File.Copy(DictPath, Path.Combine(backupDir, $"词库备份_{DateTime.Now:yyyyMMdd_HHmmss}.encrypted"), true);
            }
        }

        /// <summary>
        /// 词库文件存在且能解密时返回 true
        /// </summary>
        public bool ValidateDictionary()
        {
            lock (_lock)
            {
                try
                {
                    // Decrypt never returns null, so this amounts to the file existing and
                    // decrypting and parsing without an exception.
                    return File.Exists(DictPath) && Decrypt(File.ReadAllBytes(DictPath), ReadKey()) != null;
                }
                catch (Exception ex)
                {
                    Logger.LogError("词库验证失败", ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// 与服务器词库合并（服务器优先）并保存；服务器词库获取失败或为空时抛出异常，本地词库不变
        /// </summary>
        public async Task<DictionarySyncResult> SyncDictionariesAsync(Func<Task<Dictionary<string, string>>> loadServerDictionary)
        {
            // Awaited before locking because a lock block cannot contain await. A throwing loader
            // propagates, and nothing is saved.
            var serverDict = await loadServerDictionary();
            if (serverDict == null || serverDict.Count == 0)
                throw new InvalidOperationException("服务器词库为空或获取失败，本地词库保持不变");

            lock (_lock)
            {
                // Reloads from disk rather than using the cache, so the merge starts from the
                // file's current contents.
                var merged = LoadLocalDictionary();
                var result = new DictionarySyncResult { ServerCount = serverDict.Count, LocalCount = merged.Count };
                foreach (var kvp in serverDict)
                {
                    if (!merged.ContainsKey(kvp.Key)) result.NewCount++;
                    // The server value replaces any local value for the same key.
                    merged[kvp.Key] = kvp.Value;
                }
                SaveLocalDictionary(merged);
                result.MergedCount = merged.Count;
                // This is the same map that was saved, while the cache keeps its own copy.
                result.MergedDictionary = merged;
                Logger.Log($"词库同步完成: 服务器{result.ServerCount}条，本地{result.LocalCount}条，合并后{result.MergedCount}条，新增{result.NewCount}条");
                return result;
            }
        }

        /// <summary>
        /// 解密词库数据（密钥为 UTF8(key.PadRight(32).Substring(0, 32))）
        /// </summary>
        public static Dictionary<string, string> Decrypt(byte[] data, string key)
        {
            using (Aes aes = CreateAes(key))
            using (var decryptor = aes.CreateDecryptor())
            {
                string json = Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
                // JSON that is just null yields an empty map, not null.
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
            }
        }

        public static byte[] Encrypt(Dictionary<string, string> dictionary, string key)
        {
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(dictionary));
            using (Aes aes = CreateAes(key))
            using (var encryptor = aes.CreateEncryptor())
            {
                return encryptor.TransformFinalBlock(json, 0, json.Length);
            }
        }

        private static Aes CreateAes(string key)
        {
            Aes aes = Aes.Create();
            // The key is padded with spaces or cut to 32 characters before UTF-8 encoding, so
            // "abc" becomes abc plus 29 spaces, which is 32 bytes. Non-ASCII characters take
            // several bytes each, so 32 Chinese characters give 96 bytes and the Key setter
            // throws.
            aes.Key = Encoding.UTF8.GetBytes(key.PadRight(32).Substring(0, 32));
            aes.IV = new byte[16];
            return aes;
        }
    }
}
