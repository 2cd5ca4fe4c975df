/*
 * Loads a core assembly through CoreEncryptor while Grasshopper is starting, then reaches that
 * core only by reflective calls on the type name "GHChinese.Core.GHChineseCore". When the first
 * document is added, it hooks canvas creation and, on the UI thread, builds a "GHChinese" menu in
 * the editor's main menu strip, reads the login state and, if a user is logged in, turns
 * translation on. Static flags isChinese, isBilingual and needsUpdate hold the translation and
 * lock state, and the instance menu fields show that state. Those fields stay null until
 * CreatePluginMenu runs. A background check started during load can set needsUpdate, and the
 * enable item is then locked whether the menu is built before or after that result arrives.
 */
using System;
using System.Net.Http;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Rhino;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Ribbon;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Grasshopper;

namespace GHChinese
{
    /// <summary>
    /// Grasshopper calls PriorityLoad on GH_AssemblyPriority subclasses before ordinary components
    /// load, so the document hook is in place before any document exists.
    /// </summary>
    public class GHChineseLoader : GH_AssemblyPriority
    {
        /// <summary>
        /// Static, so the guard in OnDocumentAdded lets the canvas hook and menu be set up once per
        /// process; every later document returns early.
        /// </summary>
        private static bool isInitialized = false;
        private static bool isChinese = false;
        private static bool isBilingual = false;
        /// <summary>
        /// Nothing in this class sets it back to false, so once the lock is on,
        /// EnableChineseInternal stays a no-op for the rest of the session.
        /// </summary>
        private static bool needsUpdate = false; // 重要更新：菜单晚于检查结果创建时也要锁定

        // 菜单项
        private ToolStripMenuItem loginStatusMenu;
        /// <summary>
        /// Null until CreatePluginMenu runs. UpdateLoginMenuState has no try block of its own, so
        /// it relies on its callers to catch the NullReferenceException that occurs if it runs
        /// before the menu exists.
        /// </summary>
        private ToolStripMenuItem loginMenu;
        private ToolStripMenuItem userInfoMenu;
        private ToolStripMenuItem logoutMenu;
        private ToolStripMenuItem enableMenu;
        private ToolStripMenuItem bilingualMenu;
        private ToolStripMenuItem enableLogMenu;
        private ToolStripMenuItem disableLogMenu;
        private ToolStripMenuItem openLogMenu;

        /// <summary>
        /// Returns Proceed on every path, including core load failure and exceptions, so
        /// Grasshopper keeps loading; the document hook and update check are only installed after a
        /// successful core load.
        /// </summary>
        public override GH_LoadingInstruction PriorityLoad()
        {
            try
            {
                // 加载核心程序集
                if (!CoreEncryptor.Instance.LoadEncryptedCoreAssembly())
                {
                    // Returning here skips the DocumentAdded subscription, so the plugin menu is
                    // never created in this session.
                    RhinoApp.WriteLine("加载GHChinese核心库失败");
                    return GH_LoadingInstruction.Proceed;
                }

                // 监听文档创建事件
                Instances.DocumentServer.DocumentAdded += OnDocumentAdded;
                
                // 异步检查更新
                _ = Task.Run(async () =>
                {
                    // Runs on a thread-pool thread. Any exception, including an
                    // InvalidCastException if the core returns something other than a bool, is
                    // swallowed and leaves needsUpdate false.
                    try 
                    {
                        // 使用反射调用核心库方法
                        bool hasUpdate = (bool)CoreEncryptor.Instance.InvokeMethod(
                            "GHChinese.Core.GHChineseCore", "CheckForUpdatesAsync");
                            
                        // needsUpdate is set before the UI post, so if CreatePluginMenu runs later
                        // it reads the flag and applies the same lock itself.
                        if (!hasUpdate)
                        {
                            isChinese = false;
                            needsUpdate = true;
                            if (Instances.DocumentEditor != null)
                            {
                                // BeginInvoke moves the menu change onto the editor's UI thread,
                                // because WinForms controls must be changed on the thread that
                                // created them. The null check covers a result that arrives before
                                // the menu is built.
                                Instances.DocumentEditor.BeginInvoke(new Action(() =>
                                {
                                    if (enableMenu != null)
                                    {
                                        enableMenu.Enabled = false;
                                        enableMenu.Text = "启用汉化 (需要更新)";
                                    }
                                }));
                            }
                        }
                    }
                    catch (Exception) { }
                });

                return GH_LoadingInstruction.Proceed;
            }
            catch (Exception)
            {
                return GH_LoadingInstruction.Proceed;
            }
        }

        /// <summary>
        /// Handler for DocumentServer.DocumentAdded; only the first call does any work because of
        /// isInitialized.
        /// </summary>
        private void OnDocumentAdded(GH_DocumentServer server, GH_Document document)
        {
            try
            {
                if (isInitialized) return;
                
                isInitialized = true;
                // Subscribes for canvases created later. If the editor already exists, the canvas
                // event may have fired already, so the handler is called directly with the active
                // canvas.
                Instances.CanvasCreated += OnCanvasCreated;

                // 如果画布已经存在，手动添加菜单
                if (Instances.DocumentEditor != null)
                {
                    OnCanvasCreated(Instances.ActiveCanvas);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The canvas argument is not used; all work goes through Instances.DocumentEditor, posted
        /// to its UI thread.
        /// </summary>
        private void OnCanvasCreated(GH_Canvas canvas)
        {
            try
            {
                if (Instances.DocumentEditor == null) return;

                // 确保在UI线程中执行
                Instances.DocumentEditor.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // 获取主菜单
                        var mainMenu = Instances.DocumentEditor.MainMenuStrip;
                        // Without a main menu strip it returns silently, and every menu field
                        // stays null.
                        if (mainMenu == null) return;

                        // 创建插件菜单
                        CreatePluginMenu(mainMenu);

                        // 检查登录状态并更新UI
                        try
                        {
                            // 使用反射调用核心库方法
                            bool isLoggedIn = (bool)CoreEncryptor.Instance.InvokeMethod(
                                "GHChinese.Core.GHChineseCore", "get_IsUserLoggedIn");
                                
                            // Any failure in the reflective call or the cast lands in the empty
                            // catch below, leaving the menu in its logged-out state.
                            UpdateLoginMenuState(isLoggedIn);

                            // 如果用户已登录，默认启用汉化
                            if (isLoggedIn)
                            {
                                // Passes false, so a logged-in start uses Chinese-only mode, not
                                // bilingual; this does nothing while needsUpdate is set.
                                EnableChineseInternal(false);
                            }
                        }
                        catch
                        {
                            // 核心模块可能未加载，忽略错误
                        }
                    }
                    catch (Exception)
                    {
                    }
                }));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Items appear in the order they are added. Starting states are: login visible; user info
        /// and logout hidden; bilingual disabled until translation is enabled; disable-log hidden;
        /// open-log disabled.
        /// </summary>
        private void CreatePluginMenu(MenuStrip mainMenu)
        {
            // 创建主菜单
            var pluginMenu = new ToolStripMenuItem("GHChinese");
            mainMenu.Items.Add(pluginMenu);

            // 用户菜单
            var userMenu = new ToolStripMenuItem("用户");
            pluginMenu.DropDownItems.Add(userMenu);

            // 登录状态显示
            loginStatusMenu = new ToolStripMenuItem("未登录")
            {
                Enabled = false
            };
            userMenu.DropDownItems.Add(loginStatusMenu);
            userMenu.DropDownItems.Add(new ToolStripSeparator());

            // 登录菜单
            loginMenu = new ToolStripMenuItem("登录");
            loginMenu.Click += (sender, e) => ShowLoginDialog();
            userMenu.DropDownItems.Add(loginMenu);

            // 用户信息菜单
            userInfoMenu = new ToolStripMenuItem("用户信息")
            {
                Visible = false
            };
            userInfoMenu.Click += (sender, e) => ShowUserInfoDialog();
            userMenu.DropDownItems.Add(userInfoMenu);

            // 登出菜单
            logoutMenu = new ToolStripMenuItem("登出")
            {
                Visible = false
            };
            logoutMenu.Click += (sender, e) => Logout();
            userMenu.DropDownItems.Add(logoutMenu);

            // 汉化设置菜单
            pluginMenu.DropDownItems.Add(new ToolStripSeparator());
            
            // 启用汉化
            enableMenu = new ToolStripMenuItem("启用汉化");
            enableMenu.Click += (sender, e) => ToggleChinese();
            pluginMenu.DropDownItems.Add(enableMenu);
            // Applies the lock when the background update check finished before the menu was
            // built.
            if (needsUpdate) { enableMenu.Enabled = false; enableMenu.Text = "启用汉化 (需要更新)"; }

            // 启用双语
            bilingualMenu = new ToolStripMenuItem("双语模式")
            {
                Enabled = false
            };
            bilingualMenu.Click += (sender, e) => ToggleBilingual();
            pluginMenu.DropDownItems.Add(bilingualMenu);

            // 恢复英文
            var resetMenu = new ToolStripMenuItem("恢复英文");
            resetMenu.Click += (sender, e) => DisableChinese();
            pluginMenu.DropDownItems.Add(resetMenu);

            // 刷新翻译
            pluginMenu.DropDownItems.Add(new ToolStripSeparator());
            var refreshMenu = new ToolStripMenuItem("刷新界面翻译");
            refreshMenu.Click += (sender, e) => RefreshTranslation();
            pluginMenu.DropDownItems.Add(refreshMenu);

            // 同步词库
            var syncMenu = new ToolStripMenuItem("同步服务器词库");
            syncMenu.Click += (sender, e) => SyncServerDictionary();
            pluginMenu.DropDownItems.Add(syncMenu);

            // 日志菜单
            pluginMenu.DropDownItems.Add(new ToolStripSeparator());
            var logMenu = new ToolStripMenuItem("日志");
            pluginMenu.DropDownItems.Add(logMenu);
            
            enableLogMenu = new ToolStripMenuItem("启用日志");
            enableLogMenu.Click += (sender, e) => EnableLog();
            logMenu.DropDownItems.Add(enableLogMenu);
            
            disableLogMenu = new ToolStripMenuItem("禁用日志")
            {
                Visible = false
            };
            disableLogMenu.Click += (sender, e) => DisableLog();
            logMenu.DropDownItems.Add(disableLogMenu);
            
            openLogMenu = new ToolStripMenuItem("打开日志")
            {
                Enabled = false
            };
            openLogMenu.Click += (sender, e) => OpenLogFile();
            logMenu.DropDownItems.Add(openLogMenu);

            // 关于菜单
            var aboutMenu = new ToolStripMenuItem("关于");
            aboutMenu.Click += (sender, e) => ShowAboutDialog();
            pluginMenu.DropDownItems.Add(aboutMenu);
        }

        /// <summary>
        /// async void, so the try/catch here is the only place its exceptions are handled. The
        /// await resumes on the UI thread through the WinForms synchronization context, so the menu
        /// updates and message boxes that follow run there.
        /// </summary>
        private async void ShowLoginDialog()
        {
            try
            {
                // using var disposes the dialog when the try block ends, after the login result
                // has been handled.
                using var form = new LoginForm();
                if (form.ShowDialog() == DialogResult.OK)
                {
                    string username = form.Username;
                    string password = form.GetPassword();
                    
                    // The core call runs on a thread-pool thread so the UI stays responsive. Its
                    // returned object is read reflectively below.
                    var loginResult = await Task.Run(() => 
                        CoreEncryptor.Instance.InvokeMethod("GHChinese.Core.GHChineseCore", "LoginAsync", username, password));
                        
                    // Success and Message are read reflectively by property name from the core's
                    // result object; a missing property or a wrong type throws, and the catch
                    // reports it.
                    bool success = (bool)CoreEncryptor.Instance.GetPropertyValue(loginResult, "Success");
                    string message = (string)CoreEncryptor.Instance.GetPropertyValue(loginResult, "Message");
                    
                    if (success)
                    {
                        UpdateLoginMenuState(true);
                        EnableChineseInternal(false);
                        MessageBox.Show("登录成功：" + message, "GHChinese", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show("登录失败：" + message, "GHChinese", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("登录异常：" + ex.Message, "GHChinese", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ShowUserInfoDialog()
        {
            try
            {
                // get_CurrentUser is the compiled getter name of a property. A null user shows
                // nothing at all, not even a message.
                var user = CoreEncryptor.Instance.InvokeMethod("GHChinese.Core.GHChineseCore", "get_CurrentUser");
                
                if (user != null)
                {
                    using var form = new UserInfoForm();
                    form.SetUserData(user);
                    form.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("显示用户信息异常：" + ex.Message, "GHChinese", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The core logout runs first; if it throws, the menu and translation state are left
        /// unchanged and only the error box is shown.
        /// </summary>
        private void Logout()
        {
            try
            {
                CoreEncryptor.Instance.InvokeMethod("GHChinese.Core.GHChineseCore", "Logout");
                UpdateLoginMenuState(false);
                DisableChinese();
                MessageBox.Show("已登出", "GHChinese", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("登出异常：" + ex.Message, "GHChinese", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Logged in, the status label reads display name plus VIP text, e.g. "Alice" and "VIP"
        /// give "Alice (VIP)". If either reflective call throws, the label falls back to a generic
        /// logged-in text.
        /// </summary>
        private void UpdateLoginMenuState(bool isLoggedIn)
        {
            if (isLoggedIn)
            {
                loginMenu.Visible = false;
                userInfoMenu.Visible = true;
                logoutMenu.Visible = true;
                
                try
                {
                    string displayName = (string)CoreEncryptor.Instance.InvokeMethod(
                        "GHChinese.Core.GHChineseCore", "get_CurrentDisplayName");
                        
                    string vipStatus = (string)CoreEncryptor.Instance.InvokeMethod(
                        "GHChinese.Core.GHChineseCore", "GetVipStatusText");
                        
                    loginStatusMenu.Text = displayName + " (" + vipStatus + ")";
                }
                catch
                {
                    loginStatusMenu.Text = "已登录";
                }
            }
            else
            {
                loginMenu.Visible = true;
                userInfoMenu.Visible = false;
                logoutMenu.Visible = false;
                loginStatusMenu.Text = "未登录";
            }
        }

        /// <summary>
        /// Driven by isChinese rather than the menu's Checked state; the two stay in step only
        /// because EnableChineseInternal and DisableChinese set both.
        /// </summary>
        private void ToggleChinese()
        {
            if (isChinese)
            {
                DisableChinese();
            }
            else
            {
                EnableChineseInternal(false);
            }
        }

        /// <summary>
        /// Flips the flag and check mark, then EnableChineseInternal sets both again from its
        /// argument and re-applies translation in the new mode.
        /// </summary>
        private void ToggleBilingual()
        {
            if (isBilingual)
            {
                isBilingual = false;
                bilingualMenu.Checked = false;
                EnableChineseInternal(false);
            }
            else
            {
                isBilingual = true;
                bilingualMenu.Checked = true;
                EnableChineseInternal(true);
            }
        }

        /// <summary>
        /// Flags and menu are updated before the core call. If the core throws, the empty catch
        /// leaves the menu showing translation as enabled and skips ApplyTranslation.
        /// </summary>
        private void EnableChineseInternal(bool bilingual)
        {
            if (needsUpdate) return; // 重要更新：锁定期间不启用汉化
            try
            {
                isChinese = true;
                isBilingual = bilingual;
                
                // 更新菜单状态
                enableMenu.Text = "禁用汉化";
                enableMenu.Checked = true;
                bilingualMenu.Enabled = true;
                bilingualMenu.Checked = bilingual;

                // 调用核心库启用汉化
                CoreEncryptor.Instance.InvokeMethod("GHChinese.Core.GHChineseCore", "EnableChinese", bilingual);
                
                // 应用翻译到菜单
                ApplyTranslation();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Flags are reset first. If the core DisableChinese call throws, RefreshUI is skipped, but
        /// the menu already shows English.
        /// </summary>
        private void DisableChinese()
        {
            try
            {
                isChinese = false;
                isBilingual = false;
                
                // 更新菜单状态
                enableMenu.Text = "启用汉化";
                enableMenu.Checked = false;
                bilingualMenu.Enabled = false;
                bilingualMenu.Checked = false;

                // 调用核心库禁用汉化
                CoreEncryptor.Instance.InvokeMethod("GHChinese.Core.GHChineseCore", "DisableChinese");
                
                // 重新加载英文菜单
                RefreshUI();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Assumes the ribbon is the editor's first child control. With no controls the indexer
        /// throws and the whole method, RefreshUI included, is skipped. A first control that is not
        /// a GH_Ribbon only skips translation, and the refresh still runs.
        /// </summary>
        private void ApplyTranslation()
        {
            try
            {
                // 获取Grasshopper的Ribbon
                var ribbon = Instances.DocumentEditor?.Controls?[0] as GH_Ribbon;
                if (ribbon != null)
                {
                    // 通过核心库翻译
                    CoreEncryptor.Instance.InvokeMethod("GHChinese.Core.GHChineseCore", "TranslateRibbon", ribbon);
                }
                
                RefreshUI();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only re-translates when isChinese is true; otherwise it just tells the user to enable
        /// translation first.
        /// </summary>
        private void RefreshTranslation()
        {
            if (isChinese)
            {
                ApplyTranslation();
                MessageBox.Show("已刷新界面翻译", "GHChinese", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("请先启用汉化功能", "GHChinese", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Repaints the editor and active canvas and re-lays out the main menu. It then calls
        /// NewSolution(false) on every document, which starts a new solution without expiring all
        /// objects first, so displayed text can update.
        /// </summary>
        private void RefreshUI()
        {
            try
            {
                // 刷新Grasshopper界面
                if (Instances.DocumentEditor != null)
                {
                    Instances.DocumentEditor.Refresh();
                    if (Instances.ActiveCanvas != null)
                    {
                        Instances.ActiveCanvas.Refresh();
                    }
                    Instances.DocumentEditor.MainMenuStrip?.PerformLayout();

                    // 强制所有文档重新计算
                    foreach (var document in Instances.DocumentServer)
                    {
                        if (document != null)
                        {
                            document.NewSolution(false);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// async void, with the try/catch as its only error handling. The bool cast runs inside
        /// Task.Run, so a non-bool result surfaces as an exception at the await.
        /// </summary>
        private async void SyncServerDictionary()
        {
            try
            {
                var result = await Task.Run(() => 
                    (bool)CoreEncryptor.Instance.InvokeMethod("GHChinese.Core.GHChineseCore", "SyncServerTranslationsAsync"));
                    
                if (result)
                {
                    MessageBox.Show("词库同步成功", "GHChinese", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    if (isChinese)
                    {
                        // Re-applies the current mode so the synced dictionary takes effect
                        // without the user toggling translation.
                        EnableChineseInternal(isBilingual);
                    }
                }
                else
                {
                    MessageBox.Show("词库同步失败", "GHChinese", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("词库同步异常：" + ex.Message, "GHChinese", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Only swaps the visibility of the log menu items and enables "open log"; the Logger
        /// itself is not touched here.
        /// </summary>
        private void EnableLog()
        {
            try
            {
                enableLogMenu.Visible = false;
                disableLogMenu.Visible = true;
                openLogMenu.Enabled = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The "open log" item stays enabled after logging is switched off, so an existing log can
        /// still be opened.
        /// </summary>
        private void DisableLog()
        {
            try
            {
                enableLogMenu.Visible = true;
                disableLogMenu.Visible = false;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Checks that the file exists first, so a missing log gets an information message instead
        /// of a shell error.
        /// </summary>
        private void OpenLogFile()
        {
            try
            {
                if (!System.IO.File.Exists(Logger.LogFilePath))
                {
                    MessageBox.Show("还没有日志记录。", "GHChinese", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // UseShellExecute = true lets the operating system open the file with its
                // associated application; on .NET Core the default is false, and starting a
                // non-executable path then fails.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Logger.LogFilePath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Shows the log path in the error so the user can find the file by hand.
                MessageBox.Show($"打开日志文件失败: {ex.Message}\n文件位置: {Logger.LogFilePath}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ShowAboutDialog()
        {
            try
            {
                // Shown modally; any exception while creating or showing the form is ignored.
                var form = new AboutForm();
                form.ShowDialog();
            }
            catch (Exception)
            {
            }
        }
    }
} 
