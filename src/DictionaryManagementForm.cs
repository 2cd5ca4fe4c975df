/*
 * Shows a paged, editable grid of English–Chinese dictionary entries, backed by two in-memory
 * lists: allEntries holds the full set, and filteredEntries holds the current search, filter or
 * sort result that the grid pages through. Entries come from a core service reached by type and
 * method name through CoreEncryptor, and ConvertCoreEntriesToLocal reads each returned object
 * property by property. Adds, edits, deletes and imports go back through the same service and are
 * followed by a reload that rebuilds both lists and restores the page where it can. The
 * constructor checks login and VIP status, then builds controls, loads data, wires events and
 * refreshes, in that order. That order matters because the load path writes to controls and the
 * handlers must not fire during the first bind. The IsNew flag doubles as the per-row check mark
 * that select-all, batch delete and the ticked count all read, and server sync pulls an
 * English==Chinese text file over HTTP with a one-minute cooldown.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Runtime.InteropServices;

namespace GHChinese
{
    /// <summary>
    /// 词库管理窗口 - 提供完整的词库管理功能
    /// </summary>
    public class DictionaryManagementForm : Form
    {
        // 权限检查方法
        /// <summary>
        /// 检查是否有VIP权限
        /// </summary>
        private bool CheckVipRequired()
        {
            // 先检查登录状态
            var auth = UserAuthService.Instance;
            // Login is tested before VIP status, so a logged-out user gets the login prompt rather
            // than the upgrade prompt. Answering Yes only shows guidance; the method still returns
            // false, and the caller's action is abandoned.
            if (!auth.IsLoggedIn)
            {
                var result = MessageBox.Show(
                    "使用词库管理功能需要先登录。是否现在登录？",
                    "需要登录",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                if (result == DialogResult.Yes)
                {
                    // 提示用户通过主菜单登录
                    MessageBox.Show(
                        "请点击GHChinese主菜单中的\"登录\"选项完成登录。",
                        "登录提示",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                return false;
            }

            // On this branch every path returns false, including the one that opens the upgrade
            // page. The user must repeat the action after upgrading, because nothing here rechecks
            // the status.
            if (!auth.IsVip)
            {
                var result = MessageBox.Show(
                    "词库管理功能仅限VIP用户使用。\n是否前往升级VIP？",
                    "需要VIP权限",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);

                if (result == DialogResult.Yes)
                {
                    // 打开升级页面
                    try
                    {
                        // UseShellExecute = true lets the operating system open a web address with
                        // the default browser. Without it, Process.Start would try to run the
                        // address as an executable file and throw.
                        var psi = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "https://www.vendor.example/vip/",
                            UseShellExecute = true
                        };
                        System.Diagnostics.Process.Start(psi);
                    }
                    catch (Exception)
                    {
                        // The second attempt goes through the command shell's start command. If
                        // that also throws, the address is shown in a message box so the user can
                        // open it by hand.
                        try
                        {
                            System.Diagnostics.Process.Start("cmd", "/c start https://www.vendor.example/vip/");
                        }
                        catch
                        {
                            MessageBox.Show("无法自动打开升级页面。\n\n请手动访问: https://www.vendor.example/vip/",
                                "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// 检查是否有管理员权限
        /// </summary>
        private bool CheckAdminRequired()
        {
            // Unlike CheckVipRequired, this offers no login or upgrade path: it warns and returns
            // false. The warning text names the export function, which matches ExportDictionary,
            // its only caller in this class.
            var auth = UserAuthService.Instance;
            if (!auth.IsLoggedIn)
            {
                MessageBox.Show("使用此功能需要先登录。", "需要登录", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (!auth.IsAdmin())
            {
                MessageBox.Show("导出词库功能仅限管理员使用。", "需要管理员权限",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }
        /// <summary>
        /// The grid is bound to a fresh sublist for each page. Some handlers look up columns by
        /// name ("English", "IsNew") and others by position (1, 2, 3, 4), so the column order set
        /// up in InitializeComponents is load-bearing.
        /// </summary>
        private DataGridView dgvDictionary;
        private TextBox txtSearch;
        private Button btnSearch;
        private Button btnClear;
        private Button btnAdd;
        private Button btnEdit;
        private Button btnDelete;
        private Button btnImport;
        private Button btnExport;
        private Button btnBackup;
        private Button btnRestore;
        private Button btnSync;
        private Button btnRefresh;
        private Button btnClose;
        private Button btnSelectAll;
        private Button btnUnselectAll;
        private Label lblStatus;
        private Label lblCount;
        private Label lblPageInfo;
        private ComboBox cmbFilter;
        private ProgressBar progressBar;
        private Panel pnlTop;
        private Panel pnlBottom;
        private Panel pnlCenter;
        private SplitContainer splitContainer;
        private Button btnFirstPage;
        private Button btnPrevPage;
        private Button btnNextPage;
        private Button btnLastPage;
        private Button btnGoToPage;
        private TextBox txtGoToPage;
        
        /// <summary>
        /// This is the list the grid pages through. Search, filter and sort replace it as a whole,
        /// so it can differ from allEntries in both content and order. Null until the first
        /// successful load.
        /// </summary>
        private List<DictionaryEntry> filteredEntries;
        /// <summary>
        /// Full unfiltered cache, built from SearchEntries called with empty text and "全部".
        /// FilterEntries copies it back into filteredEntries when the search box is empty and the
        /// filter is "全部".
        /// </summary>
        private List<DictionaryEntry> allEntries;
        /// <summary>
        /// Set after any successful change and cleared by SaveChanges or RestoreDictionary. The
        /// FormClosing handler calls SaveChanges only while this is true.
        /// </summary>
        private bool isModified = false;
        /// <summary>
        /// Name of the grid column last sorted. Clicking the same header again flips isAscending,
        /// and clicking a different header resets to ascending. UpdateSortIndicators appends the
        /// arrow to this column's header.
        /// </summary>
        private string currentSortColumn = "";
        private bool isAscending = true;
        /// <summary>
        /// Debounce timer for typing in the search box. Each keystroke replaces it with a new one,
        /// so only the newest can tick.
        /// </summary>
        private System.Windows.Forms.Timer searchTimer;
        /// <summary>
        /// The page number is 1-based, and totalPages is kept at 1 or more. Example: 250 filtered
        /// entries with pageSize 100 give 3 pages, and page 3 shows entries 200–249 (zero-based).
        /// </summary>
        private int currentPage = 1;
        private int pageSize = 100;
        private int totalPages = 1;

        // 核心服务统一封装为 object，避免泛型依赖导致的构建失败
        private object _coreService = null;
        
        // 全局防重复机制
        private bool isSavingCell = false;  // 防止在保存过程中触发选择改变
        
        // 智能同步控制
        private static readonly TimeSpan SYNC_COOLDOWN = TimeSpan.FromMinutes(1); // 每分钟只允许同步一次
        /// <summary>
        /// Starts at DateTime.MinValue, so the first sync always passes the cooldown. It is updated
        /// only after SyncDictionariesAsync returns without throwing, so a failed sync can be
        /// retried at once.
        /// </summary>
        private DateTime lastSyncTime = DateTime.MinValue; // 上次同步时间
        /// <summary>
        /// Written by OnCellBeginEdit and read by OnCellEndEdit and RestoreCellValue. Because this
        /// single field holds the value, only one inline cell edit is tracked at a time.
        /// </summary>
        private string originalCellValue = ""; // 用于保存编辑前的原始值
        /// <summary>
        /// Makes ShowSyncRequiredDialog act once per form instance. LoadDictionary can run several
        /// times during construction: directly, and again through RefreshDictionary.
        /// </summary>
        private bool syncPrompted = false; // 已显示过需要同步词库的提示

        /// <summary>
        /// If the access check fails, the user first sees CheckVipRequired's own prompt and then
        /// this warning. DialogResult is set to Cancel, and construction stops before any control
        /// is created.
        /// </summary>
        public DictionaryManagementForm()
        {
            // VIP权限检查
            if (!CheckVipRequired())
            {
                MessageBox.Show("词库管理功能仅限VIP用户使用。", "需要VIP权限", 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                this.DialogResult = DialogResult.Cancel;
                this.Close();
                return;
            }

            // InitializeComponents must come first, because LoadDictionary writes to lblStatus,
            // progressBar and the grid. SetupEventHandlers runs after the first load, so binding
            // the initial page does not raise SelectionChanged or filter handlers.
            InitializeComponents();
            InitializeCoreService();
            LoadDictionary();
            SetupEventHandlers();
            UpdateButtonPermissions();
            
            // 窗口加载完成后进行一次刷新，确保数据正确显示
            RefreshDictionary();
        }

        /// <summary>
        /// 初始化核心服务
        /// </summary>
        private void InitializeCoreService()
        {
            // On failure the error is shown and _coreService stays null, but construction
            // continues. LoadDictionary decides separately, through IsCoreServiceAvailable,
            // whether the service can be used.
            try
            {
                // 通过反射创建核心服务实例
                _coreService = CoreEncryptor.CreateCoreInstance("GHChinese.Core.CoreDictionaryManagementService");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"初始化词库管理服务失败: {ex.Message}", "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds a SplitContainer. Panel1 holds the search bar, the grid and the pagination strip;
        /// Panel2 holds the action buttons and the status bar. Controls are placed at absolute
        /// pixel coordinates, and AdjustPaginationLayout later moves the navigation buttons
        /// according to the panel width.
        /// </summary>
        private void InitializeComponents()
        {
            // 设置窗体属性
            this.Text = "词库管理";
            this.Size = new Size(1200, 700);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.MinimizeBox = false;
            this.MaximizeBox = true;
            
            // 创建分割容器
            splitContainer = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                SplitterDistance = 300
            };
            
            // 创建顶部面板
            pnlTop = new Panel
            {
                Dock = DockStyle.Top,
                Height = 50,
                Padding = new Padding(10)
            };
            
            // 搜索区域
            Label lblSearch = new Label { Text = "搜索词条:", Location = new Point(10, 15), AutoSize = true };
            Label lblSearchHint = new Label { Text = "搜索 Ctrl+F", Location = new Point(310, 15), AutoSize = true, Font = new Font(this.Font.FontFamily, 8), ForeColor = Color.Green };
            txtSearch = new TextBox { Location = new Point(95, 12), Size = new Size(200, 23) };
            // The text box has no native placeholder, so the hint is written into Text and marked
            // by gray ForeColor. TextChanged, FilterEntries and RefreshDataAfterModification treat
            // gray text as "no search". Code that sets Text to a real query must therefore also
            // set ForeColor to black, as SearchRelatedEntries does.
            txtSearch.Text = "输入关键词实时搜索 (Ctrl+F)...";
            txtSearch.ForeColor = Color.Gray;
            
            // 添加文本框获得焦点事件，清除提示文字
            txtSearch.Enter += (s, e) => {
                // The box is cleared only when it holds the exact hint string, so text the user
                // typed earlier survives refocusing.
                if (txtSearch.Text == "输入关键词实时搜索 (Ctrl+F)...")
                {
                    txtSearch.Text = "";
                    txtSearch.ForeColor = Color.Black;
                }
            };
            
            // 添加文本框失去焦点事件，恢复提示文字
            txtSearch.Leave += (s, e) => {
                // Whitespace-only input counts as empty here, so leaving the box with only spaces
                // brings the gray hint back.
                if (string.IsNullOrWhiteSpace(txtSearch.Text))
                {
                    txtSearch.Text = "输入关键词实时搜索 (Ctrl+F)...";
                    txtSearch.ForeColor = Color.Gray;
                }
            };
            
            btnSearch = new Button { Text = "搜索", Location = new Point(400, 11), Size = new Size(60, 25) };
            btnClear = new Button { Text = "清除", Location = new Point(470, 11), Size = new Size(60, 25) };
            
            // 过滤区域
            Label lblFilter = new Label { Text = "过滤:", Location = new Point(545, 15), AutoSize = true };
            // DropDownList blocks free text, so SelectedItem is always one of the five strings
            // below. Those strings are passed verbatim to the core service's SearchEntries as the
            // search type, so renaming an item changes what the service receives.
            cmbFilter = new ComboBox 
            { 
                Location = new Point(585, 12), 
                Size = new Size(100, 23),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cmbFilter.Items.AddRange(new object[] { "全部", "仅英文", "仅中文", "新增词条", "最近修改" });
            // No SelectedIndexChanged handler exists yet (SetupEventHandlers runs later in the
            // constructor), so selecting index 0 here does not trigger FilterEntries.
            cmbFilter.SelectedIndex = 0; // 默认选中"全部"
            
            // 统计信息
            lblCount = new Label 
            { 
                Text = "显示: 0 / 总计: 0", 
                Location = new Point(700, 15), 
                AutoSize = true,
                Font = new Font(this.Font.FontFamily, 9, FontStyle.Bold)
            };
            
            pnlTop.Controls.AddRange(new Control[] { 
                lblSearch, txtSearch, lblSearchHint, btnSearch, btnClear, 
                lblFilter, cmbFilter, lblCount 
            });
            
            // 创建中间面板
            pnlCenter = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 50, 0, 0) // 留出顶部面板的空间
            };
            
            // 创建数据表格面板
            Panel pnlData = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 0, 0, 0)
            };
            
            // 创建DataGridView
            dgvDictionary = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false,
                BackgroundColor = Color.White,
                EnableHeadersVisualStyles = false
            };
            
            // 添加列
            dgvDictionary.Columns.Add(new DataGridViewTextBoxColumn      
            { 
                Name = "Index", 
                HeaderText = "序号", 
                Width = 50,
                ReadOnly = true  // 序号列不可编辑
            });
            
            // The Index column above has no DataPropertyName, so it is unbound and FillIndexColumn
            // fills it after each bind. Columns are added in the order Index, English, Chinese,
            // LastModified, IsNew, which gives positions 0–4. OnCellBeginEdit, OnCellEndEdit,
            // CellContentClick and UpdateCurrentRowDisplay rely on those numbers.
            dgvDictionary.Columns.Add(new DataGridViewTextBoxColumn      
            { 
                Name = "English", 
                HeaderText = "英文词条", 
                DataPropertyName = "English", 
                Width = 180,
                ReadOnly = false  // 英文词条可编辑
            });
            
            // These design widths are written again by EnsureColumnWidths after every rebind, so
            // changing a width here also requires changing it there.
            dgvDictionary.Columns.Add(new DataGridViewTextBoxColumn      
            { 
                Name = "Chinese", 
                HeaderText = "中文翻译", 
                DataPropertyName = "Chinese", 
                Width = 300,
                ReadOnly = false  // 中文翻译可编辑
            });
            
            // Read-only in the grid. SaveCellEdit and UpdateCurrentRowDisplay set the value after
            // a successful inline save.
            dgvDictionary.Columns.Add(new DataGridViewTextBoxColumn      
            { 
                Name = "LastModified", 
                HeaderText = "修改时间", 
                DataPropertyName = "LastModified", 
                Width = 150,
                ReadOnly = true  // 修改时间只读，由系统维护
            });
            
            // This column is not read-only. The CellContentClick handler flips IsNew on the bound
            // entry, and GetCheckedEntries treats IsNew as the "ticked" state used for batch
            // delete and the ticked count.
            dgvDictionary.Columns.Add(new DataGridViewCheckBoxColumn     
            { 
                Name = "IsNew", 
                HeaderText = "新增标记", 
                DataPropertyName = "IsNew", 
                Width = 50
            });
            
            // 设置表头样式（加粗字体，优化显示）
            dgvDictionary.ColumnHeadersDefaultCellStyle.BackColor = Color.LightBlue;
            // These header colors take effect only because EnableHeadersVisualStyles is false.
            // With visual styles on, the grid draws headers with the system theme and ignores
            // them.
            dgvDictionary.ColumnHeadersDefaultCellStyle.ForeColor = Color.Black;
            dgvDictionary.ColumnHeadersDefaultCellStyle.Font = new Font(dgvDictionary.Font, FontStyle.Bold);
            
            // 创建左下角分页控件 - 采用左下角浮动面板设计
            Panel pnlPagination = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 80,
                Padding = new Padding(15), // 合适的内边距
                BackColor = Color.FromArgb(248, 249, 250), // 浅灰色背景
                BorderStyle = BorderStyle.None // 移除边框
            };

            // 页码信息显示 - 右侧显示
            lblPageInfo = new Label
            {
                Text = "第 1 页，共 1 页",
                Location = new Point(700, 20), // 右侧显示，初始位置自动调整
                AutoSize = true,
                Font = new Font(this.Font.FontFamily, 10, FontStyle.Bold),
                ForeColor = Color.FromArgb(52, 73, 94),
                BackColor = Color.Transparent
            };

            // 首页按钮
            btnFirstPage = CreateButton("首页", "");
            // These starting positions are replaced by AdjustPaginationLayout on resize and on
            // each UpdatePaginationButtons call. That method moves only the four navigation
            // buttons and lblPageInfo; the go-to label, box and button keep the coordinates set
            // here.
            btnFirstPage.Size = new Size(80, 30);
            btnFirstPage.Location = new Point(30, 15);

            // 上一页按钮
            btnPrevPage = CreateButton("上一页", "");
            btnPrevPage.Size = new Size(80, 30);
            btnPrevPage.Location = new Point(120, 15);

            // 页码跳转区域
            Label lblGoTo = new Label
            {
                Text = "跳转到:",
                Location = new Point(240, 20),
                AutoSize = true,
                Font = new Font(this.Font.FontFamily, 9),
                ForeColor = Color.FromArgb(52, 73, 94),
                BackColor = Color.Transparent
            };

            // MaxLength 4 caps typed page numbers at 9999. With pageSize 100, that reaches entry
            // 999,900.
            txtGoToPage = new TextBox
            {
                Name = "txtGoToPage",
                Location = new Point(310, 17),
                Size = new Size(50, 25),
                Font = new Font(this.Font.FontFamily, 9),
                TextAlign = HorizontalAlignment.Center,
                MaxLength = 4, // 防止过长的页码
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(52, 73, 94)
            };

            btnGoToPage = CreateButton("跳转", "");
            btnGoToPage.Size = new Size(50, 25);
            btnGoToPage.Location = new Point(370, 17);

            // 下一页按钮
            btnNextPage = CreateButton("下一页", "");
            btnNextPage.Size = new Size(80, 30);
            btnNextPage.Location = new Point(440, 15);

            // 末页按钮
            btnLastPage = CreateButton("末页", "");
            btnLastPage.Size = new Size(80, 30);
            btnLastPage.Location = new Point(540, 15);

            // 添加事件处理
            btnFirstPage.Click += (s, e) => GoToFirstPage();
            // Each navigation button goes through GoToPage, which ignores pages outside
            // 1..totalPages. An out-of-range click does nothing, whatever the enabled state.
            btnPrevPage.Click += (s, e) => GoToPreviousPage();
            btnNextPage.Click += (s, e) => GoToNextPage();
            btnLastPage.Click += (s, e) => GoToLastPage();
            // The raw text is passed on unchecked; GoToSpecifiedPage does the parsing, range
            // checks and error messages.
            btnGoToPage.Click += (s, e) => GoToSpecifiedPage(txtGoToPage.Text);
            
            // 为页码输入框添加回车事件支持
            txtGoToPage.KeyPress += (s, e) => {
                // '\r' is the Enter key's character. Setting Handled stops the single-line text
                // box from processing the key, which suppresses the system beep.
                if (e.KeyChar == '\r') // 回车键
                {
                    e.Handled = true;
                    GoToSpecifiedPage(txtGoToPage.Text);
                }
            };

            // 设置按钮悬停效果（浅色系配色）
            SetupButtonHoverEffects(btnFirstPage, Color.FromArgb(52, 152, 219), Color.FromArgb(41, 128, 185));
            // This overrides the colors and font that CreateButton set. Only the pagination
            // buttons and the close button get these colors; the right-hand action buttons keep
            // the default flat look.
            SetupButtonHoverEffects(btnPrevPage, Color.FromArgb(52, 152, 219), Color.FromArgb(41, 128, 185));
            SetupButtonHoverEffects(btnNextPage, Color.FromArgb(52, 152, 219), Color.FromArgb(41, 128, 185));
            SetupButtonHoverEffects(btnLastPage, Color.FromArgb(52, 152, 219), Color.FromArgb(41, 128, 185));
            SetupButtonHoverEffects(btnGoToPage, Color.FromArgb(46, 204, 113), Color.FromArgb(39, 174, 96));

            pnlPagination.Controls.AddRange(new Control[] {
                lblPageInfo,        // 右侧页码显示
                btnFirstPage,       // 左侧导航按钮
                btnPrevPage,
                btnNextPage,
                btnLastPage,
                lblGoTo,            // 页码跳转区域
                txtGoToPage,
                btnGoToPage
            });
            
            pnlData.Controls.Add(dgvDictionary);
                
            pnlCenter.Controls.Add(pnlData);
            // WinForms docks controls starting from the end of the Controls collection. Adding the
            // Bottom-docked pagination panel after the Fill panel lets it claim its strip first,
            // and the grid fills what is left. Swapping the two Add calls would let the grid cover
            // the pagination area.
            pnlCenter.Controls.Add(pnlPagination);
            
            // 创建右侧面板
            Panel pnlRight = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10)
            };
            
            // 操作按钮区域 - 垂直布局
            FlowLayoutPanel flpButtons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = false,
                Padding = new Padding(0, 0, 0, 0) // 移除Padding确保完全居中显示
            };
            
            // 创建所有按钮 - 垂直布局，去掉右侧图标
            btnAdd = CreateButton("添加词条", "");
            // CreateButton builds the text as icon + " " + text, so with an empty icon every label
            // here starts with a space, for example " 编辑词条".
            btnEdit = CreateButton("编辑词条", "");
            btnDelete = CreateButton("删除选中/勾选", "");
            btnSelectAll = CreateButton("全选当前页", "");
            btnUnselectAll = CreateButton("取消全选当前页", "");
            btnImport = CreateButton("导入词库", "");
            btnExport = CreateButton("导出词库", "");
            btnBackup = CreateButton("备份词库", "");
            btnRestore = CreateButton("恢复词库", "");
            btnSync = CreateButton("同步服务器", "");
            btnRefresh = CreateButton("刷 新", ""); // 使用全角空格确保文字居中显示
            
            // 添加到FlowLayoutPanel
            flpButtons.Controls.AddRange(new Control[] {
                btnAdd, btnEdit, btnDelete, btnSelectAll, btnUnselectAll,
                btnImport, btnExport,
                btnBackup, btnRestore, btnSync, btnRefresh
            });
            
            pnlRight.Controls.Add(flpButtons);
            
            // 创建底部面板 - 移除分页控件
            pnlBottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 80,
                Padding = new Padding(10),
                BackColor = Color.FromArgb(245, 245, 245)
            };
            
            // 状态栏
            lblStatus = new Label 
            { 
                Text = "就绪", 
                Location = new Point(10, 10), 
                AutoSize = true,
                Font = new Font(this.Font.FontFamily, 9F),
                ForeColor = Color.FromArgb(64, 64, 64)
            };
            
            // Hidden until a long operation (load, import, export, batch delete, sync) shows it in
            // Marquee style. Those operations hide it again in their finally blocks.
            progressBar = new ProgressBar 
            { 
                Location = new Point(10, 35), 
                Size = new Size(300, 20), 
                Visible = false 
            };
            
            // 关闭按钮
            btnClose = new Button 
            { 
                Text = "关闭", 
                Location = new Point(330, 50),
                Size = new Size(80, 28), 
                Font = new Font(this.Font.FontFamily, 9F),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(220, 53, 69),
                ForeColor = Color.White,
                Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            
            // 设置按钮悬停效果
            SetupButtonHoverEffects(btnClose, Color.FromArgb(220, 53, 69), Color.FromArgb(255, 69, 0));
            
            pnlBottom.Controls.AddRange(new Control[] { 
                lblStatus, progressBar, btnClose
            });
            
            // 添加到分割容器
            splitContainer.Panel1.Controls.Add(pnlTop);
            // Here the Top panel is added before the Fill panel, so pnlCenter docks first and
            // takes the whole area. pnlTop is then laid over its top 50 pixels, which is why
            // pnlCenter has a 50-pixel top padding.
            splitContainer.Panel1.Controls.Add(pnlCenter);
            splitContainer.Panel2.Controls.Add(pnlRight);
            // The order matches the pagination case: pnlBottom, added last, docks first at the
            // bottom, and pnlRight fills the space above it.
            splitContainer.Panel2.Controls.Add(pnlBottom);
            
            // 添加到窗体
            this.Controls.Add(splitContainer);
            
            // Still before SetupEventHandlers, so this assignment fires no filter either.
            cmbFilter.SelectedIndex = 0; // 确保有初始选择
        }

        /// <summary>
        /// 创建按钮 - 优化样式和居中显示
        /// </summary>
        private Button CreateButton(string text, string icon)
        {
            // The 120×35 size suits the vertical action column. The pagination buttons resize
            // themselves right after creation.
            return new Button
            {
                Text = icon + " " + text,  // 图标和文字之间保持空格
                Size = new Size(120, 35),
                Margin = new Padding(5, 8, 5, 8),
                Font = new Font(this.Font.FontFamily, 9F),  // 常规字体
                FlatStyle = FlatStyle.Flat
            };
        }

        /// <summary>
        /// 设置按钮悬停效果 - 浅色系配色
        /// </summary>
        private void SetupButtonHoverEffects(Button button, Color normalColor, Color hoverColor)
        {
            // Each call adds a new pair of MouseEnter and MouseLeave lambdas that capture the two
            // colors. Calling it again on the same button would stack the handlers, with the last
            // one added running last.
            button.BackColor = normalColor;
            button.ForeColor = Color.White;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0; // 移除边框
            button.Cursor = Cursors.Hand;
            
            // 使用常规字体
            button.Font = new Font(this.Font.FontFamily, 9F, FontStyle.Regular);
            
            button.MouseEnter += (s, e) => { 
                button.BackColor = hoverColor; 
                button.FlatAppearance.BorderColor = Color.FromArgb(52, 73, 94); // 深灰色边框
            };
            button.MouseLeave += (s, e) => { 
                button.BackColor = normalColor; 
                button.FlatAppearance.BorderColor = normalColor; // 边框色与背景色相同
            };
        }

        /// <summary>
        /// Attaches three separate FormClosing handlers. They run in subscription order: dispose
        /// the search timer, save if modified, then stop the integrity timer.
        /// </summary>
        private void SetupEventHandlers()
        {
            // 窗口调整大小时调整分页布局
            this.Resize += (s, e) => {
                // Relayout only when the form has a real size, so AdjustPaginationLayout never
                // runs on a zero-sized form.
                if (this.Width > 0 && this.Height > 0)
                {
                    AdjustPaginationLayout();
                }
            };
            
            // 搜索文本改变时实时搜索（添加延迟）
            txtSearch.TextChanged += (s, e) => {
                // 忽略占位符文本的变化
                if (txtSearch.Text.Trim() == "输入关键词实时搜索 (Ctrl+F)..." || txtSearch.ForeColor == Color.Gray)
                {
                    // When the box gets focus, the Enter handler clears Text while the color is
                    // still gray, so that change is ignored here. The Leave handler writes the
                    // hint before turning gray, so that change is caught by the exact-string test
                    // instead. Neither starts a search.
                    return;
                }
                    
                // 停止之前的搜索定时器
                if (searchTimer != null)
                {
                    // Each keystroke stops the pending timer and starts a new one, so
                    // FilterEntries runs once, 300 ms after the last keystroke. Typing "abc"
                    // quickly produces one search for "abc", not three.
                    searchTimer.Stop();
                }
                
                // 创建新的搜索定时器，300ms延迟
                searchTimer = new System.Windows.Forms.Timer();
                searchTimer.Interval = 300;
                // The Tick lambda refers to the field, not a local. Since older timers were
                // already stopped, the field is the timer that is ticking.
                searchTimer.Tick += (timerSender, timerArgs) => {
                    searchTimer.Stop();
                    FilterEntries();
                };
                searchTimer.Start();
            };
            
            // 点击搜索按钮立即搜索
            btnSearch.Click += (s, e) => FilterEntries();
            // Clear() changes Text while ForeColor is black, so TextChanged also starts the
            // debounce timer. The filter runs here at once and again about 300 ms later.
            btnClear.Click += (s, e) => { 
                txtSearch.Clear(); 
                FilterEntries(); 
            };
            // Changing the filter type filters at once, with no debounce, using the current search
            // text.
            cmbFilter.SelectedIndexChanged += (s, e) => FilterEntries();
            
            // DataGridView双击编辑
            dgvDictionary.CellDoubleClick += (s, e) => EditSelectedEntry();
            // OnSelectionChanged, OnCellEndEdit and OnCellBeginEdit are attached as named methods
            // rather than lambdas so that SaveCellEdit can detach and reattach them during a save.
            dgvDictionary.SelectionChanged += OnSelectionChanged;
            
            // 使用专门的复选框更改事件，避免数据源重置
            dgvDictionary.CellContentClick += (s, e) => {
                // Column 4 is IsNew. CellContentClick fires when the check box itself is clicked,
                // not the cell margin. The handler flips the flag on the bound DictionaryEntry
                // directly and never calls the core service.
                if (e.ColumnIndex == 4 && e.RowIndex >= 0) // 新增标记列
                {
                    var entry = dgvDictionary.Rows[e.RowIndex].DataBoundItem as DictionaryEntry;
                    if (entry != null)
                    {
                        // 切换选中状态
                        entry.IsNew = !entry.IsNew;
                        // Refresh only repaints and does not rebind. The counts are then
                        // recomputed from IsNew on the current page: ticking 3 rows on page 2
                        // makes the count label end with "已勾选 3 条".
                        dgvDictionary.Refresh();
                        UpdateButtonStates();
                        UpdateCount();
                    }
                }
            };
            
            // DataGridView - 添加单元格编辑功能
            dgvDictionary.CellEndEdit += OnCellEndEdit;
            // The named handlers here pair with the -= and += calls in SaveCellEdit. Replacing
            // them with lambdas would make that detach step do nothing.
            dgvDictionary.CellBeginEdit += OnCellBeginEdit;
            
            // 右键菜单
            SetupContextMenu();
            
            // DataGridView - 添加左键点击列头排序功能
            dgvDictionary.ColumnHeaderMouseClick += (s, e) => {
                // Sorting is done here on filteredEntries rather than by the grid, which cannot
                // sort a plain List data source. Sorting the whole list means the order carries
                // across pages. A click on the Index column reaches SortEntries' default branch,
                // which returns without reordering.
                try
                {
                    if (e.ColumnIndex >= 0 && e.ColumnIndex < dgvDictionary.Columns.Count)
                    {
                        DataGridViewColumn column = dgvDictionary.Columns[e.ColumnIndex];
                        
                        // 检查列是否有效
                        if (string.IsNullOrEmpty(column.Name))
                        {
                            return; // 忽略无名列的列头点击
                        }
                        
                        SortEntries(column.Name);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"表头点击处理失败: {ex.Message}", "错误", 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            
            // 按钮事件
            btnAdd.Click += (s, e) => AddNewEntry();
            btnEdit.Click += (s, e) => EditSelectedEntry();
            btnDelete.Click += (s, e) => DeleteSelectedEntry();
            
            // 窗体关闭时清理定时器
            this.FormClosing += (s, e) => {
                if (searchTimer != null)
                {
                    searchTimer.Stop();
                    searchTimer.Dispose();
                }
            };
            
            // 添加Ctrl+F快捷键支持
            this.KeyPreview = true;
            // KeyPreview lets the form see keys before the focused control, so Ctrl+F works while
            // the grid has focus. Handled stops the key from also reaching that control.
            this.KeyDown += (s, e) => {
                if (e.Control && e.KeyCode == Keys.F)
                {
                    e.Handled = true;
                    txtSearch.Focus();
                    txtSearch.SelectAll();
                }
            };
            
            // 框选操作权限由IsNew标记决定，不需要编辑权限
            btnSelectAll.Click += (s, e) => SelectAllEntries();
            btnUnselectAll.Click += (s, e) => UnselectAllEntries();
            
            // 导入导出事件
            btnImport.Click += (s, e) => ImportDictionary();
            btnExport.Click += (s, e) => ExportDictionary();
            btnBackup.Click += (s, e) => BackupDictionary();
            btnRestore.Click += (s, e) => RestoreDictionary();
            btnSync.Click += (s, e) => SyncWithServer();
            btnRefresh.Click += (s, e) => RefreshDictionary();
            btnClose.Click += (s, e) => Close();
            
            // 窗口关闭事件
            this.FormClosing += (s, e) => {
                // SaveChanges shows a message on failure but does not cancel the close, so the
                // form still closes after a failed save.
                if (isModified)
                {
                    SaveChanges();
                }
            };
            
            // 实时刷新定时器（数据完整性检查）
            var dataIntegrityTimer = new System.Windows.Forms.Timer();
            // Every 5 seconds, if the grid has no data source or no rows while filteredEntries
            // holds data, the page is rebound. An empty search result leaves filteredEntries
            // empty, so an empty grid from a search is left alone.
            dataIntegrityTimer.Interval = 5000; // 5秒检查一次
            dataIntegrityTimer.Tick += (s, e) => {
                try
                {
                    // 检查数据完整性，如果检测到数据丢失则自动恢复
                    if (dgvDictionary.DataSource == null || dgvDictionary.Rows.Count == 0)
                    {
                        // This checks only for rows in the list. A non-empty list with a page
                        // number past its end is handled inside RefreshDataGrid, which falls back
                        // to page 1.
                        if (filteredEntries != null && filteredEntries.Count > 0)
                        {
                            Console.WriteLine("定时器检测到数据丢失，正在恢复...");
                            RefreshDataGrid();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"数据完整性检查失败: {ex.Message}");
                }
            };
            dataIntegrityTimer.Start();
            
            // 确保窗口关闭时停止定时器
            this.FormClosing += (s, e) => {
                dataIntegrityTimer.Stop();
                dataIntegrityTimer.Dispose();
            };
        }

        /// <summary>
        /// 更新按钮权限
        /// </summary>
        private void UpdateButtonPermissions()
        {
            // Only Import and Export are hidden or disabled here. Every other action button is
            // enabled, and its handler runs CheckVipRequired itself. This runs at the end of every
            // LoadDictionary, so it also re-enables btnEdit and btnDelete after UpdateButtonStates
            // disabled them.
            try
            {
                // 获取当前登录用户信息和VIP状态
                bool isAdmin = UserAuthService.Instance.IsAdmin();
                
                // 检查VIP状态
                bool hasVipAccess = UserAuthService.Instance.IsLoggedIn && 
                    UserAuthService.Instance.IsVip;
                
                // 添加词条按钮 - 需要VIP权限
                if (btnAdd != null)
                {
                    btnAdd.Enabled = true; // VIP验证在方法内部处理
                }
                
                // 编辑词条按钮 - 需要VIP权限
                if (btnEdit != null)
                {
                    btnEdit.Enabled = true; // VIP验证在方法内部处理
                }
                
                // 删除词条按钮 - 需要VIP权限
                if (btnDelete != null)
                {
                    btnDelete.Enabled = true; // VIP验证在方法内部处理
                }
                
                // 备份词库按钮 - 需要VIP权限
                if (btnBackup != null)
                {
                    btnBackup.Enabled = true; // VIP验证在方法内部处理
                }
                
                // 恢复词库按钮 - 需要VIP权限
                if (btnRestore != null)
                {
                    btnRestore.Enabled = true; // VIP验证在方法内部处理
                }
                
                // 同步服务器按钮 - 需要VIP权限
                if (btnSync != null)
                {
                    btnSync.Enabled = true; // VIP验证在方法内部处理
                }
                
                // 刷新按钮
                if (btnRefresh != null)
                {
                    btnRefresh.Enabled = true;
                }

                // 导入词库按钮 - 需要VIP权限
                if (btnImport != null)
                {
                    // Import needs both login and VIP; Export needs only IsAdmin. The two checks
                    // are independent, so an admin without VIP sees Export but not Import.
                    btnImport.Visible = hasVipAccess;
                    btnImport.Enabled = hasVipAccess;
                }
                
                // 导出词库按钮 - 仅限管理员使用
                if (btnExport != null)
                {
                    btnExport.Visible = isAdmin;  // 仅管理员可见
                    btnExport.Enabled = isAdmin;  // 仅管理员可用
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"更新按钮权限失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Has three outcomes. If the local dictionary file is missing or empty, it shows the sync
        /// prompt and leaves the lists untouched. If the core service is unavailable, it starts
        /// with empty lists. Otherwise it loads statistics and every entry. The finally block runs
        /// on every path, including the early returns. currentPage is reset to 1, so callers that
        /// keep a page restore it afterwards.
        /// </summary>
        private void LoadDictionary()
        {
            try
            {
                lblStatus.Text = "正在加载词库...";
                progressBar.Visible = true;
                progressBar.Style = ProgressBarStyle.Marquee;

                // 首先检查本地词库是否存在且有效
                if (!IsLocalDictionaryExists())
                {
                    // 本地词库不存在或无效，显示同步提示
                    ShowSyncRequiredDialog();
                    // Returning here leaves allEntries and filteredEntries as they were, which is
                    // null on the first load. ShowSyncRequiredDialog may already have closed the
                    // form or scheduled it to close.
                    return;
                }

                // 检查核心服务是否可用
                if (!IsCoreServiceAvailable())
                {
                    // Service unavailability is reported only in the status bar. The user gets an
                    // empty, working grid rather than the sync prompt.
                    lblStatus.Text = "核心服务不可用，使用空词库";
                    InitializeEmptyDictionary();
                    return;
                }

                try
                {
                    // 使用统一的 object 调用，避免对核心类型的泛型/编译期依赖
                    var stats = CoreEncryptor.InvokeCoreMethod<object>("GHChinese.Core.CoreDictionaryManagementService", "GetDictionaryStatistics");
                    // SearchEntries with empty text and "全部" is the call used throughout this
                    // class to mean "every entry". The result is kept as object and read by
                    // reflection.
                    var coreEntries = CoreEncryptor.InvokeCoreMethod<object>("GHChinese.Core.CoreDictionaryManagementService", "SearchEntries", "", "全部");
                    
                    // 转换核心词条为本地模型
                    allEntries = ConvertCoreEntriesToLocal(coreEntries);
                    if (allEntries == null)
                    {
                        allEntries = new List<DictionaryEntry>();
                    }
                    
                    // A separate list, so sorting or filtering filteredEntries never reorders
                    // allEntries. The DictionaryEntry objects themselves are shared, so an IsNew
                    // tick shows through both lists until the next reload.
                    filteredEntries = new List<DictionaryEntry>(allEntries);
                    
                    // 重置并计算分页信息
                    currentPage = 1;
                    // CalculateTotalPages already keeps totalPages at 1 or more and clamps
                    // currentPage. The two checks below repeat those guards for this path.
                    CalculateTotalPages();
                    
                    // 确保总页数不为0
                    if (totalPages < 1)
                    {
                        totalPages = 1;
                    }
                    
                    // 确保当前页在有效范围内
                    if (currentPage > totalPages)
                    {
                        currentPage = totalPages;
                    }
                    
                    RefreshDataGrid();
                    UpdateCount();
                    UpdatePaginationButtons();
                    EnsureChineseHeaders(); // 确保表头显示正确
                    
                    // Reads TotalEntries by reflection and falls back to 0 when stats is null or
                    // has no such property. This service count can differ from allEntries.Count
                    // when ConvertCoreEntriesToLocal skipped entries.
                    var totalEntriesObj = stats?.GetType().GetProperty("TotalEntries")?.GetValue(stats) ?? 0;
                    lblStatus.Text = $"词库加载完成，共 {totalEntriesObj} 条词条";
                    Console.WriteLine($"词库加载完成: allEntries={allEntries.Count}, filteredEntries={filteredEntries.Count}, totalPages={totalPages}, currentPage={currentPage}");
                }
                catch (Exception coreEx)
                {
                    // A service failure here leads to the sync prompt, the same as a missing local
                    // file. Because syncPrompted is set, the prompt appears at most once per form.
                    Console.WriteLine($"核心服务调用失败: {coreEx.Message}");
                    // 核心服务失败时显示同步提示
                    ShowSyncRequiredDialog();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"加载词库失败: {ex.Message}");
                ShowSyncRequiredDialog();
            }
            finally
            {
                // Runs even on the early returns, so permissions are reapplied and the progress
                // bar hidden whatever the outcome.
                progressBar.Visible = false;
                UpdateButtonPermissions(); // 重新检查权限
            }
        }

        /// <summary>
        /// 将核心词条对象转换为本地 DictionaryEntry（支持 object 输入）
        /// </summary>
        private List<DictionaryEntry> ConvertCoreEntriesToLocal(object coreEntries)
        {
            // Converts any object: only values that cast to IEnumerable<object> (a sequence of
            // reference-type items) are read. For each item it reads English, Chinese,
            // LastModified and IsNew by property name. A missing or mistyped property gives "",
            // DateTime.Now or false, and items with both strings empty are skipped. It returns a
            // list (possibly empty) and does not return null.
            var result = new List<DictionaryEntry>();
            
            Console.WriteLine($"[ConvertCoreEntriesToLocal] 输入类型 = {coreEntries?.GetType().Name ?? "null"}");
            
            if (coreEntries == null)
            {
                Console.WriteLine("[ConvertCoreEntriesToLocal] 输入为null，返回空列表");
                return result;
            }

            try
            {
                // 尝试直接作为IEnumerable<object>处理
                var enumerable = coreEntries as IEnumerable<object>;
                if (enumerable != null)
                {
                    int entryCount = 0;
                    try
                    {
                        // Count() is used only for the log line and walks the sequence once before
                        // the foreach walks it again. If counting throws, the count stays 0 and
                        // conversion goes on.
                        entryCount = enumerable.Count();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[ConvertCoreEntriesToLocal] 无法获取条目数量: {ex.Message}");
                    }
                    
                    Console.WriteLine($"[ConvertCoreEntriesToLocal] 开始转换条目，预期数量: {entryCount}");
                    
                    int convertedCount = 0;
                    int failedCount = 0;
                    
                    foreach (var coreEntry in enumerable)
                    {
                        try
                        {
                            if (coreEntry == null) 
                            {
                                Console.WriteLine($"[ConvertCoreEntriesToLocal] 跳过null条目");
                                failedCount++;
                                continue;
                            }
                            
                            var entryType = coreEntry.GetType();
                            // The "as string" cast means a property that exists but holds a
                            // non-string value also becomes "". An entry whose Chinese is missing
                            // but whose English is present is still kept.
                            var english = entryType.GetProperty("English")?.GetValue(coreEntry) as string ?? "";
                            var chinese = entryType.GetProperty("Chinese")?.GetValue(coreEntry) as string ?? "";
                            
                            // 防止处理空词条
                            if (string.IsNullOrEmpty(english) && string.IsNullOrEmpty(chinese))
                            {
                                Console.WriteLine($"[ConvertCoreEntriesToLocal] 跳过空词条");
                                failedCount++;
                                continue;
                            }
                            
                            // "as DateTime?" succeeds only for a boxed DateTime. Any other value
                            // becomes the load time, so such entries sort as the most recently
                            // modified.
                            var entry = new DictionaryEntry
                            {
                                English = english,
                                Chinese = chinese,
                                LastModified = entryType.GetProperty("LastModified")?.GetValue(coreEntry) as DateTime? ?? DateTime.Now,
                                IsNew = entryType.GetProperty("IsNew")?.GetValue(coreEntry) as bool? ?? false
                            };
                            
                            result.Add(entry);
                            convertedCount++;
                            
                            // 批量处理进度报告
                            if (convertedCount % 100 == 0)
                            {
                                // Progress is logged at every hundredth converted entry, for
                                // example 100, 200 and 300; a 250-entry list logs twice.
                                Console.WriteLine($"[ConvertCoreEntriesToLocal] 已转换 {convertedCount} 条...");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Null and empty items raise failedCount too, but the stop test runs
                            // only after an exception. Example: 10 null items followed by one
                            // throwing item bring failedCount to 11, and conversion stops there.
                            failedCount++;
                            Console.WriteLine($"[ConvertCoreEntriesToLocal] 转换单个条目时出错 #{failedCount}: {ex.Message}");
                            // 继续处理，避免因为单个条目失败而中断整个过程
                            if (failedCount > 10)
                            {
                                Console.WriteLine($"[ConvertCoreEntriesToLocal] 转换失败过多，停止处理");
                                break;
                            }
                        }
                    }
                    
                    Console.WriteLine($"[ConvertCoreEntriesToLocal] 转换完成: 成功 {convertedCount} 条，失败 {failedCount} 条");
                }
                else
                {
                    // A non-sequence input is not converted at all. Up to five of its properties
                    // are logged for diagnosis, and the empty result is returned.
                    Console.WriteLine($"[ConvertCoreEntriesToLocal] 输入不是IEnumerable<object>，实际类型: {coreEntries.GetType().Name}");
                    
                    // 尝试获取集合属性
                    Console.WriteLine("[ConvertCoreEntriesToLocal] 尝试检查输入对象的属性...");
                    var properties = coreEntries.GetType().GetProperties();
                    foreach (var prop in properties.Take(5))
                    {
                        try
                        {
                            var value = prop.GetValue(coreEntries);
                            Console.WriteLine($"[ConvertCoreEntriesToLocal] 属性 {prop.Name}: {value?.GetType().Name ?? "null"}");
                        }
                        catch (Exception propEx)
                        {
                            Console.WriteLine($"[ConvertCoreEntriesToLocal] 无法读取属性 {prop.Name}: {propEx.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ConvertCoreEntriesToLocal] 转换过程异常: {ex.Message}");
                Console.WriteLine($"[ConvertCoreEntriesToLocal] 异常堆栈: {ex.StackTrace}");
            }
            
            Console.WriteLine($"[ConvertCoreEntriesToLocal] 最终返回 {result.Count} 个条目");
            return result;
        }

        /// <summary>
        /// 检查本地词库是否存在且有效
        /// </summary>
        private bool IsLocalDictionaryExists()
        {
            // Looks beside the executing assembly. Only local_dict.encrypted decides the result:
            // it must exist and be non-empty. The key file's presence is only logged. A 0-byte
            // dictionary file returns false, and so does any I/O exception.
            try
            {
                string currentDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string dictionaryPath = Path.Combine(currentDirectory, "local_dict.encrypted");
                string keyPath = Path.Combine(currentDirectory, "dict_key.dat");

                bool dictExists = File.Exists(dictionaryPath);
                bool keyExists = File.Exists(keyPath);

                Console.WriteLine($"本地词库文件存在: {dictExists}, 密钥文件存在: {keyExists}");

                if (dictExists)
                {
                    var fileInfo = new FileInfo(dictionaryPath);
                    bool hasContent = fileInfo.Length > 0;
                    Console.WriteLine($"词库文件大小: {fileInfo.Length} 字节, 有内容: {hasContent}");
                    return hasContent;
                }

                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"检查本地词库存在性失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 显示需要同步的提示对话框
        /// </summary>
        private void ShowSyncRequiredDialog()
        {
            // After the first call, later calls return silently. A load that fails later in the
            // form's life does not prompt again and does not close the form.
            if (syncPrompted) return; // 只提示一次（构造中会多次加载词库）
            syncPrompted = true;
            try
            {
                var result = MessageBox.Show(
                    "本地词库不存在或已损坏。\n\n请先同步服务器词库以获取最新的词库数据。\n\n" +
                    "是否现在同步服务器词库？",
                    "需要同步词库",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information);

                // Both answers close the form; only DialogResult differs. OK means the user wants
                // to sync, and Cancel means they declined. On an exception the form closes with
                // whatever DialogResult it already had.
                if (result == DialogResult.Yes)
                {
                    // 设置返回值为OK，让主窗口知道用户想要同步
                    this.DialogResult = DialogResult.OK;
                    CloseAfterPrompt();
                    Console.WriteLine("用户选择同步服务器词库");
                }
                else
                {
                    this.DialogResult = DialogResult.Cancel;
                    CloseAfterPrompt();
                    Console.WriteLine("用户选择不同步，关闭词库管理窗口");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"显示同步对话框失败: {ex.Message}");
                CloseAfterPrompt();
            }
        }

        /// <summary>
        /// 关闭窗口并保留所选结果；构造中窗口尚未显示时 Close 会释放窗口（随后 ShowDialog 失败），改为加载时关闭
        /// </summary>
        private void CloseAfterPrompt()
        {
            // The result is copied into a local first, so the deferred Load handler closes with
            // the choice made now. During construction IsHandleCreated is false, and that is when
            // ShowSyncRequiredDialog is reached through LoadDictionary.
            var result = this.DialogResult;
            if (IsHandleCreated) this.Close();
            else this.Load += (s, e) => { this.DialogResult = result; this.Close(); };
        }

        /// <summary>
        /// 检查核心服务是否可用
        /// </summary>
        internal static bool IsCoreServiceAvailable()
        {
            // Requires both core files beside the assembly and a non-null instance from
            // CreateCoreInstance. Each call builds a new instance, separate from _coreService, so
            // every LoadDictionary constructs one. Declared internal static so other classes can
            // use the same check.
            try
            {
                // 检查核心模块文件是否存在
                string currentDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string moduleFile = Path.Combine(currentDirectory, "core_module.encrypted");
                string keyFile = Path.Combine(currentDirectory, "core_key.dat");

                if (!File.Exists(moduleFile) || !File.Exists(keyFile))
                {
                    Console.WriteLine("核心模块文件不存在");
                    return false;
                }

                // 尝试创建一个简单的核心实例来测试可用性
                var testInstance = CoreEncryptor.CreateCoreInstance(
                    "GHChinese.Core.CoreDictionaryManagementService");

                return testInstance != null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"检查核心服务可用性失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 初始化空词库
        /// </summary>
        private void InitializeEmptyDictionary()
        {
            // Leaves both lists empty but non-null. Later RefreshDataGrid calls therefore take the
            // "empty search result" path rather than calling LoadDictionary again.
            try
            {
                allEntries = new List<DictionaryEntry>();
                filteredEntries = new List<DictionaryEntry>();
                currentPage = 1;
                totalPages = 1;
                
                RefreshDataGrid();
                UpdateCount();
                UpdatePaginationButtons();
                EnsureChineseHeaders(); // 确保表头显示正确
                
                Console.WriteLine("已初始化空词库");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"初始化空词库失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 计算总页数
        /// </summary>
        private void CalculateTotalPages()
        {
            // Uses ceiling division: 250 entries give 2.5, which rounds up to 3 pages; 100 give
            // exactly 1; 0 or null give 1. currentPage is then clamped into 1..totalPages.
            // Example: on page 3 of 250 entries, a filter that leaves 120 entries gives 2 pages
            // and moves to page 2.
            if (filteredEntries != null && filteredEntries.Count > 0)
            {
                totalPages = (int)Math.Ceiling((double)filteredEntries.Count / pageSize);
                if (totalPages < 1) totalPages = 1;
            }
            else
            {
                totalPages = 1;
            }
            
            // 确保当前页在有效范围内
            if (currentPage > totalPages)
            {
                currentPage = totalPages;
            }
            if (currentPage < 1)
            {
                currentPage = 1;
            }
        }
        
        /// <summary>
        /// 获取当前页的数据
        /// </summary>
        private List<DictionaryEntry> GetCurrentPageEntries()
        {
            // Returns a new list from GetRange, which holds the same entry objects as
            // filteredEntries. UpdateCount, GetCheckedEntries, the select-all methods and
            // RefreshDataGrid each call it, so it runs several times per refresh. It can reset
            // currentPage to 1 or pageSize to 100 as a side effect.
            try
            {
                // 安全检查1: 确保filteredEntries不为null
                if (filteredEntries == null)
                {
                    Console.WriteLine("警告: filteredEntries 为 null，返回空列表");
                    return new List<DictionaryEntry>();
                }
                
                // 安全检查2: 确保filteredEntries有数据
                if (filteredEntries.Count == 0)
                {
                    Console.WriteLine("警告: filteredEntries 为空，返回空列表");
                    return new List<DictionaryEntry>();
                }
                
                // 安全检查3: 确保currentPage和pageSize有效
                if (currentPage < 1)
                {
                    Console.WriteLine($"警告: currentPage ({currentPage}) 小于1，重置为1");
                    currentPage = 1;
                }
                
                if (pageSize < 1)
                {
                    Console.WriteLine($"警告: pageSize ({pageSize}) 小于1，重置为100");
                    pageSize = 100;
                }
                
                // 安全检查4: 计算并验证startIndex
                var startIndex = (currentPage - 1) * pageSize;
                // An out-of-range page falls back to page 1, not to the last page. Example:
                // currentPage 5 with 250 entries gives startIndex 400, which is at least 250, so
                // page 1 is shown.
                if (startIndex >= filteredEntries.Count)
                {
                    Console.WriteLine($"警告: startIndex ({startIndex}) 超出范围，重置到第一页");
                    currentPage = 1;
                    startIndex = 0;
                }
                
                // 安全检查5: 计算count并再次验证
                var count = Math.Min(pageSize, filteredEntries.Count - startIndex);
                if (count <= 0)
                {
                    Console.WriteLine($"警告: 计算出的count ({count}) 无效，返回空列表");
                    return new List<DictionaryEntry>();
                }
                
                // 安全执行: 使用GetRange前已确保所有参数有效
                var result = filteredEntries.GetRange(startIndex, count);
                Console.WriteLine($"成功获取第 {currentPage} 页数据，共 {result.Count} 条");
                
                return result;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"GetCurrentPageEntries 执行失败: {ex.Message}");
                return new List<DictionaryEntry>();
            }
        }
        
        /// <summary>
        /// 跳转到指定页
        /// </summary>
        private void GoToPage(int page)
        {
            // Out-of-range requests return with no message; GoToSpecifiedPage gives the
            // user-facing errors.
            if (page < 1 || page > totalPages) return;
            
            currentPage = page;
            RefreshDataGrid();
            UpdateCount();
            UpdatePaginationButtons();
        }
        
        /// <summary>
        /// 上一页
        /// </summary>
        private void GoToPreviousPage()
        {
            if (currentPage > 1)
            {
                GoToPage(currentPage - 1);
            }
        }
        
        /// <summary>
        /// 下一页
        /// </summary>
        private void GoToNextPage()
        {
            if (currentPage < totalPages)
            {
                GoToPage(currentPage + 1);
            }
        }
        
        /// <summary>
        /// 首页
        /// </summary>
        private void GoToFirstPage()
        {
            GoToPage(1);
        }
        
        /// <summary>
        /// 末页
        /// </summary>
        private void GoToLastPage()
        {
            // totalPages is kept at 1 or more, so this always names a valid page.
            GoToPage(totalPages);
        }
        
        /// <summary>
        /// 跳转到指定页面（支持文本输入验证）
        /// </summary>
        private void GoToSpecifiedPage(string pageText)
        {
            // int.TryParse accepts surrounding whitespace and a sign. " 3 " goes to page 3, "-1"
            // fails the range check with a message, and "abc" fails parsing with a different
            // message.
            if (string.IsNullOrWhiteSpace(pageText))
            {
                MessageBox.Show("请输入页码", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (int.TryParse(pageText, out int targetPage))
            {
                if (targetPage >= 1 && targetPage <= totalPages)
                {
                    // GoToPage has already rebound the grid and updated the count. The
                    // RefreshDataGrid and UpdateCount calls below repeat that work, so one jump
                    // binds the grid twice.
                    GoToPage(targetPage);
                    // 清空跳转输入框并保持焦点
                    if (txtGoToPage != null)
                    {
                        txtGoToPage.Text = "";
                        txtGoToPage.Focus();
                    }
                    // 刷新状态显示
                    RefreshDataGrid();
                    UpdateCount();
                }
                else
                {
                    MessageBox.Show($"页码必须在 1 到 {totalPages} 之间", 
                        "页码无效", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // 选中文本以便重新输入
                    if (txtGoToPage != null)
                    {
                        txtGoToPage.SelectAll();
                        txtGoToPage.Focus();
                    }
                }
            }
            else
            {
                MessageBox.Show("请输入有效的数字页码", 
                    "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // 选中文本以便重新输入
                if (txtGoToPage != null)
                {
                    txtGoToPage.SelectAll();
                    txtGoToPage.Focus();
                }
            }
        }
        
        /// <summary>
        /// 更新分页按钮状态
        /// </summary>
        private void UpdatePaginationButtons()
        {
            // 更新按钮启用状态
            btnFirstPage.Enabled = currentPage > 1;
            // With a single page all four buttons are disabled; on the last page only First and
            // Previous stay enabled.
            btnPrevPage.Enabled = currentPage > 1;
            btnNextPage.Enabled = currentPage < totalPages;
            btnLastPage.Enabled = currentPage < totalPages;
            
            // 动态调整页码信息布局避免重叠
            AdjustPaginationLayout();
        }
        
        /// <summary>
        /// 调整分页布局避免重叠
        /// </summary>
        private void AdjustPaginationLayout()
        {
            // Compares the parent panel's width (pnlPagination) against 800, 700 and 600, using
            // 800 when there is no parent yet. Example: a 750-pixel panel takes the second branch
            // and puts lblPageInfo at x = 550.
            try
            {
                if (lblPageInfo != null && btnFirstPage != null)
                {
                    // Only the width is used. Vertical size never changes these positions.
                    int panelWidth = btnFirstPage.Parent?.Width ?? 800;
                    // 优化页码信息布局 - 放在右侧，避免与左侧按钮重叠
                    if (panelWidth >= 800)
                    {
                        lblPageInfo.Location = new Point(650, 20); // 右侧显示
                        btnFirstPage.Location = new Point(30, 15);
                        btnPrevPage.Location = new Point(120, 15);
                        btnNextPage.Location = new Point(430, 15);
                        btnLastPage.Location = new Point(530, 15);
                    }
                    else if (panelWidth >= 700)
                    {
                        lblPageInfo.Location = new Point(550, 20); // 右侧显示
                        btnFirstPage.Location = new Point(25, 15);
                        btnPrevPage.Location = new Point(105, 15);
                        btnNextPage.Location = new Point(380, 15);
                        btnLastPage.Location = new Point(480, 15);
                    }
                    else if (panelWidth >= 600)
                    {
                        lblPageInfo.Location = new Point(450, 20); // 右侧显示
                        btnFirstPage.Location = new Point(20, 15);
                        btnPrevPage.Location = new Point(90, 15);
                        btnNextPage.Location = new Point(330, 15);
                        btnLastPage.Location = new Point(410, 15);
                    }
                    else
                    {
                        // 窄屏状态下也保持右对齐
                        lblPageInfo.Location = new Point(350, 20); // 右侧显示
                        btnFirstPage.Location = new Point(15, 15);
                        btnPrevPage.Location = new Point(75, 15);
                        btnNextPage.Location = new Point(280, 15);
                        btnLastPage.Location = new Point(350, 15);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"分页布局调整失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Rebinds the grid to the current page. If filteredEntries is null it is rebuilt from
        /// allEntries, or LoadDictionary is called and this returns when allEntries is empty too.
        /// It then clamps the page, rebinds, restores headers and widths, and schedules
        /// FillIndexColumn. Any exception also calls LoadDictionary, which itself calls back into
        /// this method.
        /// </summary>
        private void RefreshDataGrid()
        {
            try
            {
                // 安全检查: 确保数据源不为null，如果为null则重新加载
                if (filteredEntries == null)
                {
                    if (allEntries != null && allEntries.Count > 0)
                    {
                        filteredEntries = new List<DictionaryEntry>(allEntries);
                        CalculateTotalPages();
                    }
                    else
                    {
                        // This path is taken when no load has produced data yet, for example when
                        // the local file check failed.
                        LoadDictionary();
                        return;
                    }
                }
                else if (filteredEntries.Count == 0)
                {
                    Console.WriteLine("RefreshDataGrid: filteredEntries为空列表，这是正常的搜索结果");
                }
                
                // 确保当前页在有效范围内
                if (currentPage < 1)
                {
                    currentPage = 1;
                }
                if (currentPage > totalPages)
                {
                    currentPage = totalPages;
                }
                
                // 安全获取当前页数据
                var currentEntries = GetCurrentPageEntries();
                
                // 确保数据不为null且有数据可显示
                if (currentEntries == null || currentEntries.Count == 0)
                {
                    // For an empty filteredEntries the retry still returns an empty list, and the
                    // grid is bound to that empty page.
                    if (totalPages > 0)
                    {
                        // 重新尝试获取第一页
                        currentPage = 1;
                        currentEntries = GetCurrentPageEntries();
                    }
                }
                
                // 检查数据是否确实需要刷新
                bool needsRefresh = dgvDictionary.DataSource != currentEntries;
                
                // 强制刷新数据绑定
                if (needsRefresh)
                {
                    // GetCurrentPageEntries returns a new list on each call, so needsRefresh is
                    // true in practice on every call. Clearing DataSource first makes the grid
                    // drop its old rows before binding the new page.
                    dgvDictionary.DataSource = null;
                    dgvDictionary.DataSource = currentEntries;
                    
                    // 重新确保表头显示中文
                    EnsureChineseHeaders();
                }
                
                // 确保列宽度设置为原始设计值，避免交替变化
                EnsureColumnWidths();
                
                // 延迟填充序号列，避免覆盖数据绑定
                var timer = new System.Windows.Forms.Timer();
                // Each call creates its own one-shot timer that disposes itself on the first tick.
                // FillIndexColumn reads currentPage when the timer fires, not when it was
                // scheduled, so a page change within 50 ms numbers the rows for the newer page.
                timer.Interval = 50; // 50毫秒后执行
                timer.Tick += (sender, e) => {
                    timer.Stop();
                    timer.Dispose();
                    FillIndexColumn();
                };
                timer.Start();
                
                UpdateCount();
                UpdatePaginationButtons();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"刷新数据网格失败: {ex.Message}");
                LoadDictionary();
            }
        }
        
        /// <summary>
        /// 更新统计信息
        /// </summary>
        private void UpdateCount()
        {
            // Example: 250 entries on page 3 with 2 ticked give "显示: 第 3 页，共 3 页，本页 50 条，总计 250
            // 条词条，已勾选 2 条". The ticked count covers only the current page.
            if (filteredEntries != null)
            {
                var checkedCount = GetCheckedEntries().Count;
                var totalCount = filteredEntries.Count;
                var currentPageEntries = GetCurrentPageEntries();
                
                // 显示分页统计
                if (totalPages > 1)
                {
                    if (checkedCount > 0)
                    {
                        lblCount.Text = $"显示: 第 {currentPage} 页，共 {totalPages} 页，本页 {currentPageEntries.Count} 条，总计 {totalCount} 条词条，已勾选 {checkedCount} 条";
                    }
                    else
                    {
                        lblCount.Text = $"显示: 第 {currentPage} 页，共 {totalPages} 页，本页 {currentPageEntries.Count} 条，总计 {totalCount} 条词条";
                    }
                }
                else
                {
                    if (checkedCount > 0)
                    {
                        lblCount.Text = $"显示: {totalCount} 条词条，已勾选 {checkedCount} 条";
                    }
                    else
                    {
                        lblCount.Text = $"显示: {totalCount} 条词条";
                    }
                }
                
                // 更新页码信息
                if (totalPages > 1)
                {
                    lblPageInfo.Text = $"第 {currentPage} 页，共 {totalPages} 页";
                }
                else
                {
                    lblPageInfo.Text = "第 1 页，共 1 页";
                }
            }
            else
            {
                lblCount.Text = "显示: 0 条词条";
                lblPageInfo.Text = "第 1 页，共 1 页";
            }
        }
        
        /// <summary>
        /// 数据修改后重新加载完整数据集
        /// </summary>
        private void RefreshDataAfterModification()
        {
            // Reloads from the core service after add, delete, import or a failed row update. With
            // a search query it repeats the search; without one it loads everything under the
            // current filter. It then refreshes allEntries with the full set. When the result is
            // empty it clears the query and reloads, and finally falls back to LoadDictionary. The
            // list comes back in service order; the last header sort is not applied again here.
            try
            {
                Console.WriteLine("[RefreshDataAfterModification] 开始刷新数据...");
                
                // 保存当前页码
                var savedCurrentPage = currentPage;
                // The gray hint text is not a query. Without this check, the hint string itself
                // would be sent to SearchEntries.
                var searchText = txtSearch.ForeColor == Color.Gray ? "" : txtSearch.Text.Trim(); // 灰色占位提示不是搜索词
                
                Console.WriteLine($"[RefreshDataAfterModification] 搜索文本: '{searchText}'");
                
                // 如果有搜索条件，重新应用搜索
                if (!string.IsNullOrEmpty(searchText))
                {
                    var searchTypeStr = cmbFilter.SelectedItem?.ToString() ?? "全部";
                    Console.WriteLine($"[RefreshDataAfterModification] 执行搜索: 文本='{searchText}', 类型='{searchTypeStr}'");
                    
                    var result = CoreEncryptor.InvokeCoreMethod<object>("GHChinese.Core.CoreDictionaryManagementService", "SearchEntries", searchText, searchTypeStr);
                    Console.WriteLine($"[RefreshDataAfterModification] 搜索返回结果类型: {result?.GetType()?.Name ?? "null"}");
                    filteredEntries = ConvertCoreEntriesToLocal(result);
                    Console.WriteLine($"[RefreshDataAfterModification] 搜索转换后数量: {filteredEntries?.Count ?? 0}");
                }
                else
                {
                    // 否则重新加载全部数据
                    var filterType = cmbFilter.SelectedItem?.ToString() ?? "全部";
                    Console.WriteLine($"[RefreshDataAfterModification] 加载全部词条, 类型='{filterType}'");
                    
                    // 强制重新同步一次统计信息
                    try
                    {
                        // The statistics result is discarded, and a failure is only logged, so
                        // this call never stops the reload.
                        CoreEncryptor.InvokeCoreMethod<object>("GHChinese.Core.CoreDictionaryManagementService", "GetDictionaryStatistics");
                        Console.WriteLine("[RefreshDataAfterModification] 统计调用成功");
                    }
                    catch (Exception statEx)
                    {
                        Console.WriteLine($"[RefreshDataAfterModification] 统计调用失败: {statEx.Message}");
                    }
                    
                    var result = CoreEncryptor.InvokeCoreMethod<object>("GHChinese.Core.CoreDictionaryManagementService", "SearchEntries", "", filterType);
                    Console.WriteLine($"[RefreshDataAfterModification] 全量加载返回结果类型: {result?.GetType()?.Name ?? "null"}");
                    filteredEntries = ConvertCoreEntriesToLocal(result);
                    Console.WriteLine($"[RefreshDataAfterModification] 全量转换后数量: {filteredEntries?.Count ?? 0}");
                }
                
                // 同步更新allEntries缓存（全部词条，不受搜索与过滤影响）
                allEntries = ConvertCoreEntriesToLocal(CoreEncryptor.InvokeCoreMethod<object>("GHChinese.Core.CoreDictionaryManagementService", "SearchEntries", "", "全部"));
                // allEntries always receives the full unfiltered set here, so clearing the search
                // later restores every entry.
                Console.WriteLine($"[RefreshDataAfterModification] 更新allEntries缓存: {allEntries?.Count ?? 0} 条");
                
                // 数据安全检查
                if (filteredEntries == null || filteredEntries.Count == 0)
                {
                    Console.WriteLine($"[RefreshDataAfterModification] 警告: 数据加载失败或为空，尝试备用方案");
                    
                    // 如果搜索没有结果，先尝试清空搜索条件
                    if (!string.IsNullOrEmpty(searchText))
                    {
                        Console.WriteLine($"[RefreshDataAfterModification] 备用方案1: 清空搜索条件重新加载");
                        // Setting Text here fires TextChanged while ForeColor is black, so the
                        // debounce timer starts and FilterEntries runs again with empty text about
                        // 300 ms later.
                        txtSearch.Text = "";
                        var backupResult = CoreEncryptor.InvokeCoreMethod<object>("GHChinese.Core.CoreDictionaryManagementService", "SearchEntries", "", "全部");
                        filteredEntries = ConvertCoreEntriesToLocal(backupResult);
                        // In this fallback, allEntries becomes a copy of the new full result
                        // rather than the list loaded above.
                        allEntries = new List<DictionaryEntry>(filteredEntries);
                        Console.WriteLine($"[RefreshDataAfterModification] 备用方案1结果: {filteredEntries?.Count ?? 0} 条");
                    }
                    
                    // 如果还是没有数据，尝试完全重新加载
                    if (filteredEntries == null || filteredEntries.Count == 0)
                    {
                        Console.WriteLine($"[RefreshDataAfterModification] 备用方案2: 使用LoadDictionary重新加载");
                        LoadDictionary();
                        return;
                    }
                }
                
                // 智能计算新的总页数
                CalculateTotalPages();
                // CalculateTotalPages has already clamped currentPage; the saved page is applied
                // again below so that a page still in range is kept.
                Console.WriteLine($"[RefreshDataAfterModification] 重新计算页数: {totalPages}");
                
                // 智能维持页码：确保不超出新的页数范围
                if (savedCurrentPage > totalPages && totalPages > 0)
                {
                    // Example: on page 3 of 250 entries, deleting the last 50 leaves 200 entries
                    // and 2 pages, so the view moves to page 2.
                    currentPage = totalPages;
                    Console.WriteLine($"[RefreshDataAfterModification] 页码调整: {savedCurrentPage} -> {currentPage} (最后一页)");
                }
                else if (totalPages == 0)
                {
                    currentPage = 1;
                    Console.WriteLine($"[RefreshDataAfterModification] 页码调整: {savedCurrentPage} -> {currentPage} (无数据)");
                }
                else
                {
                    currentPage = savedCurrentPage;
                    Console.WriteLine($"[RefreshDataAfterModification] 页码保持: {currentPage}");
                }
                
                Console.WriteLine("[RefreshDataAfterModification] 开始刷新界面...");
                
                // 刷新界面显示
                RefreshDataGrid();
                // RefreshDataGrid has already updated the count and pagination buttons. These
                // calls repeat that work and change nothing further.
                UpdateCount();
                UpdatePaginationButtons();
                
                // 确保表头显示中文
                EnsureChineseHeaders();
                
                Console.WriteLine($"[RefreshDataAfterModification] 刷新完成");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[RefreshDataAfterModification] 异常: {ex.Message}");
                Console.WriteLine($"[RefreshDataAfterModification] 堆栈: {ex.StackTrace}");
                
                // 失败时尝试简化重载
                try
                {
                    Console.WriteLine("[RefreshDataAfterModification] 尝试备用重载方案");
                    LoadDictionary();
                }
                catch (Exception backupEx)
                {
                    Console.WriteLine($"[RefreshDataAfterModification] 备用方案也失败: {backupEx.Message}");
                    lblStatus.Text = "数据刷新失败，请手动点击刷新";
                }
            }
        }
        
        /// <summary>
        /// 确保DataGridView列头显示中文
        /// </summary>
        private void EnsureChineseHeaders()
        {
            // Rewrites the header texts by column name, then reapplies widths and the sort arrow.
            // The column-count guard stops the name lookups when fewer than five columns exist.
            if (dgvDictionary.Columns.Count >= 5)
            {
                // 根据设计要求设置列头 - 英文和中文对应
                dgvDictionary.Columns["Index"].HeaderText = "序号";
                dgvDictionary.Columns["English"].HeaderText = "英文词条";
                dgvDictionary.Columns["Chinese"].HeaderText = "中文翻译";
                dgvDictionary.Columns["LastModified"].HeaderText = "修改时间";
                dgvDictionary.Columns["IsNew"].HeaderText = "新增标记";
                
                // 确保列宽度设置
                EnsureColumnWidths();
                
                // 更新排序状态
                UpdateSortIndicators();
            }
        }
        
        /// <summary>
        /// 确保列宽度设置
        /// </summary>
        private void EnsureColumnWidths()
        {
            // Each lookup is null-checked, so a missing column is skipped rather than throwing;
            // widths are the same values set in InitializeComponents.
            try
            {
                if (dgvDictionary.Columns["Index"] != null)
                {
                    dgvDictionary.Columns["Index"].Width = 50;
                }
                if (dgvDictionary.Columns["English"] != null)
                {
                    // 保持英文词条原始宽度，避免交替变化
                    dgvDictionary.Columns["English"].Width = 180;
                }
                if (dgvDictionary.Columns["Chinese"] != null)
                {
                    // 保持中文翻译原始宽度，避免交替变化
                    dgvDictionary.Columns["Chinese"].Width = 300;
                }
                if (dgvDictionary.Columns["LastModified"] != null)
                {
                    // 保持修改时间宽度设置
                    dgvDictionary.Columns["LastModified"].Width = 150;
                }
                if (dgvDictionary.Columns["IsNew"] != null)
                {
                    // 保持新增标记列宽度设置
                    dgvDictionary.Columns["IsNew"].Width = 50;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"设置列宽度失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 填充序号列
        /// </summary>
        private void FillIndexColumn()
        {
            try
            {
                // This is normally called from a WinForms timer tick, which already runs on the UI
                // thread. The Invoke branch moves any other caller onto that thread before it
                // touches cells.
                if (dgvDictionary.InvokeRequired)
                {
                    dgvDictionary.Invoke(new Action(() => FillIndexColumn()));
                    return;
                }
                
                if (dgvDictionary.Rows.Count > 0 && dgvDictionary.Columns["Index"] != null)
                {
                    // Example: page 3 with pageSize 100 numbers its rows 201, 202 and onward. The
                    // numbers live only in grid cells, so every rebind clears them until the next
                    // scheduled fill.
                    int startIndex = (currentPage - 1) * pageSize + 1;
                    for (int i = 0; i < dgvDictionary.Rows.Count; i++)
                    {
                        if (dgvDictionary.Rows[i].Cells["Index"] != null)
                        {
                            dgvDictionary.Rows[i].Cells["Index"].Value = (startIndex + i).ToString();
                        }
                    }
                    // 强制刷新显示
                    dgvDictionary.Refresh();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"填充序号列失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 更新排序指示器
        /// </summary>
        private void UpdateSortIndicators()
        {
            // Resetting all headers first keeps arrows from stacking. Only the current sort column
            // gets " ↑" or " ↓".
            if (dgvDictionary.Columns.Count >= 5)
            {
                // 先重置所有列头为中文
                dgvDictionary.Columns["Index"].HeaderText = "序号";
                dgvDictionary.Columns["English"].HeaderText = "英文词条";
                dgvDictionary.Columns["Chinese"].HeaderText = "中文翻译";
                dgvDictionary.Columns["LastModified"].HeaderText = "修改时间";
                dgvDictionary.Columns["IsNew"].HeaderText = "新增标记";
                
                // 在当前排序列添加箭头指示器
                if (!string.IsNullOrEmpty(currentSortColumn))
                {
                    string suffix = isAscending ? " ↑" : " ↓";
                    // The column collection's string indexer returns null for an unknown name, so
                    // a stale sort column name adds no arrow.
                    var column = dgvDictionary.Columns[currentSortColumn];
                    if (column != null)
                    {
                        column.HeaderText += suffix;
                    }
                }
            }
        }
        
        /// <summary>
        /// 按指定列排序
        /// </summary>
        private void SortEntries(string columnName)
        {
            // For an empty list it returns before the direction toggle, so clicks on an empty
            // result leave the sort state unchanged.
            if (filteredEntries == null || filteredEntries.Count == 0)
                return;
            
            Console.WriteLine($"开始排序，列名: {columnName}, 当前排序列: {currentSortColumn}, 当前方向: {(isAscending ? "升序" : "降序")}");
            
            // 更新排序方向
            if (currentSortColumn == columnName)
            {
                // Example: clicking English sorts ascending, clicking English again sorts
                // descending, and then clicking Chinese sorts ascending.
                isAscending = !isAscending; // 反转当前排序方向
                Console.WriteLine($"切换排序方向为: {(isAscending ? "升序" : "降序")}");
            }
            else
            {
                currentSortColumn = columnName;
                isAscending = true; // 新的排序列默认升序
                Console.WriteLine($"设置新的排序列为: {columnName}, 方向: 升序");
            }
            
            // 根据列名进行排序
            switch (columnName)
            {
                case "English":
                    // OrderBy uses the default string comparer, which follows the current culture,
                    // and it keeps equal keys in their previous order. ToList makes a new list, so
                    // filteredEntries is replaced and allEntries keeps its order.
                    filteredEntries = isAscending ? 
                        filteredEntries.OrderBy(e => e.English).ToList() : 
                        filteredEntries.OrderByDescending(e => e.English).ToList();
                    Console.WriteLine($"按英文词条排序，方向: {(isAscending ? "升序" : "降序")}");
                    break;
                    
                case "Chinese":
                    filteredEntries = isAscending ? 
                        filteredEntries.OrderBy(e => e.Chinese).ToList() : 
                        filteredEntries.OrderByDescending(e => e.Chinese).ToList();
                    Console.WriteLine($"按中文翻译排序，方向: {(isAscending ? "升序" : "降序")}");
                    break;
                    
                case "LastModified":
                    filteredEntries = isAscending ? 
                        filteredEntries.OrderBy(e => e.LastModified).ToList() : 
                        filteredEntries.OrderByDescending(e => e.LastModified).ToList();
                    Console.WriteLine($"按修改时间排序，方向: {(isAscending ? "升序" : "降序")}");
                    break;
                    
                case "IsNew":
                    // In ascending order false sorts before true, so unticked entries come first.
                    filteredEntries = isAscending ? 
                        filteredEntries.OrderBy(e => e.IsNew).ToList() : 
                        filteredEntries.OrderByDescending(e => e.IsNew).ToList();
                    break;
                    
                default:
                    Console.WriteLine($"未知的列名: {columnName}");
                    return;
            }
            
            Console.WriteLine($"排序完成，共 {filteredEntries.Count} 条记录");
            
            // 重新计算分页（排序不会改变总数）
            var savedCurrentPage = currentPage;
            // Sorting does not change the count, so the page number is kept: page 2 now shows
            // entries 101–200 of the new order.
            CalculateTotalPages();
            
            // 智能维持页码：确保不超出新的页数范围
            if (savedCurrentPage > totalPages && totalPages > 0)
            {
                currentPage = totalPages;
            }
            else if (savedCurrentPage < 1)
            {
                currentPage = 1;
            }
            else
            {
                currentPage = savedCurrentPage;
            }
            
            // 刷新显示
            RefreshDataGrid();
            UpdateCount();
            UpdatePaginationButtons();
            UpdateSortIndicators();
        }
        
        /// <summary>
        /// 过滤词条
        /// </summary>
        private void FilterEntries()
        {
            // Takes one of two paths. With a query, or with any filter other than "全部", it calls
            // the core service's SearchEntries. Otherwise it copies allEntries without calling the
            // service. The last header sort is not applied again on either path. On an exception
            // the grid is emptied, page state is reset to 1 of 1, and an error box is shown.
            try
            {
                var searchText = txtSearch.Text.Trim();
                
                // 检查是否是占位符文本，如果是则当作空搜索处理
                if (searchText == "输入关键词实时搜索 (Ctrl+F)..." || txtSearch.ForeColor == Color.Gray)
                {
                    searchText = "";
                }
                
                var searchType = cmbFilter.SelectedItem?.ToString() ?? "全部";
                
                Console.WriteLine($"FilterEntries: 开始搜索，搜索文本='{searchText}', 过滤类型='{searchType}'");
                
                // 如果搜索中，显示搜索状态
                if (!string.IsNullOrEmpty(searchText))
                {
                    lblStatus.Text = $"正在搜索: {searchText}...";
                    // DoEvents processes pending window messages so the status text paints before
                    // the synchronous service call. It also lets queued clicks or timer ticks run
                    // in the middle of this method.
                    System.Windows.Forms.Application.DoEvents(); // 允许更新
                }
                
                // Example: an empty query with "仅中文" still queries the service, passing "" and
                // "仅中文".
                if (!string.IsNullOrEmpty(searchText) || searchType != "全部") // 无搜索词时也按过滤类型筛选
                {
                    Console.WriteLine("FilterEntries: 强制测试 - 搜索文本不为空，应该返回过滤结果");
                    
                    // 调用核心服务搜索词条
                    Console.WriteLine("FilterEntries: 调用核心服务搜索词条");
                    var result = CoreEncryptor.InvokeCoreMethod<object>("GHChinese.Core.CoreDictionaryManagementService", "SearchEntries", searchText, searchType);
                    
                    Console.WriteLine($"FilterEntries: 核心服务返回结果类型 = {result?.GetType().Name ?? "null"}");
                    
                    // 转换结果为本地实体 - 使用通用转换方法
                    filteredEntries = ConvertCoreEntriesToLocal(result);
                    
                    Console.WriteLine($"FilterEntries: 搜索文本: '{searchText}', 过滤类型: '{searchType}'");
                    Console.WriteLine($"FilterEntries: 搜索结果数量: {filteredEntries?.Count ?? 0}");
                    
                    // 重新计算分页信息
                    var savedCurrentPage = currentPage;
                    CalculateTotalPages();
                    
                    // 智能维持页码：确保不超出新的页数范围
                    if (savedCurrentPage > totalPages && totalPages > 0)
                    {
                        currentPage = totalPages;
                    }
                    else if (savedCurrentPage < 1)
                    {
                        currentPage = 1;
                    }
                    else
                    {
                        currentPage = savedCurrentPage;
                    }
                    
                    RefreshDataGrid();
                    UpdateCount();
                    EnsureChineseHeaders(); // 重新确保表头显示正确
                    
                    // 更新状态栏显示搜索结果
                    var searchResultCount = filteredEntries?.Count ?? 0;
                    lblStatus.Text = $"搜索完成: 找到 {searchResultCount} 条匹配结果";
                    Console.WriteLine($"FilterEntries: 搜索完成: 找到 {searchResultCount} 条匹配结果");
                }
                else
                {
                    Console.WriteLine("FilterEntries: 搜索文本为空，显示所有词条");
                    // If allEntries is still null because no load has succeeded, the List
                    // constructor throws. The catch below then shows an empty grid and an error
                    // box.
                    filteredEntries = new List<DictionaryEntry>(allEntries);
                    
                    var savedCurrentPage = currentPage;
                    CalculateTotalPages();
                    
                    // 智能维持页码：确保不超出新的页数范围
                    if (savedCurrentPage > totalPages && totalPages > 0)
                    {
                        currentPage = totalPages;
                    }
                    else if (savedCurrentPage < 1)
                    {
                        currentPage = 1;
                    }
                    else
                    {
                        currentPage = savedCurrentPage;
                    }
                    
                    RefreshDataGrid();
                    UpdateCount();
                    EnsureChineseHeaders();
                    lblStatus.Text = "就绪";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"FilterEntries: 搜索过程中发生异常: {ex.Message}");
                Console.WriteLine($"FilterEntries: 异常堆栈: {ex.StackTrace}");
                
                // 发生异常时清空结果，不显示错误数据
                filteredEntries = new List<DictionaryEntry>();
                
                // 重新设置页码信息
                currentPage = 1;
                totalPages = 1;
                
                lblStatus.Text = "搜索失败";
                Console.WriteLine($"搜索失败: {ex.Message}");
                Console.WriteLine($"搜索文本: '{txtSearch.Text.Trim()}'");
                
                // 搜索失败时显示空结果
                RefreshDataGrid();
                UpdateCount();
                
                MessageBox.Show($"过滤词条失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// 更新按钮状态
        /// </summary>
        private void UpdateButtonStates()
        {
            // Edit is enabled for any selection, but EditSelectedEntry itself rejects more than
            // one row. Delete is enabled for either highlighted rows or ticked entries on the
            // current page.
            var hasSelection = dgvDictionary.SelectedRows.Count > 0;
            btnEdit.Enabled = hasSelection;

            // 删除按钮根据选择和勾选状态决定
            var hasCheckedEntries = GetCheckedEntries().Count > 0;
            btnDelete.Enabled = hasCheckedEntries || hasSelection;
        }
        
        /// <summary>
        /// 获取勾选的词条
        /// </summary>
        private List<DictionaryEntry> GetCheckedEntries()
        {
            // Only the current page is scanned. Example: tick 2 entries on page 1 and move to page
            // 2, and the ticked count and Delete both see 0.
            var checkedEntries = new List<DictionaryEntry>();
            
            if (filteredEntries != null)
            {
                foreach (var entry in GetCurrentPageEntries())
                {
                    if (entry.IsNew)
                    {
                        checkedEntries.Add(entry);
                    }
                }
            }
            
            return checkedEntries;
        }
        
        /// <summary>
        /// 添加新词条
        /// </summary>
        private void AddNewEntry()
        {
            // VIP权限检查
            if (!CheckVipRequired()) return;

            // Passing null opens the dialog for a new entry. If either field is empty, or AddEntry
            // returns false, the method ends with no message and no status change.
            using (var form = new DictionaryEntryForm(null))
            {
                if (form.ShowDialog() == DialogResult.OK)
                {
                    var entry = form.Entry;
                    if (!string.IsNullOrEmpty(entry.English) && !string.IsNullOrEmpty(entry.Chinese))
                    {
                        try
                        {
                            // 使用核心服务添加词条（统一封装调用）
                            var addResult = CoreEncryptor.InvokeCoreMethod<bool>("GHChinese.Core.CoreDictionaryManagementService", "AddEntry", entry.English, entry.Chinese);
                            
                            if (addResult == true)
                            {
                                isModified = true;
                                // The reload runs before the status is set, so this message
                                // replaces whatever status text the reload wrote.
                                RefreshDataAfterModification(); // 数据修改后重新加载
                                lblStatus.Text = $"已添加词条: {entry.English}";
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"添加词条失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// 编辑选中词条
        /// </summary>
        private void EditSelectedEntry()
        {
            // VIP权限检查
            if (!CheckVipRequired()) return;

            // The check uses SelectedRows, so a double-click on a cell edits whatever rows are
            // currently selected. The entry's English value as it stood before the dialog is
            // passed to UpdateEntry first, followed by the new English and Chinese values.
            if (dgvDictionary.SelectedRows.Count == 0) return;
            
            // 严格限制编辑操作为单个词条
            if (dgvDictionary.SelectedRows.Count > 1)
            {
                MessageBox.Show("编辑功能只能对单个词条进行操作，请选择一个词条。", "提示", 
                               MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            
            var row = dgvDictionary.SelectedRows[0];
            var entry = row.DataBoundItem as DictionaryEntry;
            
            if (entry == null) return;
            
            // 保存当前页码，编辑后返回原页面
            var originalPage = currentPage;
            // row.Index is the row's position within the current page, not within the whole list;
            // RefreshCurrentPageAfterEdit uses it to select the row again.
            var originalRowIndex = row.Index;
            
            using (var form = new DictionaryEntryForm(entry))
            {
                if (form.ShowDialog() == DialogResult.OK)
                {
                    var updatedEntry = form.Entry;
                    if (!string.IsNullOrEmpty(updatedEntry.English) && !string.IsNullOrEmpty(updatedEntry.Chinese))
                    {
                        try
                        {
                            // 使用核心服务更新词条（统一封装调用）
                            var updateResult = CoreEncryptor.InvokeCoreMethod<bool>("GHChinese.Core.CoreDictionaryManagementService", "UpdateEntry", 
                                entry.English, updatedEntry.English, updatedEntry.Chinese);
                            
                            if (updateResult == true)
                            {
                                isModified = true;
                                RefreshCurrentPageAfterEdit(originalPage, originalRowIndex, updatedEntry.English);
                                lblStatus.Text = $"已更新词条: {updatedEntry.English}";
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"更新词条失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// 编辑后返回当前页
        /// </summary>
        private void RefreshCurrentPageAfterEdit(int originalPage, int originalRowIndex, string updatedEntryEnglish)
        {
            // LoadDictionary rebuilds both lists from the full set and resets to page 1, so any
            // search, filter or sort is dropped. The old page number is then applied to the
            // unfiltered list. The row is selected again by its old index; only when that index is
            // gone is the edited English looked up instead.
            try
            {
                // 重新加载数据
                LoadDictionary();
                
                // 恢复到原来的页码
                currentPage = originalPage;
                if (currentPage < 1)
                    currentPage = 1;
                if (currentPage > totalPages)
                    currentPage = totalPages;
                
                // 刷新显示
                RefreshDataGrid();
                
                // 尝试恢复到之前选中的行
                if (dgvDictionary.Rows.Count > 0)
                {
                    // 如果可能，选中之前的行或最近更新的词条
                    if (originalRowIndex >= 0 && originalRowIndex < dgvDictionary.Rows.Count)
                    {
                        dgvDictionary.ClearSelection();
                        dgvDictionary.Rows[originalRowIndex].Selected = true;
                        // Setting CurrentCell to the row's first cell also scrolls that row into
                        // view.
                        dgvDictionary.CurrentCell = dgvDictionary.Rows[originalRowIndex].Cells[0];
                    }
                    else
                    {
                        // 或者尝试找到最近更新的词条
                        for (int i = 0; i < dgvDictionary.Rows.Count; i++)
                        {
                            var rowEntry = dgvDictionary.Rows[i].DataBoundItem as DictionaryEntry;
                            if (rowEntry != null && rowEntry.English == updatedEntryEnglish)
                            {
                                dgvDictionary.ClearSelection();
                                dgvDictionary.Rows[i].Selected = true;
                                dgvDictionary.CurrentCell = dgvDictionary.Rows[i].Cells[0];
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"恢复选中状态失败: {ex.Message}");
                // 即使恢复失败也要刷新数据，确保显示正确
                RefreshDataAfterModification();
            }
        }
        
        /// <summary>
        /// 删除选中词条
        /// </summary>
        private void DeleteSelectedEntry()
        {
            // VIP权限检查
            if (!CheckVipRequired()) return;

            // 首先检查是否有勾选的词条
            var checkedEntries = GetCheckedEntries();
            
            // Ticked (IsNew) entries on the current page take priority over highlighted rows. When
            // any are ticked, the highlight is ignored. Example: with 2 rows ticked and a third
            // highlighted, only the 2 ticked entries are deleted.
            if (checkedEntries.Count > 0)
            {
                DeleteCheckedEntries(checkedEntries);
                return;
            }
            
            // 如果没有勾选的词条，检查是否有选中行（不管选中多少个都可以删除）
            if (dgvDictionary.SelectedRows.Count > 0)
            {
                var selectedEntries = new List<DictionaryEntry>();
                foreach (DataGridViewRow row in dgvDictionary.SelectedRows)
                {
                    var entry = row.DataBoundItem as DictionaryEntry;
                    if (entry != null)
                    {
                        selectedEntries.Add(entry);
                    }
                }
                
                if (selectedEntries.Count == 0) return;
                
                // 根据选中数量提供不同的确认消息
                string confirmMessage;
                if (selectedEntries.Count == 1)
                {
                    confirmMessage = $"确定要删除词条 '{selectedEntries[0].English}' 吗？";
                }
                else
                {
                    confirmMessage = $"确定要删除选中的 {selectedEntries.Count} 个词条吗？";
                }
                
                var result = MessageBox.Show(
                    confirmMessage,
                    "确认删除",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                
                if (result == DialogResult.Yes)
                {
                    DeleteSelectedEntries(selectedEntries);
                }
            }
        }
        
        /// <summary>
        /// 删除选中词条（安全版本，明确接收要删除的词条列表）
        /// </summary>
        private void DeleteSelectedEntries(List<DictionaryEntry> selectedEntries)
        {
            // Deletes one entry at a time by its English key and keeps going after failures,
            // recording a reason for each. Afterwards it reloads; if the result is still empty, a
            // second LoadDictionary is scheduled 500 ms later.
            if (selectedEntries == null || selectedEntries.Count == 0) return;
            
            try
            {
                lblStatus.Text = "正在删除选中的词条...";
                
                int successCount = 0;
                int failureCount = 0;
                var failureMessages = new List<string>();
                
                // 逐个删除选中的词条
                foreach (var entry in selectedEntries)
                {
                    try
                    {
                        bool deleteResult = false;
                        try
                        {
                            deleteResult = CoreEncryptor.InvokeCoreMethod<bool>("GHChinese.Core.CoreDictionaryManagementService", "DeleteEntry", entry.English);
                        }
                        catch (Exception coreEx)
                        {
                            // 核心服务调用失败，可能是核心模块问题
                            failureCount++;
                            string errorMessage = coreEx.Message;
                            
                            // 如果错误消息包含 BatchDeleteEntries 或"未能取回"，说明这是核心模块的兼容性问题
                            if (errorMessage.Contains("BatchDeleteEntries") || errorMessage.Contains("未能取回"))
                            {
                                // Core exception messages that contain either marker are replaced
                                // with one generic text, so the failure list shows that text
                                // instead of the raw message.
                                errorMessage = "核心模块调用失败";
                            }
                            
                            failureMessages.Add($"{entry.English} (核心错误: {errorMessage})");
                            continue;
                        }
                        
                        if (deleteResult)
                        {
                            successCount++;
                        }
                        else
                        {
                            failureCount++;
                            failureMessages.Add($"{entry.English} (删除失败)");
                        }
                    }
                    catch (Exception ex)
                    {
                        failureCount++;
                        failureMessages.Add($"{entry.English} (未知错误: {ex.Message})");
                    }
                }
                
                // 显示删除结果
                if (failureCount == 0)
                {
                    // 全部成功
                    MessageBox.Show($"删除完成！成功删除 {successCount} 条词条。", 
                        "删除成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    lblStatus.Text = $"已成功删除 {successCount} 条词条";
                }
                else
                {
                    // 部分成功或全部失败
                    var failureDetails = string.Join("\n", failureMessages.Take(10)); // 最多显示10条失败信息
                    // Only the first 10 failures are listed. Example: 15 failures show 10 lines
                    // plus "... 等共 15 条失败".
                    if (failureMessages.Count > 10)
                    {
                        failureDetails += $"\n... 等共 {failureMessages.Count} 条失败";
                    }
                    
                    MessageBox.Show($"删除完成！\n成功: {successCount} 条\n失败: {failureCount} 条\n\n失败的词条:\n{failureDetails}", 
                        "删除完成（部分失败）", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    lblStatus.Text = $"删除完成：成功 {successCount} 条，失败 {failureCount} 条";
                }
                
                // 无论成功失败都刷新数据
                isModified = true;
                Console.WriteLine($"[DeleteSelectedEntries] 开始刷新数据...");
                RefreshDataAfterModification();
                
                // 数据安全检查：如果刷新后数据为空，尝试重新加载
                if (filteredEntries == null || filteredEntries.Count == 0)
                {
                    // RefreshDataAfterModification already falls back to LoadDictionary when it
                    // gets no data. This second reload runs half a second later on a
                    // self-disposing timer, and its status text replaces the delete summary.
                    Console.WriteLine($"[DeleteSelectedEntries] 刷新后数据为空，尝试重新加载...");
                    lblStatus.Text = "正在重新加载词库数据...";
                    var reloadTimer = new System.Windows.Forms.Timer();
                    reloadTimer.Interval = 500;
                    reloadTimer.Tick += (timerSender, timerE) => {
                        reloadTimer.Stop();
                        reloadTimer.Dispose();
                        try
                        {
                            LoadDictionary();
                            lblStatus.Text = "词库数据已重新加载";
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[DeleteSelectedEntries] 重新加载失败: {ex.Message}");
                            lblStatus.Text = "数据重新加载失败，请手动点击刷新";
                        }
                    };
                    reloadTimer.Start();
                }
                else
                {
                    Console.WriteLine($"[DeleteSelectedEntries] 刷新成功，当前数据量: {filteredEntries.Count}");
                }
            }
            catch (Exception ex)
            {
                // 外层异常处理，防止崩溃和白屏
                lblStatus.Text = "删除操作异常";
                MessageBox.Show($"删除选中词条时发生未预期的错误:\n\n{ex.Message}\n\n如果问题持续出现，请重启应用程序。", 
                    "操作异常", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// 删除勾选的词条
        /// </summary>
        private void DeleteCheckedEntries(List<DictionaryEntry> entriesToDelete)
        {
            // The confirmation names at most three English keys. Example: 5 ticked entries read
            // "a, b, c 等共 5 条". After a Yes, the loop matches DeleteSelectedEntries but also shows
            // the progress bar.
            if (entriesToDelete == null || entriesToDelete.Count == 0) return;
            
            // 确认删除
            string confirmMessage = $"确定要删除以下勾选的词条吗？\n\n" + 
                string.Join(", ", entriesToDelete.Take(3).Select(e => e.English));
            
            if (entriesToDelete.Count > 3)
            {
                confirmMessage += $" 等共 {entriesToDelete.Count} 条";
            }
            
            confirmMessage += "\n\n此操作不可撤销！";
            
            var result = MessageBox.Show(
                confirmMessage,
                "确认批量删除",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            
            if (result == DialogResult.Yes)
            {
                try
                {
                    lblStatus.Text = "正在删除词条...";
                    // The progress bar runs in Marquee style, since per-entry progress is not
                    // reported; the finally block hides it.
                    progressBar.Visible = true;
                    progressBar.Style = ProgressBarStyle.Marquee;
                    
                    // 逐个删除勾选的词条
                    var successCount = 0;
                    var failureCount = 0;
                    var failureMessages = new List<string>();
                    
                    foreach (var entry in entriesToDelete)
                    {
                        try
                        {
                            bool deleteResult = false;
                            try
                            {
                                deleteResult = CoreEncryptor.InvokeCoreMethod<bool>("GHChinese.Core.CoreDictionaryManagementService", "DeleteEntry", entry.English);
                            }
                            catch (Exception coreEx)
                            {
                                // 核心服务调用失败，可能是核心模块问题
                                failureCount++;
                                string errorMessage = coreEx.Message;
                                
                                // 如果错误消息包含 BatchDeleteEntries 或"未能取回"，说明这是核心模块的兼容性问题
                                if (errorMessage.Contains("BatchDeleteEntries") || errorMessage.Contains("未能取回"))
                                {
                                    errorMessage = "核心模块调用失败";
                                }
                                
                                failureMessages.Add($"{entry.English} (核心错误: {errorMessage})");
                                continue;
                            }
                            
                            if (deleteResult)
                            {
                                successCount++;
                            }
                            else
                            {
                                failureCount++;
                                failureMessages.Add($"{entry.English} (删除失败)");
                            }
                        }
                        catch (Exception ex)
                        {
                            failureCount++;
                            failureMessages.Add($"{entry.English} (未知错误: {ex.Message})");
                        }
                    }
                    
                    // 显示详细的删除结果
                    if (failureCount == 0)
                    {
                        // 全部成功
                        MessageBox.Show($"批量删除完成！成功删除 {successCount} 条词条。", 
                            "删除成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        lblStatus.Text = $"已成功删除 {successCount} 条词条";
                    }
                    else
                    {
                        // 部分成功或全部失败
                        var failureDetails = string.Join("\n", failureMessages.Take(10)); // 最多显示10条失败信息
                        if (failureMessages.Count > 10)
                        {
                            failureDetails += $"\n... 等共 {failureMessages.Count} 条失败";
                        }
                        
                        MessageBox.Show($"批量删除完成！\n成功: {successCount} 条\n失败: {failureCount} 条\n\n失败的词条:\n{failureDetails}", 
                            "删除完成（部分失败）", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        lblStatus.Text = $"删除完成：成功 {successCount} 条，失败 {failureCount} 条";
                    }
                    
                    // 无论成功失败都刷新数据
                    isModified = true;
                    Console.WriteLine($"[DeleteCheckedEntries] 开始刷新数据...");
                    RefreshDataAfterModification(); // 数据修改后重新加载
                    
                    // 数据安全检查：如果刷新后数据为空，尝试重新加载
                    if (filteredEntries == null || filteredEntries.Count == 0)
                    {
                        Console.WriteLine($"[DeleteCheckedEntries] 刷新后数据为空，尝试重新加载...");
                        lblStatus.Text = "正在重新加载词库数据...";
                        var reloadTimer = new System.Windows.Forms.Timer();
                        reloadTimer.Interval = 500;
                        reloadTimer.Tick += (timerSender, timerE) => {
                            reloadTimer.Stop();
                            reloadTimer.Dispose();
                            try
                            {
                                LoadDictionary();
                                lblStatus.Text = "词库数据已重新加载";
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"[DeleteCheckedEntries] 重新加载失败: {ex.Message}");
                                lblStatus.Text = "数据重新加载失败，请手动点击刷新";
                            }
                        };
                        reloadTimer.Start();
                    }
                    else
                    {
                        Console.WriteLine($"[DeleteCheckedEntries] 刷新成功，当前数据量: {filteredEntries.Count}");
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"批量删除过程中发生错误: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    lblStatus.Text = "批量删除失败";
                }
                finally
                {
                    progressBar.Visible = false;
                }
            }
        }
        
        /// <summary>
        /// 删除单个词条
        /// </summary>
        private void DeleteSingleEntry(DictionaryEntry entry)
        {
            // Deletes one entry with no confirmation. A false result from DeleteEntry changes
            // nothing and shows nothing; only an exception produces a message.
            try
            {
                // 尝试删除单个词条
                if (CoreEncryptor.InvokeCoreMethod<bool>("GHChinese.Core.CoreDictionaryManagementService", "DeleteEntry", entry.English))
                {
                    isModified = true;
                    Console.WriteLine($"[DeleteSingleEntry] 开始刷新数据...");
                    RefreshDataAfterModification(); // 数据修改后重新加载
                    
                    // 数据安全检查：如果刷新后数据为空，尝试重新加载
                    if (filteredEntries == null || filteredEntries.Count == 0)
                    {
                        Console.WriteLine($"[DeleteSingleEntry] 刷新后数据为空，尝试重新加载...");
                        lblStatus.Text = "正在重新加载词库数据...";
                        var reloadTimer = new System.Windows.Forms.Timer();
                        reloadTimer.Interval = 500;
                        reloadTimer.Tick += (timerSender, timerE) => {
                            reloadTimer.Stop();
                            reloadTimer.Dispose();
                            try
                            {
                                LoadDictionary();
                                lblStatus.Text = $"已删除词条: {entry.English}（数据已重新加载）";
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"[DeleteSingleEntry] 重新加载失败: {ex.Message}");
                                lblStatus.Text = "数据重新加载失败，请手动点击刷新";
                            }
                        };
                        reloadTimer.Start();
                    }
                    else
                    {
                        Console.WriteLine($"[DeleteSingleEntry] 刷新成功，当前数据量: {filteredEntries.Count}");
                        lblStatus.Text = $"已删除词条: {entry.English}";
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"删除词条失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// 全选当前页词条（设置勾选状态）
        /// </summary>
        private void SelectAllEntries()
        {
            // Sets IsNew on the current page's entries, which are the same objects held in
            // filteredEntries, so the ticks survive paging away and back. Nothing is sent to the
            // core service, so the next reload replaces these flags with the service's values.
            if (filteredEntries != null && filteredEntries.Count > 0)
            {
                // 设置当前页所有词条的勾选状态为true
                foreach (var entry in GetCurrentPageEntries())
                {
                    entry.IsNew = true;
                }
                
                // 刷新显示
                RefreshDataGrid();
                UpdateButtonStates();
                UpdateCount();
                
                var checkedCount = GetCheckedEntries().Count;
                lblStatus.Text = $"已全选当前页 {checkedCount} 条词条";
            }
        }
        
        /// <summary>
        /// 取消全选当前页词条（清除勾选状态）
        /// </summary>
        private void UnselectAllEntries()
        {
            if (filteredEntries != null && filteredEntries.Count > 0)
            {
                // 清除当前页所有词条的勾选状态
                foreach (var entry in GetCurrentPageEntries())
                {
                    entry.IsNew = false;
                }
                
                // 刷新显示
                RefreshDataGrid();
                UpdateButtonStates();
                UpdateCount();
                
                lblStatus.Text = "已取消全选当前页";
            }
        }
        
        /// <summary>
        /// 设置右键菜单 - 完整操作菜单
        /// </summary>
        private void SetupContextMenu()
        {
            // Menu positions matter. UpdateContextMenuItems enables items by index: 0 add, 2 edit,
            // 3–5 copy, 7 search, with separators at 1 and 6. The admin-only export item is
            // inserted after index 7, which shifts everything below it, so those later items are
            // found by their text instead.
            var contextMenu = new ContextMenuStrip();
            
            // 基础操作分组
            var addMenuItem = new ToolStripMenuItem("添加词条", null, (s, e) => AddNewEntry());
            addMenuItem.ShortcutKeys = Keys.Control | Keys.N;
            contextMenu.Items.Add(addMenuItem);
            
            contextMenu.Items.Add(new ToolStripSeparator());
            
            // 编辑操作分组
            var editMenuItem = new ToolStripMenuItem("编辑词条", null, (s, e) => EditSelectedEntry());
            editMenuItem.ShortcutKeys = Keys.F2;
            contextMenu.Items.Add(editMenuItem);
            
            var copyEnglishMenuItem = new ToolStripMenuItem("复制英文词条", null, (s, e) => CopyEnglishToClipboard());
            copyEnglishMenuItem.ShortcutKeys = Keys.Control | Keys.C;
            contextMenu.Items.Add(copyEnglishMenuItem);
            
            var copyChineseMenuItem = new ToolStripMenuItem("复制中文翻译", null, (s, e) => CopyChineseToClipboard());
            contextMenu.Items.Add(copyChineseMenuItem);
            
            var copyFullMenuItem = new ToolStripMenuItem("复制完整词条", null, (s, e) => CopyFullEntryToClipboard());
            contextMenu.Items.Add(copyFullMenuItem);
            
            contextMenu.Items.Add(new ToolStripSeparator());
            
            // 搜索和导出分组
            var searchMenuItem = new ToolStripMenuItem("搜索相关词条", null, (s, e) => SearchRelatedEntries());
            contextMenu.Items.Add(searchMenuItem);
            
            // 导出菜单项 - 仅管理员可见
            if (UserAuthService.Instance.IsAdmin())
            {
                // Whether the export item exists is decided once, when the menu is built. A later
                // change in admin status does not add or remove it.
                var exportMenuItem = new ToolStripMenuItem("导出选中词条", null, (s, e) => ExportSelectedEntries());
                contextMenu.Items.Add(exportMenuItem);
            }
            
            contextMenu.Items.Add(new ToolStripSeparator());
            
            // 框选操作区域
            var boxSelectMenu = new ToolStripMenuItem("框选操作");
            // These batch items call the same methods as the single "标记为新增" and "取消新增标记" items.
            // Only their labels differ, because UpdateContextMenuItems adds the selected count.
            var batchAddNewMenuItem = new ToolStripMenuItem("批量标记为新增", null, (s, e) => MarkSelectedAsNew());
            var batchRemoveNewMenuItem = new ToolStripMenuItem("批量取消新增标记", null, (s, e) => UnmarkSelectedAsNew());
            var batchCopyMenuItem = new ToolStripMenuItem("批量复制词条", null, (s, e) => BatchCopySelectedEntries());
            var statsMenuItem = new ToolStripMenuItem("框选统计信息", null, (s, e) => ShowSelectionStatistics());
            
            boxSelectMenu.DropDownItems.Add(batchAddNewMenuItem);
            boxSelectMenu.DropDownItems.Add(batchRemoveNewMenuItem);
            boxSelectMenu.DropDownItems.Add(new ToolStripSeparator());
            boxSelectMenu.DropDownItems.Add(batchCopyMenuItem);
            boxSelectMenu.DropDownItems.Add(new ToolStripSeparator());
            boxSelectMenu.DropDownItems.Add(statsMenuItem);
            
            contextMenu.Items.Add(boxSelectMenu);
            
            // 标记操作区域
            var markNewMenuItem = new ToolStripMenuItem("标记为新增", null, (s, e) => MarkSelectedAsNew());
            contextMenu.Items.Add(markNewMenuItem);
            
            var unmarkNewMenuItem = new ToolStripMenuItem("取消新增标记", null, (s, e) => UnmarkSelectedAsNew());
            contextMenu.Items.Add(unmarkNewMenuItem);
            
            contextMenu.Items.Add(new ToolStripSeparator());
            
            // 危险操作
            var deleteMenuItem = new ToolStripMenuItem("删除词条", null, (s, e) => DeleteSelectedEntry());
            deleteMenuItem.ShortcutKeys = Keys.Delete;
            contextMenu.Items.Add(deleteMenuItem);
            
            contextMenu.Items.Add(new ToolStripSeparator());
            
            // 快速操作子菜单
            var quickActionsMenu = new ToolStripMenuItem("快速操作");
            var quickCopyMenuItem = new ToolStripMenuItem("快速复制 (Ctrl+Shift+C)", null, (s, e) => QuickCopyEntry());
            quickCopyMenuItem.ShortcutKeys = Keys.Control | Keys.Shift | Keys.C;
            quickActionsMenu.DropDownItems.Add(quickCopyMenuItem);
            
            var quickEditMenuItem = new ToolStripMenuItem("快速编辑 (F2)", null, (s, e) => EditSelectedEntry());
            quickEditMenuItem.ShortcutKeys = Keys.F2;
            quickActionsMenu.DropDownItems.Add(quickEditMenuItem);
            
            var quickDeleteMenuItem = new ToolStripMenuItem("快速删除 (Del)", null, (s, e) => DeleteSelectedEntry());
            quickDeleteMenuItem.ShortcutKeys = Keys.Delete;
            quickActionsMenu.DropDownItems.Add(quickDeleteMenuItem);
            
            contextMenu.Items.Add(quickActionsMenu);
            
            // 帮助信息
            var helpMenuItem = new ToolStripMenuItem("帮助信息", null, (s, e) => ShowContextMenuHelp());
            contextMenu.Items.Add(helpMenuItem);
            
            // 设置右键菜单
            dgvDictionary.ContextMenuStrip = contextMenu;
            
            // 选择改变时更新菜单状态
            dgvDictionary.SelectionChanged += (s, e) => {
                // This second SelectionChanged subscriber is not detached by SaveCellEdit, so it
                // keeps updating the menu during an inline save.
                UpdateContextMenuItems(contextMenu);
            };
        }
        
        /// <summary>
        /// 更新右键菜单项状态
        /// </summary>
        private void UpdateContextMenuItems(ContextMenuStrip contextMenu)
        {
            // Builds the ticked list by scanning the current page on every selection change. Items
            // found by text match top-level items only, so the submenu's batch items are not
            // matched by the single-item names.
            bool hasSelection = dgvDictionary.SelectedRows.Count > 0;
            bool hasCheckedEntries = GetCheckedEntries().Count > 0;
            bool hasMultipleSelection = dgvDictionary.SelectedRows.Count > 1;
            
            // 基础操作
            contextMenu.Items[0].Enabled = true; // 添加词条总是可用
            
            // 编辑相关 - 只有单选时才能编辑
            contextMenu.Items[2].Enabled = hasSelection && !hasMultipleSelection; // 编辑功能只允许单选
            contextMenu.Items[3].Enabled = hasSelection; // 复制
            contextMenu.Items[4].Enabled = hasSelection; // 复制
            contextMenu.Items[5].Enabled = hasSelection; // 复制完整
            
            // 搜索和导出
            contextMenu.Items[7].Enabled = hasSelection; // 搜索
            
            // 导出菜单项 - 仅管理员可见
            var exportMenuItem = contextMenu.Items.Cast<ToolStripItem>()
                .FirstOrDefault(item => item.Text == "导出选中词条");
            if (exportMenuItem != null)
            {
                exportMenuItem.Enabled = hasSelection; // 导出
            }
            
            // 框选操作区域
            var batchMenu = contextMenu.Items.Cast<ToolStripItem>()
                .FirstOrDefault(item => item.Text == "框选操作") as ToolStripMenuItem;
            if (batchMenu != null)
            {
                batchMenu.Enabled = hasSelection;
                
                // 强调多选时的可用性
                if (hasMultipleSelection)
                {
                    // Each call creates a new Font from the current one, bold for multi-select and
                    // regular otherwise.
                    batchMenu.Font = new Font(batchMenu.Font, FontStyle.Bold);
                }
                else
                {
                    batchMenu.Font = new Font(batchMenu.Font, FontStyle.Regular);
                }
                
                // 更新框选菜单项的显示文字
                if (hasSelection)
                {
                    int selectedCount = dgvDictionary.SelectedRows.Count;
                    // Indexes 0, 1, 3 and 5 skip the separators at 2 and 4 in the submenu.
                    batchMenu.DropDownItems[0].Text = $"批量标记为新增 ({selectedCount} 条)";
                    batchMenu.DropDownItems[1].Text = $"批量取消新增标记 ({selectedCount} 条)";
                    batchMenu.DropDownItems[3].Text = $"批量复制词条 ({selectedCount} 条)";
                    batchMenu.DropDownItems[5].Text = $"框选统计信息 ({selectedCount} 条)";
                }
            }
            
            // 标记操作
            var markNewMenuItem = contextMenu.Items.Cast<ToolStripItem>()
                .FirstOrDefault(item => item.Text == "标记为新增");
            if (markNewMenuItem != null)
            {
                markNewMenuItem.Enabled = hasSelection;
            }
            
            var unmarkNewMenuItem = contextMenu.Items.Cast<ToolStripItem>()
                .FirstOrDefault(item => item.Text == "取消新增标记");
            if (unmarkNewMenuItem != null)
            {
                unmarkNewMenuItem.Enabled = hasSelection;
            }
            
            // 删除操作
            var deleteMenuItem = contextMenu.Items.Cast<ToolStripItem>()
                .FirstOrDefault(item => item.Text == "删除词条");
            if (deleteMenuItem != null)
            {
                deleteMenuItem.Enabled = hasSelection || hasCheckedEntries;
            }
        }
        
        /// <summary>
        /// 复制英文词条到剪贴板
        /// </summary>
        private void CopyEnglishToClipboard()
        {
            if (dgvDictionary.SelectedRows.Count > 0)
            {
                var entry = dgvDictionary.SelectedRows[0].DataBoundItem as DictionaryEntry;
                // Clipboard.SetText throws on a null or empty string, so empty values are skipped
                // before it is called.
                if (entry != null && !string.IsNullOrEmpty(entry.English))
                {
                    try
                    {
                        System.Windows.Forms.Clipboard.SetText(entry.English);
                        lblStatus.Text = $"已复制英文词条: {entry.English}";
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"复制到剪贴板失败: {ex.Message}", "错误", 
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// 复制中文翻译到剪贴板
        /// </summary>
        private void CopyChineseToClipboard()
        {
            if (dgvDictionary.SelectedRows.Count > 0)
            {
                var entry = dgvDictionary.SelectedRows[0].DataBoundItem as DictionaryEntry;
                if (entry != null && !string.IsNullOrEmpty(entry.Chinese))
                {
                    try
                    {
                        System.Windows.Forms.Clipboard.SetText(entry.Chinese);
                        lblStatus.Text = $"已复制中文翻译: {entry.Chinese}";
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"复制到剪贴板失败: {ex.Message}", "错误", 
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// 复制完整词条到剪贴板
        /// </summary>
        private void CopyFullEntryToClipboard()
        {
            if (dgvDictionary.SelectedRows.Count > 0)
            {
                var entry = dgvDictionary.SelectedRows[0].DataBoundItem as DictionaryEntry;
                if (entry != null)
                {
                    try
                    {
                        // Tab separation makes a paste into a spreadsheet land in two cells. The
                        // tab is always present, so no empty-string check is needed here.
                        string fullEntry = $"{entry.English}\t{entry.Chinese}";
                        System.Windows.Forms.Clipboard.SetText(fullEntry);
                        lblStatus.Text = $"已复制完整词条: {entry.English} - {entry.Chinese}";
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"复制到剪贴板失败: {ex.Message}", "错误", 
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// 标记选中的词条为新增
        /// </summary>
        private void MarkSelectedAsNew()
        {
            // Refresh repaints without rebinding, so the selection and scroll position stay put.
            // The flags change only on the local entry objects.
            if (dgvDictionary.SelectedRows.Count > 0)
            {
                // 获取当前选中的词条
                var selectedEntries = new List<DictionaryEntry>();
                foreach (DataGridViewRow row in dgvDictionary.SelectedRows)
                {
                    var entry = row.DataBoundItem as DictionaryEntry;
                    if (entry != null)
                    {
                        selectedEntries.Add(entry);
                    }
                }
                
                if (selectedEntries.Count == 0) return;
                
                // 标记选中的词条为新增
                foreach (var entry in selectedEntries)
                {
                    entry.IsNew = true;
                }
                
                // 刷新显示
                dgvDictionary.Refresh();
                UpdateButtonStates();
                UpdateCount();
                
                if (selectedEntries.Count == 1)
                {
                    lblStatus.Text = $"已标记词条为新增: {selectedEntries[0].English}";
                }
                else
                {
                    lblStatus.Text = $"已标记 {selectedEntries.Count} 个词条为新增";
                }
            }
        }

        /// <summary>
        /// 取消标记选中的词条
        /// </summary>
        private void UnmarkSelectedAsNew()
        {
            if (dgvDictionary.SelectedRows.Count > 0)
            {
                // 获取当前选中的词条
                var selectedEntries = new List<DictionaryEntry>();
                foreach (DataGridViewRow row in dgvDictionary.SelectedRows)
                {
                    var entry = row.DataBoundItem as DictionaryEntry;
                    if (entry != null)
                    {
                        selectedEntries.Add(entry);
                    }
                }
                
                if (selectedEntries.Count == 0) return;
                
                // 取消选中词条的新增标记
                foreach (var entry in selectedEntries)
                {
                    entry.IsNew = false;
                }
                
                // 刷新显示
                dgvDictionary.Refresh();
                UpdateButtonStates();
                UpdateCount();
                
                if (selectedEntries.Count == 1)
                {
                    lblStatus.Text = $"已取消新增标记: {selectedEntries[0].English}";
                }
                else
                {
                    lblStatus.Text = $"已取消 {selectedEntries.Count} 个词条的新增标记";
                }
            }
        }

        /// <summary>
        /// 搜索相关词条
        /// </summary>
        private void SearchRelatedEntries()
        {
            // Setting Text fires TextChanged before ForeColor turns black. If the box showed the
            // gray hint, that first change is ignored; if it already held black text, the debounce
            // timer also runs FilterEntries 300 ms later. The status set at the end replaces the
            // "搜索完成" text from FilterEntries.
            if (dgvDictionary.SelectedRows.Count > 0)
            {
                var entry = dgvDictionary.SelectedRows[0].DataBoundItem as DictionaryEntry;
                if (entry != null)
                {
                    // 设置搜索框文本为词条的英文内容（是真实的搜索词，不再是灰色占位提示）
                    txtSearch.Text = entry.English;
                    txtSearch.ForeColor = Color.Black;
                    
                    // 执行搜索
                    FilterEntries();
                    
                    lblStatus.Text = $"正在搜索相关词条: {entry.English}";
                }
            }
        }

        /// <summary>
        /// 导出选中词条
        /// </summary>
        private void ExportSelectedEntries()
        {
            // The default file name embeds the English text for a single entry, or the count for
            // several, plus a timestamp. The output format follows the extension chosen below.
            if (dgvDictionary.SelectedRows.Count > 0)
            {
                // 获取当前选中的词条
                var selectedEntries = new List<DictionaryEntry>();
                foreach (DataGridViewRow row in dgvDictionary.SelectedRows)
                {
                    var entry = row.DataBoundItem as DictionaryEntry;
                    if (entry != null)
                    {
                        selectedEntries.Add(entry);
                    }
                }
                
                if (selectedEntries.Count == 0) return;
                
                using (var dialog = new System.Windows.Forms.SaveFileDialog())
                {
                    dialog.Filter = "文本文件 (*.txt)|*.txt|JSON文件 (*.json)|*.json";
                    dialog.Title = $"导出 {selectedEntries.Count} 个选中词条";
                    
                    if (selectedEntries.Count == 1)
                    {
                        dialog.FileName = $"GHChinese_Selected_{selectedEntries[0].English}_{DateTime.Now:yyyyMMdd_HHmmss}";
                    }
                    else
                    {
                        dialog.FileName = $"GHChinese_Selected_{selectedEntries.Count}entries_{DateTime.Now:yyyyMMdd_HHmmss}";
                    }
                    
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        try
                        {
                            // Only ".json" produces JSON; any other extension gets the text
                            // layout. SaveFileDialog adds the selected filter's extension when
                            // none is typed, so choosing the JSON filter gives a .json file.
                            string extension = System.IO.Path.GetExtension(dialog.FileName).ToLower();
                            string content = "";
                            
                            if (extension == ".json")
                            {
                                var jsonData = new
                                {
                                    ExportDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                                    TotalCount = selectedEntries.Count,
                                    Entries = selectedEntries.Select(entry => new
                                    {
                                        English = entry.English,
                                        Chinese = entry.Chinese,
                                        LastModified = entry.LastModified.ToString("yyyy-MM-dd HH:mm:ss"),
                                        IsNew = entry.IsNew
                                    }).ToArray()
                                };
                                content = Newtonsoft.Json.JsonConvert.SerializeObject(jsonData, Newtonsoft.Json.Formatting.Indented);
                            }
                            else
                            {
                                var lines = new List<string>();
                                lines.Add("GHChinese 词条导出");
                                lines.Add($"导出时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                                lines.Add($"导出数量: {selectedEntries.Count} 条");
                                lines.Add(new string('=', 50));
                                lines.Add("");
                                
                                for (int i = 0; i < selectedEntries.Count; i++)
                                {
                                    var entry = selectedEntries[i];
                                    lines.Add($"词条 {i + 1}:");
                                    lines.Add($"  英文词条: {entry.English}");
                                    lines.Add($"  中文翻译: {entry.Chinese}");
                                    lines.Add($"  修改时间: {entry.LastModified:yyyy-MM-dd HH:mm:ss}");
                                    lines.Add($"  新增标记: {(entry.IsNew ? "是" : "否")}");
                                    lines.Add("");
                                }
                                content = string.Join("\n", lines);
                            }
                            
                            // Encoding.UTF8 writes a byte-order mark at the start of the file.
                            System.IO.File.WriteAllText(dialog.FileName, content, System.Text.Encoding.UTF8);
                            MessageBox.Show($"已成功导出 {selectedEntries.Count} 个词条到:\n{dialog.FileName}", "导出成功", 
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                            lblStatus.Text = $"已导出 {selectedEntries.Count} 个选中词条";
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"导出失败: {ex.Message}", "错误", 
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 批量复制选中的词条
        /// </summary>
        private void BatchCopySelectedEntries()
        {
            if (dgvDictionary.SelectedRows.Count > 0)
            {
                // 获取当前选中的词条
                var selectedEntries = new List<DictionaryEntry>();
                foreach (DataGridViewRow row in dgvDictionary.SelectedRows)
                {
                    var entry = row.DataBoundItem as DictionaryEntry;
                    if (entry != null)
                    {
                        selectedEntries.Add(entry);
                    }
                }
                
                if (selectedEntries.Count == 0) return;
                
                try
                {
                    // One line per entry, English and Chinese separated by a tab, lines joined
                    // with "\n" only.
                    string content = string.Join("\n", selectedEntries.Select(e => 
                        $"{e.English}\t{e.Chinese}"));
                    System.Windows.Forms.Clipboard.SetText(content);
                    
                    if (selectedEntries.Count == 1)
                    {
                        lblStatus.Text = $"已复制词条: {selectedEntries[0].English}";
                    }
                    else
                    {
                        lblStatus.Text = $"已复制 {selectedEntries.Count} 个选中词条到剪贴板";
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"批量复制失败: {ex.Message}", "错误", 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// 快速复制词条（英文-中文格式）
        /// </summary>
        private void QuickCopyEntry()
        {
            if (dgvDictionary.SelectedRows.Count > 0)
            {
                var entry = dgvDictionary.SelectedRows[0].DataBoundItem as DictionaryEntry;
                if (entry != null)
                {
                    try
                    {
                        // Example: English "Box" and Chinese "盒子" are copied as "Box - 盒子".
                        string quickCopy = $"{entry.English} - {entry.Chinese}";
                        System.Windows.Forms.Clipboard.SetText(quickCopy);
                        lblStatus.Text = $"已快速复制: {quickCopy}";
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"复制到剪贴板失败: {ex.Message}", "错误", 
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }

        /// <summary>
        /// 显示框选统计信息
        /// </summary>
        private void ShowSelectionStatistics()
        {
            if (dgvDictionary.SelectedRows.Count > 0)
            {
                // 获取当前选中的词条
                var selectedEntries = new List<DictionaryEntry>();
                foreach (DataGridViewRow row in dgvDictionary.SelectedRows)
                {
                    var entry = row.DataBoundItem as DictionaryEntry;
                    if (entry != null)
                    {
                        selectedEntries.Add(entry);
                    }
                }
                
                if (selectedEntries.Count == 0) return;
                
                // 计算统计信息
                int totalCount = selectedEntries.Count;
                // Counts and averages cover only the selected rows, and lengths are in UTF-16
                // characters. Example: English lengths 4 and 7 average 5.5, shown as "5.5" with
                // the F1 format.
                int markedAsNew = selectedEntries.Count(e => e.IsNew);
                // A null string counts as length 0 and still counts toward the average.
                double averageEnglishLength = selectedEntries.Average(e => e.English?.Length ?? 0);
                double averageChineseLength = selectedEntries.Average(e => e.Chinese?.Length ?? 0);
                DateTime mostRecentModified = selectedEntries.Max(e => e.LastModified);
                DateTime oldestModified = selectedEntries.Min(e => e.LastModified);
                
                string statsMessage = $"框选词条统计信息：\n\n" +
                    $"总数量：{totalCount} 条\n" +
                    $"新增标记：{markedAsNew} 条\n" +
                    $"普通词条：{totalCount - markedAsNew} 条\n\n" +
                    $"平均英文长度：{averageEnglishLength:F1} 字符\n" +
                    $"平均中文长度：{averageChineseLength:F1} 字符\n\n" +
                    $"最新修改：{mostRecentModified:yyyy-MM-dd HH:mm:ss}\n" +
                    $"最早修改：{oldestModified:yyyy-MM-dd HH:mm:ss}";
                
                MessageBox.Show(statsMessage, "框选统计", 
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                
                lblStatus.Text = $"已显示 {totalCount} 个选中词条的统计信息";
            }
        }

        /// <summary>
        /// 选择行改变时更新按钮状态
        /// </summary>
        private void OnSelectionChanged(object sender, EventArgs e)
        {
            // 在保存过程中不处理选择改变事件
            if (isSavingCell) return;

            // isSavingCell and the handler removal in SaveCellEdit both keep this from running
            // mid-save. An empty grid triggers a rebind here before button states are recomputed.
            try
            {
                // 安全检查：确保数据源和当前显示的数据同步
                if (dgvDictionary.DataSource == null || dgvDictionary.Rows.Count == 0)
                {
                    // 数据丢失时自动恢复
                    RefreshDataGrid();
                }

                UpdateButtonStates();
            }
            catch (Exception ex)
            {
                // 静默处理选择改变事件中的异常，避免影响用户体验
                System.Console.WriteLine($"选择改变事件处理失败: {ex.Message}");
            }
        }

        private void OnCellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            // 当开始编辑一个可编辑的单元格时，保存原始值
            try
            {
                // Only the English (1) and Chinese (2) columns record an original value. Editing
                // any other column leaves originalCellValue from the previous edit.
                if (e.ColumnIndex == 1 || e.ColumnIndex == 2) // 英文词条或中文翻译列
                {
                    var cell = dgvDictionary.Rows[e.RowIndex].Cells[e.ColumnIndex];
                    originalCellValue = cell.Value?.ToString() ?? "";

                    // 显示编辑提示
                    string columnName = e.ColumnIndex == 1 ? "英文词条" : "中文翻译";
                    lblStatus.Text = $"正在编辑{columnName}，按Enter确认或Esc取消";
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"单元格编辑开始失败: {ex.Message}");
            }
        }

        private void OnCellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            // 在保存过程中不处理单元格编辑事件
            if (isSavingCell) return;

            try
            {
                // By the time this runs, binding has already written the new value into the
                // DictionaryEntry, so the pre-edit value is available only in originalCellValue.
                if (e.ColumnIndex == 1 || e.ColumnIndex == 2) // 英文词条或中文翻译列
                {
                    var entry = dgvDictionary.Rows[e.RowIndex].DataBoundItem as DictionaryEntry;
                    if (entry == null) return;

                    var cell = dgvDictionary.Rows[e.RowIndex].Cells[e.ColumnIndex];
                    // A null cell value is compared as "". Editing a cell and typing the same text
                    // back counts as no change.
                    string newValue = cell.Value?.ToString() ?? "";

                    // 检查值是否有变化
                    if (newValue == originalCellValue)
                    {
                        lblStatus.Text = "编辑取消或未修改";
                        return;
                    }

                    // 验证输入
                    if (string.IsNullOrWhiteSpace(newValue))
                    {
                        MessageBox.Show("词条内容不能为空！", "输入错误",
                                      MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        // 恢复原始值
                        cell.Value = originalCellValue;
                        return;
                    }

                    string columnName = e.ColumnIndex == 1 ? "英文词条" : "中文翻译";

                    // 保存原始值以备撤销
                    string oldEnglish = e.ColumnIndex == 1 ? originalCellValue : entry.English; // 英文列已绑定为新值，旧键取编辑前的值
                    // Example: renaming "Point" to "Pt" in column 1 gives oldEnglish "Point",
                    // newEnglish "Pt" and newChinese equal to the current Chinese. UpdateEntry
                    // then receives ("Point", "Pt", chinese).
                    string newEnglish = e.ColumnIndex == 1 ? newValue : entry.English;
                    string newChinese = e.ColumnIndex == 2 ? newValue : entry.Chinese;

                    // 自动保存修改 - 使用防重复机制
                    isSavingCell = true;
                    // isSavingCell is set just before the save and reset in the finally block,
                    // whether the save succeeds or throws.
                    SaveCellEdit(entry, oldEnglish, newEnglish, newChinese, columnName);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"单元格编辑完成处理失败: {ex.Message}");
                MessageBox.Show($"保存编辑失败: {ex.Message}", "错误",
                              MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                isSavingCell = false;
            }
        }

        private void SaveCellEdit(DictionaryEntry entry, string oldEnglish, string newEnglish, string newChinese, string columnName)
        {
            try
            {
                // Removing the three handlers stops the cell writes in UpdateCurrentRowDisplay and
                // RestoreCellValue from re-entering OnCellEndEdit or OnSelectionChanged. The
                // finally block re-adds each once, which leaves one subscription each. Re-adding
                // puts them at the end of the invocation lists, so the context-menu
                // SelectionChanged lambda then runs before OnSelectionChanged.
                lblStatus.Text = $"正在保存{columnName}的修改...";
                
                // 临时移除事件处理器，避免保存过程中的重复触发
                dgvDictionary.CellEndEdit -= OnCellEndEdit;
                dgvDictionary.CellBeginEdit -= OnCellBeginEdit;
                dgvDictionary.SelectionChanged -= OnSelectionChanged;

                // 调用核心服务更新词条
                bool result = CoreEncryptor.InvokeCoreMethod<bool>("GHChinese.Core.CoreDictionaryManagementService", "UpdateEntry", oldEnglish, newEnglish, newChinese);
                
                if (result)
                {
                    // 保存成功，静默更新本地数据，避免UI跳转
                    isModified = true;
                    // The local entry gets the new values and a local timestamp; the service's own
                    // timestamp is not read back.
                    entry.English = newEnglish;
                    entry.Chinese = newChinese;
                    entry.LastModified = DateTime.Now;
                    
                    // 只刷新当前行的显示，不重新加载整个DataGrid
                    UpdateCurrentRowDisplay(entry);
                    
                    lblStatus.Text = $"已保存{columnName}的修改: {newEnglish}";
                }
                else
                {
                    // 如果直接更新失败，恢复原始值
                    RestoreCellValue(columnName, oldEnglish, entry);
                    lblStatus.Text = $"保存{columnName}失败";
                    MessageBox.Show($"保存{columnName}失败，请重试。", "保存失败",
                                  MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            catch (Exception ex)
            {
                // 恢复原始值
                RestoreCellValue(columnName, oldEnglish, entry);
                lblStatus.Text = "保存时出现错误";
                MessageBox.Show($"保存{columnName}时出错: {ex.Message}\n\n已恢复原始内容。", 
                              "保存错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // 确保重新注册事件处理器
                dgvDictionary.CellEndEdit += OnCellEndEdit;
                // These re-adds run in the finally block, so the handlers come back even when the
                // service call throws.
                dgvDictionary.CellBeginEdit += OnCellBeginEdit;
                dgvDictionary.SelectionChanged += OnSelectionChanged;
            }
        }

        /// <summary>
        /// The row is found through CurrentCell, which right after CellEndEdit is the edited cell.
        /// For English, oldEnglish equals originalCellValue, so both branches restore the pre-edit
        /// text in the cell and in the entry.
        /// </summary>
        private void RestoreCellValue(string columnName, string oldEnglish, DictionaryEntry entry)
        {
            try
            {
                if (dgvDictionary.CurrentCell != null)
                {
                    if (columnName == "英文词条")
                    {
                        // Column indexes 1 and 2 are assumed to be English and Chinese, as laid
                        // out in InitializeComponents.
                        dgvDictionary.Rows[dgvDictionary.CurrentCell.RowIndex].Cells[1].Value = oldEnglish;
                        entry.English = oldEnglish;
                    }
                    else
                    {
                        // 中文列已绑定为新值，恢复编辑前的值
                        dgvDictionary.Rows[dgvDictionary.CurrentCell.RowIndex].Cells[2].Value = originalCellValue;
                        entry.Chinese = originalCellValue;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"恢复单元格值失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes the saved values into cells 1–3 of the current row and invalidates only that row,
        /// which keeps the scroll position and selection.
        /// </summary>
        private void UpdateCurrentRowDisplay(DictionaryEntry entry)
        {
            try
            {
                // 只刷新当前编辑行的显示，避免整个DataGrid刷新导致的问题
                if (dgvDictionary.CurrentCell != null)
                {
                    int rowIndex = dgvDictionary.CurrentCell.RowIndex;
                    if (rowIndex >= 0 && rowIndex < dgvDictionary.Rows.Count)
                    {
                        var row = dgvDictionary.Rows[rowIndex];
                        
                        // 更新当前行的显示
                        row.Cells[1].Value = entry.English;     // 英文词条
                        row.Cells[2].Value = entry.Chinese;     // 中文翻译
                        row.Cells[3].Value = entry.LastModified; // 修改时间
                        
                        // 刷新当前行的显示
                        dgvDictionary.InvalidateRow(rowIndex);
                        
                        // 更新统计信息而不刷新整个列表
                        UpdateCount();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"更新行显示失败: {ex.Message}");
                // 如果行刷新失败，延迟刷新整个数据网格
                var delayedRefresh = new System.Windows.Forms.Timer();
                // On failure, a 100 ms timer runs a full RefreshDataAfterModification instead.
                delayedRefresh.Interval = 100;
                delayedRefresh.Tick += (s, e) => {
                    delayedRefresh.Stop();
                    RefreshDataAfterModification();
                };
                delayedRefresh.Start();
            }
        }

        /// <summary>
        /// 显示右键菜单帮助信息
        /// </summary>
        private void ShowContextMenuHelp()
        {
            // These shortcut descriptions are plain text; they match the menu only as long as
            // SetupContextMenu keeps the same keys.
            MessageBox.Show(
                "词库管理使用说明：\n\n" +
                "快速编辑：\n" +
                "- 单击单元格 - 直接编辑英文词条或中文翻译\n" +
                "- 按Enter确认 - 自动保存修改\n" +
                "- 按Esc取消 - 取消编辑\n\n" +
                "右键菜单操作：\n" +
                "- 添加词条 (Ctrl+N) - 添加新的词条\n" +
                "- 编辑词条 (F2) - 弹窗编辑选中的词条\n" +
                "- 删除词条 (Del) - 删除选中的词条\n\n" +
                "复制功能：\n" +
                "- 复制英文词条 (Ctrl+C) - 仅复制英文\n" +
                "- 复制中文翻译 - 仅复制中文\n" +
                "- 复制完整词条 - 复制英文和中文（制表符分隔）\n" +
                "- 快速复制 (Ctrl+Shift+C) - 复制\"英文 - 中文\"格式\n\n" +
                "搜索和导出：\n" +
                "- 搜索相关词条 - 在搜索框中填入当前词条\n" +
                "- 导出选中词条 - 导出为TXT或JSON格式\n\n" +
                "标记操作：\n" +
                "- 标记为新增 - 勾选新增标记列\n" +
                "- 取消新增标记 - 取消勾选\n\n" +
                "快速操作：\n" +
                "- 快速操作子菜单包含常用操作的快捷方式\n\n" +
                "提示：\n" +
                "- 右键点击词条行即可显示此菜单\n" +
                "- 支持键盘快捷键操作\n" +
                "- 菜单项会根据选择状态自动启用/禁用",
                "右键菜单帮助",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        
        /// <summary>
        /// 导入词库
        /// </summary>
        private void ImportDictionary()
        {
            // VIP权限检查
            if (!CheckVipRequired()) return;

            using (var dialog = new OpenFileDialog())
            {
                // The format passed to the service is the lower-case extension without its dot:
                // "Words.INI" gives "ini". Under "所有文件" it can be any extension, or "" for a file
                // that has none.
                dialog.Filter = "文本文件 (*.txt)|*.txt|INI文件 (*.ini)|*.ini|JSON文件 (*.json)|*.json|所有文件 (*.*)|*.*";
                dialog.Title = "选择要导入的词库文件";
                
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        lblStatus.Text = "正在导入词库...";
                        progressBar.Visible = true;
                        progressBar.Style = ProgressBarStyle.Marquee;
                        
                        // 根据文件扩展名确定格式类型
                        string extension = Path.GetExtension(dialog.FileName).ToLower().TrimStart('.');
                        
                        // 调用核心服务导入
                        var importResult = CoreEncryptor.InvokeCoreMethod<object>("GHChinese.Core.CoreDictionaryManagementService", "ImportDictionary", dialog.FileName, extension);
                        
                        // The result is read by reflection: Success, ImportedCount, NewCount,
                        // DuplicateCount and ErrorMessage. A null result shows nothing beyond
                        // hiding the progress bar.
                        if (importResult != null)
                        {
                            // A missing or non-bool Success counts as failure. If ErrorMessage is
                            // also missing, the box shows "导入失败: " followed by nothing.
                            bool success = (importResult.GetType().GetProperty("Success")?.GetValue(importResult) as bool?) ?? false;
                            if (success)
                            {
                                // 安全获取导入结果数据
                                var importedCount = (importResult.GetType().GetProperty("ImportedCount")?.GetValue(importResult) as int?) ?? 0;
                                var newCount = (importResult.GetType().GetProperty("NewCount")?.GetValue(importResult) as int?) ?? 0;
                                var duplicateCount = (importResult.GetType().GetProperty("DuplicateCount")?.GetValue(importResult) as int?) ?? 0;
                                
                                isModified = true;
                                lblStatus.Text = $"已导入 {importedCount} 条词条，新增 {newCount} 条，重复 {duplicateCount} 条";
                                
                                MessageBox.Show($"词库导入成功！\n导入: {importedCount} 条\n新增: {newCount} 条\n重复: {duplicateCount} 条", 
                                              "导入完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                
                                // 窗口处理所有待处理的消息
                                System.Windows.Forms.Application.DoEvents();
                                
                                // 使用Timer延迟刷新，确保核心服务完成数据持久化
                                var refreshTimer = new System.Windows.Forms.Timer();
                                // The reload is deferred to a 100 ms one-shot timer that disposes
                                // itself. DoEvents just before it lets the success box close and
                                // repaint first.
                                refreshTimer.Interval = 100; // 100ms延迟
                                refreshTimer.Tick += (timerSender, timerE) => {
                                    refreshTimer.Stop();
                                    refreshTimer.Dispose();
                                    RefreshDataAfterModification();
                                };
                                refreshTimer.Start();
                            }
                            else
                            {
                                // 安全获取错误消息
                                string errorMessage = importResult.GetType().GetProperty("ErrorMessage")?.GetValue(importResult) as string;
                                
                                // 显示详细的错误信息，特别是文件路径相关错误
                                string displayMessage = errorMessage;
                                // Error texts are matched by substring. A path-format message gets
                                // the longest explanation; other messages that mention a path or
                                // directory get a shorter one; anything else is shown as is.
                                if (errorMessage != null && errorMessage.Contains("The path is not of a legal form"))
                                {
                                    displayMessage = "导入失败：文件路径格式不正确。\n\n" +
                                        "可能的原因：\n" +
                                        "1. 插件安装路径包含特殊字符\n" +
                                        "2. 系统权限限制\n" +
                                        "3. 网络驱动器问题\n\n" +
                                        "请尝试：\n" +
                                        "1. 重新安装插件到标准路径\n" +
                                        "2. 以管理员身份运行 Grasshopper\n" +
                                        "3. 联系技术支持";
                                }
                                else if (errorMessage != null)
                                {
                                    // 对于其他类型的错误，也提供更友好的错误提示
                                    if (errorMessage.Contains("路径") || errorMessage.Contains("path") || errorMessage.Contains("directory"))
                                    {
                                        displayMessage = "导入失败：文件系统访问错误。\n\n" +
                                            "详细信息：" + errorMessage + "\n\n" +
                                            "建议：\n" +
                                            "1. 检查磁盘空间是否足够\n" +
                                            "2. 确保有写入权限\n" +
                                            "3. 重启 Grasshopper 后重试";
                                    }
                                }
                                
                                MessageBox.Show($"导入失败: {displayMessage}", "导入错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // 增强异常处理，提供更详细的错误信息
                        string displayMessage = ex.Message;
                        if (ex.Message.Contains("The path is not of a legal form"))
                        {
                            displayMessage = "导入失败：文件路径格式不正确。\n\n" +
                                "可能的原因：\n" +
                                "1. 插件安装路径包含特殊字符\n" +
                                "2. 系统权限限制\n" +
                                "3. 网络驱动器问题\n\n" +
                                "请尝试：\n" +
                                "1. 重新安装插件到标准路径\n" +
                                "2. 以管理员身份运行 Grasshopper\n" +
                                "3. 联系技术支持\n\n" +
                                "技术详情：" + ex.Message;
                        }
                        else if (ex.Message.Contains("路径") || ex.Message.Contains("path") || ex.Message.Contains("directory"))
                        {
                            displayMessage = "导入失败：文件系统访问错误。\n\n" +
                                "详细信息：" + ex.Message + "\n\n" +
                                "建议：\n" +
                                "1. 检查磁盘空间是否足够\n" +
                                "2. 确保有写入权限\n" +
                                "3. 重启 Grasshopper 后重试";
                        }
                        
                        MessageBox.Show($"导入失败: {displayMessage}", "导入错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        progressBar.Visible = false;
                    }
                }
            }
        }
        
        /// <summary>
        /// 导出词库
        /// </summary>
        private void ExportDictionary()
        {
            // 导出词库仅限管理员权限
            if (!CheckAdminRequired()) return;

            // Exports filteredEntries, the current search or filter result in its current order,
            // not necessarily the whole dictionary. An empty list makes ConvertToCoreEntries
            // return null, and that null is passed to the service.
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "文本文件 (*.txt)|*.txt|INI文件 (*.ini)|*.ini|JSON文件 (*.json)|*.json";
                dialog.Title = "选择导出位置";
                // The default name has only a timestamp. The format comes from whichever extension
                // the dialog ends up with.
                dialog.FileName = $"GHChinese_Dictionary_{DateTime.Now:yyyyMMdd_HHmmss}";
                
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        lblStatus.Text = "正在导出词库...";
                        progressBar.Visible = true;
                        progressBar.Style = ProgressBarStyle.Marquee;
                        
                        // 根据文件扩展名确定导出格式
                        string format = Path.GetExtension(dialog.FileName).ToLower().TrimStart('.');
                        
                        // 转换数据为核心实体
                        var coreEntries = ConvertToCoreEntries(filteredEntries);
                        
                        // 调用核心服务导出
                        bool result = CoreEncryptor.InvokeCoreMethod<bool>("GHChinese.Core.CoreDictionaryManagementService", "ExportDictionary", dialog.FileName, format, coreEntries);
                        
                        if (result)
                        {
                            // A false result from the service shows no message; only success or an
                            // exception is reported.
                            lblStatus.Text = $"已导出 {filteredEntries?.Count ?? 0} 条词条到 {Path.GetFileName(dialog.FileName)}";
                            MessageBox.Show($"词库导出成功！\n文件: {dialog.FileName}\n词条数: {filteredEntries?.Count ?? 0}", 
                                          "导出完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"导出失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        progressBar.Visible = false;
                    }
                }
            }
        }
        
        /// <summary>
        /// 备份词库到文档目录下的GHChineseBACKUP文件夹
        /// </summary>
        private void BackupDictionary()
        {
            // VIP权限检查
            if (!CheckVipRequired()) return;

            // Backs up into a GHChineseBACKUP folder under the user's documents folder. The
            // manager loads and saves its dictionary first, so the file reflects what it holds in
            // memory. Backup names have one-second resolution, and overwrite is on, so two backups
            // in the same second replace each other.
            try
            {
                // 获取文档目录下的GHChineseBACKUP文件夹
                string backupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GHChineseBACKUP");
                
                // 确保备份目录存在
                if (!Directory.Exists(backupDir))
                {
                    Directory.CreateDirectory(backupDir);
                }
                
                // 直接备份加密词库文件
                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string backupFileName = $"词库备份_{timestamp}.encrypted";
                string backupPath = Path.Combine(backupDir, backupFileName);
                
                // 检查词库文件是否存在
                string currentDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string sourcePath = Path.Combine(currentDirectory, "local_dict.encrypted");
                
                if (!File.Exists(sourcePath))
                {
                    MessageBox.Show("找不到词库文件，请先加载词库", "备份失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                
                // 确保词库已保存（加密功能）
                var manager = EncryptedDictionaryManager.Instance;
                var currentDict = manager.LoadLocalDictionary();
                // This save writes local_dict.encrypted before the copy below, assuming
                // SaveLocalDictionary targets that same file.
                manager.SaveLocalDictionary(currentDict);
                
                // 复制加密词库文件到备份位置
                File.Copy(sourcePath, backupPath, true);
                
                lblStatus.Text = $"词库备份成功！备份文件：{backupFileName}";
                MessageBox.Show($"词库备份成功！\n备份文件位置：{backupPath}", "备份完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"备份失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// 从加密备份文件恢复词库
        /// </summary>
        private void RestoreDictionary()
        {
            // VIP权限检查
            if (!CheckVipRequired()) return;

            // Before overwriting, the current file is copied into the backup folder with a "恢复前"
            // name. The restored file is then copied in, the manager reloads it, and the grid
            // reloads and reapplies the search.
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = "加密备份文件 (*.encrypted)|*.encrypted|所有文件 (*.*)|*.*";
                dialog.Title = "选择要恢复的加密备份文件";
                
                // 设置初始目录为备份文件夹
                string backupPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GHChineseBACKUP");
                if (Directory.Exists(backupPath))
                {
                    dialog.InitialDirectory = backupPath;
                }
                
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        var restoreResult = MessageBox.Show("恢复备份将覆盖当前词库，确定继续吗？", 
                                                          "确认恢复", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                        if (restoreResult == DialogResult.Yes)
                        {
                            // 获取当前目录的本地词库文件路径
                            string currentDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                            string localDictPath = Path.Combine(currentDirectory, "local_dict.encrypted");
                            
                            // 备份当前词库（如果存在）
                            if (File.Exists(localDictPath))
                            {
                                string backupDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "GHChineseBACKUP");
                                if (!Directory.Exists(backupDir))
                                {
                                    Directory.CreateDirectory(backupDir);
                                }
                                
                                string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                                string backupFileName = $"词库备份_恢复前_{timestamp}.encrypted";
                                string backupFilePath = Path.Combine(backupDir, backupFileName);
                                
                                // This copy has no overwrite flag. If a file with the same name
                                // already exists (same second), it throws, and the restore stops
                                // before the current dictionary is touched.
                                File.Copy(localDictPath, backupFilePath);
                            }
                            
                            // 直接复制加密文件到词库位置
                            File.Copy(dialog.FileName, localDictPath, true);
                            EncryptedDictionaryManager.Instance.LoadLocalDictionary(); // 重新读取恢复的文件（否则仍用缓存的旧词库）
                            
                            // 重新加载词库
                            LoadDictionary();
                            // Clearing the flag keeps FormClosing from writing the manager's
                            // dictionary back over the restored file.
                            isModified = false;
                            FilterEntries();
                            
                            lblStatus.Text = "词库恢复成功！";
                            MessageBox.Show("词库恢复成功！\n已从加密备份文件恢复词库", 
                                          "恢复完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"恢复失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }
        
        /// <summary>
        /// 与服务器同步词库（每分钟只能成功一次）
        /// </summary>
        private async void SyncWithServer()
        {
            // VIP权限检查
            if (!CheckVipRequired()) return;

            // 检查冷却时间
            var timeSinceLastSync = DateTime.Now - lastSyncTime;
            // Example: 20 seconds after a successful sync, 40 seconds remain. The cast truncates,
            // so 39.6 seconds is shown as 39.
            if (timeSinceLastSync < SYNC_COOLDOWN)
            {
                var remainingTime = SYNC_COOLDOWN - timeSinceLastSync;
                var remainingSeconds = (int)remainingTime.TotalSeconds;
                MessageBox.Show($"同步服务器功能正在冷却中，请等待 {remainingSeconds} 秒后再试。", 
                    "冷却中", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Runs as async void on the UI thread. Code after the await resumes on the UI
                // thread, so the control updates below need no Invoke, and exceptions that reach
                // the await are caught here.
                lblStatus.Text = "正在同步服务器词库...";
                progressBar.Visible = true;
                progressBar.Style = ProgressBarStyle.Marquee;

                // 使用加密词库管理器进行同步
                var syncResult = await EncryptedDictionaryManager.Instance.SyncDictionariesAsync(async () =>
                {
                    return await LoadTranslationsFromServerAsync();
                });

                // 记录同步时间（只有成功时才记录）
                lastSyncTime = DateTime.Now;

                // LoadDictionary resets to page 1. isModified makes closing save the manager's
                // merged dictionary.
                isModified = true;
                LoadDictionary();
                lblStatus.Text = $"同步完成: 服务器{syncResult.ServerCount}条，本地{syncResult.LocalCount}条，合并后{syncResult.MergedCount}条，新增{syncResult.NewCount}条";
                MessageBox.Show($"词库同步成功！\n服务器: {syncResult.ServerCount} 条\n本地: {syncResult.LocalCount} 条\n合并后: {syncResult.MergedCount} 条\n新增: {syncResult.NewCount} 条", "同步完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"同步失败: {ex.Message}");
                MessageBox.Show($"同步失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                lblStatus.Text = "同步失败";
            }
            finally
            {
                progressBar.Visible = false;
            }
        }
        
        /// <summary>
        /// 从服务器加载词库翻译数据
        /// </summary>
        private async Task<Dictionary<string, string>> LoadTranslationsFromServerAsync()
        {
            try
            {
                // Both addresses go through ServerSettings.Resolve. The backup address is tried
                // first and the primary second. A server counts as successful only when it yields
                // at least one parsed entry; if both fail, the exception is logged and rethrown to
                // SyncWithServer.
                string primaryUrl = ServerSettings.Resolve("https://www.vendor.example/APP/GHChinese/translations.ini");
                string backupUrl = ServerSettings.Resolve("https://files.vendor.example/GHChinese/translations.ini");

                Console.WriteLine($"开始从服务器获取词库...");

                // 首先尝试备用服务器
                var backupDict = await TryLoadFromServer(backupUrl, "备用服务器");
                // An empty dictionary from the backup server falls through to the primary server,
                // the same as a failed request.
                if (backupDict != null && backupDict.Count > 0)
                {
                    Console.WriteLine($"从备用服务器成功获取 {backupDict.Count} 条词条");
                    return backupDict;
                }

                // 备用服务器失败，尝试主服务器
                Console.WriteLine($"备用服务器获取失败，尝试主服务器...");
                var primaryDict = await TryLoadFromServer(primaryUrl, "主服务器");
                if (primaryDict != null && primaryDict.Count > 0)
                {
                    Console.WriteLine($"从主服务器成功获取 {primaryDict.Count} 条词条");
                    return primaryDict;
                }

                // 两个服务器都失败
                Console.WriteLine($"备用服务器和主服务器都获取失败");
                throw new Exception("无法从任何服务器获取词库数据");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"从服务器加载词库失败: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// 尝试从指定服务器加载词库
        /// </summary>
        private async Task<Dictionary<string, string>> TryLoadFromServer(string url, string serverName)
        {
            try
            {
                // A new HttpClient is created per call and disposed at the end. The 30-second
                // timeout shows up as a TaskCanceledException, and every failure returns null
                // rather than throwing, so the caller can move on to the next server.
                using (var client = new System.Net.Http.HttpClient())
                {
                    // 设置超时和请求头
                    client.Timeout = TimeSpan.FromSeconds(30);
                    client.DefaultRequestHeaders.Add("User-Agent", "GHChinese/1.0");
                    client.DefaultRequestHeaders.Add("Accept", "application/json, text/plain, */*");
                    client.DefaultRequestHeaders.Add("Accept-Language", "zh-CN,zh;q=0.9,en;q=0.8");
                    client.DefaultRequestHeaders.Add("Cache-Control", "no-cache");
                    client.DefaultRequestHeaders.Add("Pragma", "no-cache");

                    Console.WriteLine($"正在从{serverName}获取词库: {url}");

                    // 发送请求
                    var response = await client.GetStringAsync(url);
                    Console.WriteLine($"{serverName}响应长度: {response?.Length ?? 0} 字符");

                    if (string.IsNullOrEmpty(response))
                    {
                        Console.WriteLine($"{serverName}返回空响应");
                        return null;
                    }

                    // 解析响应
                    var dict = SmartParseDictionaryContent(response);
                    if (dict != null && dict.Count > 0)
                    {
                        Console.WriteLine($"成功从{serverName}解析词库，共 {dict.Count} 条翻译");
                        return dict;
                    }
                    else
                    {
                        Console.WriteLine($"{serverName}响应解析失败或词库为空");
                        return null;
                    }
                }
            }
            catch (System.Net.Http.HttpRequestException httpEx)
            {
                Console.WriteLine($"{serverName}HTTP请求失败: {httpEx.Message}");
                if (httpEx.InnerException != null)
                {
                    Console.WriteLine($"{serverName}内部异常: {httpEx.InnerException.Message}");
                }
                // HTTP error statuses from GetStringAsync arrive here as HttpRequestException, and
                // the inner exception is logged as well.
                return null;
            }
            catch (TaskCanceledException timeoutEx)
            {
                // When the timeout set above expires, HttpClient cancels the request, so a
                // timed-out request lands in this catch.
                Console.WriteLine($"{serverName}请求超时: {timeoutEx.Message}");
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"从{serverName}获取词库失败: {ex.Message}");
                Console.WriteLine($"异常类型: {ex.GetType().Name}");
                return null;
            }
        }
        
        /// <summary>
        /// 解析键值对格式词库 - 严格按照English==中文格式解析
        /// </summary>
        internal static Dictionary<string, string> ParseKeyValueFormat(string content)
        {
            // Splits on "\r" and "\n" and drops empty pieces, so a "\r\n" pair counts as one line
            // break. Lines starting with "#" are skipped. The first "=" in a line must be followed
            // by a second "=". Example: "a=b==c" is skipped here, while TryParseLine accepts it as
            // key "a=b", value "c". A line starting with "==" is also skipped.
            try
            {
                var dict = new Dictionary<string, string>();
                
                // 按行分割，处理不同换行符
                var lines = content.Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                
                Console.WriteLine($"开始解析词库内容，共 {lines.Length} 行");
                Console.WriteLine("前5行内容预览:");
                for (int i = 0; i < Math.Min(5, lines.Length); i++)
                {
                    Console.WriteLine($"  行{i + 1}: '{lines[i]}'");
                }
                
                foreach (var line in lines)
                {
                    var trimmedLine = line.Trim();
                    if (string.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith("#"))
                    {
                        // 跳过空行和注释行
                        continue;
                    }
                    
                    // 查找等号位置
                    int equalIndex = trimmedLine.IndexOf('=');
                    // Lines with no "=" at all are dropped without a log entry; only single-"="
                    // lines are logged as non-standard.
                    if (equalIndex >= 0)
                    {
                        // 检查是否是双等号格式（标准格式）
                        if (equalIndex > 0 && equalIndex + 1 < trimmedLine.Length && trimmedLine[equalIndex + 1] == '=')
                        {
                            // 标准格式: English==中文
                            string key = trimmedLine.Substring(0, equalIndex).Trim();
                            // Everything after the first "==" becomes the value, so "A==B==C"
                            // gives key "A" and value "B==C".
                            string value = trimmedLine.Substring(equalIndex + 2).Trim(); // 跳过==
                            
                            if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                            {
                                // A repeated key overwrites the earlier value, so the last
                                // occurrence in the file wins.
                                dict[key] = value;
                                Console.WriteLine($"成功解析: '{key}' == '{value}'");
                            }
                        }
                        else
                        {
                            // 单等号格式，跳过（不符合严格格式）
                            Console.WriteLine($"跳过非标准格式行: '{trimmedLine}' (期望格式: English==中文)");
                        }
                    }
                }
                
                Console.WriteLine($"解析完成，共解析出 {dict.Count} 个有效词条");
                return dict;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"解析键值对格式失败: {ex.Message}");
                Console.WriteLine($"异常堆栈: {ex.StackTrace}");
                return new Dictionary<string, string>();
            }
        }
        
        /// <summary>
        /// 刷新词库显示
        /// </summary>
        private void RefreshDictionary()
        {
            // VIP权限检查 - 放在最开始，确保任何刷新操作都必须先通过权限检查
            if (!CheckVipRequired())
            {
                return;
            }

            // The constructor calls this right after LoadDictionary, so at startup the data loads
            // twice and CheckVipRequired runs twice. The saved page is restored only if it fits
            // the new page count. Example: page 4 saved but only 3 pages after the reload, so the
            // view stays on page 1.
            try
            {
                lblStatus.Text = "正在刷新词库...";
                
                // 保存当前页码
                var savedCurrentPage = currentPage;
                
                // 重新加载词库
                LoadDictionary();
                
                // 尝试恢复页码
                if (savedCurrentPage >= 1 && savedCurrentPage <= totalPages)
                {
                    // LoadDictionary has already bound page 1, so this second bind replaces it
                    // with the restored page.
                    currentPage = savedCurrentPage;
                    RefreshDataGrid();
                    UpdatePaginationButtons();
                }
                
                var currentCount = filteredEntries?.Count ?? 0;
                lblStatus.Text = $"词库刷新完成，共 {currentCount} 条词条";
                Console.WriteLine($"词库刷新完成，共 {currentCount} 条词条");
            }
            catch (Exception ex)
            {
                lblStatus.Text = "刷新失败";
                MessageBox.Show($"刷新失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// 保存更改
        /// </summary>
        private void SaveChanges()
        {
            try
            {
                // Saves the EncryptedDictionaryManager's current dictionary, not the grid's lists.
                // On failure isModified stays true and the error is shown.
                var manager = EncryptedDictionaryManager.Instance;
                var dictionary = manager.GetCurrentDictionary();
                manager.SaveLocalDictionary(dictionary);
                isModified = false;
                lblStatus.Text = "词库已保存";
            }
            catch (Exception ex)
            {
                MessageBox.Show($"保存失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// 将本地词条转换为核心词条（反射创建，避免编译期依赖）
        /// </summary>
        private object ConvertToCoreEntries(List<DictionaryEntry> localEntries)
        {
            // Builds a runtime List of GHChinese.Core.DictionaryEntry and copies the four fields
            // by property name, skipping any the core type lacks. Returns null for a null or empty
            // input.
            if (localEntries == null || localEntries.Count == 0) return null;
            
            // 构建 List<GHChinese.Core.DictionaryEntry> 的运行时实例
            var coreType = System.Type.GetType("GHChinese.Core.DictionaryEntry, GHChinese.Core");
            // If Type.GetType cannot resolve that assembly-qualified name, coreType is null and
            // MakeGenericType throws. ExportDictionary's catch then reports the error.
            var listType = typeof(System.Collections.Generic.List<>).MakeGenericType(coreType);
            var list = System.Activator.CreateInstance(listType);
            
            if (coreType != null && list != null)
            {
                var addMethod = listType.GetMethod("Add");
                foreach (var entry in localEntries)
                {
                    var coreEntry = System.Activator.CreateInstance(coreType);
                    coreType.GetProperty("English")?.SetValue(coreEntry, entry.English);
                    coreType.GetProperty("Chinese")?.SetValue(coreEntry, entry.Chinese);
                    coreType.GetProperty("LastModified")?.SetValue(coreEntry, entry.LastModified);
                    coreType.GetProperty("IsNew")?.SetValue(coreEntry, entry.IsNew);
                    addMethod?.Invoke(list, new object[] { coreEntry });
                }
            }
            
            return list;
        }

        
        /// <summary>
        /// 智能解析词库内容 - 严格格式验证和解析
        /// 只支持标准的 English==中文 格式，其他格式将被忽略
        /// </summary>
        private Dictionary<string, string> SmartParseDictionaryContent(string content)
        {
            // Uses the same line splitting and "#" comment rule as ParseKeyValueFormat but parses
            // each line with TryParseLine. Duplicates are logged and the last value wins. Example:
            // "Box==A" followed by "Box==B" keeps "B".
            try
            {
                var dict = new Dictionary<string, string>();
                
                // 按行分割，处理不同换行符
                var lines = content.Split(new[] { "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                
                Console.WriteLine($"智能解析开始，共 {lines.Length} 行");
                
                foreach (var line in lines)
                {
                    var trimmedLine = line.Trim();
                    
                    // 跳过空行和注释行
                    if (string.IsNullOrEmpty(trimmedLine) || trimmedLine.StartsWith("#"))
                    {
                        continue;
                    }
                    
                    // 严格解析：只接受标准的 key==value 格式
                    var keyValue = TryParseLine(trimmedLine);
                    if (keyValue.HasValue)
                    {
                        var (key, value) = keyValue.Value;
                        
                        // 只添加完全有效的词条
                        if (dict.ContainsKey(key))
                        {
                            Console.WriteLine($"警告: 重复的英文键 '{key}'，旧值: '{dict[key]}'，新值: '{value}'");
                        }
                        
                        // The indexer assignment adds a new key or replaces an existing one, so
                        // duplicates never throw.
                        dict[key] = value;
                        Console.WriteLine($"智能解析成功: '{key}' = '{value}'");
                    }
                    else
                    {
                        Console.WriteLine($"无法解析的行: '{trimmedLine}'");
                    }
                }
                
                Console.WriteLine($"智能解析完成，共解析出 {dict.Count} 个有效词条");
                return dict;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"智能解析失败: {ex.Message}");
                return new Dictionary<string, string>();
            }
        }
        
        /// <summary>
        /// 尝试解析单行内容
        /// 只支持标准格式: English==中文
        /// </summary>
        private (string English, string Chinese)? TryParseLine(string line)
        {
            // Finds the first "==" anywhere in the line. A match at position 0 is rejected, and
            // both trimmed sides must be non-empty. Example: "Line == X" gives ("Line", "X"),
            // while "Line = X" and "Line==" both give null.
            try
            {
                // 只支持标准的双等号格式
                int equalIndex = line.IndexOf("==");
                
                if (equalIndex > 0)
                {
                    string key = line.Substring(0, equalIndex).Trim();
                    // Everything after the first "==" is kept, so "A==B==C" gives value "B==C".
                    string value = line.Substring(equalIndex + 2).Trim();
                    
                    // 确保两个值都不为空
                    if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                    {
                        return (key, value);
                    }
                }
                
                // 不处理单等号格式
                if (!string.IsNullOrWhiteSpace(line))
                {
                    Console.WriteLine($"跳过非标准格式行: '{line}' (期望格式: English==中文)");
                }
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"解析行 '{line}' 时出错: {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// 检查文本是否包含中文字符
        /// </summary>
        private bool ContainsChineseCharacters(string text)
        {
            // Checks only the basic CJK block U+4E00–U+9FFF, one UTF-16 char at a time. Example:
            // "abc中" returns true. Characters outside that block, such as full-width punctuation
            // or extension ideographs stored as surrogate pairs, return false.
            if (string.IsNullOrEmpty(text)) return false;
            
            foreach (char c in text)
            {
                // 中文字符的Unicode范围：U+4E00-U+9FFF
                if (c >= 0x4E00 && c <= 0x9FFF)
                {
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// 根据中文内容生成对应的英文词条
        /// 不进行猜测性翻译，始终返回空字符串
        /// </summary>
        private string GenerateEnglishFromChinese(string chinese)
        {
            return string.Empty;
        }
    }
}
