/*
 * Implements a top-most, resizable tool window that searches the Grasshopper component server and
 * puts the chosen component on the active canvas. Each keystroke restarts a 150 ms timer, and its
 * tick runs PerformSearch. PerformSearch serves repeat queries from searchCache and otherwise runs
 * SearchComponents on the thread pool, which expands the query through the static cachedDictionary
 * into up to ten keywords, scores every component proxy and keeps at most thirty results. A single
 * left click in the list waits one double-click interval and then enters placement mode: the
 * window hides, the cursor becomes a cross, the form subscribes to the active canvas's MouseClick
 * and registers itself as an application message filter. Double-click or Enter instead adds the
 * component near the canvas centre, while Escape or a right-button release leaves placement mode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Timer = System.Windows.Forms.Timer;

namespace GHChinese
{
    /// <summary>
    /// 组件搜索窗口 - 支持中文搜索和直接添加组件
    /// </summary>
    public class ComponentSearchForm : Form, IMessageFilter
    {
        /// <summary>
        /// Captures the search box text when placement mode starts; the reset paths in
        /// ForceDestroyAllConnections and RestartWindowWithSearchContent set it back to an empty
        /// string.
        /// </summary>
        private string savedSearchContent = ""; // 保存当前搜索框内容
        private TextBox txtSearch;
        private ListBox lstResults;
        private Label lblStatus;
        private Button btnSort;           // 排序切换按钮
        /// <summary>
        /// Debounce timer with a 150 ms interval, set in InitializeSearchForm;
        /// TxtSearch_TextChanged restarts it on every edit, so only a pause of at least 150 ms
        /// after the last keystroke triggers PerformSearch.
        /// </summary>
        private Timer searchTimer;
        /// <summary>
        /// Backing list for the owner-drawn ListBox; the drawing, click and key handlers index it
        /// by list position, so it must stay in the same order as lstResults.Items.
        /// </summary>
        private List<ComponentSearchResult> searchResults;
        /// <summary>
        /// Stays null if its constructor threw in InitializeSearchForm, so each use of it checks
        /// for null first.
        /// </summary>
        private MouseFollowImage mouseFollowImage; // 鼠标跟随图片控件
        /// <summary>
        /// Toggled by the enter and leave handlers that AddMouseEventsToControls attaches to each
        /// child control.
        /// </summary>
        private bool isMouseInForm = false; // 鼠标状态跟踪
        /// <summary>
        /// UpdateAutoCloseSettings sets this to false, and the MouseLeave handlers call
        /// CheckAutoClose only while it is true.
        /// </summary>
        private bool allowAutoClose = false; // 自动关闭标志，默认禁用

        /// <summary>
        /// True from EnterPlacementMode until one of the reset routines clears it;
        /// Canvas_MouseClick and PreFilterMessage both return early while it is false.
        /// </summary>
        private bool isPlacementMode = false; // 组件放置模式标志
        /// <summary>
        /// Set together with isPlacementMode; PreFilterMessage and Canvas_MouseClick also return
        /// early while it is null.
        /// </summary>
        private ComponentSearchResult selectedComponentForPlacement = null; // 选中的组件
        /// <summary>
        /// Keyed by the trimmed, lower-cased query; each value is a copy of a result list whose
        /// items may also sit in searchResults, which is why ClearResults skips disposing anything
        /// still referenced here.
        /// </summary>
        private Dictionary<string, List<ComponentSearchResult>> searchCache; // 搜索缓存
        /// <summary>
        /// Replaced on every search after the previous source is cancelled, so an older search that
        /// finishes late finds its own token cancelled and drops its results.
        /// </summary>
        private CancellationTokenSource currentSearchCancellation; // 当前搜索取消令牌
        /// <summary>
        /// Static, so all instances of the form share one dictionary; it is filled by
        /// PreloadDictionary on a pool thread or lazily by SearchDictionary, and it is read by
        /// name, description, category and subcategory strings to get translated text.
        /// </summary>
        private static Dictionary<string, string> cachedDictionary; // 预加载的词典
        /// <summary>
        /// Read by SearchComponents on the background thread when it orders new results, and by
        /// ApplySortToCurrentResults when the sort button is toggled.
        /// </summary>
        private bool isAscendingSort = false;  // 排序方向：false=降序（默认），true=升序
        /// <summary>
        /// One-shot delay that lasts the system double-click time; LstResults_DoubleClick stops it,
        /// so a double-click adds the component at the centre instead of entering placement mode.
        /// </summary>
        private Timer placementClickTimer; // 单击后等过双击时间再进入放置模式

        /// <summary>
        /// 构造函数
        /// </summary>
        public ComponentSearchForm()
        {
            // InitializeComponent must run first because InitializeSearchForm focuses txtSearch,
            // which only exists after the controls are built.
            InitializeComponent();
            InitializeSearchForm();
        }

        /// <summary>
        /// 构造函数 - 指定窗口位置
        /// </summary>
        public ComponentSearchForm(Point location) : this()
        {
            // 设置窗口的初始位置
            this.StartPosition = FormStartPosition.Manual;
            // Runs after this() has set CenterScreen, so StartPosition is switched to Manual
            // first; without that the form would ignore this Location when it is shown.
            this.Location = location;
        }



        /// <summary>
        /// 初始化组件
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();

            // 窗口设置
            this.Text = "电池组件搜索 - 单击选择组件，然后单击画布放置";
            this.Size = new Size(450, 550);
            this.MinimumSize = new Size(400, 300);
            this.MaximumSize = new Size(800, 800);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ShowIcon = false;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            this.KeyPreview = true;
            this.TopMost = true; // 设为置顶窗口
            this.ShowInTaskbar = false; // 不在任务栏显示

            // 搜索框
            this.txtSearch = new TextBox
            {
                Location = new Point(8, 8),
                Size = new Size(318, 25), // 为排序按钮留空间
                Font = new Font("微软雅黑", 10),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            // 添加占位符文本
            this.txtSearch.Text = "输入中文关键词搜索组件...";
            this.txtSearch.ForeColor = Color.Gray;

            // 添加占位符相关事件
            this.txtSearch.Enter += (s, e) =>
            {
                if (this.txtSearch.Text == "输入中文关键词搜索组件...")
                {
                    this.txtSearch.Text = "";
                    this.txtSearch.ForeColor = Color.Black;
                }
            };

            this.txtSearch.Leave += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(this.txtSearch.Text))
                {
                    this.txtSearch.Text = "输入中文关键词搜索组件...";
                    this.txtSearch.ForeColor = Color.Gray;
                }
            };

            this.txtSearch.TextChanged += TxtSearch_TextChanged;
            this.txtSearch.KeyDown += TxtSearch_KeyDown;
            this.Controls.Add(this.txtSearch);

            // 排序按钮 - 放在搜索框右侧
            this.btnSort = new Button
            {
                Location = new Point(332, 8), // 搜索框右侧
                Size = new Size(28, 25),
                Text = "↓", // 默认降序（高相关性优先）
                Font = new Font("微软雅黑", 12, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.LightGray,
                ForeColor = Color.DarkBlue,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Cursor = Cursors.Hand
            };
            this.btnSort.FlatAppearance.BorderSize = 1;
            this.btnSort.FlatAppearance.BorderColor = Color.Gray;
            this.btnSort.Click += BtnSort_Click;
            this.Controls.Add(this.btnSort);

            // 状态标签 - 在右侧，与搜索框对齐
            this.lblStatus = new Label
            {
                Location = new Point(365, 11), // 右对齐，与搜索框中心对齐
                Size = new Size(60, 20),
                Text = "就绪",
                ForeColor = Color.Green,
                Font = new Font("微软雅黑", 8),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft
            };
            this.Controls.Add(this.lblStatus);

            // 结果列表
            this.lstResults = new ListBox
            {
                Location = new Point(8, 40),
                Size = new Size(425, 460),
                Font = new Font("微软雅黑", 9),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 50 // 项目高度
            };
            this.lstResults.DrawItem += LstResults_DrawItem;
            this.lstResults.DoubleClick += LstResults_DoubleClick;
            this.lstResults.KeyDown += LstResults_KeyDown;
            this.lstResults.MouseClick += LstResults_MouseClick;
            this.Controls.Add(this.lstResults);

            // 添加底部提示标签
            var lblHint = new Label
            {
                Location = new Point(8, 510),
                Size = new Size(425, 16),
                Text = "输入中文关键词搜索，单击选择组件，窗口隐藏后点击画布放置 | 双击直接添加到中心 | ESC取消 | 可连续添加",
                ForeColor = Color.Gray,
                Font = new Font("微软雅黑", 8),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            this.Controls.Add(lblHint);

            this.ResumeLayout(false);
        }

        /// <summary>
        /// 初始化搜索窗口
        /// </summary>
        private void InitializeSearchForm()
        {
            // 初始化搜索定时器
            this.searchTimer = new Timer();
            // Each TextChanged stops and restarts this timer, so typing four characters 50 ms
            // apart produces one tick 150 ms after the fourth character.
            this.searchTimer.Interval = 150;
            this.searchTimer.Tick += SearchTimer_Tick;

            // 初始化结果列表
            this.searchResults = new List<ComponentSearchResult>();
            
            // 初始化搜索缓存
            this.searchCache = new Dictionary<string, List<ComponentSearchResult>>();

            // 初始化鼠标跟随图片控件
            try
            {
                // If construction throws, the field stays null, and placement mode then works
                // without the follow-image while search continues as usual.
                mouseFollowImage = new MouseFollowImage();
            }
            catch (Exception)
            {
                // 不影响窗口其他功能，继续运行
            }
            
            // 预加载词典
            Task.Run(() => PreloadDictionary());

            // 焦点设置到搜索框
            this.txtSearch.Focus();

            // 设置窗口自动关闭行为
            UpdateAutoCloseSettings();
        }
        
        /// <summary>
        /// 预加载中文词典
        /// </summary>
        private void PreloadDictionary()
        {
            try
            {
                // Runs on a thread-pool thread; if it throws, cachedDictionary keeps its previous
                // value, and the first SearchDictionary call then loads the dictionary
                // synchronously.
                cachedDictionary = EncryptedDictionaryManager.Instance.GetCurrentDictionary();
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// 更新窗口自动关闭行为
        /// </summary>
        private void UpdateAutoCloseSettings()
        {
            // 禁用自动关闭（允许随意编辑）
            allowAutoClose = false;

            // 移除失去焦点事件监听
            this.Deactivate -= OnFormDeactivate;
        }

        /// <summary>
        /// 为控件添加鼠标事件处理
        /// </summary>
        private void AddMouseEventsToControls(Control parent)
        {
            // Walks the control tree depth first, and each control, including nested ones, gets
            // its own enter/leave pair that updates isMouseInForm.
            foreach (Control control in parent.Controls)
            {
                // 添加鼠标事件处理
                control.MouseEnter += (s, e) =>
                {
                    isMouseInForm = true;
                };

                control.MouseLeave += (s, e) =>
                {
                    isMouseInForm = false;
                    // 当鼠标离开窗口时，如果允许自动关闭则检查状态
                    if (allowAutoClose)
                    {
                        // CheckAutoClose has an empty body, so leaving a control here only clears
                        // the flag.
                        CheckAutoClose();
                    }
                };

                // 递归处理子控件
                if (control.HasChildren)
                {
                    // Recursion reaches controls inside containers, which WinForms does not list
                    // in the parent's Controls collection.
                    AddMouseEventsToControls(control);
                }
            }
        }

        /// <summary>
        /// 从控件中移除鼠标事件处理
        /// </summary>
        private void RemoveMouseEventsFromControls(Control parent)
        {
            // Descends through nested containers in the same order as AddMouseEventsToControls;
            // the loop body only recurses into children.
            foreach (Control control in parent.Controls)
            {
                // 递归处理子控件
                if (control.HasChildren)
                {
                    RemoveMouseEventsFromControls(control);
                }
            }
        }

        /// <summary>
        /// 窗口失去焦点事件处理
        /// </summary>
        private void OnFormDeactivate(object sender, EventArgs e)
        {
            // 使用延迟检查，给鼠标操作一些时间
            Timer delayTimer = new Timer { Interval = 100 };
            // The timer disposes itself on its first tick, so each deactivation produces exactly
            // one delayed CheckAutoClose call after 100 ms.
            delayTimer.Tick += (s, evt) =>
            {
                delayTimer.Stop();
                delayTimer.Dispose();
                CheckAutoClose();
            };
            // Starting the timer from the UI thread makes the tick run on the UI thread as well,
            // so CheckAutoClose can touch controls.
            delayTimer.Start();
        }

        /// <summary>
        /// 检查是否应该自动关闭窗口
        /// 不自动关闭，保持窗口可用的状态
        /// </summary>
        private void CheckAutoClose()
        {
            // 用户需要主动点击关闭按钮或按ESC键来关闭窗口
        }

        /// <summary>
        /// 搜索文本变更事件
        /// </summary>
        private void TxtSearch_TextChanged(object sender, EventArgs e)
        {
            // 检查是否是占位符文本
            if (this.txtSearch.Text == "输入中文关键词搜索组件..." || this.txtSearch.ForeColor == Color.Gray)
            {
                // Leave writes the placeholder while the text is gray, and Enter clears the text
                // before turning it black, so both writes raise TextChanged while ForeColor is
                // still Gray and return here without starting the timer.
                return; // 忽略占位符文本的变更
            }

            // 重置搜索定时器
            this.searchTimer.Stop();
            // Stop followed by Start resets the countdown; calling Start alone on a running
            // WinForms timer does not restart its interval.
            this.searchTimer.Start();

            // 如果搜索框为空，清空结果
            if (string.IsNullOrWhiteSpace(this.txtSearch.Text))
            {
                // Clears at once for a blank box; the timer started above still ticks, and
                // PerformSearch then cancels any search in flight and clears again.
                ClearResults();
            }
        }

        /// <summary>
        /// 搜索框键盘事件
        /// </summary>
        private void TxtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter skips the debounce, but the timer started by the last edit is not stopped, so
            // its tick repeats the same query, which comes from searchCache when this run found
            // anything.
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                // Marking the key handled keeps the single-line TextBox from beeping on Return.
                PerformSearch();
            }
            else if (e.KeyCode == Keys.Down && lstResults.Items.Count > 0)
            {
                // 向下箭头键跳转到结果列表
                lstResults.Focus();
                // Selecting index 0 moves focus and the highlight together, so LstResults_KeyDown
                // can then add the selected item with Enter or return to the box with Up.
                lstResults.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// 搜索定时器事件
        /// </summary>
        private void SearchTimer_Tick(object sender, EventArgs e)
        {
            searchTimer.Stop();
            // The timer is stopped before searching so that one pause yields one search rather
            // than one every 150 ms.
            PerformSearch();
        }

        /// <summary>
        /// 执行异步搜索操作（增加缓存和取消支持）
        /// </summary>
        private async void PerformSearch()
        {
            // The trimmed, lower-cased text serves both as the cache key and as the keyword; for
            // example "  Move " and "move" share one cache entry, while Chinese text is unchanged
            // by ToLower.
            string searchText = txtSearch.Text.Trim().ToLower();

            // 检查是否是占位符文本或空内容
            if (string.IsNullOrEmpty(searchText) ||
                searchText == "输入中文关键词搜索组件..." ||
                this.txtSearch.ForeColor == Color.Gray ||
                searchText.Length < 1)
            {
                currentSearchCancellation?.Cancel(); // 搜索框已清空：取消仍在运行的搜索，免得其结果又填回列表
                ClearResults();
                return;
            }
            
            // 取消之前的搜索
            currentSearchCancellation?.Cancel();
            // A fresh source for every search; the previous one was cancelled on the line above,
            // so only the newest search can publish results.
            currentSearchCancellation = new CancellationTokenSource();
            // Captured locally so that replacing the field on a later search does not change which
            // token this call checks after the await.
            var cancellationToken = currentSearchCancellation.Token;

            try
            {
                // The label is set on the UI thread before the await, so it shows while the
                // background search runs.
                lblStatus.Text = "搜索中...";
                lblStatus.ForeColor = Color.Orange;
                
                // 检查缓存
                if (searchCache.ContainsKey(searchText))
                {
                    // Releases icons of the current results that no cache entry holds, before the
                    // list is replaced.
                    ClearResults(); // 释放上一次未缓存结果的图标
                    // Copies the cached list so later sorting or clearing of searchResults leaves
                    // the cache entry intact; the result objects themselves are shared with the
                    // cache.
                    searchResults = new List<ComponentSearchResult>(searchCache[searchText]);
                    // The cached list keeps the order used when it was first searched, so the
                    // current sort direction is applied again here.
                    ApplySortToCurrentResults();
                    UpdateResultsList();
                    lblStatus.Text = $"找到 {searchResults.Count} 个组件 (缓存)";
                    lblStatus.ForeColor = Color.Green;
                    return;
                }
                
                // 在后台线程执行搜索
                var results = await Task.Run(() => SearchComponents(searchText, cancellationToken), cancellationToken);
                
                // The await resumes on the UI thread through the WinForms synchronization context;
                // if a newer search or a cleared box cancelled the token meanwhile, these results
                // are dropped.
                if (cancellationToken.IsCancellationRequested)
                    return;
                
                // 缓存结果（限制缓存大小）
                if (results.Count > 0 && searchCache.Count < 50)
                {
                    // Only non-empty results are cached, and only while fewer than 50 keys exist,
                    // so once 50 queries are stored, new queries are never cached; the copy keeps
                    // the cache independent of searchResults.
                    searchCache[searchText] = new List<ComponentSearchResult>(results);
                }
                
                // 更新UI（先释放上一次未缓存结果的图标）
                ClearResults();
                // The list itself is assigned rather than copied; its items also live in the cache
                // copy stored above, so a later ClearResults will not dispose them.
                searchResults = results;
                UpdateResultsList();
                lblStatus.Text = $"找到 {searchResults.Count} 个组件";
                // Gray marks an empty result set, which is never cached, so retyping the same text
                // runs the full search again.
                lblStatus.ForeColor = searchResults.Count > 0 ? Color.Green : Color.Gray;
            }
            catch (OperationCanceledException)
            {
                // 搜索被取消，不做任何处理
            }
            catch (Exception)
            {
                // A failure after cancellation is expected noise from a superseded search, so the
                // status is changed only for the current search.
                if (!cancellationToken.IsCancellationRequested)
                {
                    lblStatus.Text = "搜索失败";
                    lblStatus.ForeColor = Color.Red;
                }
            }
        }

        /// <summary>
        /// 快速搜索Grasshopper组件
        /// </summary>
        private List<ComponentSearchResult> SearchComponents(string searchKeyword, CancellationToken cancellationToken)
        {
            // Runs on a thread-pool thread, so it touches no controls; it returns a new list, and
            // PerformSearch assigns it on the UI thread.
            var matchingComponents = new List<ComponentSearchResult>();

            try
            {
                // 第一步：直接使用预加载的词典搜索
                var allMatchingKeywords = SearchDictionary(searchKeyword);
                
                // With no dictionary hits, or no dictionary at all, the raw query is scored
                // directly against component names, descriptions and categories.
                if (allMatchingKeywords.Count == 0)
                {
                    // 如果没有匹配的关键词，直接使用原始搜索词
                    allMatchingKeywords.Add(searchKeyword);
                }

                // 第二步：在Grasshopper组件中搜索
                if (Grasshopper.Instances.ComponentServer == null)
                    return matchingComponents;

                // Shared across keyword passes, so a component matched by several keywords appears
                // once, scored with the first keyword that matched it; for keywords "curve" then
                // "crv", a component found under "curve" is skipped in the "crv" pass even if it
                // would score higher there.
                var foundComponents = new HashSet<Guid>();

                // 使用所有匹配的关键词进行搜索，但限制数量以提高性能
                foreach (var keyword in allMatchingKeywords.Take(10).ToList()) // 限制最多10个关键词
                {
                    // Checked between keyword passes; SearchGrasshopperComponents also checks
                    // inside its proxy loop, so a cancel stops the work within one proxy.
                    if (cancellationToken.IsCancellationRequested)
                        break;
                        
                    // The original query is passed along so that CalculateRelevance can also score
                    // it against each component's translated name and description.
                    SearchGrasshopperComponents(keyword, matchingComponents, foundComponents, cancellationToken, searchKeyword);
                    
                    // 如果已经找到足够结果，提前退出
                    if (matchingComponents.Count >= 30) // 最多返回30个结果
                        break;
                }

                // 按相关性排序（根据当前排序方向）
                var sorted = isAscendingSort
                    ? matchingComponents.OrderByDescending(r => r.Relevance).Take(30).OrderBy(r => r.Relevance)
                    : matchingComponents.OrderByDescending(r => r.Relevance);
                // In the ascending case the thirty highest scores are picked first and then
                // reversed to lowest-first, so both directions show the same components; for 45
                // matches, descending shows ranks 1 to 30 and ascending shows rank 30 up to rank
                // 1.
                return sorted
                    .Take(30)
                    .ToList();
            }
            catch (Exception)
            {
                // On an unexpected error the partial, unsorted list collected so far is returned
                // instead of nothing.
                return matchingComponents;
            }
        }

        /// <summary>
        /// 快速词典搜索（使用缓存的词典）
        /// </summary>
        private List<string> SearchDictionary(string searchKeyword)
        {
            // Returns dictionary keys, not values, so a Chinese query that matches an entry's
            // value contributes that entry's key as an English-side keyword for the component
            // search.
            var allMatchingKeywords = new List<string>();
            
            try
            {
                // 直接使用预加载的词典
                var currentDictionary = cachedDictionary;
                // Covers searches that start before PreloadDictionary finishes or after it failed;
                // the loaded dictionary is then written to the shared static field from this pool
                // thread.
                if (currentDictionary == null || currentDictionary.Count == 0)
                {
                    // 如果词典没有加载，同步加载一次
                    try
                    {
                        // 使用加密词典管理器获取字典
                        currentDictionary = EncryptedDictionaryManager.Instance.GetCurrentDictionary();
                        cachedDictionary = currentDictionary;
                    }
                    catch
                    {
                        // A load failure yields an empty list, and SearchComponents then falls
                        // back to the raw query.
                        return allMatchingKeywords;
                    }
                }

                // 优化搜索：先进行快速预筛选
                var exactMatches = new List<string>();
                var partialMatches = new List<string>();
                // PerformSearch has already lowered the query; lowering again keeps this method
                // correct for any caller.
                var searchTermLower = searchKeyword.ToLower();

                // The loop stops after 20 candidates, so the entries picked depend on the
                // dictionary's enumeration order rather than on match quality across the whole
                // dictionary.
                foreach (var kvp in currentDictionary)
                {
                    var keyLower = kvp.Key.ToLower();
                    var valueLower = kvp.Value.ToLower();

                    // 优先匹配精确匹配
                    if (keyLower == searchTermLower || valueLower == searchTermLower)
                    {
                        // Matches either side of the entry, so both an English key and its Chinese
                        // value can select the key.
                        exactMatches.Add(kvp.Key);
                    }
                    // 然后匹配开头匹配
                    else if (keyLower.StartsWith(searchTermLower) || valueLower.StartsWith(searchTermLower))
                    {
                        // Prefix hits go into the same list as exact hits, so the two are not
                        // ranked apart here.
                        exactMatches.Add(kvp.Key);
                    }
                    // 最后匹配包含匹配
                    else if (keyLower.Contains(searchTermLower) || valueLower.Contains(searchTermLower))
                    {
                        // Substring hits fill only the room that exact and prefix hits leave below
                        // ten.
                        partialMatches.Add(kvp.Key);
                    }
                    
                    // 限制搜索结果以提高性能
                    if (exactMatches.Count + partialMatches.Count >= 20)
                        break;
                }
                
                // 合并结果，优先精确匹配
                allMatchingKeywords.AddRange(exactMatches);
                // Take with zero or a negative count returns nothing, so 3 exact and 12 partial
                // hits give 3 + 7 = 10 keywords, while 15 exact hits give 15 keywords and no
                // partial ones; SearchComponents then keeps the first ten.
                allMatchingKeywords.AddRange(partialMatches.Take(10 - exactMatches.Count));
            }
            catch (Exception)
            {
            }

            // Distinct keeps the first occurrence, so exact and prefix keys stay ahead of
            // substring keys.
            return allMatchingKeywords.Distinct().ToList();
        }

        /// <summary>
        /// 快速搜索Grasshopper组件
        /// </summary>
        private void SearchGrasshopperComponents(string englishKeyword, List<ComponentSearchResult> results,
            HashSet<Guid> foundComponents, CancellationToken cancellationToken, string originalChineseKeyword = null)
        {
            // Each keyword pass walks every registered proxy, so the cost is keywords times
            // proxies, with at most ten passes.
            var componentServer = Grasshopper.Instances.ComponentServer;
            // A local snapshot of the static field keeps the whole pass on one dictionary even if
            // a load replaces it meanwhile.
            var dictionary = cachedDictionary; // 使用缓存的字典
            
            // 使用ObjectProxies进行更快的查询
            foreach (var proxy in componentServer.ObjectProxies)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;
                    
                // Components already accepted under an earlier keyword are skipped, which keeps
                // GUIDs unique in the results.
                if (foundComponents.Contains(proxy.Guid))
                    continue;

                try
                {
                    // 计算相关性（使用优化的计算）
                    int relevance = CalculateRelevance(proxy, englishKeyword, originalChineseKeyword);

                    // Only positive scores are kept, so a proxy that matches the keyword in no
                    // field at all is left out.
                    if (relevance > 0)
                    {
                        // In Chinese mode this returns the English original name, so the
                        // dictionary lookups below use English keys.
                        var componentName = GetProxyName(proxy);
                        var componentDescription = GetProxyDescription(proxy);
                        var componentCategory = GetProxyCategory(proxy);
                        var componentSubCategory = GetProxySubCategory(proxy);
                        
                        // 获取组件图标
                        var componentIcon = GetComponentIcon(proxy);

                        // SearchKeyword records which expanded keyword matched, and that may be a
                        // dictionary key rather than the typed text.
                        var result = new ComponentSearchResult
                        {
                            ComponentProxy = proxy,
                            ComponentGuid = proxy.Guid,
                            Name = componentName,
                            Description = componentDescription,
                            Category = componentCategory,
                            SubCategory = componentSubCategory,
                            Relevance = relevance,
                            SearchKeyword = englishKeyword,
                            ComponentIcon = componentIcon
                        };

                        // 查找中文翻译（使用缓存的词典）
                        if (dictionary != null)
                        {
                            // The proxy getters replace missing fields with fallback strings, so
                            // each lookup uses the exact displayed text as its key.
                            if (dictionary.TryGetValue(componentName, out string chineseName))
                                result.ChineseName = chineseName;

                            if (dictionary.TryGetValue(componentDescription, out string chineseDescription))
                                result.ChineseDescription = chineseDescription;

                            if (dictionary.TryGetValue(componentCategory, out string chineseCategory))
                                result.ChineseCategory = chineseCategory;

                            if (dictionary.TryGetValue(componentSubCategory, out string chineseSubCategory))
                                result.ChineseSubCategory = chineseSubCategory;
                        }

                        // The GUID is recorded only after the result is built; if building threw,
                        // the proxy is not marked and a later keyword pass may try it again.
                        results.Add(result);
                        foundComponents.Add(proxy.Guid);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// 优化的相关性计算
        /// </summary>
        private int CalculateRelevance(IGH_ObjectProxy proxy, string keyword, string originalChineseKeyword = null)
        {
            // Points from each tier below are added together, so a component can score in its
            // translated name, English name, description and categories at once.
            int relevance = 0;
            var keywordLower = keyword.ToLower();

            // 预先获取翻译，避免重复查询
            string translatedName = "";
            // On a miss, TryGetValue sets translatedName to null, so the checks below test
            // IsNullOrEmpty rather than comparing with an empty string.
            if (cachedDictionary != null && !string.IsNullOrEmpty(GetProxyName(proxy)))
            {
                cachedDictionary.TryGetValue(GetProxyName(proxy), out translatedName);
            }

            // 0. 优先检查原始中文搜索词是否匹配组件的中文翻译（最高优先级）
            if (!string.IsNullOrEmpty(originalChineseKeyword) && !string.IsNullOrEmpty(translatedName))
            {
                // The translation is lower-cased so mixed-script translations still compare
                // without regard to case.
                var translatedLower = translatedName.ToLower();
                var chineseKeywordLower = originalChineseKeyword.ToLower();

                // 中文翻译完全匹配，最高优先级
                if (translatedLower == chineseKeywordLower)
                {
                    // 计算分数时考虑原始名称长度，确保相同长度时区分差异
                    int nameLengthBonus = Math.Max(0, 100 - translatedName.Length * 2);
                    // For a 2-character translation that equals the query, the score is 5000 +
                    // (100 - 4) = 5096; translations of 50 or more characters get no bonus and
                    // score 5000.
                    relevance += 5000 + nameLengthBonus;
                }
                // 中文翻译开头匹配，中高优先级
                else if (translatedLower.StartsWith(chineseKeywordLower))
                {
                    // 根据匹配度和名称长度计算分数
                    int extraLengthPenalty = (translatedName.Length - originalChineseKeyword.Length) * 5;
                    // Each extra character costs 5 points; a 4-character translation starting with
                    // a 2-character query scores 4000 - 10 = 3990, and the floor of 100 only takes
                    // effect after 780 extra characters.
                    relevance += Math.Max(100, 4000 - extraLengthPenalty);
                }
                // 中文翻译包含匹配
                else if (translatedLower.Contains(chineseKeywordLower))
                {
                    // 计算匹配度：搜索词占总长度的比例
                    double matchRatio = (double)chineseKeywordLower.Length / translatedLower.Length;
                    // 名称越短，分数越高
                    int nameLengthPenalty = translatedName.Length * 10;
                    // A 2-character query inside a 6-character translation gives 3000 × 2/6 - 6 ×
                    // 10 = 940, and long translations drop to the floor of 50.
                    relevance += Math.Max(50, (int)(3000 * matchRatio) - nameLengthPenalty);
                }
            }

            // 1. 优先检查组件英文名称（更精确的匹配）
            var name = GetProxyName(proxy).ToLower();
            // Compared with the expanded keyword, not the typed text; "move" against a proxy named
            // "Move" scores 2000 + (50 - 4) = 2046.
            if (name == keywordLower)
            {
                int nameLengthBonus = Math.Max(0, 50 - name.Length);
                relevance += 2000 + nameLengthBonus;
            }
            else if (name.StartsWith(keywordLower))
            {
                int extraLengthPenalty = (name.Length - keywordLower.Length) * 3;
                // Three points are lost per extra character; the keyword "line" against an
                // 8-character name beginning with it scores 1500 - 12 = 1488.
                relevance += Math.Max(50, 1500 - extraLengthPenalty);
            }
            else if (name.Contains(keywordLower))
            {
                double matchRatio = (double)keywordLower.Length / name.Length;
                int nameLengthPenalty = name.Length * 5;
                // The keyword "line" inside "polyline" gives 1000 × 4/8 - 8 × 5 = 460, with a
                // floor of 20.
                relevance += Math.Max(20, (int)(1000 * matchRatio) - nameLengthPenalty);
            }

            // 2. 检查翻译后的描述
            if (!string.IsNullOrEmpty(originalChineseKeyword))
            {
                // 获取描述翻译并检查包含匹配
                var translatedDescription = "";
                // SearchComponents always passes the typed query, so this translated-description
                // check runs on every search.
                if (cachedDictionary != null && !string.IsNullOrEmpty(GetProxyDescription(proxy)))
                {
                    cachedDictionary.TryGetValue(GetProxyDescription(proxy), out translatedDescription);
                }

                if (!string.IsNullOrEmpty(translatedDescription))
                {
                    var translatedLower = translatedDescription.ToLower();
                    var chineseKeywordLower = originalChineseKeyword.ToLower();
                    
                    if (translatedLower.Contains(chineseKeywordLower))
                    {
                        // A flat bonus, whatever the length of the description or where in it the
                        // query appears.
                        relevance += 400;
                    }
                }
            }

            // 3. 检查组件描述
            var description = GetProxyDescription(proxy).ToLower();
            // Tiers are exclusive within the description: 300 for equality, 200 for a prefix,
            // otherwise a proportional substring score.
            if (description == keywordLower)
                relevance += 300;
            else if (description.StartsWith(keywordLower))
                relevance += 200;
            else if (description.Contains(keywordLower))
            {
                // The Max guard keeps the division defined; a 4-character keyword in a
                // 120-character description adds 150 × 4/120 = 5.
                double matchRatio = (double)keywordLower.Length / Math.Max(description.Length, 1);
                relevance += (int)(150 * matchRatio);
            }

            // 4. 检查分类（权重最低）
            var category = GetProxyCategory(proxy).ToLower();
            // Category and subcategory each add 100 for equality or 50 for a substring; prefixes
            // count as substrings here.
            if (category == keywordLower)
                relevance += 100;
            else if (category.Contains(keywordLower))
                relevance += 50;

            // 5. 检查子分类（权重最低）
            var subCategory = GetProxySubCategory(proxy).ToLower();
            if (subCategory == keywordLower)
                relevance += 100;
            else if (subCategory.Contains(keywordLower))
                relevance += 50;

            // The total is not normalized; LstResults_DrawItem prints it with a percent sign
            // exactly as it is.
            return relevance;
        }

        /// <summary>
        /// 获取代理对象的名称
        /// </summary>
        private string GetProxyName(IGH_ObjectProxy proxy)
        {
            try
            {
                // 汉化模式下功能区翻译会改写代理名称，取回英文原名
                var name = proxy.Desc?.Name;
                // The conditional binds looser than ??, so this reads as IsChinese and a known
                // original ? english : (name ?? "未知组件"), and a null name outside that branch
                // becomes the fallback text.
                return GHChineseMenu.IsChinese && GHChineseMenu.TryGetOriginalEnglish(name, out string english) ? english : name ?? "未知组件";
            }
            catch
            {
                // A throwing descriptor yields the same fallback text as a missing name, so the
                // caller can always lower-case and compare the result.
                return "未知组件";
            }
        }

        /// <summary>
        /// 获取代理对象的描述
        /// </summary>
        private string GetProxyDescription(IGH_ObjectProxy proxy)
        {
            try
            {
                // An empty string instead of null lets CalculateRelevance call ToLower and
                // Contains without null checks.
                return proxy.Desc?.Description ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// 获取代理对象的分类
        /// </summary>
        private string GetProxyCategory(IGH_ObjectProxy proxy)
        {
            try
            {
                // Like the description getter, a missing or throwing descriptor gives an empty
                // string.
                return proxy.Desc?.Category ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// 获取代理对象的子分类
        /// </summary>
        private string GetProxySubCategory(IGH_ObjectProxy proxy)
        {
            try
            {
                // An empty subcategory never matches a non-empty keyword, so it adds nothing to
                // the score.
                return proxy.Desc?.SubCategory ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// 更新结果列表显示
        /// </summary>
        private void UpdateResultsList()
        {
            // The items are the result objects themselves; drawing still reads searchResults by
            // index, so both must hold the same order.
            lstResults.Items.Clear();

            foreach (var result in searchResults)
            {
                lstResults.Items.Add(result);
            }
        }

        /// <summary>
        /// 清空结果
        /// </summary>
        private void ClearResults()
        {
            // 释放图标资源
            if (searchResults != null)
            {
                foreach (var result in searchResults)
                {
                    // A result is disposed only when no cached list holds it, because cache hits
                    // hand the same objects out again; the check scans every cached list, up to 50
                    // lists of at most 30 items.
                    if (!searchCache.Values.Any(cached => cached.Contains(result))) result.Dispose();
                }
            }
            
            // Clears the list in place; this never empties a cache entry, because searchResults is
            // always a separate list object from the cached copies.
            searchResults.Clear();
            lstResults.Items.Clear();
            lblStatus.Text = "就绪";
            lblStatus.ForeColor = Color.Green;
        }

        /// <summary>
        /// 绘制ListBox项目
        /// </summary>
        private void LstResults_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Drawing can be requested for an index that searchResults no longer has, for example
            // while results are being replaced, so such indexes are skipped.
            if (e.Index < 0 || e.Index >= searchResults.Count)
                return;

            // Lets the ListBox paint its default background for the state first, then the fill
            // below overrides it with custom colours.
            e.DrawBackground();

            var result = searchResults[e.Index];
            var bounds = e.Bounds;

            // 背景色
            var backColor = e.State.HasFlag(DrawItemState.Selected)
                ? Color.LightBlue
                : Color.White;

            using (var backBrush = new SolidBrush(backColor))
            {
                // Light blue marks the selected item, and white is used for every other item.
                e.Graphics.FillRectangle(backBrush, bounds);
            }

            // 绘制图标（在左侧，垂直居中）
            int iconSize = 24;
            // In the 50-pixel item, a 24-pixel icon is centred at (50 - 24) / 2 = 13 pixels from
            // the top, and text starts 8 + 24 + 8 = 40 pixels from the left.
            int iconMargin = 8;
            int textStartX = iconMargin + iconSize + 8; // 图标右侧8像素开始文本
            
            if (result.ComponentIcon != null)
            {
                try
                {
                    var iconRect = new Rectangle(
                        bounds.X + iconMargin,
                        bounds.Y + (bounds.Height - iconSize) / 2,
                        iconSize,
                        iconSize);
                    // A disposed or invalid image throws here; the item is still drawn without its
                    // icon.
                    e.Graphics.DrawImage(result.ComponentIcon, iconRect);
                }
                catch (Exception)
                {
                }
            }

            // 绘制名称（组合中英文显示）
            string combinedName = !string.IsNullOrEmpty(result.ChineseName)
                ? $"{result.ChineseName} ({result.Name})"
                : result.Name;

            // Only the X and Y of this rectangle reach DrawString, so long names are not clipped
            // to its width; the 50 pixels subtracted leave room for the relevance text at the
            // right.
            var nameRect = new Rectangle(bounds.X + textStartX, bounds.Y + 3, bounds.Width - textStartX - 50, 16);
            using (var nameFont = new Font("微软雅黑", 10, FontStyle.Bold))
            using (var nameBrush = new SolidBrush(Color.Black))
            {
                e.Graphics.DrawString(combinedName, nameFont, nameBrush,
                    nameRect.X, nameRect.Y);
            }

            // 绘制分类（优先显示中文分类）
            string combinedCategory;
            // A missing Chinese part falls back to the English one, giving for example "中文 >
            // SubCat", followed by the English pair in brackets when any translated part differs.
            if (!string.IsNullOrEmpty(result.ChineseCategory) || !string.IsNullOrEmpty(result.ChineseSubCategory))
            {
                // 优先使用中文分类，失败则使用英文分类
                string chineseCategory = !string.IsNullOrEmpty(result.ChineseCategory) ? result.ChineseCategory : result.Category;
                string chineseSubCategory = !string.IsNullOrEmpty(result.ChineseSubCategory) ? result.ChineseSubCategory : result.SubCategory;
                
                combinedCategory = $"{chineseCategory} > {chineseSubCategory}";
                
                // 如果中文分类和英文分类不同，添加英文作为参考
                if ((!string.IsNullOrEmpty(result.ChineseCategory) && chineseCategory != result.Category) ||
                    (!string.IsNullOrEmpty(result.ChineseSubCategory) && chineseSubCategory != result.SubCategory))
                {
                    combinedCategory += $" ({result.Category} > {result.SubCategory})";
                }
            }
            else
            {
                // 没有中文翻译，只显示英文分类
                combinedCategory = $"{result.Category} > {result.SubCategory}";
            }

            // Rows sit at 3, 20 and 35 pixels from the item top for name, category and description
            // inside the 50-pixel item height.
            var categoryRect = new Rectangle(bounds.X + textStartX, bounds.Y + 20, 
                bounds.Width - textStartX - 50, 14);
            using (var categoryFont = new Font("微软雅黑", 8))
            using (var categoryBrush = new SolidBrush(Color.Blue))
            {
                e.Graphics.DrawString(combinedCategory, categoryFont, categoryBrush,
                    categoryRect.X, categoryRect.Y);
            }

            // 绘制描述（优先显示中文描述）
            string description = !string.IsNullOrEmpty(result.ChineseDescription)
                ? result.ChineseDescription
                : result.Description;

            // 截断描述文本
            if (description.Length > 55)
                description = description.Substring(0, 52) + "...";

            // The description was cut above to 52 characters plus "..." when longer than 55, so an
            // 80-character description is drawn as 55 characters.
            var descRect = new Rectangle(bounds.X + textStartX, bounds.Y + 35, 
                bounds.Width - textStartX - 50, 12);
            using (var descFont = new Font("微软雅黑", 7.5f))
            using (var descBrush = new SolidBrush(Color.Gray))
            {
                e.Graphics.DrawString(description, descFont, descBrush,
                    descRect.X, descRect.Y);
            }

            // 绘制相关性
            string relevanceText = $"{result.Relevance}%";
            using (var relevanceFont = new Font("微软雅黑", 8))
            using (var relevanceBrush = new SolidBrush(Color.Green))
            {
                // The measured width right-aligns the score 5 pixels from the item edge, whatever
                // its number of digits.
                var relevanceSize = e.Graphics.MeasureString(relevanceText, relevanceFont);
                e.Graphics.DrawString(relevanceText, relevanceFont, relevanceBrush,
                    bounds.Right - relevanceSize.Width - 5, bounds.Y + 3);
            }

            // 绘制焦点框
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// 双击结果事件
        /// </summary>
        private void LstResults_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                // A double-click on an empty list shows a message instead of adding anything.
                if (searchResults == null || searchResults.Count == 0)
                {
                    MessageBox.Show("没有搜索结果", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                
                // The first click of the double-click already started placementClickTimer in
                // LstResults_MouseClick; stopping it keeps placement mode from starting after the
                // component has been added at the centre.
                placementClickTimer?.Stop();
                if (lstResults.SelectedIndex >= 0 && lstResults.SelectedIndex < searchResults.Count)
                {

                    var selectedResult = searchResults[lstResults.SelectedIndex];
                    // Adding without a location places the component near the canvas centre
                    // through CalculateComponentLocation.
                    AddComponentToCanvas(selectedResult);
                    // 双击后保持窗口打开，允许继续选择
                }
                else
                {
                    MessageBox.Show("请先选择一个组件", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // Any failure while adding is reported in a message box, and the window stays
                // open.
                MessageBox.Show("双击事件错误: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 列表键盘事件
        /// </summary>
        private void LstResults_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter adds the selected component at the canvas centre; the index is used in
            // searchResults because the list items mirror it.
            if (e.KeyCode == Keys.Return && lstResults.SelectedIndex >= 0)
            {
                var selectedResult = searchResults[lstResults.SelectedIndex];
                AddComponentToCanvas(selectedResult);
                // 回车键后保持窗口打开，允许继续选择
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Up && lstResults.SelectedIndex == 0)
            {
                // 上箭头键在第一项时跳转到搜索框
                txtSearch.Focus();
                // Up from the first item returns focus to the search box, the reverse of Down in
                // TxtSearch_KeyDown.
                e.Handled = true;
            }
        }

        /// <summary>
        /// 列表鼠标单击事件 - 进入放置模式
        /// </summary>
        private void LstResults_MouseClick(object sender, MouseEventArgs e)
        {
            try
            {
                if (e.Button != MouseButtons.Left)
                {
                    return; // 只处理左键单击
                }

                
                // IndexFromPoint returns -1 for clicks below the last item, and the bounds checks
                // then ignore such clicks.
                var selectedIndex = lstResults.IndexFromPoint(e.Location);
                
                // Checks against both the list and searchResults, because the two can differ
                // briefly while results are replaced.
                if (selectedIndex >= 0 && selectedIndex < lstResults.Items.Count && selectedIndex < searchResults.Count)
                {
                    // The selection is set from the click point so that DoubleClick and Enter act
                    // on the same item.
                    lstResults.SelectedIndex = selectedIndex;

                    // The result is captured by the timer lambda, so the item clicked is the one
                    // placed even if the list changes before the timer fires.
                    var selectedResult = searchResults[selectedIndex];
                    
                    // 进入组件放置模式（等过双击时间，双击时由双击添加到中心）
                    placementClickTimer?.Dispose();
                    // With a 500 ms double-click time, placement mode starts half a second after a
                    // single click; the previous timer is disposed first, so a new click replaces
                    // a pending one.
                    placementClickTimer = new Timer { Interval = SystemInformation.DoubleClickTime };
                    // Stopping inside the tick makes the timer fire only once per click.
                    placementClickTimer.Tick += (s, args) => { placementClickTimer.Stop(); EnterPlacementMode(selectedResult); };
                    placementClickTimer.Start();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 进入组件放置模式
        /// </summary>
        private void EnterPlacementMode(ComponentSearchResult component)
        {
            try
            {
                // Both fields are set first because Canvas_MouseClick and PreFilterMessage need
                // both before they act.
                selectedComponentForPlacement = component;
                isPlacementMode = true;

                // 保存当前搜索框内容
                savedSearchContent = txtSearch.Text;

                // 更新状态提示
                lblStatus.Text = "选中: " + (!string.IsNullOrEmpty(component.ChineseName) ? component.ChineseName : component.Name);
                // Blue marks placement mode, and the label shows the Chinese name when one exists.
                lblStatus.ForeColor = Color.Blue;

                // 显示鼠标跟随图片控件（如果存在）
                try
                {
                    if (mouseFollowImage != null)
                    {
                        // The follow-image is shown before the window hides, so the cursor can
                        // carry a visual cue once the form is invisible.
                        mouseFollowImage.Show();
                    }
                }
                catch (Exception)
                {
                }

                // 更新鼠标光标
                SetGlobalCursor(Cursors.Cross);

                // 隐藏搜索窗口，让用户可以清楚地看到画布
                this.Visible = false;

                // 开始监听画布点击事件
                StartCanvasClickMonitoring();
            }
            catch (Exception)
            {
                // 如果进入放置模式失败，恢复窗口
                this.Visible = true;
                // If entering failed, the window is shown again and the cross cursor is reverted
                // so the user is not left with a hidden form.
                RestoreGlobalCursor();

                // 清理鼠标跟随图片控件
                try
                {
                    if (mouseFollowImage != null)
                    {
                        mouseFollowImage.Hide();
                    }
                }
                catch
                {
                    // 忽略清理过程中的错误
                }
            }
        }

        /// <summary>
        /// 开始画布点击监听
        /// </summary>
        private void StartCanvasClickMonitoring()
        {
            try
            {
                // 获取当前活动画布
                var canvas = Grasshopper.Instances.ActiveCanvas;
                // Only the canvas active right now is subscribed, so clicks on a canvas that
                // becomes active later reach no handler.
                if (canvas != null)
                {
                    // 先移除已存在的事件监听，避免重复绑定
                    canvas.MouseClick -= Canvas_MouseClick;

                    // 重新添加事件监听
                    canvas.MouseClick += Canvas_MouseClick;
                }

                // 先移除可能已存在的过滤器，防止重复
                try
                {
                    // Removing before adding leaves this form registered once, even when placement
                    // mode is entered again without an exit in between.
                    Application.RemoveMessageFilter(this);
                    // As a message filter the form sees messages for every window on the UI thread
                    // before they are dispatched, which lets it catch Escape and right-button
                    // releases while hidden.
                    Application.AddMessageFilter(this);
                }
                catch (Exception)
                {
                    // 忽略过滤器管理问题，不影响核心功能
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 画布点击事件处理 - 在画布上放置组件
        /// </summary>
        private void Canvas_MouseClick(object sender, MouseEventArgs e)
        {
            try
            {
                // Canvas clicks outside placement mode pass through untouched, for example if a
                // subscription survived a reset.
                if (!isPlacementMode)
                {
                    return;
                }

                if (selectedComponentForPlacement == null)
                {
                    return;
                }

                // 获取选中的组件
                var component = selectedComponentForPlacement;

                // Never changed below, so the window is always restored after a placement.
                bool shouldKeepWindowVisible = true; // 默认保持窗口打开（置顶状态）

                // 获取鼠标在画布上的位置
                var canvas = sender as GH_Canvas;
                // e.Button is not checked here; right-button releases never arrive while placement
                // is active because PreFilterMessage consumes WM_RBUTTONUP first.
                if (canvas != null)
                {
                    // Converts the click from control pixels to canvas coordinates, taking zoom
                    // and pan into account, and this point becomes the component's pivot.
                    var mouseLocation = canvas.Viewport.UnprojectPoint(e.Location);

                    // 先隐藏鼠标跟随图片控件，避免遮挡
                    try
                    {
                        // Hidden before the component is added so the follow-image does not cover
                        // the new object while the canvas repaints.
                        if (mouseFollowImage != null && mouseFollowImage.IsActive)
                        {
                            mouseFollowImage.Hide();
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // 在画布上直接创建组件
                    AddComponentToCanvas(component, mouseLocation);
                }

                // 使用核弹级别的完全清除选中状态
                NuclearClearAllState();

                // 隐藏当前窗口
                this.Visible = false;

                // NuclearClearAllState above ended placement mode, removed the canvas subscription
                // and the filter, so each placement needs a new click in the list.
                if (shouldKeepWindowVisible)
                {
                    // 保持窗口置顶显示状态，只清除选中状态，不重启窗口
                    RestoreWindowVisibility();
                    // This replaces the "已添加" message that AddComponentToCanvas had just shown;
                    // the two-second timer it started later sets the label back to "就绪".
                    lblStatus.Text = "就绪 (置顶模式)";
                    lblStatus.ForeColor = Color.Green;
                    // Returning focus to the box lets the user type the next query at once.
                    txtSearch.Focus();
                }
            }
            catch (Exception)
            {
                // 如果处理失败，也要使用核弹级清除，确保状态被清理
                try
                {
                    // The same full reset runs on failure, so a thrown exception cannot leave the
                    // canvas subscribed or the form hidden.
                    NuclearClearAllState();
                    // The window is shown again even if the component could not be placed.
                    RestoreWindowVisibility();
                }
                catch
                {
                    // 忽略核弹清除过程中的错误
                }
            }
        }

        /// <summary>
        /// 退出组件放置模式
        /// </summary>
        private void ExitPlacementMode()
        {
            // Sets the flags back, hides the follow-image, reverts the cursors and removes both
            // the canvas subscription and the message filter through ClearPlacementData.
            try
            {
                // 清除放置模式数据
                ClearPlacementData();

                // 恢复默认光标（实时）
                this.Cursor = Cursors.Default;

                // 显示原始的"就绪"状态
                lblStatus.Text = "就绪";
                // Resets the label that EnterPlacementMode turned blue.
                lblStatus.ForeColor = Color.Green;
            }
            catch (Exception)
            {
                // 如果清理过程失败，强制执行基本清理
                try
                {
                    // A second attempt runs only if the label or cursor update threw after the
                    // first one.
                    ClearPlacementData();
                }
                catch
                {
                    // 忽略清理过程中的错误，确保不会影响程序稳定性
                }
            }
        }

        /// <summary>
        /// 恢复窗口可见性
        /// </summary>
        private void RestoreWindowVisibility()
        {
            try
            {
                // Visibility comes first; BringToFront then puts the form above its sibling
                // windows, and it stays top-most because TopMost was set in InitializeComponent.
                this.Visible = true;
                // Without this the form can reappear behind the Grasshopper window that took the
                // focus during placement.
                this.BringToFront();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 核弹级清除 - 强制销毁所有选中状态和连接
        /// </summary>
        private void ForceDestroyAllConnections()
        {
            // Clears the same state as NuclearClearAllState, and also clears savedSearchContent
            // and forces garbage collection.
            try
            {
                // 1. 强制重置所有状态变量
                isPlacementMode = false;
                // Clearing both fields makes PreFilterMessage and Canvas_MouseClick ignore any
                // messages already queued.
                selectedComponentForPlacement = null;
                // savedSearchContent is cleared here along with the placement flags.
                savedSearchContent = "";

                // 2. 强制清除光标状态
                try
                {
                    // Cursor.Current only lasts until WinForms updates the cursor again, so the
                    // form's and the canvas's own Cursor properties are reset as well.
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                    this.Cursor = System.Windows.Forms.Cursors.Default;
                    var canvas = Grasshopper.Instances.ActiveCanvas;
                    if (canvas != null)
                    {
                        // The canvas keeps its Cursor property across mouse moves, so this reset
                        // is what actually removes the cross.
                        canvas.Cursor = System.Windows.Forms.Cursors.Default;
                    }
                }
                catch
                {
                }

                // 3. 强制移除所有画布事件绑定
                try
                {
                    // Both entries read the same property, so the same canvas, if any, is
                    // processed twice.
                    var canvases = new[] {
                        Grasshopper.Instances.ActiveCanvas,
                        Grasshopper.Instances.ActiveCanvas
                    };

                    foreach (var canvas in canvases)
                    {
                        if (canvas != null)
                        {
                            // 多次移除所有可能的绑定
                            for (int i = 0; i < 200; i++)
                            {
                                // Removing a delegate that is not subscribed has no effect, so
                                // repeated removal covers up to 200 duplicate subscriptions
                                // without failing.
                                canvas.MouseClick -= Canvas_MouseClick;
                            }
                        }
                    }
                }
                catch
                {
                }

                // 4. 强制移除所有消息过滤器
                try
                {
                    for (int i = 0; i < 200; i++)
                    {
                        // RemoveMessageFilter ignores a filter that is not registered, so extra
                        // calls have no effect.
                        System.Windows.Forms.Application.RemoveMessageFilter(this);
                    }
                }
                catch
                {
                }

                // 5. 强制垃圾回收，彻底清理内存
                try
                {
                    // Collect, wait for finalizers, then collect again, so objects freed by
                    // finalizers are reclaimed in the same call.
                    System.GC.Collect();
                    System.GC.WaitForPendingFinalizers();
                    // The second collection frees objects whose finalizers ran during
                    // WaitForPendingFinalizers.
                    System.GC.Collect();
                }
                catch
                {
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 重启窗口，使用保存的搜索框内容
        /// </summary>
        private void RestartWindowWithSearchContent(string searchContent)
        {
            // Ends placement mode and shows the window again, rerunning the given search text if
            // there is any.
            try
            {
                // 关闭当前放置模式
                isPlacementMode = false;
                // Clearing the selection keeps queued canvas clicks from placing the old
                // component.
                selectedComponentForPlacement = null;
                // savedSearchContent is cleared here before the search text is put back.
                savedSearchContent = "";

                // 立即恢复全局光标
                RestoreGlobalCursor();

                // 只设置搜索框内容并搜索，不重启窗口（避免状态重置）
                if (!string.IsNullOrEmpty(searchContent))
                {
                    // Setting Text raises TextChanged, which restarts the debounce timer unless
                    // the box is still gray, so the same query runs again later and is then served
                    // from the cache.
                    txtSearch.Text = searchContent;
                    // PerformSearch returns early if the box is still in its gray placeholder
                    // state, so nothing is searched then.
                    PerformSearch();
                }

                // 重新显示搜索窗口
                this.Visible = true;

                // 确保窗口获得焦点
                this.BringToFront();

                // 恢复正常状态
                lblStatus.Text = "就绪";
                lblStatus.ForeColor = Color.Green;
                // The box is focused after the window is visible, because a hidden control cannot
                // take focus.
                txtSearch.Focus();
            }
            catch (Exception)
            {
                // 恢复基本功能
                try
                {
                    this.Visible = true;
                    // Red marks a failed restore, and the window is shown regardless.
                    lblStatus.Text = "重启失败";
                    lblStatus.ForeColor = Color.Red;
                }
                catch
                {
                    // 忽略恢复过程中的错误
                }
            }
        }

        /// <summary>
        /// 设置全局光标样式
        /// </summary>
        private void SetGlobalCursor(Cursor cursor)
        {
            try
            {
                // 禁用等待光标并设置基础光标
                Application.UseWaitCursor = false;
                // UseWaitCursor is turned off first so the wait cursor cannot override the cursor
                // set here.
                System.Windows.Forms.Cursor.Current = cursor;

                // 设置当前画布的光标样式
                var canvas = Grasshopper.Instances.ActiveCanvas;
                if (canvas != null)
                {
                    // The canvas's own Cursor property keeps the cross while the pointer moves
                    // over the canvas.
                    canvas.Cursor = cursor;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 恢复全局光标样式
        /// </summary>
        private void RestoreGlobalCursor()
        {
            try
            {
                // Cursor.Current and Cursors.Default resolve to the WinForms types here, because
                // the form's Cursor property is not in scope inside a static-type access.
                Cursor.Current = Cursors.Default;

                // 恢复当前画布的光标样式
                var canvas = Grasshopper.Instances.ActiveCanvas;
                if (canvas != null)
                {
                    // Reverts the property that SetGlobalCursor set on the active canvas; a canvas
                    // that is no longer active keeps its cursor.
                    canvas.Cursor = Cursors.Default;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 清除放置模式的所有数据
        /// </summary>
        private void ClearPlacementData()
        {
            try
            {
                // 清除放置模式标志
                isPlacementMode = false;
                // The flags are cleared first so that no handler can act on a half-reset state if
                // a later step throws.
                selectedComponentForPlacement = null;

                // 隐藏鼠标跟随图片控件（如果存在）
                try
                {
                    // IsActive is checked so that Hide is called only while the image is shown.
                    if (mouseFollowImage != null && mouseFollowImage.IsActive)
                    {
                        mouseFollowImage.Hide();
                    }
                }
                catch (Exception)
                {
                }

                // 恢复全局光标
                RestoreGlobalCursor();

                // 移除画布点击监听和消息过滤器
                var canvas = Grasshopper.Instances.ActiveCanvas;
                if (canvas != null)
                {
                    // 多次移除可能存在的事件处理器
                    for (int i = 0; i < 10; i++)
                    {
                        // Ten removals cover duplicate subscriptions; StartCanvasClickMonitoring
                        // removes before adding, so normally at most one exists.
                        canvas.MouseClick -= Canvas_MouseClick;
                    }
                }

                // 多次移除消息过滤器，确保完全清除
                try
                {
                    for (int i = 0; i < 10; i++)
                    {
                        // Each call removes at most one registration, and calls after the last one
                        // have no effect.
                        Application.RemoveMessageFilter(this);
                    }
                }
                catch
                {
                    // 忽略消息过滤器管理异常，不影响主要功能
                }
            }
            catch (Exception)
            {
                // 即使出错，也要尝试基本清理
                try
                {
                    // Fallback that resets at least the flags and cursor when the main reset
                    // throws.
                    isPlacementMode = false;
                    selectedComponentForPlacement = null;
                    // The cursor is still restored if the flags were reset above.
                    RestoreGlobalCursor();
                }
                catch
                {
                    // 忽略基本清理过程中的错误
                }
            }
        }

        /// <summary>
        /// 进入组件放置模式（连续模式）
        /// </summary>
        private void EnterPlacementModeForContinuous(ComponentSearchResult component)
        {
            try
            {
                // 保持放置模式活跃，允许继续选择组件
                selectedComponentForPlacement = component;
                // Unlike EnterPlacementMode, this leaves the window visibility, the follow-image
                // and savedSearchContent unchanged.
                isPlacementMode = true;

                // 保持鼠标光标为选择模式
                SetGlobalCursor(Cursors.Cross);

                // The extra suffix marks continuous placement in the status label.
                lblStatus.Text = "选中: " + (!string.IsNullOrEmpty(component.ChineseName) ? component.ChineseName : component.Name) + " (连续模式)";
                lblStatus.ForeColor = Color.Blue;

                // 重新开始画布点击监听，准备下一次点击
                StartCanvasClickMonitoring();
            }
            catch (Exception)
            {
                // 如果失败，退出放置模式
                ClearPlacementData();
            }
        }

        /// <summary>
        /// 恢复窗口显示并退出放置模式
        /// </summary>
        private void RestoreWindowAndExitPlacement()
        {
            try
            {
                // 先清理放置模式
                ClearPlacementData();

                // 恢复窗口显示
                RestoreWindowVisibility();

                // 恢复状态栏文本
                lblStatus.Text = "就绪";
                // ClearPlacementData has already reverted the cursor and removed the filter; the
                // label is reset last.
                lblStatus.ForeColor = Color.Green;
            }
            catch (Exception)
            {
                // 确保窗口显示至少恢复
                try
                {
                    // At least the window is shown again when the main path throws.
                    this.Visible = true;
                }
                catch
                {
                    // 忽略窗口可见性恢复问题
                }

                // 强制清理状态
                try
                {
                    // ClearPlacementData is attempted again in case the failure came before it
                    // completed.
                    ClearPlacementData();
                }
                catch
                {
                    // 忽略强制清理过程中的错误
                }
            }
        }

        /// <summary>
        /// 停止画布点击监听
        /// </summary>
        private void StopCanvasClickMonitoring()
        {
            try
            {
                // 移除画布点击事件监听
                var canvas = Grasshopper.Instances.ActiveCanvas;
                // Only the currently active canvas is unsubscribed, matching the canvas
                // StartCanvasClickMonitoring subscribed when it was still active.
                if (canvas != null)
                {
                    // 多次移除以确保清理干净
                    for (int i = 0; i < 10; i++)
                    {
                        // Repeated removal covers duplicate subscriptions, and removing an absent
                        // handler has no effect.
                        canvas.MouseClick -= Canvas_MouseClick;
                    }
                }

                // 多次移除消息过滤器
                try
                {
                    for (int i = 0; i < 10; i++)
                    {
                        // Removing the filter stops PreFilterMessage from seeing further messages.
                        Application.RemoveMessageFilter(this);
                    }
                }
                catch (Exception)
                {
                }

                // 清除放置模式标志
                isPlacementMode = false;
                // The flags are cleared after the unsubscription, and PreFilterMessage has already
                // cleared them itself before calling this.
                selectedComponentForPlacement = null;
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// 添加组件到画布
        /// </summary>
        private void AddComponentToCanvas(ComponentSearchResult result)
        {
            // 默认双击添加到画布中心
            AddComponentToCanvas(result, null);
        }

        /// <summary>
        /// 添加组件到画布指定位置
        /// </summary>
        private void AddComponentToCanvas(ComponentSearchResult result, PointF? targetLocation)
        {
            try
            {
                // 验证输入参数
                if (result == null)
                {
                    // Each failed precondition shows its own message and returns before anything
                    // is created.
                    MessageBox.Show("组件搜索结果无效", "添加组件失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                if (result.ComponentProxy == null)
                {
                    MessageBox.Show("组件代理无效", "添加组件失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // 获取画布和文档
                var canvas = Grasshopper.Instances.ActiveCanvas;
                // The active canvas can be null when Grasshopper has no open editor window.
                if (canvas == null)
                {
                    MessageBox.Show("请确保Grasshopper画布处于活动状态", "添加组件失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // A canvas can be active with no document loaded.
                if (canvas.Document == null)
                {
                    MessageBox.Show("请先打开一个Grasshopper文档", "添加组件失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var doc = canvas.Document;

                // 创建组件实例
                IGH_DocumentObject instance = null;

                try
                {
                    // Each call creates a new instance, so double-clicking the same result twice
                    // adds two separate components.
                    instance = result.ComponentProxy.CreateInstance();
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"创建组件实例失败\n组件: {result.Name}\n错误: {ex.Message}",
                        "创建失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // A proxy may return null instead of throwing, and this case gets its own message.
                if (instance == null)
                {
                    MessageBox.Show($"无法创建组件实例: {result.Name}\n请检查组件是否可用",
                        "添加组件失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // 计算放置位置
                try
                {
                    if (instance != null)
                    {
                        // Attributes do not exist until CreateAttributes runs, and setting Pivot
                        // needs them.
                        instance.CreateAttributes();
                        if (instance.Attributes != null)
                        {
                            PointF location;

                            // A canvas click supplies an exact point; otherwise the centre of the
                            // visible canvas is used with a random offset.
                            if (targetLocation.HasValue)
                            {
                                location = targetLocation.Value;
                            }
                            else
                            {
                                if (canvas != null)
                                {
                                    location = CalculateComponentLocation(canvas);
                                }
                                else
                                {
                                    var random = new Random();
                                    location = new PointF(
                                        200 + random.Next(-50, 50),
                                        200 + random.Next(-50, 50));
                                }
                            }

                            // The pivot is in canvas coordinates, the same space UnprojectPoint
                            // returns.
                            instance.Attributes.Pivot = location;
                        }
                    }
                }
                catch (Exception)
                {
                    // 位置设置失败不影响组件添加的继续执行
                }

                // 添加组件到文档
                try
                {
                    // update is false, so the document is not refreshed here; int.MaxValue as the
                    // index appends the object to the end of the document's object list.
                    doc.AddObject(instance, false, int.MaxValue);

                    // 先清除之前的选中状态
                    doc.DeselectAll();
                    // 选中新添加的组件
                    if (instance.Attributes != null)
                    {
                        // After DeselectAll, only the new component is selected, which lets the
                        // user move it straight away.
                        instance.Attributes.Selected = true;
                    }

                    // 手动触发一次解算
                    doc.NewSolution(false);

                    // 立即翻译组件，避免等待F5刷新
                    try
                    {
                        // 使用反射调用GHChineseMenu的翻译方法
                        var ghChineseMenuType = typeof(GHChineseMenu);
                        // Non-public static members are found by name; if none exists, GetMethod
                        // returns null and the else branch is tried.
                        var applyTranslationMethod = ghChineseMenuType.GetMethod("ApplyTranslation",
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

                        // Both conditions must hold; outside Chinese mode the else branch calls
                        // CheckAndTranslateComponents instead.
                        if (applyTranslationMethod != null && GHChineseMenu.IsChinese)
                        {
                            // Invoke receives one boolean argument, passed as true.
                            applyTranslationMethod.Invoke(null, new object[] { true }); // 强制翻译
                        }
                        else
                        {
                            // 备用方法：直接调用CheckAndTranslateComponents
                            var checkTranslationMethod = ghChineseMenuType.GetMethod("CheckAndTranslateComponents",
                                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

                            if (checkTranslationMethod != null)
                            {
                                // Null arguments match a parameterless method; a method with
                                // parameters would throw here, and the catch below absorbs that.
                                checkTranslationMethod.Invoke(null, null);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // 翻译失败不影响组件添加的成功，继续执行
                    }

                    // 刷新界面，确保用户看到组件
                    canvas.Refresh();
                    // Refresh repaints at once, and Invalidate also queues another repaint.
                    canvas.Invalidate();

                    // 状态反馈
                    var displayName = !string.IsNullOrEmpty(result.ChineseName)
                        ? result.ChineseName
                        : result.Name;

                    // The Chinese name is shown when one was found, otherwise the English name.
                    lblStatus.Text = $"✓ 已添加: {displayName}";
                    lblStatus.ForeColor = Color.Green;

                    // 2秒后恢复默认状态
                    Timer statusTimer = new Timer { Interval = 2000 };
                    // Each addition gets its own timer, so after several quick additions the first
                    // timer sets the label back to "就绪" two seconds after its own addition, even
                    // if a later message is still showing.
                    statusTimer.Tick += (s, e) =>
                    {
                        statusTimer.Stop();
                        statusTimer.Dispose();
                        lblStatus.Text = "就绪";
                        lblStatus.ForeColor = Color.Green;
                        txtSearch.Focus(); // 恢复焦点到搜索框
                    };
                    // The timer disposes itself in its own tick, so it fires only once.
                    statusTimer.Start();
                }
                catch (Exception ex)
                {
                    // A failure while adding to the document is reported separately from failures
                    // in creating or positioning the instance.
                    MessageBox.Show($"添加组件失败\n组件: {result.Name}\n错误: {ex.Message}", "添加失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                // 如果发生未知异常，显示通用错误信息
                MessageBox.Show($"添加组件时发生未知错误\n{ex.Message}", "系统错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 计算组件在画布上的放置位置
        /// </summary>
        private PointF CalculateComponentLocation(GH_Canvas canvas)
        {
            try
            {
                var viewport = canvas.Viewport;
                // The centre is in control pixels; for an 800×600 canvas it is (400, 300) before
                // unprojection.
                var center = new Point(canvas.Width / 2, canvas.Height / 2);

                // 将屏幕坐标转换为逻辑坐标
                var location = viewport.UnprojectPoint(center);

                // 添加随机偏移以防止重叠
                var random = new Random();
                // Random.Next excludes its upper bound, so each offset lies between -30 and 29
                // canvas units, which spreads repeated centre placements.
                float offsetX = random.Next(-30, 30);
                float offsetY = random.Next(-30, 30);

                return new PointF(location.X + offsetX, location.Y + offsetY);
            }
            catch (Exception)
            {
                // A fixed point is used if the viewport cannot be read.
                return new PointF(100, 100);
            }
        }

        /// <summary>
        /// 窗口关闭时的清理
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // 取消搜索
            currentSearchCancellation?.Cancel();
            // The source is cancelled first, so a pending search sees cancellation before the
            // form's controls are disposed.
            currentSearchCancellation?.Dispose();
            
            // 停止定时器
            searchTimer?.Stop();
            // The timer is stopped so that no tick can run PerformSearch after close.
            searchTimer?.Dispose();
            // The pending single-click timer is disposed, so a click just before closing cannot
            // start placement mode on a closed form.
            placementClickTimer?.Dispose();

            // 清理鼠标跟随图片控件
            try
            {
                if (mouseFollowImage != null)
                {
                    // The field is set to null after disposal so that any later code finds no
                    // image.
                    mouseFollowImage.Dispose();
                    mouseFollowImage = null;
                }
            }
            catch (Exception)
            {
            }

            // 清理结果
            ClearResults();
            
            // 清理搜索缓存
            if (searchCache != null)
            {
                // ClearResults ran first and skipped every result still held by the cache; this
                // loop disposes those, so shared results are released here.
                foreach (var kvp in searchCache)
                {
                    foreach (var result in kvp.Value)
                    {
                        result.Dispose();
                    }
                }
                // The cache is emptied after disposal so no disposed result can be handed out
                // again.
                searchCache.Clear();
            }

            // 取消事件监听
            this.Deactivate -= OnFormDeactivate;

            // 移除鼠标事件处理
            RemoveMouseEventsFromControls(this);
            
            // 确保退出放置模式和移除消息过滤器
            try
            {
                // Placement mode can still be active if the form closes while hidden.
                if (isPlacementMode)
                {
                    ExitPlacementMode();
                }
                
                // 确保恢复光标和移除过滤器
                RestoreGlobalCursor();
                // The filter is removed even outside placement mode, because a failed reset could
                // leave it registered.
                Application.RemoveMessageFilter(this);
            }
            catch
            {
                // 忽略清理异常
            }

            // The base call comes last so FormClosed subscribers run after the cleanup.
            base.OnFormClosed(e);
        }

        /// <summary>
        /// 处理键盘按键
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Escape reaches ProcessCmdKey only while this form has focus; while the form is
            // hidden in placement mode, PreFilterMessage handles Escape instead.
            if (keyData == Keys.Escape)
            {
                // ESC键处理 - 根据当前状态决定行为
                if (isPlacementMode)
                {
                    // 在放置模式中，按ESC恢复窗口显示
                    RestoreWindowAndExitPlacement();
                    // Returning true marks the key as handled, so it is not processed further.
                    return true;
                }
                else
                {
                    // 不在放置模式，按ESC关闭窗口
                    this.Close();
                    // Outside placement mode Escape closes the form, and OnFormClosed then runs
                    // the cleanup.
                    return true;
                }
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }
        
        /// <summary>
        /// 获取组件的图标
        /// </summary>
        private Bitmap GetComponentIcon(IGH_ObjectProxy proxy)
        {
            // Each call returns a new 24×24 bitmap, so every result owns its icon and disposing it
            // leaves the proxy's image untouched.
            try
            {
                // 尝试从代理获取图标
                if (proxy?.Icon != null)
                {
                    // 检查类型并转换
                    if (proxy.Icon is Bitmap bitmap)
                    {
                        // Scaling into a new Bitmap gives every list row the same icon size,
                        // whatever the source size.
                        return new Bitmap(bitmap, new Size(24, 24));
                    }
                    
                    // Image types other than Bitmap, such as metafiles, are rasterized to 24×24
                    // the same way.
                    if (proxy.Icon is Image image)
                    {
                        return new Bitmap(image, new Size(24, 24));
                    }
                }
                
                // 如果代理没有图标，尝试从实例获取
                var instance = proxy.CreateInstance();
                // An instance is created only to read its icon; if the proxy is null, this call
                // throws and the catch falls through to the default icon.
                if (instance is IGH_Component component)
                {
                    // 通过反射获取Icon属性
                    var iconProperty = component.GetType().GetProperty("Icon");
                    if (iconProperty != null)
                    {
                        // Reflection reads any public Icon property; a value that is not an Image
                        // becomes null and falls through to the default.
                        var iconValue = iconProperty.GetValue(component) as Image;
                        if (iconValue != null)
                        {
                            return new Bitmap(iconValue, new Size(24, 24));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            
            // 返回默认图标
            return CreateDefaultComponentIcon();
        }
        
        /// <summary>
        /// 创建默认组件图标
        /// </summary>
        private Bitmap CreateDefaultComponentIcon()
        {
            // The fallback icon has the same 24×24 size as the scaled icons, so it fills the same
            // spot in the list.
            var bitmap = new Bitmap(24, 24);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(Color.LightGray);
                using (var pen = new Pen(Color.DarkGray, 2))
                {
                    // A 2-pixel dark gray frame spans 2 to 22 pixels, inside the light gray
                    // background.
                    g.DrawRectangle(pen, 2, 2, 20, 20);
                }
                using (var brush = new SolidBrush(Color.Black))
                {
                    // An 8-pixel black dot from 8 to 16 pixels sits in the centre of the 24-pixel
                    // image.
                    g.FillEllipse(brush, 8, 8, 8, 8);
                }
            }
            // The caller owns the bitmap, like the scaled icons.
            return bitmap;
        }

        /// <summary>
        /// 排序按钮点击事件处理
        /// </summary>
        private void BtnSort_Click(object sender, EventArgs e)
        {
            try
            {
                // 切换排序方向
                isAscendingSort = !isAscendingSort;
                
                // 更新按钮显示
                if (isAscendingSort)
                {
                    // Red up arrow means ascending order, that is, low relevance first.
                    btnSort.Text = "↑";
                    btnSort.ForeColor = Color.Red;
                }
                else
                {
                    btnSort.Text = "↓";
                    btnSort.ForeColor = Color.DarkBlue;
                }
                
                // 如果有搜索结果，重新应用当前排序
                if (searchResults != null && searchResults.Count > 0)
                {
                    // Re-sorts the results already shown instead of searching again; new searches
                    // also read isAscendingSort.
                    ApplySortToCurrentResults();
                    // The list items are rebuilt from searchResults so their order matches the
                    // sorted list.
                    UpdateResultsDisplay();
                    
                    // 更新状态显示
                    lblStatus.Text = $"已切换到{(isAscendingSort ? "倒序" : "正序")}排列";
                    // Blue marks a temporary message, which the timer below replaces after two
                    // seconds.
                    lblStatus.ForeColor = Color.Blue;
                    
                    // 2秒后恢复默认状态
                    Timer statusTimer = new Timer { Interval = 2000 };
                    statusTimer.Tick += (s, args) =>
                    {
                        statusTimer.Stop();
                        statusTimer.Dispose();
                        // The count is read when the timer fires, so a search that finished
                        // meanwhile shows its own count.
                        lblStatus.Text = $"找到 {searchResults.Count} 个结果";
                        lblStatus.ForeColor = Color.Green;
                    };
                    statusTimer.Start();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"排序切换失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// 应用排序到当前结果
        /// </summary>
        private void ApplySortToCurrentResults()
        {
            // An empty or missing list has nothing to sort.
            if (searchResults == null || searchResults.Count == 0)
                return;
                
            // OrderBy returns a new list, so cache lists that share the items keep their own
            // order; the sort is stable, so equal scores keep their previous relative order.
            if (isAscendingSort)
            {
                // 升序：低相关性优先
                searchResults = searchResults.OrderBy(r => r.Relevance).ToList();
            }
            else
            {
                // 降序：高相关性优先（默认）
                searchResults = searchResults.OrderByDescending(r => r.Relevance).ToList();
            }
        }
        
        /// <summary>
        /// 更新结果列表显示
        /// </summary>
        private void UpdateResultsDisplay()
        {
            try
            {
                // Rebuilds the items from searchResults so the drawn order follows the new sort.
                lstResults.Items.Clear();
                
                if (searchResults == null || searchResults.Count == 0)
                {
                    lblStatus.Text = "无搜索结果";
                    lblStatus.ForeColor = Color.Gray;
                    // An empty list gets its own gray status message.
                    return;
                }
                
                // 重新添加排序后的结果
                foreach (var result in searchResults)
                {
                    lstResults.Items.Add(result);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 实现IMessageFilter接口 - 处理Windows消息
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            try
            {
                // 只在放置模式活跃时处理消息
                // 放置模式是用户已经点击了组件，窗口隐藏，等待画布点击
                if (!isPlacementMode || selectedComponentForPlacement == null)
                {
                    // Returning false passes the message on; outside placement mode this filter
                    // affects nothing.
                    return false;
                }

                // 检查是否是ESC键消息（WM_KEYDOWN）
                if (m.Msg == 0x0100 && (int)m.WParam == (int)Keys.Escape) // WM_KEYDOWN且按下ESC
                {
                    // 执行ESC逻辑，退出放置模式
                    isPlacementMode = false;
                    // The flags are cleared first so that any message that arrives during the
                    // cleanup below passes straight through.
                    selectedComponentForPlacement = null;
                    mouseFollowImage?.Hide();
                    RestoreGlobalCursor();
                    // This also removes the filter while PreFilterMessage is still running; the
                    // call returns normally afterwards.
                    StopCanvasClickMonitoring();
                    
                    // 恢复窗口可视性
                    RestoreWindowVisibility();

                    // 显示ESC退出放置模式的提示
                    lblStatus.Text = "已取消";
                    // Orange marks a cancelled placement.
                    lblStatus.ForeColor = Color.Orange;

                    // 返回true阻止消息继续传播
                    return true;
                }
                // 检查鼠标右键抬起
                if (m.Msg == 0x0205) // WM_RBUTTONUP
                {
                    // The right-button press was already delivered, so only the release is
                    // consumed here.
                    if (Control.FromHandle(m.HWnd) is Control target) target.Capture = false; // 吞掉抬起消息时释放按下时的鼠标捕获，否则下一次单击丢失
                    // A right click cancels placement just like Escape, using the full reset.
                    NuclearClearAllState();
                    RestoreWindowVisibility();
                    lblStatus.Text = "已取消";
                    lblStatus.ForeColor = Color.Orange;
                    // Returning true keeps the release from reaching the canvas, so it never turns
                    // into a canvas MouseClick or a context action.
                    return true;
                }
            }
            catch (Exception)
            {
                // 发生异常时清除状态，不阻止消息传播
                try
                {
                    // An exception during filtering still ends placement mode, and the message is
                    // then passed on.
                    NuclearClearAllState();
                }
                catch
                {
                }

                try
                {
                    // Shows the window again after the reset, so the user is not left without the
                    // form.
                    RestoreWindowAndExitPlacement();
                }
                catch
                {
                }
            }

            // 对于其他消息，不进行任何阻止，让它们继续传播
            return false;
        }
        
        /// <summary>
        /// 核弹级彻底清除所有状态
        /// </summary>
        private void NuclearClearAllState()
        {
            try
            {
                // 1. 立即重置所有状态变量
                isPlacementMode = false;
                // The flags are cleared first so that Canvas_MouseClick and PreFilterMessage
                // ignore any further messages even if a later step throws.
                selectedComponentForPlacement = null;
                
                // 2. 强制隐藏鼠标跟随图片
                try
                {
                    if (mouseFollowImage != null && mouseFollowImage.IsActive)
                    {
                        // The follow-image is hidden only when it is active and exists.
                        mouseFollowImage.Hide();
                    }
                }
                catch { }
                
                // 3. 强制重置光标
                try
                {
                    // Cursor.Current only lasts until WinForms updates the cursor again, so the
                    // form's and the canvas's Cursor properties are reset too.
                    System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Default;
                    this.Cursor = System.Windows.Forms.Cursors.Default;
                    
                    var canvas = Grasshopper.Instances.ActiveCanvas;
                    if (canvas != null)
                    {
                        // The property on the active canvas is what removes the cross over the
                        // canvas.
                        canvas.Cursor = System.Windows.Forms.Cursors.Default;
                    }
                }
                catch { }
                
                // 4. 强制移除所有画布事件处理器
                try
                {
                    var canvas = Grasshopper.Instances.ActiveCanvas;
                    if (canvas != null)
                    {
                        // Fifty removals cover duplicate subscriptions, and extra removals have no
                        // effect.
                        for (int i = 0; i < 50; i++)
                        {
                            canvas.MouseClick -= Canvas_MouseClick;
                        }
                    }
                }
                catch { }
                
                // 5. 强制移除所有消息过滤器
                try
                {
                    for (int i = 0; i < 50; i++)
                    {
                        // Extra RemoveMessageFilter calls have no effect once the form is no
                        // longer registered.
                        System.Windows.Forms.Application.RemoveMessageFilter(this);
                    }
                }
                catch { }
            }
            catch (Exception)
            {
            }
        }
    }
}
