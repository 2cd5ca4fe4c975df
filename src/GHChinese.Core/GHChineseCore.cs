/*
 * Exposes one process-wide object that ties together the translation manager, the authentication
 * service, the heartbeat service and the update service for the Grasshopper plugin. Construction
 * builds the services, gives the heartbeat the same auth service instance, and restores a saved
 * session with an unawaited server refresh. Translation calls pass through only while Chinese mode
 * is on and the target is non-null. Login starts the heartbeat on success, and logout stops it
 * before clearing the session.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.GUI.Ribbon;
using Rhino.UI;
using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace GHChinese.Core
{
    public class GHChineseCore
    {
        /// <summary>
        /// Created lazily on first access to Instance and never replaced afterwards.
        /// </summary>
        private static GHChineseCore _instance;
        private static readonly object _lock = new object();
        
        private CoreTranslationManager _translationManager;
        private CoreUserAuthService _authService;
        private CoreHeartbeatService _heartbeatService;
        private CoreUpdateService _updateService;
        private bool _isChinese = false;
        private bool _isBilingual = false;
        
        // 强制离线事件
        public event EventHandler<CoreForceOfflineEventArgs> OnForceOffline;

        public static GHChineseCore Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists; the inner check stops
                // two threads that both passed the outer one from each constructing an instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new GHChineseCore();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// A restored session triggers RefreshUserInfoAsync without awaiting it, so its outcome and
        /// any device conflict surface later; the heartbeat is not started for a restored session,
        /// only after LoginAsync.
        /// </summary>
        private GHChineseCore()
        {
            _translationManager = new CoreTranslationManager();
            _authService = new CoreUserAuthService();
            // The heartbeat is built on the same auth service instance, so both work on one user
            // session.
            _heartbeatService = new CoreHeartbeatService(_authService);
            _updateService = new CoreUpdateService();

            // 加载保存的用户会话
            if (_authService.LoadSavedSession()) _ = _authService.RefreshUserInfoAsync(); // 向服务器验证并取回用户数据
        }

        public bool IsChinese => _isChinese;
        public bool IsBilingual => _isBilingual;
        public bool IsUserLoggedIn => _authService.IsLoggedIn;
        public bool IsUserVip => _authService.IsVip;
        public string CurrentUsername => _authService.CurrentUsername;
        public string CurrentDisplayName => _authService.CurrentDisplayName;
        public CoreUserData CurrentUser => _authService.CurrentUser;
        
        /// <summary>
        /// Raises this class's own OnForceOffline, which is separate from the auth service's event;
        /// it defaults to a forced logout without a network error.
        /// </summary>
        internal void TriggerForceOffline(string reason, bool forceLogout = true, bool networkError = false)
        {
            OnForceOffline?.Invoke(this, new CoreForceOfflineEventArgs { 
                Reason = reason, 
                ForceLogout = forceLogout, 
                NetworkError = networkError 
            });
        }

        /// <summary>
        /// Flags are set before loading, and calling this again with a different bilingual value
        /// reloads the translations.
        /// </summary>
        public void EnableChinese(bool bilingual = false)
        {
            _isChinese = true;
            _isBilingual = bilingual;
            _translationManager.LoadTranslations(bilingual);
        }

        /// <summary>
        /// Only the ribbon is restored here; already translated components and controls are not
        /// reverted by this method.
        /// </summary>
        public void DisableChinese()
        {
            _isChinese = false;
            _isBilingual = false;
            _translationManager.RestoreRibbon();
        }

        public string GetTranslation(string originalText)
        {
            // When Chinese mode is off, or the text is null or empty, the input comes back
            // unchanged.
            if (!_isChinese || string.IsNullOrEmpty(originalText))
                return originalText;
            
            return _translationManager.GetTranslation(originalText);
        }

        public void TranslateRibbon(GH_Ribbon ribbon)
        {
            if (!_isChinese || ribbon == null)
                return;
            
            // The bilingual flag is forwarded for ribbons, components, parameters and controls,
            // but not for tooltips or menu items.
            _translationManager.TranslateRibbon(ribbon, _isBilingual);
        }

        public void TranslateComponent(IGH_DocumentObject component)
        {
            if (!_isChinese || component == null)
                return;
            
            _translationManager.TranslateComponent(component, _isBilingual);
        }

        public void TranslateParameter(IGH_Param param)
        {
            if (!_isChinese || param == null)
                return;
            
            _translationManager.TranslateParameter(param, _isBilingual);
        }

        public void TranslateControl(Control control)
        {
            if (!_isChinese || control == null)
                return;
            
            _translationManager.TranslateControl(control, _isBilingual);
        }
        
        /// <summary>
        /// 翻译ToolTip组件
        /// </summary>
        public void TranslateToolTip(ToolTip tooltip)
        {
            if (!_isChinese || tooltip == null)
                return;
            
            _translationManager.TranslateToolTip(tooltip);
        }

        /// <summary>
        /// 翻译菜单项集合
        /// </summary>
        public void TranslateMenuItems(ToolStripItemCollection items)
        {
            if (!_isChinese || items == null)
                return;
            
            _translationManager.TranslateMenuItems(items);
        }

        // 从服务器同步翻译
        public async Task<bool> SyncServerTranslationsAsync()
        {
            return await _translationManager.SyncServerTranslationsAsync();
        }

        // 认证相关方法
        public async Task<CoreUserAuthResult> LoginAsync(string username, string password)
        {
            // The heartbeat is started only after a successful login; a failed attempt leaves it
            // as it was.
            var result = await _authService.LoginAsync(username, password);
            if (result.Success)
            {
                // 登录成功后启动心跳
                _heartbeatService.Start();
            }
            return result;
        }

        public void Logout()
        {
            // 登出时停止心跳
            _heartbeatService.Stop();
            _authService.Logout();
        }

        public string GetVipStatusText()
        {
            return _authService.GetVipStatusText();
        }

        public bool IsAdmin()
        {
            return _authService.IsAdmin();
        }

        public async Task<bool> RefreshUserInfoAsync()
        {
            return await _authService.RefreshUserInfoAsync();
        }

        // 自动更新相关方法
        public async Task<bool> CheckForUpdatesAsync()
        {
            // Delegates to the update service and returns its result unchanged.
            return await _updateService.CheckForUpdatesAsync();
        }
    }
}
