using Grasshopper;
using Grasshopper.Kernel;
using System;

namespace GHChinese
{
    /// <summary>
    /// 组件搜索结果
    /// </summary>
    public class ComponentSearchResult
    {
        /// <summary>
        /// 组件代理对象
        /// </summary>
        public IGH_ObjectProxy ComponentProxy { get; set; }

        /// <summary>
        /// 组件GUID
        /// </summary>
        public Guid ComponentGuid { get; set; }

        /// <summary>
        /// 英文名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 中文名称
        /// </summary>
        public string ChineseName { get; set; }

        /// <summary>
        /// 英文描述
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// 中文描述
        /// </summary>
        public string ChineseDescription { get; set; }

        /// <summary>
        /// 英文分类
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// 中文分类
        /// </summary>
        public string ChineseCategory { get; set; }

        /// <summary>
        /// 英文子分类
        /// </summary>
        public string SubCategory { get; set; }

        /// <summary>
        /// 中文子分类
        /// </summary>
        public string ChineseSubCategory { get; set; }

        /// <summary>
        /// 相关性分数
        /// </summary>
        public int Relevance { get; set; }

        /// <summary>
        /// 匹配的搜索关键词
        /// </summary>
        public string SearchKeyword { get; set; }

        /// <summary>
        /// 组件图标
        /// </summary>
        public System.Drawing.Bitmap ComponentIcon { get; set; }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // This disposes the icon bitmap and skips a null icon. Any other holder of the same
            // Bitmap can no longer draw it afterwards.
            ComponentIcon?.Dispose();
        }

        /// <summary>
        /// 获取显示文本
        /// </summary>
        public override string ToString()
        {
            // When a Chinese name exists, it leads and the English name follows in parentheses. A
            // null or empty Chinese name falls back to the English name alone.
            string displayName = !string.IsNullOrEmpty(ChineseName) ? $"{ChineseName} ({Name})" : Name;
            // The category and subcategory each fall back to English on their own, so one line can
            // mix Chinese and English parts.
            string displayCategory = !string.IsNullOrEmpty(ChineseCategory) ? ChineseCategory : Category;
            string displaySubCategory = !string.IsNullOrEmpty(ChineseSubCategory) ? ChineseSubCategory : SubCategory;
            
            // For example, "Move (Transform > Euclidean)". Null parts become empty text rather
            // than throwing.
            return $"{displayName} ({displayCategory} > {displaySubCategory})";
        }
    }
}
