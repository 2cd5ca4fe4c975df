using System;
using System.Windows.Forms;
using System.Linq;
using System.Reflection;
using Grasshopper;
using Grasshopper.GUI.Ribbon;
using HarmonyLib;

namespace GHChinese.Patches
{
    /// <summary>
    /// All state is static and shared by the menu actions, the ribbon pass and the settings-window
    /// monitor. The timers are WinForms timers, so their ticks run on the UI thread, where the
    /// controls they change live.
    /// </summary>
    [HarmonyPatch]
    public class RibbonLayoutPatch
    {
        private static Timer _translationTimer;
        private static Timer _settingsMonitorTimer;

        /// <summary>
        /// Private field read and written by reflection. It is null if the field does not exist,
        /// and every tab step checks this, leaving tab titles untouched in that case.
        /// </summary>
        private static readonly FieldInfo NameFullField = typeof(GH_RibbonTab).GetField("m_nameFull", BindingFlags.NonPublic | BindingFlags.Instance);
        private static bool _isPatchApplied = false;
        /// <summary>
        /// English originals used for restoring. Keys are mixed: tab and panel objects by
        /// reference, items by the strings "Name_&lt;hash&gt;" and "Desc_&lt;hash&gt;". Each key
        /// keeps the first value stored and is never overwritten.
        /// </summary>
        private static System.Collections.Generic.Dictionary<object, string> originalRibbonTexts = new System.Collections.Generic.Dictionary<object, string>();
        private static bool _preferencesPatched = false;
        private static int _translationCount = 0;
        /// <summary>
        /// MinValue so the first unforced pass is never throttled.
        /// </summary>
        private static DateTime _lastTranslation = DateTime.MinValue;

        static GH_Ribbon EditorRibbon
        {
            // Single() throws unless the editor holds exactly one ribbon, and OfType drops nulls,
            // so this never returns null. Every caller wraps it in try/catch.
            get { return Instances.DocumentEditor.Controls.OfType<GH_Ribbon>().Single(); }
        }

        public static void ClearOriginalTextsCache()
        {
            try
            {
                originalRibbonTexts.Clear();
            }
            catch (Exception) { }
        }
        
        /// <summary>
        /// _isPatchApplied is set only after the monitor starts without throwing, so a failed start
        /// is retried on the next call.
        /// </summary>
        public static void InitializeRibbonPatch()
        {
            if (_isPatchApplied) return;
            
            try
            {
                ApplyPreferencesPatch();
                _isPatchApplied = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{GetTranslatedText("RibbonLayoutPatch initialization failed")}: {ex.Message}", GetTranslatedText("Error"));
            }
        }

        public static void StartRibbonTranslation()
        {
            if (!_isPatchApplied)
                InitializeRibbonPatch();
                
            try
            {
                var ribbon = EditorRibbon;
                if (ribbon != null && ribbon.Visible)
                {
                    TranslateRibbonComponents(ribbon, true);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{GetTranslatedText("Failed to start RibbonLayoutPatch translation")}: {ex.Message}", GetTranslatedText("Error"));
            }
        }

        public static void ExecuteRibbonTranslation()
        {
            try
            {
                var ribbon = EditorRibbon;
                if (ribbon != null && ribbon.Visible)
                {
                    TranslateRibbonComponents(ribbon, true); // 手动翻译不受两秒节流限制
                }
                
                MessageBox.Show(GetTranslatedText("Manual translation completed!"), GetTranslatedText("Translation Complete"));
            }
            catch (Exception ex)
            {
                MessageBox.Show($"{GetTranslatedText("Manual translation failed")}: {ex.Message}", GetTranslatedText("Error"));
            }
        }
        
        public static void CheckPatchStatus()
        {
            string startedStatus = _isPatchApplied ? GetTranslatedText("Started") : GetTranslatedText("Not Started");
            // A null timer, meaning stopped or never started, reports Stopped.
            string settingsMonitorStatus = _settingsMonitorTimer?.Enabled == true ? GetTranslatedText("Running") : GetTranslatedText("Stopped");
            
            string statusMessage = $"{GetTranslatedText("RibbonLayoutPatch Status")}: {startedStatus}\n" +
                                  $"{GetTranslatedText("Work Mode")}: {GetTranslatedText("Immediate execution mode")}\n" +
                                  $"{GetTranslatedText("Settings Monitor")}: {settingsMonitorStatus}";
            
            MessageBox.Show(statusMessage, GetTranslatedText("Patch Status"));
        }
        
        /// <summary>
        /// The two flags are reset only when a monitor timer existed. The next
        /// StartRibbonTranslation then passes both guards and creates a new monitor.
        /// </summary>
        public static void StopTranslationTimer()
        {
            if (_translationTimer != null)
            {
                _translationTimer.Stop();
                _translationTimer.Dispose();
                _translationTimer = null;
            }
            
            if (_settingsMonitorTimer != null)
            {
                _settingsMonitorTimer.Stop();
                _settingsMonitorTimer.Dispose();
                _settingsMonitorTimer = null;
                _preferencesPatched = false; // 再次开始汉化时重新启动设置窗口监控
                _isPatchApplied = false;
            }
        }
        
        public static void RestoreEnglishDisplay()
        {
            try
            {
                var ribbon = EditorRibbon;
                if (ribbon != null && ribbon.Visible)
                {
                    // This only repaints. It changes no stored text, so translated names stay
                    // until they are restored elsewhere.
                    ribbon.Invalidate();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same restore walk as the English branch of TranslateRibbonComponents. A text counts as
        /// translated if it contains " | " or a CJK ideograph. An empty lookup result leaves the
        /// text as it is.
        /// </summary>
        private static void ForceRestoreToEnglish(GH_Ribbon ribbon)
        {
            try
            {
                foreach (GH_RibbonTab tab in ribbon.Tabs)
                {
                    if (NameFullField != null)
                    {
                        string currentName = NameFullField.GetValue(tab)?.ToString();
                        if (!string.IsNullOrEmpty(currentName))
                        {
                            if (currentName.Contains(" | ") || ContainsChinese(currentName))
                            {
                                string originalName = FindOriginalEnglish(currentName, tab);
                                if (!string.IsNullOrEmpty(originalName))
                                {
                                    NameFullField.SetValue(tab, originalName);
                                }
                            }
                        }
                    }
                    
                    foreach (GH_RibbonPanel panel in tab.Panels)
                    {
                        string panelName = panel.Name;
                        if (!string.IsNullOrEmpty(panelName))
                        {
                            if (panelName.Contains(" | ") || ContainsChinese(panelName))
                            {
                                string originalPanelName = FindOriginalEnglish(panelName, panel);
                                if (!string.IsNullOrEmpty(originalPanelName))
                                {
                                    panel.Name = originalPanelName;
                                }
                            }
                        }
                        
                        foreach (GH_RibbonItem item in panel.AllItems)
                        {
                            if (item?.Proxy?.Desc != null)
                            {
                                string itemName = item.Proxy.Desc.Name;
                                if (!string.IsNullOrEmpty(itemName))
                                {
                                    if (itemName.Contains(" | ") || ContainsChinese(itemName))
                                    {
                                        // This key format must match the one used when caching, or
                                        // the lookup falls through to splitting or the reverse
                                        // dictionary.
                                        string itemKey = $"Name_{item.GetHashCode()}";
                                        string originalItemName = FindOriginalEnglish(itemName, itemKey);
                                        if (!string.IsNullOrEmpty(originalItemName))
                                        {
                                            item.Proxy.Desc.Name = originalItemName;
                                        }
                                    }
                                }
                                
                                string itemDesc = item.Proxy.Desc.Description;
                                if (!string.IsNullOrEmpty(itemDesc))
                                {
                                    if (itemDesc.Contains(" | ") || ContainsChinese(itemDesc))
                                    {
                                        string descKey = $"Desc_{item.GetHashCode()}";
                                        string originalDesc = FindOriginalEnglish(itemDesc, descKey);
                                        if (!string.IsNullOrEmpty(originalDesc))
                                        {
                                            item.Proxy.Desc.Description = originalDesc;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                
                ribbon.Invalidate();
            }
            catch (Exception) { }
        }
        
        /// <summary>
        /// In Chinese mode the ribbon is first put back to English, so the next pass looks up
        /// English source text instead of text that is already translated.
        /// </summary>
        public static void RefreshRibbonTranslation()
        {
            try
            {
                var ribbon = EditorRibbon;
                if (ribbon != null && ribbon.Visible)
                {
                    bool isChinese = GHChineseMenu.IsChinese;
                    
                    if (isChinese)
                    {
                        ForceRestoreToEnglish(ribbon);
                        System.Threading.Thread.Sleep(50);
                        TranslateRibbonComponents(ribbon, true);
                    }
                    else
                    {
                        TranslateRibbonComponents(ribbon, true);
                    }
                }
            }
            catch (Exception) { }
        }

        public static void ApplyPreferencesPatch()
        {
            // Guard so repeated initialisation never starts a second monitor.
            if (_preferencesPatched) return;
            
            try
            {
                StartSettingsWindowMonitor();
                _preferencesPatched = true;
            }
            catch (Exception) { }
        }
        
        // 开启设置窗口监控
        private static void StartSettingsWindowMonitor()
        {
            try
            {
                if (_settingsMonitorTimer != null) return;
                
                _settingsMonitorTimer = new System.Windows.Forms.Timer();
                // Polls every 1000 ms, so a dialog opened between ticks is translated up to a
                // second later. Each tick runs over the same forms again. Already translated text
                // stays as it is unless the dictionary has an entry for it.
                _settingsMonitorTimer.Interval = 1000;
                _settingsMonitorTimer.Tick += (sender, e) =>
                {
                    try
                    {
                        // The language is checked on every tick. Switching to English stops new
                        // dialog translation without stopping the timer, but dialogs already
                        // translated are not restored.
                        if (GHChineseMenu.IsChinese)
                        {
                            CheckAndTranslateNewSettingsWindows();
                        }
                    }
                    catch (Exception) { }
                };
                
                _settingsMonitorTimer.Start();
            }
            catch (Exception) { }
        }
        
        // 检查并翻译所有参数设置窗口
        private static void CheckAndTranslateNewSettingsWindows()
        {
            try
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form == null || !form.Visible) continue;
                    
                    // 监控所有可能包含参数的窗口
                    if (ShouldTranslateDialog(form.Text?.ToLower() ?? ""))
                    {
                        TranslateParameterDialog(form);
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Plain substring match, so the keywords must be lower case. A broad entry such as
        /// "options" or "parameters" matches any title containing it, which makes the longer
        /// entries redundant.
        /// </summary>
        private static bool ShouldTranslateDialog(string title)
        {
            var keywords = new[] { 
                // GH1原有设置窗口
                "grasshopper settings", "grasshopper 设置", "mesh parameters", "mesh settings", "网格参数", "网格设置",
                // 通用参数窗口
                "parameters", "参数", "properties", "属性", "options", "选项", "preferences", "首选项",
                // 设置相关
                "settings", "设置", "configuration", "配置",
                // 文档和视图相关
                "document properties", "文档属性", "display settings", "显示设置", "view settings", "视图设置",
                // 渲染相关
                "render settings", "渲染设置"
            };
            return keywords.Any(keyword => title.Contains(keyword));
        }

        /// <summary>
        /// Both conditions are required: the type's assembly name contains "grasshopper", and a
        /// settings marker appears in the type name, the namespace, the Text or the form title. Any
        /// exception, for example a null Text, yields false.
        /// </summary>
        private static bool IsGrasshopperSettingsWindow(Control control)
        {
            if (control == null) return false;
            
            try
            {
                Type controlType = control.GetType();
                string typeName = controlType.Name.ToLower();
                string namespaceName = controlType.Namespace?.ToLower() ?? "";
                
                // 检查程序集
                bool isFromGrasshopper = controlType.Assembly.GetName().Name.ToLower().Contains("grasshopper");
                
                // 检查类型名称和命名空间
                bool isSettingsControl = typeName.Contains("settings") || 
                                       namespaceName.Contains("settings") ||
                                       namespaceName.Contains("settingscontrols") ||
                                       control.Text.ToLower().Contains("grasshopper settings");
                
                // 检查窗口标题
                if (control is Form form)
                {
                    string title = form.Text.ToLower();
                    isSettingsControl = isSettingsControl || 
                                      title.Contains("settings") || 
                                      title.Contains("preferences") ||
                                      title.Contains("首选项");
                }
                
                return isFromGrasshopper && isSettingsControl;
            }
            catch
            {
                return false;
            }
        }

        // 统一的翻译处理函数
        private static void TranslateParameterDialog(Control control)
        {
            if (!GHChineseMenu.IsChinese || control == null) return;
            
            try
            {
                bool isBilingual = GHChineseMenu.IsBilingual;
                
                // The form title is translated here. The recursive pass below starts at the same
                // form and sees the already replaced title.
                if (control is Form form && !string.IsNullOrEmpty(form.Text))
                {
                    string originalTitle = form.Text;
                    string translatedTitle = GetFinalTranslatedText(originalTitle, isBilingual);
                    if (translatedTitle != originalTitle)
                    {
                        form.Text = translatedTitle;
                    }
                }
                
                TranslateControlAndChildren(control, isBilingual);
                
                if (control is Form)
                {
                    // Invalidate(true) includes all child controls. Update then paints at once, so
                    // the new texts appear without waiting for the next paint cycle.
                    control.Invalidate(true);
                    control.Update();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Depth-first walk over the whole control tree. Each control's Text is translated first
        /// and its type-specific contents after. Exceptions in one branch skip the rest of that
        /// branch only.
        /// </summary>
        private static void TranslateControlAndChildren(Control control, bool isBilingual)
        {
            if (control == null) return;
            
            try
            {
                if (!string.IsNullOrEmpty(control.Text))
                {
                    string originalText = control.Text;
                    string translatedText = GetFinalTranslatedText(originalText, isBilingual);
                    if (translatedText != originalText)
                    {
                        control.Text = translatedText;
                    }
                }
                
                // Text has already been replaced above, so the button, label and box branches
                // receive translated text. Only the list, combo and tab branches reach texts that
                // Text does not expose.
                HandleSpecialControlTypes(control, isBilingual);
                
                try
                {
                    // GetField with NonPublic does not return private fields declared in base
                    // classes. The "toolTip" field must be declared on the control's own runtime
                    // type, or tooltips are skipped.
                    var toolTipField = control.GetType().GetField("toolTip", BindingFlags.NonPublic | BindingFlags.Instance);
                    var toolTip = toolTipField?.GetValue(control) as ToolTip;
                    if (toolTip != null)
                    {
                        string toolTipText = toolTip.GetToolTip(control);
                        if (!string.IsNullOrEmpty(toolTipText))
                        {
                            string translatedToolTip = GetFinalTranslatedText(toolTipText, isBilingual);
                            if (translatedToolTip != toolTipText)
                            {
                                toolTip.SetToolTip(control, translatedToolTip);
                            }
                        }
                    }
                }
                catch { }
                
                // Recursion depth equals the nesting depth of the dialog's controls.
                foreach (Control child in control.Controls)
                {
                    TranslateControlAndChildren(child, isBilingual);
                }
            }
            catch (Exception) { }
        }

        private static void HandleSpecialControlTypes(Control control, bool isBilingual)
        {
            try
            {
                if (control is ComboBox comboBox && comboBox.Items.Count > 0)
                {
                    for (int i = 0; i < comboBox.Items.Count; i++)
                    {
                        string itemText = comboBox.Items[i] as string; // 只译文字项；枚举值等对象项换成文字后对话框读回的类型就错了
                        if (!string.IsNullOrEmpty(itemText))
                        {
                            string translatedItem = GetFinalTranslatedText(itemText, isBilingual);
                            if (translatedItem != itemText)
                            {
                                comboBox.Items[i] = translatedItem;
                            }
                        }
                    }
                }
                
                if (control is ListBox listBox && listBox.Items.Count > 0)
                {
                    for (int i = 0; i < listBox.Items.Count; i++)
                    {
                        string itemText = listBox.Items[i] as string;
                        if (!string.IsNullOrEmpty(itemText))
                        {
                            string translatedItem = GetFinalTranslatedText(itemText, isBilingual);
                            if (translatedItem != itemText)
                            {
                                listBox.Items[i] = translatedItem;
                            }
                        }
                    }
                }
                
                if (control is TabControl tabControl && tabControl.TabPages.Count > 0)
                {
                    foreach (TabPage tabPage in tabControl.TabPages)
                    {
                        if (!string.IsNullOrEmpty(tabPage.Text))
                        {
                            string translatedTab = GetFinalTranslatedText(tabPage.Text, isBilingual);
                            if (translatedTab != tabPage.Text)
                            {
                                tabPage.Text = translatedTab;
                            }
                        }
                    }
                }
                
                if (control is GroupBox groupBox && !string.IsNullOrEmpty(groupBox.Text))
                {
                    string originalGroup = groupBox.Text;
                    string translatedGroup = GetFinalTranslatedText(originalGroup, isBilingual);
                    if (translatedGroup != originalGroup)
                    {
                        groupBox.Text = translatedGroup;
                    }
                }
                
                if (control is CheckBox checkBox && !string.IsNullOrEmpty(checkBox.Text))
                {
                    string originalCheck = checkBox.Text;
                    string translatedCheck = GetFinalTranslatedText(originalCheck, isBilingual);
                    if (translatedCheck != originalCheck)
                    {
                        checkBox.Text = translatedCheck;
                    }
                }
                
                if (control is RadioButton radioButton && !string.IsNullOrEmpty(radioButton.Text))
                {
                    string originalRadio = radioButton.Text;
                    string translatedRadio = GetFinalTranslatedText(originalRadio, isBilingual);
                    if (translatedRadio != originalRadio)
                    {
                        radioButton.Text = translatedRadio;
                    }
                }
                
                if (control is Button button && !string.IsNullOrEmpty(button.Text))
                {
                    string originalBtn = button.Text;
                    string translatedBtn = GetFinalTranslatedText(originalBtn, isBilingual);
                    if (translatedBtn != originalBtn)
                    {
                        button.Text = translatedBtn;
                    }
                }
                
                if (control is Label label && !string.IsNullOrEmpty(label.Text))
                {
                    string originalLabel = label.Text;
                    string translatedLabel = GetFinalTranslatedText(originalLabel, isBilingual);
                    if (translatedLabel != originalLabel)
                    {
                        label.Text = translatedLabel;
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Lookup for the plugin's own messages. A missing entry falls back to the English key, so
        /// a message is never empty.
        /// </summary>
        private static string GetTranslatedText(string englishText)
        {
            return GHChineseMenu.TryGetTranslation(englishText, out string translation) ? translation : englishText;
        }
        
        /// <summary>
        /// Example: if the translation of "Settings" is "设置", bilingual mode gives "设置 | Settings"
        /// and Chinese-only mode gives "设置". If the entry itself is "设置 | Settings", bilingual mode
        /// returns it unchanged and Chinese-only mode returns "设置". A text without an entry comes
        /// back unchanged.
        /// </summary>
        private static string GetFinalTranslatedText(string originalText, bool isBilingual)
        {
            if (string.IsNullOrEmpty(originalText)) return originalText;
            
            if (GHChineseMenu.TryGetTranslation(originalText, out string translation))
            {
                if (translation.Contains(" | "))
                {
                    if (isBilingual)
                        return translation;
                    else
                    {
                        // If the split leaves nothing, for example when the translation is only "
                        // | ", the whole translation is returned.
                        string[] parts = translation.Split(new string[] { " | " }, StringSplitOptions.RemoveEmptyEntries);
                        return parts.Length > 0 ? parts[0].Trim() : translation;
                    }
                }
                else
                {
                    return isBilingual ? $"{translation} | {originalText}" : translation;
                }
            }
            
            return originalText;
        }
        
        /// <summary>
        /// Resolution order: the cached original for the key, then a scan when no key is given,
        /// then the last part of a bilingual text, then the text itself if it has no ideograph,
        /// then the reverse dictionary. "" means nothing was found, and callers then keep the
        /// current text. An exception returns the input.
        /// </summary>
        private static string FindOriginalEnglish(string translatedText, object key = null)
        {
            if (string.IsNullOrEmpty(translatedText)) return translatedText;
            
            try
            {
                if (key != null && originalRibbonTexts.ContainsKey(key))
                {
                    return originalRibbonTexts[key];
                }
                
                if (key == null)
                {
                    foreach (var kvp in originalRibbonTexts)
                    {
                        if (kvp.Key.ToString().Contains(translatedText) || translatedText.Contains(kvp.Value))
                        {
                            return kvp.Value;
                        }
                    }
                }
                
                if (translatedText.Contains(" | "))
                {
                    string[] parts = translatedText.Split(new string[] { " | " }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2)
                    {
                        // Bilingual texts are built as "translation | original", so the last
                        // segment is the English. Example: "设置 | Settings" gives "Settings".
                        return parts[parts.Length - 1];
                    }
                }
                
                if (!ContainsChinese(translatedText))
                {
                    return translatedText;
                }
                
                return GHChineseMenu.TryGetOriginalEnglish(translatedText, out string original) ? original : "";
            }
            catch (Exception)
            {
                return translatedText;
            }
        }
        
        private static bool ContainsChinese(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            
            foreach (char c in text)
            {
                // Only U+4E00 to U+9FBB, CJK Unified Ideographs, count. Text made only of Chinese
                // punctuation, kana or Hangul is treated as not Chinese.
                if (c >= 0x4E00 && c <= 0x9FBB)
                    return true;
            }
            return false;
        }
        
        private static string GetDefaultEnglishName(string chineseText, string type)
        {
            return "";
        }
        
        /// <summary>
        /// Without forceUpdate, passes are limited to one per 2 seconds. Every call shown here
        /// passes true.
        /// </summary>
        private static void TranslateRibbonComponents(GH_Ribbon ribbon, bool forceUpdate = false)
        {
            try
            {
                if (!forceUpdate && DateTime.Now - _lastTranslation < TimeSpan.FromSeconds(2))
                    return;
                
                // The timestamp is set before the work, so a pass that throws still counts for the
                // throttle.
                _lastTranslation = DateTime.Now;
                _translationCount++;
                
                bool isChinese = GHChineseMenu.IsChinese;
                bool isBilingual = GHChineseMenu.IsBilingual;
                
                // English mode restores the cached originals in place and returns without
                // translating.
                if (!isChinese)
                {
                    foreach (GH_RibbonTab tab in ribbon.Tabs)
                    {
                        if (NameFullField != null)
                        {
                            string currentName = NameFullField.GetValue(tab)?.ToString();
                            if (!string.IsNullOrEmpty(currentName))
                            {
                                if (currentName.Contains(" | ") || ContainsChinese(currentName))
                                {
                                    string originalName = FindOriginalEnglish(currentName, tab);
                                    if (!string.IsNullOrEmpty(originalName))
                                    {
                                        NameFullField.SetValue(tab, originalName);
                                    }
                                }
                            }
                        }
                        
                        foreach (GH_RibbonPanel panel in tab.Panels)
                        {
                            string panelName = panel.Name;
                            if (!string.IsNullOrEmpty(panelName))
                            {
                                if (panelName.Contains(" | ") || ContainsChinese(panelName))
                                {
                                    string originalPanelName = FindOriginalEnglish(panelName, panel);
                                    if (!string.IsNullOrEmpty(originalPanelName))
                                    {
                                        panel.Name = originalPanelName;
                                    }
                                }
                            }
                            
                            foreach (GH_RibbonItem item in panel.AllItems)
                            {
                                if (item?.Proxy?.Desc != null)
                                {
                                    string itemName = item.Proxy.Desc.Name;
                                    if (!string.IsNullOrEmpty(itemName))
                                    {
                                        if (itemName.Contains(" | ") || ContainsChinese(itemName))
                                        {
                                            string itemKey = $"Name_{item.GetHashCode()}";
                                            string originalItemName = FindOriginalEnglish(itemName, itemKey);
                                            if (!string.IsNullOrEmpty(originalItemName))
                                            {
                                                item.Proxy.Desc.Name = originalItemName;
                                            }
                                        }
                                    }
                                    
                                    string itemDesc = item.Proxy.Desc.Description;
                                    if (!string.IsNullOrEmpty(itemDesc))
                                    {
                                        if (itemDesc.Contains(" | ") || ContainsChinese(itemDesc))
                                        {
                                            string descKey = $"Desc_{item.GetHashCode()}";
                                            string originalDesc = FindOriginalEnglish(itemDesc, descKey);
                                            if (!string.IsNullOrEmpty(originalDesc))
                                            {
                                                item.Proxy.Desc.Description = originalDesc;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    
                    ribbon.Invalidate();
                    return;
                }
                
                foreach (GH_RibbonTab tab in ribbon.Tabs)
                {
                    if (NameFullField != null)
                    {
                        string currentTabName = NameFullField.GetValue(tab)?.ToString();
                        // An original is cached only once per tab and only if it has no ideograph.
                        // A later pass over already translated tabs therefore cannot replace the
                        // stored English.
                        if (!string.IsNullOrEmpty(currentTabName) && !originalRibbonTexts.ContainsKey(tab) && !ContainsChinese(currentTabName))
                        {
                            originalRibbonTexts[tab] = currentTabName;
                        }
                        
                        // The source is the current title. On a second pass without a restore this
                        // is already translated text, which is why RefreshRibbonTranslation
                        // restores English first.
                        NameFullField.SetValue(tab, GetFinalTranslatedText(currentTabName, isBilingual));
                    }
                    
                    foreach (GH_RibbonPanel panel in tab.Panels)
                    {
                        string currentPanelName = panel.Name;
                        if (!string.IsNullOrEmpty(currentPanelName) && !originalRibbonTexts.ContainsKey(panel) && !ContainsChinese(currentPanelName))
                        {
                            originalRibbonTexts[panel] = currentPanelName;
                        }
                        
                        panel.Name = GetFinalTranslatedText(currentPanelName, isBilingual);
                        
                        foreach (GH_RibbonItem item in panel.AllItems)
                        {
                            if (item?.Proxy?.Desc != null)
                            {
                                string originalName = item.Proxy.Desc.Name;
                                // Items are keyed by a hash-code string rather than the object.
                                // The "Name_" and "Desc_" prefixes keep an item's name and
                                // description apart.
                                string itemKey = $"Name_{item.GetHashCode()}";
                                
                                // Unlike tabs and panels, item texts are cached without an
                                // ideograph check. So the first value seen is stored even if it is
                                // already Chinese.
                                if (!string.IsNullOrEmpty(originalName) && !originalRibbonTexts.ContainsKey(itemKey))
                                {
                                    originalRibbonTexts[itemKey] = originalName;
                                }
                                
                                item.Proxy.Desc.Name = GetFinalTranslatedText(originalName, isBilingual);
                                
                                string originalDescription = item.Proxy.Desc.Description;
                                string descKey = $"Desc_{item.GetHashCode()}";
                                if (!string.IsNullOrEmpty(originalDescription) && !originalRibbonTexts.ContainsKey(descKey))
                                {
                                    originalRibbonTexts[descKey] = originalDescription;
                                }
                                
                                item.Proxy.Desc.Description = GetFinalTranslatedText(originalDescription, isBilingual);
                            }
                        }
                    }
                }
                
                // Texts were changed through fields and descriptors. The ribbon shows them only
                // after this repaint.
                ribbon.Invalidate();
            }
            catch (Exception) { }
        }
    }
}
