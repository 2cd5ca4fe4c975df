/*
 * Passes a force-update flag to subscribers through a static event, with a null sender; raising it
 * with no subscribers does nothing.
 */
using System;

namespace GHChinese
{
    /// <summary>
    /// 更新服务：通知强制更新状态的变化（更新检查由启动时完成）
    /// </summary>
    public static class UpdateService
    {
        public static event EventHandler<bool> OnForceUpdateChanged;

        // 更新检查完成后调用：hasForceUpdate 为 true 表示有重要更新，插件锁定
        public static void RaiseForceUpdateChanged(bool hasForceUpdate)
        {
            OnForceUpdateChanged?.Invoke(null, hasForceUpdate);
        }
    }
}
