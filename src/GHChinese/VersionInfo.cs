namespace GHChinese
{
    /// <summary>
    /// 版本信息
    /// </summary>
    public static class VersionInfo
    {
        // 版本号取自程序集（Directory.Build.props 的 Version）
        public static string Version => typeof(VersionInfo).Assembly.GetName().Version.ToString(3);
        public const string ProductName = "GHChinese For Rhino7/8/9";

        // 菜单显示名称
        public static string GetDisplayName() => $"GHChinese v{Version}";

        // 登录窗口标题
        public static string GetLoginTitle() => "GHChinese";

        // 产品描述
        public static string GetProductDescription() => $"Grasshopper 界面汉化 For Rhino7/8/9 · v{Version}";
    }
}
