using System;
using System.Threading;
using System.Threading.Tasks;

namespace GHChinese.Core
{
    /// <summary>
    /// 心跳服务：登录期间定时通过 GetUserInfoAsync 校验会话
    /// </summary>
    public class CoreHeartbeatService
    {
        /// <summary>
        /// 5 × 60 × 1000 = 300000 ms. The first check runs one interval after Start, not
        /// immediately.
        /// </summary>
        private const int HEARTBEAT_INTERVAL_MS = 5 * 60 * 1000; // 心跳间隔（5分钟）
        /// <summary>
        /// At 300000 ms per tick, three failures in a row is about 15 minutes without a good reply.
        /// </summary>
        private const int MAX_FAILURES = 3;                       // 连续失败次数达到后视为网络错误离线

        private readonly CoreUserAuthService _authService;
        private Timer _timer;
        private int _failureCount;

        public CoreHeartbeatService(CoreUserAuthService authService)
        {
            _authService = authService;
        }

        public void Start()
        {
            // Stops first so calling Start twice never leaves two timers running.
            Stop();
            _failureCount = 0;
            _timer = new Timer(_ => CheckSessionAsync(), null, HEARTBEAT_INTERVAL_MS, HEARTBEAT_INTERVAL_MS);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private async Task CheckSessionAsync()
        {
            // Also skips after a forced offline, because IsLoggedIn is false then.
            if (!_authService.IsLoggedIn) return;

            // 设备冲突时 GetUserInfoAsync 已调用 HandleForceOffline
            var result = await _authService.GetUserInfoAsync();
            if (result.Success)
            {
                _failureCount = 0;
                // GetUserInfoAsync has already replaced the current user. This reapplies its VIP
                // info, or null when none came back.
                _authService.UpdateVipInfo(result.Data?.VipInfo);
            }
            else if (_authService.IsForceOffline)
            {
                Stop();
            }
            else if (++_failureCount >= MAX_FAILURES)
            {
                // The counter is not reset, so every later failure calls this again. The auth
                // service raises its event only once, until a new login clears its network-error
                // flag.
                _authService.HandleNetworkErrorOffline($"心跳连续失败 {_failureCount} 次: {result.Message}");
            }
        }
    }
}
