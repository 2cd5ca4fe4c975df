namespace GHChinese
{
    /// <summary>
    /// The default (zero) value is NoUpdate; keep NoUpdate first to preserve that.
    /// </summary>
    public enum UpdateCheckResult
    {
        NoUpdate,         // 无更新
        OptionalUpdate,   // 可选更新
        ForceUpdate,      // 强制更新
        CheckFailed       // 检查失败
    }
}
