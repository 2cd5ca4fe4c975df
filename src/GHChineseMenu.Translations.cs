/*
 * Switches Grasshopper's editor UI and canvas objects between English and Chinese text, and loads
 * the dictionary that drives the switch. Translation walks a Windows Forms control tree
 * recursively, covering menu items, tab pages, list, tree, combo and list box items, and
 * Grasshopper components with their parameters. Before overwriting text it usually records the
 * English original in the shared originalTexts map, keyed by the UI object or by a per-field key,
 * so the reverse pass can put it back. The translations dictionary maps English text to display
 * text and is rebuilt from encrypted local storage, legacy JSON files or a server sync. After each
 * rebuild, its values are reshaped to bilingual or Chinese-only form according to isBilingual.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Management;
using System.Threading.Tasks;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.GUI.Canvas.Interaction;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Plugin;
using System.IO;
using Newtonsoft.Json;
using System.Net.Http;
using System.Reflection;
using GHChinese;
using Command = Grasshopper.Plugin.GH_RhinoScriptInterface;

public partial class GHChineseMenu : GH_AssemblyPriority
{
                /// <summary>
                /// Translates (toChinese true) or restores (false) one control and everything
                /// beneath it: first its own Text, then its child controls recursively, then
                /// type-specific item collections. Controls, tab pages, list view items and tree
                /// nodes are restored from originalTexts. Combo and list box items have no saved
                /// original and are restored by searching the dictionary values instead.
                /// </summary>
                private void TranslateControl(Control control, bool toChinese)
            {
                if (control == null) return;
                
                // 只翻译非空文本的控件
                if (!string.IsNullOrEmpty(control.Text))
                {
                    if (toChinese)
                    {
                        // 保存原始文本（如果是第一次翻译）
                        if (!originalTexts.ContainsKey(control))
                        {
                            // The original is stored only on the first Chinese pass, so a second
                            // call keeps the English text instead of recording the already
                            // translated caption. It is stored even when no translation exists, so
                            // restoring such a control just reassigns the same text.
                            originalTexts[control] = control.Text;
                        }
                        
                        // 尝试翻译
                        if (translations.TryGetValue(control.Text.Replace("&", ""), out string translatedText))
                        {
                            // The lookup key has '&' mnemonic markers stripped, so "&File" is
                            // looked up as "File". The translated value replaces the whole
                            // caption, so the mnemonic is not carried over.
                            control.Text = translatedText;
                        }
                    }
                    else
                    {
                        // 还原为英文
                        if (originalTexts.TryGetValue(control, out string originalText))
                        {
                            control.Text = originalText;
                        }
                    }
                }
        
        // 递归处理子控件
        foreach (Control child in control.Controls)
        {
            // Every child gets the same direction flag, so a whole form can be switched with one
            // call on its root control.
            TranslateControl(child, toChinese);
        }

        // 处理菜单项
        if (control is ToolStrip toolStrip)
        {
            // ToolStrip items are not part of Controls, so menus, toolbars and status strips are
            // reached only through ApplyToItems.
            ApplyToItems(toolStrip.Items, toChinese);
        }
        if (control.ContextMenuStrip != null)
        {
            // A control's context menu is not part of the control tree either, so its items are
            // handled here separately.
            ApplyToItems(control.ContextMenuStrip.Items, toChinese);
        }

        // 处理标签页
        if (control is TabControl tabControl)
        {
            // Tab captions use the same save-once, restore-by-object scheme as the control text
            // above, keyed by the TabPage object.
            foreach (TabPage page in tabControl.TabPages)
            {
                if (!string.IsNullOrEmpty(page.Text))
                {
                    if (toChinese)
                    {
                        // 保存原始文本
                        if (!originalTexts.ContainsKey(page))
                        {
                            originalTexts[page] = page.Text;
                        }
                        
                        if (translations.TryGetValue(page.Text.Replace("&", ""), out string translatedText))
                        {
                            page.Text = translatedText;
                        }
                    }
                    else
                    {
                        // 还原为英文
                        if (originalTexts.TryGetValue(page, out string originalText))
                        {
                            page.Text = originalText;
                        }
                    }
                }
            }
        }

        // 处理列表视图
        if (control is ListView listView)
        {
            // Each ListViewItem is its own originalTexts key; only the item's main Text is
            // handled, not its sub-items.
            foreach (ListViewItem item in listView.Items)
            {
                if (!string.IsNullOrEmpty(item.Text))
                {
                    if (toChinese)
                    {
                        // 保存原始文本
                        if (!originalTexts.ContainsKey(item))
                        {
                            originalTexts[item] = item.Text;
                        }
                        
                        if (translations.TryGetValue(item.Text.Replace("&", ""), out string translatedText))
                        {
                            item.Text = translatedText;
                        }
                    }
                    else
                    {
                        // 还原为英文
                        if (originalTexts.TryGetValue(item, out string originalText))
                        {
                            item.Text = originalText;
                        }
                    }
                }
            }
        }
        
                    // 处理树形视图节点
            if (control is TreeView treeView)
            {
                // Tree nodes can nest to any depth, so they go through the recursive
                // TranslateTreeNode.
                TranslateTreeNode(treeView.Nodes, toChinese);
            }
        
        // 处理组合框项
        if (control is ComboBox comboBox)
        {
            // Items are replaced by index, which keeps their position in the list.
            for (int i = 0; i < comboBox.Items.Count; i++)
            {
                // Only string items are touched; items of any other type, and empty strings, are
                // left as they are.
                if (comboBox.Items[i] is string item && !string.IsNullOrEmpty(item))
                {
                    // Combo items get no saved original because they are replaced rather than
                    // renamed. Restoring instead searches translations for an entry whose value
                    // equals the current item.
                    if (toChinese && translations.TryGetValue(item.Replace("&", ""), out string translatedText))
                    {
                        comboBox.Items[i] = translatedText;
                    }
                    else if (!toChinese)
                    {
                        // 反向查找翻译还原为英文
                        string englishText = translations.FirstOrDefault(trans => trans.Value == item).Key;
                        // FirstOrDefault over KeyValuePair yields a default pair whose Key is null
                        // when nothing matches, and the null check then leaves the item unchanged.
                        // With an entry Move -> X, an item "X" becomes "Move"; an item matching no
                        // value stays as it is.
                        if (englishText != null) comboBox.Items[i] = englishText;
                    }
                }
            }
        }
        
        // 处理列表框项
        if (control is ListBox listBox)
        {
            for (int i = 0; i < listBox.Items.Count; i++)
            {
                if (listBox.Items[i] is string item && !string.IsNullOrEmpty(item))
                {
                    // List box items follow the same replace-by-index and reverse-lookup scheme as
                    // the combo box, and each change is logged.
                    if (toChinese)
                    {
                        if (translations.TryGetValue(item.Replace("&", ""), out string translatedText))
                        {
                            listBox.Items[i] = translatedText;
                            WriteLog($"已汉化ListBox项: {item} -> {translatedText}");
                        }
                    }
                    else
                    {
                        // 反向查找翻译还原为英文
                        foreach (var trans in translations)
                        {
                            // When several English keys share one translated value, the first key
                            // in the dictionary's enumeration order is used and the loop stops
                            // there.
                            if (trans.Value == item)
                            {
                                listBox.Items[i] = trans.Key;
                                WriteLog($"已还原ListBox项: {item} -> {trans.Key}");
                                break;
                            }
                        }
                    }
                }
            }
        }
        
        // 处理属性网格
        if (control is PropertyGrid propertyGrid)
        {
            // With no selected object the grid shows no properties, so it is skipped.
            if (propertyGrid.SelectedObject != null)
            {
                TranslatePropertyGrid(propertyGrid);
            }
        }
    }
    
    /// <summary>
    /// Walks a node collection depth first, handling each node's text before its children. The node
    /// object itself is the originalTexts key, with the same save-once rule as controls.
    /// </summary>
    private void TranslateTreeNode(TreeNodeCollection nodes, bool toChinese)
    {
        foreach (TreeNode node in nodes)
        {
            if (!string.IsNullOrEmpty(node.Text))
            {
                if (toChinese)
                {
                    // 保存原始文本
                    if (!originalTexts.ContainsKey(node))
                    {
                        originalTexts[node] = node.Text;
                    }
                    
                    if (translations.TryGetValue(node.Text.Replace("&", ""), out string translatedText))
                    {
                        node.Text = translatedText;
                    }
                }
                else
                {
                    // 还原为英文
                    if (originalTexts.TryGetValue(node, out string originalText))
                    {
                        node.Text = originalText;
                    }
                }
            }
            
            // 递归处理子节点
            if (node.Nodes.Count > 0)
            {
                // Recursion depth equals the depth of the tree; leaves skip the call because of
                // the Count check.
                TranslateTreeNode(node.Nodes, toChinese);
            }
        }
    }
    
                /// <summary>
                /// Translates or restores a canvas object's Name, NickName and Description, then,
                /// for a GH_Component, each of its parameters. The name is stored under the object
                /// itself, while nickname and description use keys from OriginalTextKey, so the
                /// three originals don't overwrite one another in the shared map. Unlike controls,
                /// an original is saved only when a translation is found, and lookups use the text
                /// as is, without stripping '&amp;'.
                /// </summary>
                private static void TranslateComponent(IGH_DocumentObject component, bool toChinese)
            {
                if (component == null) return;

                if (toChinese)
                {
                    if (!string.IsNullOrEmpty(component.Name) && translations.TryGetValue(component.Name, out string translatedName))
                    {
                        // Saving only when absent keeps the first English name if the component is
                        // translated again later.
                        if (!originalTexts.ContainsKey(component))
                        {
                            originalTexts[component] = component.Name;
                        }
                        component.Name = translatedName;
                    }
                    if (!string.IsNullOrEmpty(component.NickName) && translations.TryGetValue(component.NickName, out string translatedNick))
                    {
                        // A separate key per field lets the same component own several entries in
                        // originalTexts.
                        var nickKey = OriginalTextKey(component, "NickName");
                        if (!originalTexts.ContainsKey(nickKey))
                        {
                            originalTexts[nickKey] = component.NickName;
                        }
                        component.NickName = translatedNick;
                    }
                    if (!string.IsNullOrEmpty(component.Description) && translations.TryGetValue(component.Description, out string translatedDesc))
                    {
                        var descKey = OriginalTextKey(component, "Description");
                        if (!originalTexts.ContainsKey(descKey))
                        {
                            originalTexts[descKey] = component.Description;
                        }
                        component.Description = translatedDesc;
                    }
                }
                else
                {
                    // Restoring reads only the saved originals. Fields that had no translation
                    // were never saved, so they keep their current text.
                    if (originalTexts.TryGetValue(component, out string originalName))
                    {
                        component.Name = originalName;
                    }
                    var nickKey = OriginalTextKey(component, "NickName");
                    if (originalTexts.TryGetValue(nickKey, out string originalNick))
                    {
                        component.NickName = originalNick;
                    }
                    var descKey = OriginalTextKey(component, "Description");
                    if (originalTexts.TryGetValue(descKey, out string originalDesc))
                    {
                        component.Description = originalDesc;
                    }
                }

                // Only GH_Component exposes Params here; other document objects get just their own
                // three fields handled.
                if (component is GH_Component ghComp)
                {
                    foreach (var param in ghComp.Params)
                    {
                        TranslateParameter(param, toChinese);
                    }
                }
            }
    
                /// <summary>
                /// Applies the same three-field scheme to one parameter, with every key built by
                /// OriginalTextKey from the parameter. Unlike TranslateComponent, every non-empty
                /// field has its original saved before the lookup, whether or not a translation
                /// exists.
                /// </summary>
                private static void TranslateParameter(IGH_Param param, bool toChinese)
            {
                if (param == null) return;

                if (toChinese)
                {
                    if (!string.IsNullOrEmpty(param.Name))
                    {
                        // 保存原始文本
                        var nameKey = OriginalTextKey(param, "Name");
                        // Saving only when absent keeps the English text from the first pass, even
                        // if the field already shows translated text on a later pass.
                        if (!originalTexts.ContainsKey(nameKey))
                        {
                            originalTexts[nameKey] = param.Name;
                        }
                        
                        if (translations.TryGetValue(param.Name, out string translatedName))
                        {
                            param.Name = translatedName;
                        }
                    }
                    
                    if (!string.IsNullOrEmpty(param.NickName))
                    {
                        // 保存原始昵称
                        var nickKey = OriginalTextKey(param, "NickName");
                        if (!originalTexts.ContainsKey(nickKey))
                        {
                            originalTexts[nickKey] = param.NickName;
                        }
                        
                        if (translations.TryGetValue(param.NickName, out string translatedNick))
                        {
                            param.NickName = translatedNick;
                        }
                    }
                    
                    if (!string.IsNullOrEmpty(param.Description))
                    {
                        // 保存原始描述
                        var descKey = OriginalTextKey(param, "Description");
                        if (!originalTexts.ContainsKey(descKey))
                        {
                            originalTexts[descKey] = param.Description;
                        }
                        
                        if (translations.TryGetValue(param.Description, out string translatedDesc))
                        {
                            param.Description = translatedDesc;
                        }
                    }
                }
                else
                {
                    // 还原为英文
                    var nameKey = OriginalTextKey(param, "Name");
                    // Each field is restored from its own key independently, so a field without a
                    // saved entry keeps its current text.
                    if (originalTexts.TryGetValue(nameKey, out string originalName))
                    {
                        param.Name = originalName;
                    }
                    
                    var nickKey = OriginalTextKey(param, "NickName");
                    if (originalTexts.TryGetValue(nickKey, out string originalNick))
                    {
                        param.NickName = originalNick;
                    }
                    
                    var descKey = OriginalTextKey(param, "Description");
                    if (originalTexts.TryGetValue(descKey, out string originalDesc))
                    {
                        param.Description = originalDesc;
                    }
                }
            }
    
    /// <summary>
    /// Restores a component without using the per-field keys that TranslateComponent writes. The
    /// name comes from the original saved under the component. Nickname and description are found
    /// by searching translations for an entry whose value equals the current text and taking its
    /// key. Parameters are restored by the same reverse lookup through RestoreParameter.
    /// </summary>
    private static void RestoreComponent(IGH_DocumentObject component)
    {
        if (component == null) return;
        
        // 还原名称
        if (originalTexts.TryGetValue(component, out string originalName))
        {
            component.Name = originalName;
        }
        
        // 还原昵称
        foreach (var trans in translations)
        {
            // Each field scan runs over the whole dictionary. The first entry whose value matches
            // wins, and text that matches no value is left unchanged.
            if (trans.Value == component.NickName)
            {
                component.NickName = trans.Key;
                break;
            }
        }
        
        // 还原描述
        foreach (var trans in translations)
        {
            if (trans.Value == component.Description)
            {
                component.Description = trans.Key;
                break;
            }
        }
        
        // 还原参数
        if (component is GH_Component ghComp)
        {
            // Parameters are restored after the component's own fields; only GH_Component has them
            // here.
            foreach (var param in ghComp.Params)
            {
                RestoreParameter(param);
            }
        }
    }
    
    /// <summary>
    /// Restores a parameter purely by reverse lookup and does not read originalTexts. A field is
    /// restored only if its current text still equals some dictionary value.
    /// </summary>
    private static void RestoreParameter(IGH_Param param)
    {
        if (param == null) return;
        
        // 还原名称
        foreach (var trans in translations)
        {
            // If the name equals no value, the loop finishes without a change and the name stays
            // as it is.
            if (trans.Value == param.Name)
            {
                param.Name = trans.Key;
                break;
            }
        }
        
        // 还原昵称
        foreach (var trans in translations)
        {
            if (trans.Value == param.NickName)
            {
                param.NickName = trans.Key;
                break;
            }
        }
        
        // 还原描述
        foreach (var trans in translations)
        {
            if (trans.Value == param.Description)
            {
                param.Description = trans.Key;
                break;
            }
        }
    }
    
    private void RestorePropertyGrid(PropertyGrid grid)
    {
    }
    
                /// <summary>
                /// Translates or restores a ToolStrip item collection and, recursively, every
                /// drop-down under it. On the Chinese pass it tries several matches in order: exact
                /// text, text without a trailing "...", text with "..." appended, the part before "
                /// &gt; ", and finally FindPartialTranslation. The first match wins, and each
                /// outcome is logged.
                /// </summary>
                private void ApplyToItems(ToolStripItemCollection items, bool toChinese)
            {
                if (items == null) return;
                foreach (ToolStripItem item in items)
                {
                    // Separators carry no caption to translate.
                    if (item is ToolStripSeparator) continue;
                    // A blank caption skips the item and also its drop-down items, because
                    // continue bypasses the recursion at the end of the loop body.
                    if (string.IsNullOrWhiteSpace(item.Text)) continue;

                    if (toChinese)
                    {
                        // 保存原始文本
                        if (!originalTexts.ContainsKey(item))
                        {
                            // The original is saved once, so later Chinese passes don't overwrite
                            // it with translated text.
                            originalTexts[item] = item.Text;
                        }

                        string originalText = item.Text;
                        // Mnemonic markers are removed before any matching, so "&Bake..." is
                        // matched as "Bake...".
                        string text = originalText.Replace("&", "");
                        string translatedText = null;
                        bool translationFound = false;
                        
                        // 尝试精确匹配
                        if (translations.TryGetValue(text, out translatedText))
                        {
                            // Exact match on the '&'-stripped caption.
                            item.Text = translatedText;
                            translationFound = true;
                            WriteLog($"右键菜单项汉化成功: {originalText} -> {translatedText}");
                        }
                        // 尝试匹配带省略号的版本
                        else if (text.EndsWith("...") && translations.TryGetValue(text.Substring(0, text.Length - 3), out translatedText))
                        {
                            // If "Bake..." has no entry but "Bake" does, the item becomes the
                            // translation of "Bake" followed by "...".
                            item.Text = translatedText + "...";
                            translationFound = true;
                            WriteLog($"右键菜单项汉化成功(省略号): {originalText} -> {translatedText}...");
                        }
                        // 尝试匹配不带省略号的版本
                        else if (!text.EndsWith("...") && translations.TryGetValue(text + "...", out translatedText))
                        {
                            // If "Preview" has no entry but "Preview..." does, the item takes that
                            // entry's value exactly as stored.
                            item.Text = translatedText;
                            translationFound = true;
                            WriteLog($"右键菜单项汉化成功(添加省略号): {originalText} -> {translatedText}");
                        }
                        // 尝试匹配子菜单项
                        else if (text.Contains(" > ") && translations.TryGetValue(text.Split('>')[0].Trim(), out translatedText))
                        {
                            // For "Display > Shaded", the part before '>' trims to "Display". If
                            // that part has a translation, the caption becomes the translation,
                            // then " > ", then "Shaded".
                            string[] parts = text.Split('>');
                            item.Text = translatedText + " > " + parts[1].Trim();
                            translationFound = true;
                            WriteLog($"右键菜单项汉化成功(子菜单): {originalText} -> {translatedText} > {parts[1].Trim()}");
                        }
                        // 尝试查找部分匹配
                        else
                        {
                            // This runs only after all the earlier matches fail; a null or empty
                            // result counts as no translation.
                            string partialTranslation = FindPartialTranslation(text);
                            if (!string.IsNullOrEmpty(partialTranslation))
                            {
                                item.Text = partialTranslation;
                                translationFound = true;
                                WriteLog($"右键菜单项汉化成功(部分匹配): {originalText} -> {partialTranslation}");
                            }
                        }
                        
                        // 如果没有找到翻译，记录日志
                        if (!translationFound)
                        {
                            // Untranslated captions are left unchanged and only logged.
                            WriteLog($"右键菜单项未找到翻译: {originalText}");
                        }
                    }
                    else
                    {
                        // 还原为英文
                        if (originalTexts.TryGetValue(item, out string originalText))
                        {
                            // Restoring depends on the original saved during a Chinese pass; items
                            // without an entry keep their text.
                            item.Text = originalText;
                            WriteLog($"右键菜单项还原英文: {item.Text} -> {originalText}");
                        }
                    }

                    // Drop-downs are handled after their parent's caption, with the same direction
                    // flag.
                    if (item is ToolStripMenuItem menuItem && menuItem.HasDropDownItems)
                    {
                        ApplyToItems(menuItem.DropDownItems, toChinese);
                    }
                }
            }
    
    /// <summary>
    /// Fetches the server dictionary, trying the backup address first and the primary only when the
    /// backup yields nothing. A null or empty result from either counts as failure, and null is
    /// returned when both fail, so callers must handle null.
    /// </summary>
    private async Task<Dictionary<string, string>> LoadTranslationsFromServerAsync()
    {
        // 主服务器和备用服务器URL
        string primaryUrl = "https://dict.example/APP/GHChinese/translations.ini";
        string backupUrl = "https://cdn.example/autoupload/YOUR_STORAGE_TOKEN/GHChinese/translations.ini";
        
        // 先尝试备用服务器
        var result = await TryLoadFromServer(backupUrl, "备用服务器");
        // An empty dictionary is treated the same as a failed request.
        if (result != null && result.Count > 0)
        {
            return result;
        }
        
        // 如果备用服务器失败，尝试主服务器
        WriteLog("备用服务器获取失败，尝试主服务器...");
        result = await TryLoadFromServer(primaryUrl, "主服务器");
        if (result != null && result.Count > 0)
        {
            return result;
        }
        
        WriteLog("备用服务器和主服务器都获取失败");
        // Reached only when neither server produced any entries.
        return null;
    }
    
    /// <summary>
    /// Downloads and parses one dictionary. Each call creates and disposes its own HttpClient with
    /// a 30 second timeout and no-cache request headers. Failure paths return null after logging:
    /// an empty body, a parse that yields no entries, an HTTP error, a timeout or any other
    /// exception.
    /// </summary>
    private async Task<Dictionary<string, string>> TryLoadFromServer(string url, string serverName)
    {
        try
        {
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(30);
                
                // 添加请求头
                client.DefaultRequestHeaders.Add("User-Agent", "GHChinese/1.0");
                client.DefaultRequestHeaders.Add("Accept", "application/json, text/plain, */*");
                client.DefaultRequestHeaders.Add("Accept-Language", "zh-CN,zh;q=0.9,en;q=0.8");
                client.DefaultRequestHeaders.Add("Cache-Control", "no-cache");
                client.DefaultRequestHeaders.Add("Pragma", "no-cache");
                
                WriteLog($"正在从{serverName}获取词库: {url}");
                // The request goes to the address returned by ServerSettings.Resolve, while the
                // logs show the url argument. GetStringAsync throws HttpRequestException for a
                // non-success status, which lands in the first catch below.
                string responseText = await client.GetStringAsync(GHChinese.ServerSettings.Resolve(url));
                WriteLog($"{serverName}响应长度: {responseText?.Length ?? 0} 字符");
                
                // Only a null or zero-length body stops here; whitespace-only text is passed on to
                // the parser.
                if (string.IsNullOrEmpty(responseText))
                {
                    WriteLog($"{serverName}返回空响应");
                    return null;
                }
                
                // 解析键值格式
                var serverTranslations = DictionaryFormatConverter.ParseKeyValueFormat(responseText);
                // The body is parsed as key-value text by DictionaryFormatConverter; null or zero
                // entries count as a failure.
                if (serverTranslations != null && serverTranslations.Count > 0)
                {
                    WriteLog($"成功从{serverName}解析词库，共 {serverTranslations.Count} 条翻译");
                    return serverTranslations;
                }
                else
                {
                    WriteLog($"{serverName}响应解析失败或词库为空");
                    return null;
                }
            }
        }
        catch (HttpRequestException httpEx)
        {
            WriteLog($"{serverName}HTTP请求失败: {httpEx.Message}");
            if (httpEx.InnerException != null)
            {
                WriteLog($"{serverName}内部异常: {httpEx.InnerException.Message}");
            }
            return null;
        }
        catch (TaskCanceledException timeoutEx)
        {
            // HttpClient reports hitting its Timeout as TaskCanceledException, so this branch
            // covers the 30 second limit.
            WriteLog($"{serverName}请求超时: {timeoutEx.Message}");
            return null;
        }
        catch (Exception ex)
        {
            // Any other exception is logged by message and type name.
            WriteLog($"从{serverName}获取词库失败: {ex.Message}");
            WriteLog($"异常类型: {ex.GetType().Name}");
            return null;
        }
    }
    
    /// <summary>
    /// User-triggered sync with visible feedback. It refuses to run when IsCoreServiceAvailable
    /// returns false. Otherwise it shows a non-modal progress window and runs
    /// EncryptedDictionaryManager's sync on a thread-pool task, with
    /// LoadTranslationsFromServerAsync as the download step. The merged result replaces
    /// translations in the current display format, and the counts or the failure appear in a
    /// message box owned by the Grasshopper editor window when that window can be found.
    /// </summary>
    private async Task SyncServerTranslationsAsync()
    {
        try
        {
            // 检查核心服务是否可用
            if (!IsCoreServiceAvailable())
            {
                MessageBox.Show(
                    "核心服务不可用，无法进行同步操作。\n\n" +
                    "请确保以下文件存在且未损坏：\n" +
                    "• core_module.encrypted\n" +
                    "• core_key.dat\n\n" +
                    "如果问题持续存在，请联系技术支持。",
                    "核心服务不可用",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
                return;
            }
            
            // 创建进度窗口
            var syncForm = new Form()
            {
                Text = "同步服务器词库",
                Size = new Size(300, 150),
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                TopMost = true
            };
            
            // 创建进度标签
            var progressLabel = new Label()
            {
                Text = "正在从服务器同步词库...",
                Location = new Point(20, 20),
                Size = new Size(250, 20),
                TextAlign = ContentAlignment.MiddleCenter
            };
            
            // 创建进度条
            var progressBar = new ProgressBar()
            {
                Location = new Point(20, 50),
                Size = new Size(250, 20),
                Style = ProgressBarStyle.Marquee
            };
            
            // 添加控件到进度窗口
            syncForm.Controls.Add(progressLabel);
            syncForm.Controls.Add(progressBar);
            
            // 创建异步任务来执行同步
            var syncTask = Task.Run(async () =>
            {
                // Exceptions inside the task become a failure message string, so awaiting syncTask
                // does not throw for sync errors. The outer catch sees only errors raised outside
                // the task.
                try
                {
                    // 使用加密词库管理器进行同步
                    var syncResult = await EncryptedDictionaryManager.Instance.SyncDictionariesAsync(LoadTranslationsFromServerAsync);
                    
                    // 更新翻译词典
                    var mergedDictionary = syncResult.MergedDictionary;
                    
                    // 根据当前模式转换词库格式
                    if (isBilingual)
                    {
                        // The merged dictionary is converted before it is assigned, so lookups see
                        // values in the current bilingual or Chinese-only form; originalTexts is
                        // left as it is.
                        translations = ConvertToBilingualFormat(mergedDictionary);
                        WriteLog("已将同步的词库转换为双语格式");
                    }
                    else
                    {
                        translations = ConvertToChineseOnlyFormat(mergedDictionary);
                        WriteLog("已将同步的词库转换为纯中文格式");
                    }
                    
                    // 记录同步时间
                    lastSyncTime = DateTime.Now;
                    
                    // 返回结果信息
                    return $"同步成功！\n服务器词库: {syncResult.ServerCount} 条\n本地词库: {syncResult.LocalCount} 条\n合并后: {syncResult.MergedCount} 条\n新增: {syncResult.NewCount} 条\n\n同步时间: {lastSyncTime:yyyy-MM-dd HH:mm:ss}";
                }
                catch (Exception ex)
                {
                    // This text contains no "成功", so the message box below picks the error icon.
                    return $"同步失败: {ex.Message}";
                }
            });
            
            // 显示进度窗口
            syncForm.Show();
            
            // 等待同步完成
            string result = await syncTask;
            
            // 关闭进度窗口
            syncForm.Close();
            
            // 显示结果（获取当前窗口）
            Form grasshopperForm = null;
            try
            {
                // The owner window comes from the document editor's form. Any error while finding
                // it is ignored, and the message box is then shown without an owner.
                if (Grasshopper.Instances.DocumentEditor is Control editorControl)
                {
                    grasshopperForm = editorControl.FindForm();
                }
            }
            catch { }
            
            // The icon is chosen by searching the result for "成功": the success summary begins
            // "同步成功", while the failure text begins "同步失败".
            MessageBox.Show(
                grasshopperForm,
                result,
                "同步结果",
                MessageBoxButtons.OK,
                result.Contains("成功") ? MessageBoxIcon.Information : MessageBoxIcon.Error
            );
        }
        catch (Exception ex)
        {
            // 显示错误（获取当前窗口）
            Form grasshopperForm = null;
            try
            {
                if (Grasshopper.Instances.DocumentEditor is Control editorControl)
                {
                    grasshopperForm = editorControl.FindForm();
                }
            }
            catch { }
            
            MessageBox.Show(
                grasshopperForm,
                $"同步过程出错: {ex.Message}", 
                "错误", 
                MessageBoxButtons.OK, 
                MessageBoxIcon.Error
            );
        }
    }
    
    /// <summary>
    /// Silent variant for automatic sync: there are no message boxes, and the outcome is returned
    /// as a bool and logged. It returns true only when the sync task finished and replaced
    /// translations. It returns false when the core service is unavailable or any step throws.
    /// </summary>
    private async Task<bool> AutoSyncDictionaryIfNeeded()
    {
        try
        {
            WriteLog("开始自动同步词库...");
            
            // 检查核心服务是否可用
            if (!IsCoreServiceAvailable())
            {
                // Unlike the manual sync, an unavailable core service is only logged.
                WriteLog("核心服务不可用，无法进行自动同步");
                return false;
            }
            
            // 创建进度窗口（静默显示）
            var syncForm = new Form()
            {
                Text = "自动同步词库",
                Size = new Size(320, 160),
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                TopMost = true,
                ShowInTaskbar = false
            };
            
            // 创建进度标签
            var progressLabel = new Label()
            {
                Text = "正在自动同步服务器词库，请稍候...",
                Location = new Point(15, 20),
                Size = new Size(280, 20),
                TextAlign = ContentAlignment.MiddleCenter
            };
            
            // 创建进度条
            var progressBar = new ProgressBar()
            {
                Location = new Point(20, 50),
                Size = new Size(270, 20),
                Style = ProgressBarStyle.Marquee
            };
            
            // 创建状态标签
            var statusLabel = new Label()
            {
                Text = "正在连接服务器...",
                Location = new Point(15, 80),
                Size = new Size(280, 20),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.Gray
            };
            
            // 添加控件到进度窗口
            syncForm.Controls.Add(progressLabel);
            syncForm.Controls.Add(progressBar);
            syncForm.Controls.Add(statusLabel);
            
            // 显示进度窗口（先建好窗口句柄，同步任务才能经 Invoke 在界面线程更新状态）
            syncForm.Show();
            
            // 创建异步任务来执行同步
            var syncTask = Task.Run(async () =>
            {
                // The task runs off the UI thread, so status updates go through Invoke, which
                // needs the window handle created by the earlier Show.
                try
                {
                    // 更新状态
                    if (syncForm.InvokeRequired)
                        syncForm.Invoke((Action)(() => statusLabel.Text = "正在下载词库数据..."));
                    else
                        statusLabel.Text = "正在下载词库数据...";
                    
                    // 使用加密词库管理器进行同步
                    var syncResult = await EncryptedDictionaryManager.Instance.SyncDictionariesAsync(LoadTranslationsFromServerAsync);
                    
                    // 更新状态
                    if (syncForm.InvokeRequired)
                        syncForm.Invoke((Action)(() => statusLabel.Text = "正在处理词库格式..."));
                    else
                        statusLabel.Text = "正在处理词库格式...";
                    
                    // 更新翻译词典
                    var mergedDictionary = syncResult.MergedDictionary;
                    
                    // 根据当前模式转换词库格式
                    if (isBilingual)
                    {
                        // Same conversion as the manual sync, so both paths leave translations in
                        // the same form.
                        translations = ConvertToBilingualFormat(mergedDictionary);
                        WriteLog("已将同步的词库转换为双语格式");
                    }
                    else
                    {
                        translations = ConvertToChineseOnlyFormat(mergedDictionary);
                        WriteLog("已将同步的词库转换为纯中文格式");
                    }
                    
                    // 记录同步时间
                    lastSyncTime = DateTime.Now;
                    
                    // MergedCount is the size of the merged dictionary before conversion;
                    // conversion keeps one entry per key.
                    WriteLog($"自动同步成功，共获取 {syncResult.MergedCount} 条词库数据");
                    return true;
                }
                catch (Exception ex)
                {
                    WriteLog($"自动同步失败: {ex.Message}");
                    return false;
                }
            });
            
            // 等待同步完成
            bool result = await syncTask;
            
            // 关闭进度窗口
            syncForm.Close();
            
            // The result is also false when the sync threw inside the task, because that catch
            // returns false instead of rethrowing.
            return result;
        }
        catch (Exception ex)
        {
            WriteLog($"自动同步过程出错: {ex.Message}");
            return false;
        }
    }
    
    /// <summary>
    /// Turns English-to-Chinese entries into entries whose value is the Chinese text,
    /// BilingualSeparator, then the English key. For key "Line" with value X, the result is X, the
    /// separator, then "Line". Values that already contain the separator are copied unchanged, so
    /// converting twice gives the same result. A new dictionary is returned and the input is not
    /// modified.
    /// </summary>
    private static Dictionary<string, string> ConvertToBilingualFormat(Dictionary<string, string> originalDict)
    {
        var bilingualDict = new Dictionary<string, string>();
        
        foreach (var kvp in originalDict)
        {
            string englishKey = kvp.Key;
            string chineseValue = kvp.Value;
            
            // 检查是否已经是双语格式，避免重复转换
            if (chineseValue.Contains(BilingualSeparator))
            {
                // 已经是双语格式，保持原样
                bilingualDict[englishKey] = chineseValue;
                WriteLog($"跳过已是双语格式的翻译: {chineseValue}");
            }
            else
            {
                // 转换为双语格式：中文 | 英文
                bilingualDict[englishKey] = $"{chineseValue}{BilingualSeparator}{englishKey}";
            }
        }
        
        return bilingualDict;
    }
    
    /// <summary>
    /// Reverses the bilingual form by keeping the first non-empty piece between separators,
    /// trimmed. For X, the separator, then "Line", the result is X. Empty pieces are dropped, so a
    /// value starting with the separator yields its English part. A value made only of separators
    /// splits into nothing and is kept unchanged.
    /// </summary>
    private static Dictionary<string, string> ConvertToChineseOnlyFormat(Dictionary<string, string> originalDict)
    {
        var chineseDict = new Dictionary<string, string>();
        
        foreach (var kvp in originalDict)
        {
            string englishKey = kvp.Key;
            string chineseValue = kvp.Value;
            
            if (chineseValue.Contains(BilingualSeparator))
            {
                // 从双语格式中提取纯中文部分
                string[] parts = chineseValue.Split(new[] { BilingualSeparator }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 1)
                {
                    chineseDict[englishKey] = parts[0].Trim();
                    WriteLog($"从双语格式提取中文: {chineseValue} -> {parts[0].Trim()}");
                }
                else
                {
                    chineseDict[englishKey] = chineseValue;
                }
            }
            else
            {
                // 已经是纯中文格式，保持原样
                chineseDict[englishKey] = chineseValue;
            }
        }
        
        return chineseDict;
    }
    
    /// <summary>
    /// Fills translations from local sources in a fixed order: the encrypted dictionary, then a
    /// silent migration of a plaintext dictionary, then translations.json or dict.json beside the
    /// plugin assembly. Each result is reshaped to the current display format. Any exception leaves
    /// an empty dictionary, which LoadTranslations treats as a failed load.
    /// </summary>
    private void LoadTranslationsFromLocal()
    {
        try
        {
            var encryptedManager = EncryptedDictionaryManager.Instance;
            // If this returns null, the conversion's foreach throws and the outer catch ends with
            // an empty dictionary.
            var originalDict = encryptedManager.GetCurrentDictionary();
            
            // 根据当前模式转换词库格式
            if (isBilingual)
            {
                translations = ConvertToBilingualFormat(originalDict);
                WriteLog($"从加密本地词库加载并转换为双语格式，共 {translations.Count} 条翻译");
            }
            else
            {
                translations = ConvertToChineseOnlyFormat(originalDict);
                WriteLog($"从加密本地词库加载并转换为纯中文格式，共 {translations.Count} 条翻译");
            }
            
            // The fallbacks below run only when the encrypted dictionary produced no entries.
            if (translations == null || translations.Count == 0)
            {
                // 检查是否需要明文词库迁移
                if (DictionaryMigrationTool.NeedsMigration())
                {
                    try
                    {
                        // After a successful migration the encrypted store is read again. If it is
                        // still empty, execution falls through to the JSON files.
                        if (DictionaryMigrationTool.MigrateToEncrypted())
                        {
                            WriteLog("明文词库静默迁移成功，已加密存储");
                            
                            // 重新加载加密词库
                            var migratedDict = encryptedManager.GetCurrentDictionary();
                            if (migratedDict != null && migratedDict.Count > 0)
                            {
                                if (isBilingual)
                                {
                                    translations = ConvertToBilingualFormat(migratedDict);
                                }
                                else
                                {
                                    translations = ConvertToChineseOnlyFormat(migratedDict);
                                }
                                
                                WriteLog($"迁移后重新加载词库成功，共 {translations.Count} 条翻译");
                                // Returning here skips the JSON fallbacks entirely.
                                return;
                            }
                        }
                        else
                        {
                            WriteLog("明文词库静默迁移失败");
                        }
                    }
                    catch (Exception migrationEx)
                    {
                        WriteLog($"明文词库静默迁移过程中出现错误：{migrationEx.Message}");
                    }
                }
                
                // 如果迁移失败或没有需要迁移的明文词库，尝试查找旧的开源词库文件
                string dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // The JSON files are looked up in the directory of the executing assembly.
                // translations.json is preferred, and dict.json is tried only when it does not
                // exist.
                string localFile = Path.Combine(dllDir, "translations.json");
                
                if (!File.Exists(localFile))
                {
                    localFile = Path.Combine(dllDir, "dict.json");
                }
                
                if (File.Exists(localFile))
                {
                    string jsonContent = File.ReadAllText(localFile);
                    // JSON text "null" deserializes to null, which is replaced here by an empty
                    // dictionary.
                    translations = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonContent) ?? new Dictionary<string, string>();
                    
                    // 将旧词库迁移到加密存储
                    if (translations.Count > 0)
                    {
                        try
                        {
                            // The raw entries are saved before conversion, so the encrypted store
                            // holds plain English-to-Chinese values, not the display form. A
                            // failed save is only logged, and the entries are still used for this
                            // session.
                            encryptedManager.SaveLocalDictionary(translations);
                            WriteLog($"已将旧词库迁移到加密存储，共 {translations.Count} 条翻译");
                        }
                        catch (Exception migrateEx)
                        {
                            WriteLog($"词库迁移失败: {migrateEx.Message}");
                        }
                    }
                    
                    // 根据当前模式转换词库格式
                    translations = isBilingual ? ConvertToBilingualFormat(translations) : ConvertToChineseOnlyFormat(translations);
                }
                else
                {
                    // With no local source at all, translations ends up empty.
                    translations = new Dictionary<string, string>();
                    WriteLog("未找到本地翻译文件");
                }
            }
        }
        catch (Exception ex)
        {
            // An empty dictionary rather than null lets LoadTranslations detect the failure
            // through its Count check.
            translations = new Dictionary<string, string>();
            WriteLog($"加载本地翻译文件失败: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Reloads the local dictionary but keeps the current one when the reload yields nothing. With
    /// 500 entries loaded and every local source empty, LoadTranslationsFromLocal leaves an empty
    /// dictionary, Count is 0, and the 500-entry dictionary is put back.
    /// </summary>
    private void LoadTranslations()
    {
        // 保存原有词典的引用，以防重新加载失败
        var previousTranslations = translations;
        
        try
        {
            Dictionary<string, string> newTranslations = null;
            
            // 尝试从本地文件加载翻译
            translations = null; // 临时置空，避免干扰
            // LoadTranslationsFromLocal catches its own errors and assigns an empty dictionary, so
            // a failed load normally shows up in the Count check rather than in the catch below.
            LoadTranslationsFromLocal();
            newTranslations = translations;
            
            // 检查重新加载是否成功
            if (newTranslations == null || newTranslations.Count == 0)
            {
                // 重新加载失败，恢复原有词典
                translations = previousTranslations;
                // The earlier dictionary reference is restored unchanged, including a null one if
                // nothing was loaded before.
                WriteLog("词库重新加载失败，保持使用现有词库");
                return;
            }
            else
            {
                translations = newTranslations;
            }
        }
        catch (Exception ex)
        {
            // 发生异常时恢复原有词典
            translations = previousTranslations;
            WriteLog($"词库加载异常，保持使用现有词库: {ex.Message}");
            return;
        }
        
        // The mode message is logged only after a successful reload, because both failure paths
        // return earlier.
        if (isBilingual)
        {
            WriteLog("已加载双语词库，工具提示翻译已初始化");
        }
        else
        {
            WriteLog("已加载纯中文词库，工具提示翻译已初始化");
        }
    }
} 
