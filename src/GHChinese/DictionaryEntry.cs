/*
 * Plain data holder for one dictionary row with no behaviour of its own; IsNew defaults to false.
 */
using System;

namespace GHChinese
{
    /// <summary>
    /// 词库管理窗口中的一条词条（表格按属性名绑定：English、Chinese、LastModified、IsNew）
    /// </summary>
    public class DictionaryEntry
    {
        public string English { get; set; }
        public string Chinese { get; set; }
        public DateTime LastModified { get; set; }
        public bool IsNew { get; set; }
    }
}
