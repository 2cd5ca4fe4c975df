using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Ribbon;
using Grasshopper.Kernel;
using GHChinese;
using GHChinese.Patches;
using HarmonyLib;
using Rhino;

// 插件启动与汉化入口：PriorityLoad、ApplyTranslation、统一定时器、工具栏按钮及辅助方法
public partial class GHChineseMenu : GH_AssemblyPriority
{
    // =================================================================
    // 启动
    // =================================================================
    public override GH_LoadingInstruction PriorityLoad()
    {
        try
        {
            // This is set first because the static helpers reach the plugin through instance.
            instance = this;

            // 应用Harmony补丁（只应用一次）
            ApplyHarmonyPatches();

            // 监听文档与画布创建事件，编辑器就绪后创建菜单和工具栏
            Instances.DocumentServer.DocumentAdded += OnDocumentAdded;
            Instances.CanvasCreated += OnCanvasCreated;

            // 异步检查更新，不阻塞加载
            updateCheckTask = Task.Run(() => CheckForUpdatesAtStartAsync());
        }
        catch (Exception ex)
        {
            // Errors are only logged, and loading always proceeds so Grasshopper still starts.
            HandleException(ex, "PriorityLoad", false);
        }
        return GH_LoadingInstruction.Proceed;
    }

    private void OnDocumentAdded(GH_DocumentServer server, GH_Document document)
    {
        // 如果画布已经存在，直接创建菜单
        if (Instances.DocumentEditor != null)
        {
            // This covers documents added after the canvas already exists.
            OnCanvasCreated(Instances.ActiveCanvas);
        }
    }

    private void OnCanvasCreated(GH_Canvas canvas)
    {
        try
        {
            GH_DocumentEditor editor = Instances.DocumentEditor;
            if (editor == null || isMenuCreated) return;

            // 确保在UI线程中执行（窗口句柄尚未创建时，创建后再执行）
            Action create = () => editor.BeginInvoke(new Action(() => CreateMenuAndToolbar(editor)));
            if (editor.IsHandleCreated)
                create();
            else
                editor.HandleCreated += (s, e) => create();
        }
        catch (Exception ex)
        {
            HandleException(ex, "OnCanvasCreated", false);
        }
    }

    // 创建菜单与工具栏按钮（只创建一次），更新检查完成后自动登录
    private void CreateMenuAndToolbar(GH_DocumentEditor editor)
    {
        // Both DocumentAdded and CanvasCreated can queue a call before the first one runs, because
        // isMenuCreated is only set here. This check is what keeps the menu and toolbar single.
        if (isMenuCreated) return;
        // This is set before the try so a failure partway through does not rebuild menus on the
        // next document or canvas event.
        isMenuCreated = true;

        try
        {
            if (editor.MainMenuStrip != null)
            {
                CreatePluginMenu(editor.MainMenuStrip);
            }
            AddRefreshToolbarButton(editor); // 其中调用 AddTranslationModeButtons
            UpdateToolbarButtonsState();
            StartUnifiedTimer();
        }
        catch (Exception ex)
        {
            HandleException(ex, "CreateMenuAndToolbar", false);
        }

        // The continuation runs however the update task ends, and only after it ends, so
        // AutoLoginAsync always sees the final hasImportantUpdate. It runs on a pool thread, so
        // BeginInvoke moves the login back to the editor's UI thread.
        updateCheckTask.ContinueWith(_ => editor.BeginInvoke(new Action(() => { _ = AutoLoginAsync(); })));
    }

    // 自动登录：有自动登录设置时显示登录窗口，不阻塞插件加载
    private async Task AutoLoginAsync()
    {
        try
        {
            // 有重要更新或检测失败时插件已锁定，不自动登录
            if (hasImportantUpdate || authService.IsLoggedIn || !LoginForm.HasAutoLoginSettings()) return;

            await ShowAutoLoginDialog();
            UpdateToolbarButtonsState();
        }
        catch (Exception ex)
        {
            HandleException(ex, "AutoLogin", false);
        }
    }

    // 通过核心模块检查更新，设置 hasImportantUpdate / isUpdateCheckFailed 并通知菜单
    private static async Task CheckForUpdatesAtStartAsync()
    {
        UpdateCheckResult result;
        try
        {
            // 核心返回 true 表示可以继续使用，false 表示有重要更新
            bool canUse = await CoreEncryptor.InvokeCoreMethod<Task<bool>>("GHChinese.Core.CoreUpdateService", "CheckForUpdatesAsync");
            result = canUse ? UpdateCheckResult.NoUpdate : UpdateCheckResult.ForceUpdate;
        }
        catch (Exception ex)
        {
            Logger.LogError("更新检查失败", ex);
            result = UpdateCheckResult.CheckFailed;
        }

        // 重要更新与检测失败（断网等）都锁定插件，菜单据 isUpdateCheckFailed 显示不同提示
        lastUpdateCheckTime = DateTime.Now;
        isUpdateCheckFailed = result == UpdateCheckResult.CheckFailed;
        // A failed check locks the plugin just like a forced update. Only isUpdateCheckFailed
        // tells the two apart.
        hasImportantUpdate = result == UpdateCheckResult.ForceUpdate || isUpdateCheckFailed;
        Logger.LogInfo("更新检查结果: " + result);
        // This is raised from a thread-pool thread, not the UI thread, so handlers that touch
        // controls must marshal.
        UpdateService.RaiseForceUpdateChanged(hasImportantUpdate);
    }

    // 应用程序集中的 [HarmonyPatch] 类；方法上各自声明目标的补丁逐个应用，
    // 无法应用的补丁只记录，不影响其他补丁和启动
    private static void ApplyHarmonyPatches()
    {
        if (isPatched) return;
        // This is set before patching, so a failed patch is never retried on a later call.
        isPatched = true;

        var harmony = new Harmony("com.ghchinese.patches");
        foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(GHChineseMenu).Assembly).Where(t => t.IsDefined(typeof(HarmonyPatch), false)))
        {
            var patchMethods = AccessTools.GetDeclaredMethods(type).Where(m => m.IsDefined(typeof(HarmonyPatch), false)).ToList();
            // Classes whose methods carry no [HarmonyPatch] go through Harmony's class processor.
            // Classes that have them are patched per method and skip the class processor.
            if (patchMethods.Count == 0)
            {
                TryApplyPatch(type.Name, () => harmony.CreateClassProcessor(type).Patch());
            }
            foreach (var method in patchMethods)
            {
                TryApplyPatch($"{type.Name}.{method.Name}", () =>
                {
                    HarmonyMethod target = HarmonyMethodExtensions.GetMergedFromMethod(method);
                    var patch = new HarmonyMethod(method);
                    bool isPrefix = method.IsDefined(typeof(HarmonyPrefix), false);
                    // Any patch method without [HarmonyPrefix] is applied as a postfix. The target
                    // comes from the method's merged [HarmonyPatch] attributes.
                    harmony.Patch(AccessTools.Method(target.declaringType, target.methodName, target.argumentTypes), isPrefix ? patch : null, isPrefix ? null : patch);
                });
            }
        }
    }

    private static void TryApplyPatch(string name, Action apply)
    {
        try
        {
            apply();
        }
        catch (Exception ex)
        {
            WriteLog($"补丁 {name} 未能应用: {ex.Message}");
            RhinoApp.WriteLine($"GHChinese: 补丁 {name} 未能应用: {ex.Message}");
        }
    }

    // =================================================================
    // 汉化与还原
    // =================================================================
    private static void ApplyTranslation(bool toChinese)
    {
        try
        {
            // 词库未加载时先加载
            if (translations == null)
            {
                instance?.LoadTranslations();
            }
            // This is checked again because LoadTranslations can leave it null, or instance may be
            // null.
            if (translations == null)
            {
                WriteLog("词库未加载，无法应用汉化");
                // Even without a dictionary, switching to English still turns the name and
                // description patch off.
                if (!toChinese) TranslationPatch.DisableTranslation();
                return;
            }

            GH_DocumentEditor editor = Instances.DocumentEditor;

            // Ribbon标签页与面板
            GH_Ribbon ribbon = editor?.Controls.OfType<GH_Ribbon>().FirstOrDefault();
            if (ribbon != null)
            {
                TranslateRibbonTabs(ribbon, toChinese);
            }

            // 画布文档中的组件及其参数
            foreach (GH_Document doc in Instances.DocumentServer)
            {
                // The objects are copied to a list so changes to the document during translation
                // do not break the enumeration.
                foreach (IGH_DocumentObject obj in doc.Objects.ToList())
                {
                    if (toChinese)
                        TranslateComponent(obj, true);
                    else
                        RestoreComponent(obj);
                }
            }

            // 菜单栏、工具栏及其工具提示
            if (editor != null)
            {
                instance?.RecursiveApplyToToolStrips(editor, toChinese);
                if (toChinese)
                {
                    TranslateMenuTooltips();
                }
                else
                {
                    if (editor.MainMenuStrip != null) TranslateMenuStripTooltips(editor.MainMenuStrip, false);
                    foreach (ToolStrip toolStrip in editor.Controls.OfType<ToolStrip>())
                    {
                        TranslateToolStripItemCollectionTooltips(toolStrip.Items, false);
                    }
                }
            }

            // 组件名称与描述补丁
            if (toChinese)
                TranslationPatch.EnableTranslation(translations, isBilingual);
            else
                TranslationPatch.DisableTranslation();

            Instances.ActiveCanvas?.Refresh();
            instance?.UpdateToolbarButtonsState(); // 菜单切换模式后工具栏按钮跟着显示当前模式
        }
        catch (Exception ex)
        {
            HandleException(ex, "ApplyTranslation", false);
        }
    }

    private static void ForceRefreshAllComponents()
    {
        TranslationPatch.ForceRefreshAllComponents();
    }

    // 翻译画布上新加入（尚未翻译）的组件
    private static void CheckAndTranslateComponents()
    {
        try
        {
            if (!isChinese || translations == null) return;

            GH_Document doc = Instances.ActiveCanvas?.Document;
            if (doc == null) return;

            bool translated = false;
            foreach (IGH_DocumentObject obj in doc.Objects.ToList())
            {
                // Presence in originalTexts marks an object as translated. Objects that
                // TranslateComponent leaves unrecorded are retried on every check, about once a
                // second.
                if (originalTexts.ContainsKey(obj)) continue;
                TranslateComponent(obj, true);
                translated |= originalTexts.ContainsKey(obj);
            }
            if (translated)
            {
                Instances.ActiveCanvas.Invalidate();
            }
        }
        catch (Exception ex)
        {
            HandleException(ex, "CheckAndTranslateComponents", false);
        }
    }

    // 统一定时器：汉化模式下处理之后出现的窗口、菜单、工具提示与画布新组件
    private static void StartUnifiedTimer()
    {
        if (unifiedTimer != null) return;
        // Ticks come every 500 ms. The component check (1000 ms) therefore runs at most every
        // other tick, and each form is handled at most every fourth tick.
        unifiedTimer = new System.Windows.Forms.Timer { Interval = 500 };
        unifiedTimer.Tick += (s, e) => UnifiedTimerTick();
        unifiedTimer.Start();
    }

    private static void UnifiedTimerTick()
    {
        // The timer keeps ticking in English mode; this returns immediately then.
        if (!isChinese || translations == null || instance == null) return;

        try
        {
            DateTime now = DateTime.Now;

            // 画布新组件：每秒检查一次
            if ((now - lastComponentCheck).TotalMilliseconds >= 1000)
            {
                lastComponentCheck = now;
                CheckAndTranslateComponents();
            }

            // 右键菜单与组件库下拉菜单显示时间短，每次都处理
            instance.ForceTranslateContextMenus();
            TranslateComponentLibraryDropdowns();

            // 窗口：每个窗口每2秒最多处理一次
            bool windowDue = false;
            // A form is due if it is visible and was not handled in the last 2 seconds. One due
            // form is enough to run all window-level passes below over every window.
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                if (!form.Visible) continue;
                if (lastTranslateTime.TryGetValue(form, out DateTime last) && (now - last).TotalSeconds < 2) continue;
                lastTranslateTime[form] = now;
                windowDue = true;
            }
            // Closed forms are dropped so the dictionary does not keep disposed forms as keys.
            foreach (Form closed in lastTranslateTime.Keys.Where(f => f.IsDisposed).ToList())
            {
                lastTranslateTime.Remove(closed);
            }

            if (windowDue)
            {
                TranslateGrasshopperDropdowns();
                instance.ForceTranslateAllVisibleMenus();
                InterceptAllTooltipForms();
                instance.InterceptGrasshopperTooltips();
                ForceTranslateComponentLibraryGroups();
            }
        }
        catch (Exception ex)
        {
            HandleException(ex, "UnifiedTimer", false);
        }
    }

    // 属性网格由核心模块翻译
    private static void TranslatePropertyGrid(PropertyGrid grid)
    {
        try
        {
            // The dictionary is reloaded with the current bilingual flag on every property grid
            // translation.
            CoreEncryptor.InvokeCoreMethod<object>("GHChinese.Core.CoreTranslationManager", "LoadTranslations", isBilingual);
            CoreEncryptor.InvokeCoreMethod<object>("GHChinese.Core.CoreTranslationManager", "TranslatePropertyGrid", grid);
        }
        catch (Exception ex)
        {
            HandleException(ex, "TranslatePropertyGrid", false);
        }
    }

    // =================================================================
    // 查询
    // =================================================================
    internal static bool IsChinese => isChinese;

    internal static bool IsBilingual => isBilingual;

    internal static bool TryGetTranslation(string text, out string translation)
    {
        translation = FindPartialTranslation(text);
        return translation != null;
    }

    // 从显示文本取回原始英文：先按显示格式提取，再按词库反查
    internal static bool TryGetOriginalEnglish(string translatedText, out string original)
    {
        original = TranslationPatch.ExtractOriginalEnglishName(translatedText);
        // Extraction returned the text unchanged, so reverse lookup is tried by value. If several
        // English keys share one translation, the first found wins. With no match the key is null
        // and the method returns false.
        if (original == translatedText && translations != null)
        {
            original = translations.FirstOrDefault(kv => kv.Value == translatedText).Key;
        }
        // A result equal to the input counts as not found.
        return !string.IsNullOrEmpty(original) && original != translatedText;
    }

    private static bool IsCoreServiceAvailable()
    {
        return DictionaryManagementForm.IsCoreServiceAvailable();
    }

    // =================================================================
    // 工具栏按钮
    // =================================================================
    private void AddTranslationModeButtons(ToolStrip toolStrip, string pluginFolder)
    {
        loginButton = AddToolbarButton(toolStrip, pluginFolder, "GHChineseLoginButton", "登录", "login.png", async (s, e) => await LoginAsync());
        chineseModeButton = AddToolbarButton(toolStrip, pluginFolder, "GHChineseChineseButton", "纯中文", "chinese.png", async (s, e) => await SwitchModeFromToolbar(enableMenu));
        // The bilingual entry is found by the "双语汉化" text prefix among enableMenu's siblings. If
        // it is not found, the click does nothing beyond the login check.
        bilingualModeButton = AddToolbarButton(toolStrip, pluginFolder, "GHChineseBilingualButton", "双语", "bilingual.png",
            async (s, e) => await SwitchModeFromToolbar(enableMenu?.Owner?.Items.OfType<ToolStripMenuItem>().FirstOrDefault(i => i.Text.StartsWith("双语汉化"))));
        englishModeButton = AddToolbarButton(toolStrip, pluginFolder, "GHChineseEnglishButton", "英文", "english.png", (s, e) => { SwitchToEnglishMode(); UpdateToolbarButtonsState(); });
    }

    private static ToolStripButton AddToolbarButton(ToolStrip toolStrip, string pluginFolder, string name, string text, string iconFile, EventHandler onClick)
    {
        // Buttons show text unless their icon file exists.
        var button = new ToolStripButton(text) { Name = name, ToolTipText = text, DisplayStyle = ToolStripItemDisplayStyle.Text };
        // A null folder gives a path relative to the working directory.
        string iconPath = Path.Combine(pluginFolder ?? "", "image", iconFile);
        if (File.Exists(iconPath))
        {
            // GDI+ keeps the icon file open while the Image is alive.
            button.Image = Image.FromFile(iconPath);
            button.DisplayStyle = ToolStripItemDisplayStyle.Image;
        }
        button.Click += onClick;
        toolStrip.Items.Add(button);
        return button;
    }

    // 纯中文/双语按钮：未登录时先登录，否则执行对应菜单项
    private async Task SwitchModeFromToolbar(ToolStripMenuItem menuItem)
    {
        if (!authService.IsLoggedIn)
        {
            await ShowLoginFormAsync();
            return;
        }
        menuItem?.PerformClick();
        UpdateToolbarButtonsState();
    }

    private void UpdateToolbarButtonsState()
    {
        try
        {
            if (authService.IsLoggedIn)
            {
                // The token is cached so logout can still send it after CurrentUser has been
                // cleared.
                sessionToken = authService.CurrentUser?.token;
            }
            // All four buttons are created together, so checking one is enough. Before the toolbar
            // exists only the token is refreshed.
            if (chineseModeButton == null) return;

            // 有重要更新或检测失败时全部禁用
            bool usable = !hasImportantUpdate;
            loginButton.Enabled = usable && !authService.IsLoggedIn;
            loginButton.Text = authService.IsLoggedIn ? "已登录" : "登录";
            chineseModeButton.Enabled = usable;
            bilingualModeButton.Enabled = usable;
            englishModeButton.Enabled = usable;
            chineseModeButton.Checked = isChinese && !isBilingual;
            bilingualModeButton.Checked = isChinese && isBilingual;
            englishModeButton.Checked = !isChinese;
        }
        catch (Exception ex)
        {
            HandleException(ex, "UpdateToolbarButtonsState", false);
        }
    }

    // =================================================================
    // 服务器注销
    // =================================================================
    private async Task CallUserLogoutApi()
    {
        string token = authService.CurrentUser?.token ?? sessionToken;
        // The token is cleared before the request, so a logout is sent at most once per token.
        // Errors from PostAsync reach the caller.
        sessionToken = null;
        if (string.IsNullOrEmpty(token)) return;

        using (var client = new HttpClient())
        {
            client.Timeout = TimeSpan.FromSeconds(10);
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
            var content = new StringContent("{}", Encoding.UTF8, "application/json");
            var response = await client.PostAsync(ServerSettings.Resolve("https://www.plugin-service.example/api/user-verify-api.php?act=logout"), content);
            WriteLog($"服务器注销: {(int)response.StatusCode}");
        }
    }

    // =================================================================
    // 日志与异常
    // =================================================================
    private static void WriteLog(string message)
    {
        // With logging off, HandleException calls that pass false leave no record.
        if (enableLogging)
        {
            Logger.Log(message);
        }
    }

    private static void HandleException(Exception ex, string context, bool showMessage)
    {
        WriteLog($"{context} 出错: {ex}");
        if (showMessage)
        {
            MessageBox.Show($"{context} 出错: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static void SafeExecute(Action action, string context, bool logErrors)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            // With logErrors false, failures are swallowed without any trace.
            if (logErrors) HandleException(ex, context, false);
        }
    }

    // =================================================================
    // 窗口与菜单查找
    // =================================================================
    private static List<IntPtr> GetTopLevelWindows()
    {
        var windows = new List<IntPtr>();
        // Returning true keeps EnumWindows going over every top-level window.
        NativeMethods.EnumWindows((hWnd, lParam) => { windows.Add(hWnd); return true; }, IntPtr.Zero);
        return windows;
    }

    private static string GetClassName(IntPtr hWnd)
    {
        // Class names longer than the buffer are cut off.
        var className = new StringBuilder(256);
        NativeMethods.GetClassName(hWnd, className, className.Capacity);
        return className.ToString();
    }

    private static string GetWindowText(IntPtr hWnd)
    {
        // Window text longer than 1024 characters is cut off.
        var text = new StringBuilder(1024);
        NativeMethods.GetWindowText(hWnd, text, text.Capacity);
        return text.ToString();
    }

    private static void SetWindowText(IntPtr hWnd, string text)
    {
        NativeMethods.SetWindowText(hWnd, text);
    }

    // 按整词（前后不是字母）判断窗口类名和窗口文本（Win32工具提示类名为 tooltips_class32），Multiplication 之类的长词不算
    private static bool IsTooltipWindow(string className, string windowText)
    {
        string name = className?.ToLower() ?? "";
        string text = windowText?.ToLower() ?? "";
        // Both strings are lowercased first, so matching ignores case. Only the class name also
        // accepts balloon and popup. For example, "tooltips_class32" matches because "_" is not a
        // letter.
        return System.Text.RegularExpressions.Regex.IsMatch(name, "(?<![a-z])(tooltip|tip|hint|balloon|popup)s?(?![a-z])")
            || System.Text.RegularExpressions.Regex.IsMatch(text, "(?<![a-z])(tooltip|tip|hint)s?(?![a-z])");
    }

    // 查找所有ContextMenuStrip（不论是否可见）
    private List<ContextMenuStrip> FindContextMenus(Control control)
    {
        var result = new List<ContextMenuStrip>();
        if (control is ContextMenuStrip contextMenu)
        {
            result.Add(contextMenu);
        }
        // A menu shared by several controls appears once per control; duplicates are kept.
        if (control.ContextMenuStrip != null)
        {
            result.Add(control.ContextMenuStrip);
        }
        foreach (Control child in control.Controls)
        {
            result.AddRange(FindContextMenus(child));
        }
        return result;
    }

    private List<ToolStripDropDown> FindDropDowns(Control control)
    {
        return FindAllDropDowns(control);
    }
}
