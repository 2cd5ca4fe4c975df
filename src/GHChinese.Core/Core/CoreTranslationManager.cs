/*
 * Holds a source-to-target text dictionary taken from the shared EncryptedDictionaryManager,
 * optionally rewritten into a bilingual form. It applies that dictionary in place to Grasshopper
 * ribbons, components and parameters, and to WinForms controls, menus, tree nodes, tab pages,
 * property grids and tooltips. The translate methods record the text they are about to replace in
 * _originalTexts through SaveOriginalText, which keeps only the first value seen per key, and the
 * restore methods read those records back. Until LoadTranslations or a successful sync runs, the
 * table is empty and every lookup returns its input unchanged. Many members reach private fields
 * or properties by reflection and silently skip what they cannot find.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;

namespace GHChinese.Core
{
    /// <summary>
    /// Shape of the server's dictionary reply; the fetch uses data only when success is true and
    /// data is non-null.
    /// </summary>
    class ServerDictionaryResponse
    {
        public bool success { get; set; }
        public string message { get; set; }
        public Dictionary<string, string> data { get; set; }
    }

    public class CoreTranslationManager
    {
        /// <summary>
        /// Shared singleton instance that supplies the loaded dictionary and performs the merge
        /// during a sync.
        /// </summary>
        private EncryptedDictionaryManager _encryptedDictionaryManager;
        /// <summary>
        /// Active lookup table used by GetTranslation; LoadTranslations and a successful sync
        /// replace it wholesale rather than editing it in place.
        /// </summary>
        private Dictionary<string, string> _translations = new Dictionary<string, string>();
        /// <summary>
        /// Keys are the translated object itself, a Tuple of the object and a field label, or a
        /// prefixed GUID string; Tuples and strings compare by their contents, so a key rebuilt
        /// later finds the same entry.
        /// </summary>
        private Dictionary<object, string> _originalTexts = new Dictionary<object, string>();
        private bool _bilingual; // 词库按双语格式加载时，同步后的词库也要转换

        /// <summary>
        /// Tried in this order; the first URL whose reply parses with success and non-null data
        /// wins.
        /// </summary>
        private static readonly string[] SERVER_URLS = new string[]
        {
            "https://www.dict-service.example/api/dictionary-api.php?act=get_dictionary",
            "https://mirror-site.example/api/dictionary-api.php?act=get_dictionary",
            "https://api.mirror-site.example/dictionary-api.php?act=get_dictionary"
        };
        private static readonly string LOCAL_DICT_FILE = "local_dict.json";

        public CoreTranslationManager()
        {
            _encryptedDictionaryManager = EncryptedDictionaryManager.Instance;
        }

        /// <summary>
        /// The bilingual flag is remembered so that a later sync applies the same conversion to the
        /// merged dictionary.
        /// </summary>
        public void LoadTranslations(bool bilingual = false)
        {
            _translations = _encryptedDictionaryManager.GetCurrentDictionary();
            _bilingual = bilingual;
            if (bilingual)
            {
                _translations = ConvertToBilingualFormat(_translations);
            }
        }

        /// <summary>
        /// Builds a new dictionary, leaving the input untouched, in which each value becomes
        /// value(key); for example, key Move with value 移动 becomes 移动(Move). A value that already
        /// contains "(" or the key itself is copied as is, so converting twice does not append the
        /// key again.
        /// </summary>
        private Dictionary<string, string> ConvertToBilingualFormat(Dictionary<string, string> originalDict)
        {
            var bilingualDict = new Dictionary<string, string>();
            
            foreach (var kvp in originalDict)
            {
                if (kvp.Value.Contains("(") || kvp.Value.Contains(kvp.Key))
                {
                    bilingualDict[kvp.Key] = kvp.Value;
                    continue;
                }
                
                bilingualDict[kvp.Key] = $"{kvp.Value}({kvp.Key})";
            }
            
            return bilingualDict;
        }

        /// <summary>
        /// Walks SERVER_URLS with one HttpClient whose 10-second timeout applies to each request,
        /// so three unreachable mirrors can take about thirty seconds before null is returned. A
        /// non-success status, a body that fails to parse, success false or null data all fall
        /// through to the next URL, and exceptions, timeouts included, are swallowed the same way.
        /// </summary>
        private async Task<Dictionary<string, string>> LoadTranslationsFromServerAsync()
        {
            using (var client = new System.Net.Http.HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(10);

                foreach (var url in SERVER_URLS)
                {
                    try
                    {
                        var response = await client.GetAsync(GHChinese.ServerSettings.Resolve(url));
                        if (response.IsSuccessStatusCode)
                        {
                            var json = await response.Content.ReadAsStringAsync();
                            var serverResponse = JsonConvert.DeserializeObject<ServerDictionaryResponse>(json);

                            if (serverResponse != null && serverResponse.success && serverResponse.data != null)
                            {
                                return serverResponse.data;
                            }
                        }
                    }
                    catch
                    {
                        continue;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns true only when a non-empty server dictionary was fetched and merged. The merged
        /// result, not the raw server data, becomes the active table. Any exception from the fetch
        /// or the merge yields false and leaves the table unchanged.
        /// </summary>
        public async Task<bool> SyncServerTranslationsAsync()
        {
            try
            {
                var serverDict = await LoadTranslationsFromServerAsync();
                if (serverDict == null || serverDict.Count == 0)
                {
                    return false;
                }

                // The already-fetched dictionary is wrapped in a completed task because
                // SyncDictionariesAsync takes a delegate that returns a task.
                var syncResult = await _encryptedDictionaryManager.SyncDictionariesAsync(() => Task.FromResult(serverDict));
                _translations = _bilingual ? ConvertToBilingualFormat(syncResult.MergedDictionary) : syncResult.MergedDictionary;

                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Lookup order is: null or empty input returned as is, then an exact key match, then the
        /// first partial match, and finally the input itself. Non-null input therefore never
        /// produces null.
        /// </summary>
        public string GetTranslation(string originalText)
        {
            if (string.IsNullOrEmpty(originalText))
                return originalText;

            if (_translations.TryGetValue(originalText, out string translation))
            {
                return translation;
            }
            
            return FindPartialTranslation(originalText) ?? originalText;
        }

        /// <summary>
        /// Scans entries in the dictionary's enumeration order and uses the first key longer than
        /// three characters that occurs in the text, replacing every occurrence of that one key
        /// only. With Move mapped to 移动, "Move Geometry" becomes "移动 Geometry"; a short key such as
        /// Pt is never used here. Each miss costs a pass over the whole table.
        /// </summary>
        private string FindPartialTranslation(string originalText)
        {
            foreach (var kvp in _translations)
            {
                if (originalText.Contains(kvp.Key) && kvp.Key.Length > 3)
                {
                    return originalText.Replace(kvp.Key, kvp.Value);
                }
            }
            return null;
        }

        /// <summary>
        /// First write wins: a later call with the same key is ignored, so repeated translation
        /// passes keep the text seen before the first translation. A null key or null or empty text
        /// is not stored.
        /// </summary>
        public void SaveOriginalText(object obj, string text)
        {
            if (obj != null && !string.IsNullOrEmpty(text) && !_originalTexts.ContainsKey(obj))
            {
                _originalTexts[obj] = text;
            }
        }

        /// <summary>
        /// Returns null both for a null key and for a key that was never saved; callers treat null
        /// as nothing to restore.
        /// </summary>
        public string GetOriginalText(object obj)
        {
            if (obj != null && _originalTexts.TryGetValue(obj, out string text))
            {
                return text;
            }
            return null;
        }

        /// <summary>
        /// Tabs are handled before panels, and Refresh runs afterwards so the ribbon redraws with
        /// the new text.
        /// </summary>
        public void TranslateRibbon(Grasshopper.GUI.Ribbon.GH_Ribbon ribbon, bool bilingual)
        {
            if (ribbon == null) return;

            TranslateRibbonTabs(ribbon, bilingual);
            
            foreach (var panel in GetRibbonPanels(ribbon))
            {
                TranslateRibbonPanel(panel);
            }
            
            ribbon.Refresh();
        }

        // 恢复功能区标签页（Name）与面板（Title）的原文
        public void RestoreRibbon()
        {
            // Only entries keyed by a ribbon tab or panel are touched: tabs get their Name back
            // and panels their Title, set by reflection, and a missing property makes the call a
            // no-op. Entries stay in the table, so a later translate pass still finds the same
            // originals.
            foreach (var kvp in _originalTexts.Where(o => o.Key is Grasshopper.GUI.Ribbon.GH_RibbonTab || o.Key is Grasshopper.GUI.Ribbon.GH_RibbonPanel))
            {
                kvp.Key.GetType().GetProperty(kvp.Key is Grasshopper.GUI.Ribbon.GH_RibbonTab ? "Name" : "Title")?.SetValue(kvp.Key, kvp.Value);
            }
        }

        private List<object> GetRibbonPanels(Grasshopper.GUI.Ribbon.GH_Ribbon ribbon)
        {
            var panels = new List<object>();
            
            try
            {
                // Panels come from the private m_panels field; if the field is missing, the value
                // is not enumerable, or access throws, the list comes back empty and no panel is
                // translated.
                var panelsField = ribbon.GetType().GetField("m_panels", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (panelsField != null)
                {
                    var panelsCollection = panelsField.GetValue(ribbon) as System.Collections.IEnumerable;
                    if (panelsCollection != null)
                    {
                        foreach (var panel in panelsCollection)
                        {
                            panels.Add(panel);
                        }
                    }
                }
            }
            catch
            {
            }
            
            return panels;
        }

        private void TranslateRibbonTabs(Grasshopper.GUI.Ribbon.GH_Ribbon ribbon, bool bilingual)
        {
            try
            {
                // Tab names come from the private m_tabs field; an exception on any tab ends the
                // loop silently and leaves the remaining tabs untranslated.
                var tabsField = ribbon.GetType().GetField("m_tabs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (tabsField != null)
                {
                    var tabsCollection = tabsField.GetValue(ribbon) as System.Collections.IEnumerable;
                    if (tabsCollection != null)
                    {
                        foreach (var tab in tabsCollection)
                        {
                            var nameProperty = tab.GetType().GetProperty("Name");
                            if (nameProperty != null)
                            {
                                var name = nameProperty.GetValue(tab) as string;
                                if (!string.IsNullOrEmpty(name))
                                {
                                    SaveOriginalText(tab, name);
                                    
                                    // The name is translated from the saved original rather than
                                    // from the current name, so a second pass translates the
                                    // source text again instead of the already translated name.
                                    nameProperty.SetValue(tab, GetTranslation(GetOriginalText(tab)));
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The title is translated from its saved original, as tab names are. Each child control
        /// then goes to TranslateControl with bilingual false, and an exception stops only the rest
        /// of this panel.
        /// </summary>
        private void TranslateRibbonPanel(object panel)
        {
            if (panel == null) return;
            
            try
            {
                var titleProperty = panel.GetType().GetProperty("Title");
                if (titleProperty != null)
                {
                    var title = titleProperty.GetValue(panel) as string;
                    if (!string.IsNullOrEmpty(title))
                    {
                        SaveOriginalText(panel, title);
                        
                        titleProperty.SetValue(panel, GetTranslation(GetOriginalText(panel)));
                    }
                }
                
                var controlsProperty = panel.GetType().GetProperty("Controls");
                if (controlsProperty != null)
                {
                    var controls = controlsProperty.GetValue(panel) as System.Windows.Forms.Control.ControlCollection;
                    if (controls != null)
                    {
                        foreach (System.Windows.Forms.Control control in controls)
                        {
                            TranslateControl(control, false);
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Translates Text and a string Tag, recurses into child controls, and then dispatches on
        /// the control type to menu strip items, tree nodes, tab pages or property grid categories.
        /// Menu items and tree nodes are not controls, so they need their own walk. Unlike the
        /// ribbon path, Text is translated from its current value, not from the saved original.
        /// </summary>
        public void TranslateControl(System.Windows.Forms.Control control, bool bilingual)
        {
            if (control == null) return;

            if (!string.IsNullOrEmpty(control.Text))
            {
                SaveOriginalText(control, control.Text);
                
                control.Text = GetTranslation(control.Text);
            }
            
            if (control.Tag is string tagStr && !string.IsNullOrEmpty(tagStr))
            {
                SaveOriginalText(Tuple.Create(control, "Tag"), tagStr); // 按控件记下原文，Tag 换成译文后还原仍能找到
                
                control.Tag = GetTranslation(tagStr);
            }
            
            foreach (System.Windows.Forms.Control child in control.Controls)
            {
                TranslateControl(child, bilingual);
            }

            if (control is System.Windows.Forms.MenuStrip menuStrip)
            {
                TranslateMenuItems(menuStrip.Items);
            }
            else if (control is System.Windows.Forms.TreeView treeView)
            {
                TranslateTreeNodes(treeView.Nodes);
            }
            else if (control is System.Windows.Forms.TabControl tabControl)
            {
                TranslateTabPages(tabControl.TabPages);
            }
            else if (control is System.Windows.Forms.PropertyGrid propertyGrid)
            {
                TranslatePropertyGrid(propertyGrid);
            }
        }

        /// <summary>
        /// A node's Text is keyed by the node and its tooltip by a (node, ToolTip) tuple so both
        /// originals can coexist; child nodes are visited depth first.
        /// </summary>
        private void TranslateTreeNodes(System.Windows.Forms.TreeNodeCollection nodes)
        {
            if (nodes == null) return;

            foreach (System.Windows.Forms.TreeNode node in nodes)
            {
                if (!string.IsNullOrEmpty(node.Text))
                {
                    SaveOriginalText(node, node.Text);
                    node.Text = GetTranslation(node.Text);
                }
                
                if (!string.IsNullOrEmpty(node.ToolTipText))
                {
                    SaveOriginalText(Tuple.Create(node, "ToolTip"), node.ToolTipText);
                    node.ToolTipText = GetTranslation(node.ToolTipText);
                }
                
                if (node.Nodes.Count > 0)
                {
                    TranslateTreeNodes(node.Nodes);
                }
            }
        }

        /// <summary>
        /// Page text is saved under the page itself, then the page's child controls are translated
        /// with bilingual false.
        /// </summary>
        private void TranslateTabPages(System.Windows.Forms.TabControl.TabPageCollection tabPages)
        {
            if (tabPages == null) return;

            foreach (System.Windows.Forms.TabPage tabPage in tabPages)
            {
                if (!string.IsNullOrEmpty(tabPage.Text))
                {
                    SaveOriginalText(tabPage, tabPage.Text);
                    tabPage.Text = GetTranslation(tabPage.Text);
                }
                
                foreach (System.Windows.Forms.Control child in tabPage.Controls)
                {
                    TranslateControl(child, false);
                }
            }
        }

        /// <summary>
        /// Reads the grid's private categories field and then, on that object's type, a public
        /// instance field called name; the original is keyed by the categories object. Refresh runs
        /// only if nothing before it threw, and any exception is swallowed.
        /// </summary>
        private void TranslatePropertyGrid(System.Windows.Forms.PropertyGrid grid)
        {
            if (grid == null) return;
            
            try
            {
                var categoriesField = grid.GetType().GetField("categories", 
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                
                if (categoriesField != null)
                {
                    var categories = categoriesField.GetValue(grid);
                    if (categories != null)
                    {
                        var nameField = categories.GetType().GetField("name", 
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                            
                        if (nameField != null)
                        {
                            string name = nameField.GetValue(categories) as string;
                            if (!string.IsNullOrEmpty(name))
                            {
                                SaveOriginalText(categories, name);
                                nameField.SetValue(categories, GetTranslation(name));
                            }
                        }
                    }
                }
                
                grid.Refresh();
            }
            catch {}
        }

        /// <summary>
        /// Text is keyed by the item and its tooltip by an (item, ToolTip) tuple; drop-down
        /// submenus are visited only for ToolStripMenuItem entries that have children.
        /// </summary>
        public void TranslateMenuItems(System.Windows.Forms.ToolStripItemCollection items)
        {
            if (items == null) return;

            foreach (System.Windows.Forms.ToolStripItem item in items)
            {
                if (!string.IsNullOrEmpty(item.Text))
                {
                    SaveOriginalText(item, item.Text);
                    item.Text = GetTranslation(item.Text);
                }
                
                if (!string.IsNullOrEmpty(item.ToolTipText))
                {
                    SaveOriginalText(Tuple.Create(item, "ToolTip"), item.ToolTipText);
                    item.ToolTipText = GetTranslation(item.ToolTipText);
                }

                if (item is System.Windows.Forms.ToolStripMenuItem menuItem && menuItem.DropDownItems.Count > 0)
                {
                    TranslateMenuItems(menuItem.DropDownItems);
                }
            }
        }

        /// <summary>
        /// Name is keyed by the component object, while NickName, Description and SubCategory use
        /// strings built from a prefix and InstanceGuid, so each field keeps its own original and
        /// its key can be rebuilt from the GUID alone. Nothing here is caught, so a reflection
        /// failure reaches the caller.
        /// </summary>
        public void TranslateComponent(Grasshopper.Kernel.IGH_DocumentObject component, bool bilingual)
        {
            if (component == null) return;

            if (!string.IsNullOrEmpty(component.Name))
            {
                SaveOriginalText(component, component.Name);
                component.Name = GetTranslation(component.Name);
            }
            
            if (!string.IsNullOrEmpty(component.NickName))
            {
                SaveOriginalText("NickName_" + component.InstanceGuid.ToString(), component.NickName);
                component.NickName = GetTranslation(component.NickName);
            }
            
            if (!string.IsNullOrEmpty(component.Description))
            {
                SaveOriginalText("Desc_" + component.InstanceGuid.ToString(), component.Description);
                component.Description = GetTranslation(component.Description);
            }
            
            var categoryProperty = component.GetType().GetProperty("SubCategory");
            if (categoryProperty != null)
            {
                string subCategory = categoryProperty.GetValue(component) as string;
                if (!string.IsNullOrEmpty(subCategory))
                {
                    SaveOriginalText("Cat_" + component.InstanceGuid.ToString(), subCategory);
                    categoryProperty.SetValue(component, GetTranslation(subCategory));
                }
            }

            // Params is read by reflection; its Input and Output collections are each enumerated,
            // and every element is cast to IGH_Param, so a non-parameter element throws
            // InvalidCastException.
            var paramsProperty = component.GetType().GetProperty("Params");
            if (paramsProperty != null)
            {
                var paramsObj = paramsProperty.GetValue(component);
                var inputProperty = paramsObj.GetType().GetProperty("Input");
                if (inputProperty != null)
                {
                    var inputs = inputProperty.GetValue(paramsObj) as System.Collections.IEnumerable;
                    if (inputs != null)
                    {
                        foreach (Grasshopper.Kernel.IGH_Param param in inputs)
                        {
                            TranslateParameter(param, bilingual);
                        }
                    }
                }
                
                var outputProperty = paramsObj.GetType().GetProperty("Output");
                if (outputProperty != null)
                {
                    var outputs = outputProperty.GetValue(paramsObj) as System.Collections.IEnumerable;
                    if (outputs != null)
                    {
                        foreach (Grasshopper.Kernel.IGH_Param param in outputs)
                        {
                            TranslateParameter(param, bilingual);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same keying as TranslateComponent for a single parameter: Name is keyed by
        /// the object, and NickName, Description and TypeName by prefixed GUID strings.
        /// </summary>
        public void TranslateParameter(Grasshopper.Kernel.IGH_Param param, bool bilingual)
        {
            if (param == null) return;

            if (!string.IsNullOrEmpty(param.Name))
            {
                SaveOriginalText(param, param.Name);
                param.Name = GetTranslation(param.Name);
            }
            
            if (!string.IsNullOrEmpty(param.NickName))
            {
                SaveOriginalText("NickName_" + param.InstanceGuid.ToString(), param.NickName);
                param.NickName = GetTranslation(param.NickName);
            }
            
            if (!string.IsNullOrEmpty(param.Description))
            {
                SaveOriginalText("Desc_" + param.InstanceGuid.ToString(), param.Description);
                param.Description = GetTranslation(param.Description);
            }
            
            var typeNameProperty = param.GetType().GetProperty("TypeName");
            // TypeName changes only when the property has a setter, so a read-only type name is
            // left alone instead of making SetValue throw.
            if (typeNameProperty != null && typeNameProperty.CanWrite)
            {
                string typeName = typeNameProperty.GetValue(param) as string;
                if (!string.IsNullOrEmpty(typeName))
                {
                    SaveOriginalText("TypeName_" + param.InstanceGuid.ToString(), typeName);
                    typeNameProperty.SetValue(param, GetTranslation(typeName));
                }
            }
        }

        /// <summary>
        /// Rewrites the values of the tooltip's private toolTipStrings hashtable, whose keys are
        /// the tooltip owners; any failure is swallowed.
        /// </summary>
        public void TranslateToolTip(System.Windows.Forms.ToolTip tooltip)
        {
            if (tooltip == null) return;
            
            try
            {
                var toolTipStringsField = tooltip.GetType().GetField("toolTipStrings", 
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                
                if (toolTipStringsField != null)
                {
                    var hashtable = toolTipStringsField.GetValue(tooltip) as System.Collections.Hashtable;
                    if (hashtable != null)
                    {
                        // Keys are copied to an array first because assigning into the hashtable
                        // while enumerating its Keys collection would invalidate the enumerator.
                        var keys = new object[hashtable.Count];
                        hashtable.Keys.CopyTo(keys, 0);
                        
                        foreach (var key in keys)
                        {
                            var value = hashtable[key] as string;
                            if (!string.IsNullOrEmpty(value))
                            {
                                SaveOriginalText(Tuple.Create(key, "ToolTip"), value); // 键是控件本身时不占用控件文字的原文
                                hashtable[key] = GetTranslation(value);
                            }
                        }
                    }
                }
            }
            catch {}
        }

        /// <summary>
        /// Reverses TranslateControl for Text and string Tag using the saved originals, then walks
        /// the children and the menu, tree and tab collections; anything without a saved original
        /// is left as it is.
        /// </summary>
        public void RestoreControlText(System.Windows.Forms.Control control)
        {
            if (control == null) return;
            
            string originalText = GetOriginalText(control);
            if (originalText != null)
            {
                control.Text = originalText;
            }
            
            string originalTag = GetOriginalText(Tuple.Create(control, "Tag"));
            if (originalTag != null)
            {
                control.Tag = originalTag;
            }
            
            foreach (System.Windows.Forms.Control child in control.Controls)
            {
                RestoreControlText(child);
            }
            
            // MenuStrip
            if (control is System.Windows.Forms.MenuStrip menuStrip)
            {
                RestoreMenuItems(menuStrip.Items);
            }
            // TreeView
            else if (control is System.Windows.Forms.TreeView treeView)
            {
                RestoreTreeNodes(treeView.Nodes);
            }
            // TabControl
            else if (control is System.Windows.Forms.TabControl tabControl)
            {
                RestoreTabPages(tabControl.TabPages);
            }
        }
        
        /// <summary>
        /// Reverses TranslateTreeNodes using the same node and (node, ToolTip) keys, depth first.
        /// </summary>
        private void RestoreTreeNodes(System.Windows.Forms.TreeNodeCollection nodes)
        {
            if (nodes == null) return;

            foreach (System.Windows.Forms.TreeNode node in nodes)
            {
                string originalText = GetOriginalText(node);
                if (originalText != null)
                {
                    node.Text = originalText;
                }
                
                string originalToolTip = GetOriginalText(Tuple.Create(node, "ToolTip"));
                if (originalToolTip != null)
                {
                    node.ToolTipText = originalToolTip;
                }
                
                if (node.Nodes.Count > 0)
                {
                    RestoreTreeNodes(node.Nodes);
                }
            }
        }
        
        /// <summary>
        /// Page text comes back from the entry keyed by the page, and then each child control is
        /// restored.
        /// </summary>
        private void RestoreTabPages(System.Windows.Forms.TabControl.TabPageCollection tabPages)
        {
            if (tabPages == null) return;

            foreach (System.Windows.Forms.TabPage tabPage in tabPages)
            {
                string originalText = GetOriginalText(tabPage);
                if (originalText != null)
                {
                    tabPage.Text = originalText;
                }
                
                foreach (System.Windows.Forms.Control child in tabPage.Controls)
                {
                    RestoreControlText(child);
                }
            }
        }

        /// <summary>
        /// Restores text and tooltip with the same keys TranslateMenuItems used, recursing into
        /// submenus that have items.
        /// </summary>
        private void RestoreMenuItems(System.Windows.Forms.ToolStripItemCollection items)
        {
            if (items == null) return;

            foreach (System.Windows.Forms.ToolStripItem item in items)
            {
                string originalText = GetOriginalText(item);
                if (originalText != null)
                {
                    item.Text = originalText;
                }
                
                string originalTip = GetOriginalText(Tuple.Create(item, "ToolTip"));
                if (originalTip != null)
                {
                    item.ToolTipText = originalTip;
                }

                if (item is System.Windows.Forms.ToolStripMenuItem menuItem && menuItem.DropDownItems.Count > 0)
                {
                    RestoreMenuItems(menuItem.DropDownItems);
                }
            }
        }
    }
}
