using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace GHChinese.Core
{
    /// <summary>
    /// 核心词条（词库管理窗口按属性名读取）
    /// </summary>
    public class DictionaryEntry
    {
        public string English { get; set; }
        public string Chinese { get; set; }
        public DateTime LastModified { get; set; }
        public bool IsNew { get; set; }
    }

    public class DictionaryStatistics
    {
        public int TotalEntries { get; set; }
    }

    public class DictionaryImportResult
    {
        public bool Success { get; set; }
        public int ImportedCount { get; set; }
        public int NewCount { get; set; }
        public int DuplicateCount { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// 核心词库管理服务：在 EncryptedDictionaryManager.Instance 的加密词库上增删改查、导入导出。
    /// 词库只存 {英文: 中文}，修改时间与新增标记记录在本次运行中：本服务新增/导入的词条为新增，
    /// 本服务改过的词条记修改时间，其余词条的修改时间为词库文件的写入时间
    /// </summary>
    public class CoreDictionaryManagementService
    {
        /// <summary>
        /// All instances share the singleton dictionary, but the new and modified marks belong to
        /// this instance only.
        /// </summary>
        private readonly EncryptedDictionaryManager _manager = EncryptedDictionaryManager.Instance;
        private readonly HashSet<string> _newKeys = new HashSet<string>();
        private readonly Dictionary<string, DateTime> _modified = new Dictionary<string, DateTime>();

        public DictionaryStatistics GetDictionaryStatistics()
        {
            return new DictionaryStatistics { TotalEntries = _manager.GetCurrentDictionary().Count };
        }

        /// <summary>
        /// 搜索词条：全部 = 英文或中文包含关键词；仅英文 / 仅中文 = 只在该列查找；新增词条 / 最近修改 = 本次运行新增 / 修改过的词条
        /// </summary>
        public List<DictionaryEntry> SearchEntries(string searchText, string filter)
        {
            string text = searchText ?? "";
            // Entries not touched in this run show the dictionary file's write time. If the file
            // is missing, GetLastWriteTime returns a fixed placeholder time rather than throwing.
            DateTime fileTime = File.GetLastWriteTime(Path.Combine(Path.GetDirectoryName(typeof(EncryptedDictionaryManager).Assembly.Location), "local_dict.encrypted"));
            var entries = _manager.GetCurrentDictionary().Select(kvp => new DictionaryEntry
            {
                English = kvp.Key,
                Chinese = kvp.Value,
                LastModified = _modified.TryGetValue(kvp.Key, out DateTime time) ? time : fileTime,
                IsNew = _newKeys.Contains(kvp.Key)
            });

            // Case-insensitive substring match; empty search text matches every entry, and a null
            // column counts as empty.
            Func<string, bool> match = s => (s ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
            // Any other filter value, including null, searches both columns.
            switch (filter)
            {
                case "仅英文": return entries.Where(e => match(e.English)).ToList();
                case "仅中文": return entries.Where(e => match(e.Chinese)).ToList();
                case "新增词条": return entries.Where(e => e.IsNew && (match(e.English) || match(e.Chinese))).ToList();
                // Only this filter sorts, newest first; the others keep dictionary enumeration
                // order.
                case "最近修改": return entries.Where(e => _modified.ContainsKey(e.English) && (match(e.English) || match(e.Chinese)))
                    .OrderByDescending(e => e.LastModified).ToList();
                default: return entries.Where(e => match(e.English) || match(e.Chinese)).ToList();
            }
        }

        public bool AddEntry(string english, string chinese)
        {
            var dict = _manager.GetCurrentDictionary();
            // An existing key throws instead of being overwritten.
            if (dict.ContainsKey(english)) throw new InvalidOperationException($"词条已存在: {english}");
            dict[english] = chinese;
            // Saving comes before marking, so a failed save leaves the marks unchanged.
            _manager.SaveLocalDictionary(dict);
            _newKeys.Add(english);
            _modified[english] = DateTime.Now;
            return true;
        }

        public bool UpdateEntry(string oldEnglish, string newEnglish, string newChinese)
        {
            var dict = _manager.GetCurrentDictionary();
            if (!dict.ContainsKey(oldEnglish)) return false;
            // Renaming onto another existing key throws. Keeping the same English text only
            // replaces the Chinese.
            if (newEnglish != oldEnglish && dict.ContainsKey(newEnglish)) throw new InvalidOperationException($"词条已存在: {newEnglish}");
            dict.Remove(oldEnglish);
            dict[newEnglish] = newChinese;
            _manager.SaveLocalDictionary(dict);
            // The new flag moves to the renamed key only if the old key had it.
            if (_newKeys.Remove(oldEnglish)) _newKeys.Add(newEnglish);
            _modified.Remove(oldEnglish);
            _modified[newEnglish] = DateTime.Now;
            return true;
        }

        public bool DeleteEntry(string english)
        {
            var dict = _manager.GetCurrentDictionary();
            // A missing key returns false and nothing is saved.
            if (!dict.Remove(english)) return false;
            _manager.SaveLocalDictionary(dict);
            _newKeys.Remove(english);
            _modified.Remove(english);
            return true;
        }

        /// <summary>
        /// 导入词库文件：json 为 {英文: 中文}，其余（txt、ini）为每行 English==中文；导入的词条覆盖同名词条
        /// </summary>
        public DictionaryImportResult ImportDictionary(string filePath, string extension)
        {
            try
            {
                string content = File.ReadAllText(filePath, Encoding.UTF8);
                // The extension must equal "json" exactly; "JSON" or ".json" goes to the key-value
                // parser.
                var imported = extension == "json"
                    ? JsonConvert.DeserializeObject<Dictionary<string, string>>(content) ?? new Dictionary<string, string>()
                    : DictionaryFormatConverter.ParseKeyValueFormat(content);
                // An empty import returns Success false and saves nothing.
                if (imported.Count == 0)
                    return new DictionaryImportResult { ErrorMessage = "文件中没有有效词条（格式: English==中文 或 JSON {\"English\": \"中文\"}）" };

                var dict = _manager.GetCurrentDictionary();
                var result = new DictionaryImportResult { Success = true, ImportedCount = imported.Count };
                foreach (var kvp in imported)
                {
                    // Existing keys count as duplicates and are overwritten, so ImportedCount
                    // equals NewCount plus DuplicateCount.
                    if (dict.ContainsKey(kvp.Key)) result.DuplicateCount++;
                    else { result.NewCount++; _newKeys.Add(kvp.Key); }
                    dict[kvp.Key] = kvp.Value;
                    _modified[kvp.Key] = DateTime.Now;
                }
                // All merged entries are saved in one write.
                _manager.SaveLocalDictionary(dict);
                return result;
            }
            catch (Exception ex)
            {
                return new DictionaryImportResult { ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// 导出词条：json 为 {英文: 中文}，其余（txt、ini）为每行 English==中文
        /// </summary>
        public bool ExportDictionary(string filePath, string format, List<DictionaryEntry> entries)
        {
            var list = entries ?? new List<DictionaryEntry>();
            string content = format == "json"
                ? JsonConvert.SerializeObject(list.ToDictionary(e => e.English, e => e.Chinese), Formatting.Indented)
                : string.Join("\n", list.Select(e => e.English + "==" + e.Chinese));
            // Written as UTF-8 without a byte-order mark.
            File.WriteAllText(filePath, content, new UTF8Encoding(false));
            return true;
        }
    }
}
