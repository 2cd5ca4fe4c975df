/*
 * Shows a form where the user picks which kinds of translation terms to drop before export,
 * recomputes the remaining list whenever a checkbox changes, and returns that list through
 * GetFilteredTerms. The constructor builds the controls, forces the window handle to exist, starts
 * a background build of a case-insensitive set of dictionary keys, and then computes the first
 * result on the UI thread. UpdateFilteredTerms tests each term against the Is* predicates in a
 * fixed priority order and counts it under the first rule that matches. The background task and
 * the UI thread share the dictionary set and its volatile ready flag, and one lock guards both.
 * Admins get an extra checkbox that switches the dictionary rule on and off; for other users that
 * rule always applies. The static Test methods pass calls on to the patch and logger classes and
 * show any failure in a message box.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Linq;

/// <summary>
/// 翻译词条筛选选择对话框
/// </summary>
public class TermsFilterDialog : Form
{
    /// <summary>
    /// The caller's list is stored by reference, not copied, so every recount reads whatever the
    /// caller's list holds at that moment.
    /// </summary>
    private List<string> originalTerms;
    /// <summary>
    /// Replaced with a new list on every recount, so a list obtained earlier from GetFilteredTerms
    /// stops tracking later checkbox changes.
    /// </summary>
    private List<string> filteredTerms;

    // 筛选选项复选框
    private CheckBox chkFilterSingleLetter;
    private CheckBox chkFilterDoubleLetter;
    private CheckBox chkFilterPureNumber;
    private CheckBox chkFilterPureSymbol;
    private CheckBox chkFilterSymbolNumberCombo;  // 纯符号和数字组合过滤
    private CheckBox chkFilterExistingInDict;
    private CheckBox chkFilterEmpty;
    private CheckBox chkFilterShortTerms;  // 2字符词条过滤
    private CheckBox chkFilterChinese;     // 中文词条过滤

    // 按钮和标签
    private Label lblOriginalCount;
    private Label lblFilteredCount;
    private Label lblDictStatus;
    private Button btnOK;
    private Button btnCancel;
    private Button btnSelectAll;
    private Button btnUnselectAll;

    // 预构建的词库缓存，避免重复查询
    private HashSet<string> dictionaryCache;
    /// <summary>
    /// Volatile because the background task writes this flag and the UI thread reads it without
    /// taking the lock. It is set only after the set is fully built, or after the empty fallback
    /// set is in place.
    /// </summary>
    private volatile bool dictionaryCacheInitialized = false;
    private readonly object dictionaryCacheLock = new object();  // 后台线程与界面线程都会初始化缓存，只许一个来建
    /// <summary>
    /// Decides the window height, whether the dictionary checkbox is shown and wired up, and
    /// whether the dictionary rule can be switched off.
    /// </summary>
    private bool isAdmin;  // 是否为管理员用户

    /// <summary>
    /// 构造词条筛选对话框
    /// </summary>
    public TermsFilterDialog(List<string> terms, bool isAdminUser = false)
    {
        // Fields must be set before InitializeComponents, because the layout reads isAdmin and
        // originalTerms.Count.
        originalTerms = terms;
        filteredTerms = new List<string>(terms);
        isAdmin = isAdminUser;

        InitializeComponents();
        // Reading Handle creates the native window now. Invoke from the background task needs that
        // window, even if the form has not yet been shown when the task finishes.
        var handle = this.Handle; // 先创建窗口句柄，后台初始化完成后才能Invoke更新词库状态

        // 在后台线程初始化词库缓存，不阻塞UI显示
        System.Threading.Tasks.Task.Run(() =>
        {
            // Builds the set under the lock. If the UI thread reaches IsExistingInDict first, it
            // builds the set itself, or waits for this task to finish with the lock.
            InitializeDictionaryCache();

            // 回到UI线程更新状态标签
            this.Invoke((Action)(() =>
            {
                if (lblDictStatus != null)
                {
                    lblDictStatus.Text = GetDictionaryStatus();
                }
            }));
        });

        // Runs on the UI thread before the form is shown. For non-admins the dictionary rule is
        // always active, so this first count may wait for the dictionary set to be built.
        UpdateFilteredTerms();
    }

    /// <summary>
    /// 初始化界面组件
    /// </summary>
    private void InitializeComponents()
    {
        this.Text = "词条筛选设置";
        // The admin layout shifts everything below the optional dictionary checkbox down by 30
        // pixels, so the window grows by the same 30.
        this.Size = new Size(480, isAdmin ? 630 : 600);  // 管理员多一个选项，下方控件下移30像素，窗口同样加高
        this.StartPosition = FormStartPosition.CenterParent;
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;

        // 说明标签
        Label lblTitle = new Label
        {
            Text = "请选择要过滤掉的词条类型:",
            Location = new Point(20, 20),
            Size = new Size(400, 20),
            Font = new Font("Microsoft YaHei UI", 10, FontStyle.Bold)
        };

        // 筛选选项
        chkFilterSingleLetter = new CheckBox
        {
            Text = "过滤单字母 (如: A, B, C, x, y, z 等)",
            Location = new Point(30, 50),
            Size = new Size(400, 20),
            Checked = true  // 默认开启
        };

        chkFilterDoubleLetter = new CheckBox
        {
            Text = "过滤双重字母 (如: AA, BB, CC, xx, yy, zz 等)",
            Location = new Point(30, 80),
            Size = new Size(400, 20),
            Checked = true  // 默认开启
        };

        chkFilterPureNumber = new CheckBox
        {
            Text = "过滤纯数字 (如: 1, 23, 456, 0.5, -10 等)",
            Location = new Point(30, 110),
            Size = new Size(400, 20),
            Checked = true  // 默认开启
        };

        chkFilterPureSymbol = new CheckBox
        {
            Text = "过滤纯符号 (如: +, -, *, /, =, <, >, [] 等)",
            Location = new Point(30, 140),
            Size = new Size(400, 20),
            Checked = true  // 默认开启
        };

        chkFilterSymbolNumberCombo = new CheckBox
        {
            Text = "过滤纯符号和数字组合 (如: +1, -2, 3.5%, [0], {1} 等)",
            Location = new Point(30, 170),
            Size = new Size(400, 20),
            Checked = true  // 默认开启
        };

        chkFilterEmpty = new CheckBox
        {
            Text = "过滤空白或极短词条 (长度 ≤ 1)",
            Location = new Point(30, 200),
            Size = new Size(400, 20),
            Checked = true  // 默认开启
        };

        chkFilterShortTerms = new CheckBox
        {
            Text = "过滤2字符词条 (如: To, In, On, By 等)",
            Location = new Point(30, 230),
            Size = new Size(400, 20),
            Checked = true  // 默认开启
        };

        // The checkbox is always created, with Checked = true, but it is added to the form and
        // wired to an event only for admins. For other users it stays hidden and still checked.
        chkFilterExistingInDict = new CheckBox
        {
            Text = "过滤词库已存在的词条",
            Location = new Point(30, 260),
            Size = new Size(400, 20),
            Checked = true,  // 默认开启
            Visible = isAdmin  // 仅管理员可见
        };

        // Non-admins have no dictionary checkbox, so this option moves up into its slot at y =
        // 260.
        chkFilterChinese = new CheckBox
        {
            Text = "过滤包含中文的词条",
            Location = new Point(30, isAdmin ? 290 : 260),
            Size = new Size(400, 20),
            Checked = true
        };

        // 统计信息 - 根据是否显示"已存在词库"选项调整位置
        int yOffset = isAdmin ? 30 : 0;  // 管理员显示的选项更多，需要下移
        // The count is shown once and never refreshed, because the dialog only filters
        // originalTerms and never edits it.
        lblOriginalCount = new Label
        {
            Text = $"原始词条数量: {originalTerms.Count}",
            Location = new Point(30, 370 + yOffset),
            Size = new Size(200, 20),
            Font = new Font("Microsoft YaHei UI", 9)
        };

        // Updated by UpdateFilteredTerms, which the constructor calls right after the layout is
        // built, so the placeholder text is replaced before the form appears.
        lblFilteredCount = new Label
        {
            Text = "过滤后数量: 计算中...",
            Location = new Point(30, 395 + yOffset),
            Size = new Size(400, 40),
            Font = new Font("Microsoft YaHei UI", 9, FontStyle.Bold),
            ForeColor = Color.Blue
        };

        // 词库状态显示
        lblDictStatus = new Label
        {
            Text = GetDictionaryStatus(),
            Location = new Point(30, 450 + yOffset),
            Size = new Size(400, 20),
            Font = new Font("Microsoft YaHei UI", 8),
            ForeColor = Color.Gray
        };

        // 按钮
        btnSelectAll = new Button
        {
            Text = "全选",
            Location = new Point(30, 475 + yOffset),
            Size = new Size(70, 30)
        };
        // Each changed checkbox raises its own CheckedChanged event, so one click on this button
        // can trigger several full recounts in a row.
        btnSelectAll.Click += (s, e) => SetAllFilters(true);

        btnUnselectAll = new Button
        {
            Text = "全不选",
            Location = new Point(110, 475 + yOffset),
            Size = new Size(70, 30)
        };
        btnUnselectAll.Click += (s, e) => SetAllFilters(false);

        btnOK = new Button
        {
            Text = "确定导出",
            Location = new Point(190, 475 + yOffset),
            Size = new Size(80, 30),
            DialogResult = DialogResult.OK
        };

        btnCancel = new Button
        {
            Text = "取消",
            Location = new Point(280, 475 + yOffset),
            Size = new Size(80, 30),
            DialogResult = DialogResult.Cancel
        };

        // 添加控件
        var controlsList = new List<Control>
        {
            lblTitle, chkFilterSingleLetter, chkFilterDoubleLetter,
            chkFilterPureNumber, chkFilterPureSymbol, chkFilterSymbolNumberCombo,
            chkFilterEmpty, chkFilterShortTerms, chkFilterChinese,
            lblOriginalCount, lblFilteredCount, lblDictStatus,
            btnSelectAll, btnUnselectAll, btnOK, btnCancel
        };

        // 根据权限添加已存在词库过滤控件
        if (isAdmin)
        {
            // 在适当位置插入词库选项（类似顺序）
            controlsList.Insert(8, chkFilterExistingInDict);
        }

        // For admins, Insert(8, …) puts the dictionary checkbox just before chkFilterChinese in
        // this list, which matches their top-to-bottom order on screen.
        this.Controls.AddRange(controlsList.ToArray());

        // 绑定事件
        chkFilterSingleLetter.CheckedChanged += OnFilterChanged;
        chkFilterDoubleLetter.CheckedChanged += OnFilterChanged;
        chkFilterPureNumber.CheckedChanged += OnFilterChanged;
        chkFilterPureSymbol.CheckedChanged += OnFilterChanged;
        chkFilterSymbolNumberCombo.CheckedChanged += OnFilterChanged;
        chkFilterEmpty.CheckedChanged += OnFilterChanged;
        chkFilterShortTerms.CheckedChanged += OnFilterChanged;  // 2字符词条过滤事件
        if (isAdmin)
        {
            // This handler, unlike OnFilterChanged, may delay the recount until the dictionary set
            // has been built in the background.
            chkFilterExistingInDict.CheckedChanged += OnDictionaryFilterChanged;  // 仅管理员事件绑定
        }
        chkFilterChinese.CheckedChanged += OnFilterChanged;  // 中文词条过滤事件
    }

    /// <summary>
    /// 设置所有筛选选项
    /// </summary>
    private void SetAllFilters(bool isChecked)
    {
        // A checkbox whose value already equals isChecked raises no CheckedChanged, so only the
        // options that actually change cause a recount.
        chkFilterSingleLetter.Checked = isChecked;
        chkFilterDoubleLetter.Checked = isChecked;
        chkFilterPureNumber.Checked = isChecked;
        chkFilterPureSymbol.Checked = isChecked;
        chkFilterSymbolNumberCombo.Checked = isChecked;
        chkFilterEmpty.Checked = isChecked;
        chkFilterShortTerms.Checked = isChecked;
        chkFilterChinese.Checked = isChecked;
        if (isAdmin)
        {
            chkFilterExistingInDict.Checked = isChecked;
        }
    }

    /// <summary>
    /// 筛选选项变化时更新统计
    /// </summary>
    private void OnFilterChanged(object sender, EventArgs e)
    {
        UpdateFilteredTerms();
    }

    /// <summary>
    /// 词库筛选选项变化时的特殊处理（仅对词库筛选进行优化）
    /// </summary>
    private void OnDictionaryFilterChanged(object sender, EventArgs e)
    {
        // Checking the box while the set is still being built starts a second build task. The lock
        // and the flag test inside InitializeDictionaryCache make that task return at once if the
        // first build has already finished.
        CheckBox checkbox = sender as CheckBox;
        if (checkbox != null && checkbox.Checked)
        {
            // 如果词库缓存尚未初始化，先在后台初始化
            if (!dictionaryCacheInitialized)
            {
                checkbox.Text = "过滤词库已存在的词条 (初始化中...)";
                // Disabling the box stops it from being toggled again until the Invoke below turns
                // it back on.
                checkbox.Enabled = false;

                // 异步初始化词库缓存
                System.Threading.Tasks.Task.Run(() =>
                {
                    InitializeDictionaryCache();

                    // 在主线程恢复界面更新
                    this.Invoke((Action)(() =>
                    {
                        checkbox.Text = "过滤词库已存在的词条";
                        checkbox.Enabled = true;
                        // The recount runs here, after the set is ready, instead of before the
                        // early return below. Counting earlier would have blocked the UI thread on
                        // the lock.
                        UpdateFilteredTerms();

                        // 更新词库状态显示
                        if (lblDictStatus != null)
                        {
                            lblDictStatus.Text = GetDictionaryStatus();
                        }
                    }));
                });
                // Returns without a recount, so the label shows the old count until the background
                // callback runs.
                return;
            }
            else
            {
                // 词库已初始化，直接更新（应该很快）
                UpdateFilteredTerms();
                return;
            }
        }

        // 禁用选项时直接更新
        UpdateFilteredTerms();
    }

    /// <summary>
    /// 更新过滤后的词条数量显示
    /// </summary>
    private void UpdateFilteredTerms()
    {
        // Each term is counted under the first rule it matches, so the category totals never count
        // a term twice. For example, "A" with both the length rule and the single-letter rule
        // checked counts only as blank/short.
        filteredTerms = new List<string>();
        int singleLetterFilteredCount = 0;
        int doubleLetterFilteredCount = 0;
        int pureNumberFilteredCount = 0;
        int pureSymbolFilteredCount = 0;
        int symbolNumberComboFilteredCount = 0;
        int emptyFilteredCount = 0;
        int shortTermsFilteredCount = 0;
        int existingInDictFilteredCount = 0;
        int chineseFilteredCount = 0;  // 中文词条过滤计数

        // 逐个词条检查是否需要过滤
        foreach (string term in originalTerms)
        {
            bool shouldFilter = false;
            // The length checks and the predicates use the trimmed text, but a term that is kept
            // goes into the result unchanged. For example, " Box " is tested as "Box" and kept as
            // " Box ".
            string trimmed = term?.Trim() ?? "";

            // 空白和极短词条 (长度 ≤ 1)
            if (string.IsNullOrWhiteSpace(term))
            {
                emptyFilteredCount++;
                shouldFilter = true;
            }
            else if (chkFilterEmpty.Checked && trimmed.Length <= 1)
            {
                emptyFilteredCount++;
                shouldFilter = true;
            }
            // 2字符词条
            else if (chkFilterShortTerms.Checked && trimmed.Length == 2)
            {
                shortTermsFilteredCount++;
                shouldFilter = true;
            }
            // 单字母
            else if (chkFilterSingleLetter.Checked && IsSingleLetter(trimmed))
            {
                singleLetterFilteredCount++;
                shouldFilter = true;
            }
            // 双重字母
            else if (chkFilterDoubleLetter.Checked && IsDoubleLetter(trimmed))
            {
                doubleLetterFilteredCount++;
                shouldFilter = true;
            }
            // 纯数字
            else if (chkFilterPureNumber.Checked && IsPureNumber(trimmed))
            {
                pureNumberFilteredCount++;
                shouldFilter = true;
            }
            // 纯符号
            else if (chkFilterPureSymbol.Checked && IsPureSymbol(trimmed))
            {
                pureSymbolFilteredCount++;
                shouldFilter = true;
            }
            // 纯符号和数字组合
            else if (chkFilterSymbolNumberCombo.Checked && IsSymbolNumberCombo(trimmed))
            {
                symbolNumberComboFilteredCount++;
                shouldFilter = true;
            }
            // 已存在词库
            else if ((isAdmin ? chkFilterExistingInDict.Checked : true) && IsExistingInDict(trimmed))
            {
                existingInDictFilteredCount++;
                shouldFilter = true;
            }
            // 包含中文字符
            else if (chkFilterChinese.Checked && ContainsChinese(trimmed))
            {
                chineseFilteredCount++;
                shouldFilter = true;
            }
            // 任意情况存在过滤：过滤掉含有回车换行的多行文本
            else if (IsMultiline(trimmed))
            {
                shouldFilter = true;
            }

            // 如果不需要过滤，添加到结果列表
            if (!shouldFilter)
            {
                filteredTerms.Add(term);
            }
        }

        // 构建过滤统计信息
        List<string> filteredStats = new List<string>();
        if (singleLetterFilteredCount > 0)
            filteredStats.Add($"单字母:{singleLetterFilteredCount}");
        if (doubleLetterFilteredCount > 0)
            filteredStats.Add($"双重字母:{doubleLetterFilteredCount}");
        if (pureNumberFilteredCount > 0)
            filteredStats.Add($"纯数字:{pureNumberFilteredCount}");
        if (pureSymbolFilteredCount > 0)
            filteredStats.Add($"纯符号:{pureSymbolFilteredCount}");
        if (symbolNumberComboFilteredCount > 0)
            filteredStats.Add($"符号数字组合:{symbolNumberComboFilteredCount}");
        if (emptyFilteredCount > 0)
            filteredStats.Add($"空白/短:{emptyFilteredCount}");
        if (shortTermsFilteredCount > 0)
            filteredStats.Add($"2字符:{shortTermsFilteredCount}");
        if (existingInDictFilteredCount > 0)
            filteredStats.Add($"词库已有:{existingInDictFilteredCount}");
        if (chineseFilteredCount > 0)
            filteredStats.Add($"含中文:{chineseFilteredCount}");

        // 更新过滤后数量标签
        int filterCount = originalTerms.Count - filteredTerms.Count;
        string filterInfo = filteredStats.Count > 0 ? $" (已过滤: {string.Join(", ", filteredStats)})" : "";
        lblFilteredCount.Text = $"过滤后数量: {filteredTerms.Count} (过滤掉: {filterCount}){filterInfo}";
    }

    /// <summary>
    /// 获取词库状态信息
    /// </summary>
    private string GetDictionaryStatus()
    {
        try
        {
            // Reads the flag without the lock. Called during layout, this usually reports
            // "initializing" until the background task's Invoke replaces the text.
            if (!dictionaryCacheInitialized)
            {
                return "词库状态: 正在初始化...";
            }

            // An empty set here means either no dictionary was found or the build failed, because
            // both cases still set the ready flag.
            if (dictionaryCache != null && dictionaryCache.Count > 0)
            {
                return $"词库状态: 已缓存 {dictionaryCache.Count} 条词库记录 ✓";
            }
            else
            {
                return "词库状态: 未检测到词库，无法过滤已存在词条";
            }
        }
        catch (Exception ex)
        {
            return $"词库状态: 检查失败 - {ex.Message}";
        }
    }

    /// <summary>
    /// 判断词条是否应该被过滤
    /// </summary>
    private bool ShouldFilterTerm(string term)
    {
        // Applies the same rule order as UpdateFilteredTerms but counts nothing. The dictionary
        // rule here depends only on chkFilterExistingInDict, which for non-admins is hidden and
        // stays checked.
        if (string.IsNullOrWhiteSpace(term))
            return true;

        string trimmed = term.Trim();

        // 空白和极短词条 (长度 ≤ 1)
        if (chkFilterEmpty.Checked && trimmed.Length <= 1)
            return true;

        // 2字符词条
        if (chkFilterShortTerms.Checked && trimmed.Length == 2)
            return true;

        // 过滤单字母
        if (chkFilterSingleLetter.Checked && IsSingleLetter(trimmed))
            return true;

        // 过滤双重字母
        if (chkFilterDoubleLetter.Checked && IsDoubleLetter(trimmed))
            return true;

        // 过滤纯数字
        if (chkFilterPureNumber.Checked && IsPureNumber(trimmed))
            return true;

        // 过滤纯符号
        if (chkFilterPureSymbol.Checked && IsPureSymbol(trimmed))
            return true;

        // 过滤纯符号和数字组合
        if (chkFilterSymbolNumberCombo.Checked && IsSymbolNumberCombo(trimmed))
            return true;

        // 过滤词库已存在 (使用缓存，提升性能)
        if (chkFilterExistingInDict.Checked && IsExistingInDict(trimmed))
            return true;

        // 过滤包含中文字符
        if (chkFilterChinese.Checked && ContainsChinese(trimmed))
            return true;

        // 任意情况存在过滤：过滤掉含有回车换行的多行文本
        if (IsMultiline(trimmed))
            return true;

        return false;
    }

    /// <summary>
    /// 判断是否为单字母
    /// </summary>
    private bool IsSingleLetter(string term)
    {
        // char.IsLetter accepts any Unicode letter, so a single CJK character such as "中" also
        // counts.
        return term.Length == 1 && char.IsLetter(term[0]);
    }

    /// <summary>
    /// 判断是否为双重字母  
    /// </summary>
    private bool IsDoubleLetter(string term)
    {
        // The two characters are compared exactly, so "AA" matches but "Aa" and "A1" do not.
        return term.Length == 2 && char.IsLetter(term[0]) && term[0] == term[1];
    }

    /// <summary>
    /// 判断是否为纯数字
    /// </summary>
    private bool IsPureNumber(string term)
    {
        // Infinity、NaN 等单词也能解析为 double，但不是数字
        return (double.TryParse(term, out double number) && !double.IsNaN(number) && !double.IsInfinity(number)) || int.TryParse(term, out _);
    }

    /// <summary>
    /// 判断是否为纯符号
    /// </summary>
    private bool IsPureSymbol(string term)
    {
        // A term with no characters would pass, because All is true for an empty sequence. Blank
        // terms are removed earlier in the rule order, so this case does not arise there.
        return term.All(c => !char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c));
    }

    /// <summary>
    /// 判断是否为纯符号和数字组合
    /// </summary>
    private bool IsSymbolNumberCombo(string term)
    {
        // Accepts only terms made of digits and non-letter, non-space characters, with at least
        // one of each.
        if (string.IsNullOrWhiteSpace(term))
            return false;

        // 排除已经被其他条件过滤的情况
        if (IsPureNumber(term) || IsPureSymbol(term))
            return false;

        // 检查是否包含数字和符号的组合
        bool hasDigit = false;
        // For example, "3.5%" does not parse as a number and is not all symbols. Its characters
        // set both flags, so it matches. "+1" parses as a number, so it is rejected by the check
        // above.
        bool hasSymbol = false;

        foreach (char c in term)
        {
            // Letters end the scan at once, so "v2.0" is not a match.
            if (char.IsLetter(c) || char.IsWhiteSpace(c))
                return false; // 包含字母或空白就不是符号数字组合
            else if (char.IsDigit(c))
                hasDigit = true;
            else
                hasSymbol = true;
        }

        // 必须同时包含数字和符号
        return hasDigit && hasSymbol;
    }

    /// <summary>
    /// 判断是否包含中文字符
    /// </summary>
    private bool ContainsChinese(string term)
    {
        // Besides CJK ideographs, the ranges include CJK punctuation and the full-width forms
        // block. A term holding only a full-width comma or full-width digits therefore counts as
        // containing Chinese.
        if (string.IsNullOrEmpty(term))
            return false;

        // 判断是否包含中文字符
        foreach (char c in term)
        {
            // CJK统一汉字（一般汉字）
            if ((c >= 0x4e00 && c <= 0x9fff) ||
                // CJK扩展A：
                (c >= 0x3400 && c <= 0x4dbf) ||
                // CJK符号和标点：
                (c >= 0x3000 && c <= 0x303f) ||
                // 全角ASCII、全角中英文标点、半宽片假名、半宽平假名、半宽韩文字母：
                (c >= 0xff00 && c <= 0xffef))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 判断是否为多行文本（含回车/换行）
    /// </summary>
    private bool IsMultiline(string term)
    {
        // Callers pass trimmed text, so a single trailing newline is not enough to match.
        if (string.IsNullOrEmpty(term))
            return false;

        // 检查是否包含回车换行
        return term.Contains('\n') || term.Contains('\r');
    }

    /// <summary>
    /// 初始化词库缓存（优化性能）
    /// </summary>
    private void InitializeDictionaryCache()
    {
        // This lock statement covers the whole try block, so the flag test, the set build and both
        // writes of the flag happen while the lock is held.
        lock (dictionaryCacheLock)
        try
        {
            // A second caller that waited on the lock sees the flag set by the first caller and
            // returns without rebuilding the set.
            if (dictionaryCacheInitialized)
                return;

            // Ignores case, so "box" in a term matches a dictionary key "Box".
            dictionaryCache = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 从加密词库管理器获取当前词库（使用缓存版本）
            var currentDictionary = GHChinese.EncryptedDictionaryManager.Instance?.GetCurrentDictionary();

            // If no dictionary instance exists, or it is empty, the set stays empty. The flag is
            // still set, so there is no later retry and the dictionary rule then matches nothing.
            if (currentDictionary != null && currentDictionary.Count > 0)
            {
                // 将词库中所有的英文词条添加到缓存中
                foreach (var kvp in currentDictionary)
                {
                    string englishTerm = kvp.Key;
                    if (!string.IsNullOrWhiteSpace(englishTerm))
                    {
                        // Keys are trimmed before they are stored, matching the trimmed terms that
                        // are looked up later.
                        dictionaryCache.Add(englishTerm.Trim());
                    }
                }
            }

            // The flag is set last, so a thread that reads the flag without the lock and sees true
            // also finds a finished set.
            dictionaryCacheInitialized = true;
        }
        catch (Exception)
        {
            // 初始化失败时创建空的缓存
            dictionaryCache = new HashSet<string>();
            // On failure the flag is still set, so the build is not tried again. The replacement
            // set uses the default comparer, but it is empty, so no lookups succeed.
            dictionaryCacheInitialized = true;
        }
    }

    /// <summary>
    /// 判断词条是否已存在于词库中（使用HashSet缓存优化性能）
    /// </summary>
    private bool IsExistingInDict(string term)
    {
        try
        {
            // 确保缓存已初始化
            if (!dictionaryCacheInitialized)
            {
                // Can run on the UI thread. If the background build holds the lock at that moment,
                // this call waits until that build finishes.
                InitializeDictionaryCache();
            }

            // 使用HashSet进行快速查找
            if (dictionaryCache == null || dictionaryCache.Count == 0)
                return false;

            string trimmedTerm = term?.Trim() ?? "";
            return dictionaryCache.Contains(trimmedTerm);
        }
        catch (Exception)
        {
            // Any lookup failure keeps the term instead of removing it.
            return false;
        }
    }

    /// <summary>
    /// 获取筛选后的词条列表
    /// </summary>
    public List<string> GetFilteredTerms()
    {
        // Returns the list built by the last recount. It holds the caller's original, untrimmed
        // strings in their original order.
        return filteredTerms;
    }

    #region 调试和测试方法

    /// <summary>
    /// 写入日志
    /// </summary>
    private static void WriteLog(string message)
    {
        // Sends debug messages to the shared logger used by the Test methods below.
        GHChinese.Logger.Log(message);
    }

    /// <summary>
    /// 测试RibbonLayoutPatch补丁状态
    /// </summary>
    public static void TestRibbonPatchStatus()
    {
        try
        {
            GHChinese.Patches.RibbonLayoutPatch.CheckPatchStatus();
        }
        catch (Exception ex)
        {
            // Failures here are only shown in the message box; they are not written to the log,
            // unlike the two methods below.
            MessageBox.Show($"检查补丁状态失败: {ex.Message}", "错误");
        }
    }

    /// <summary>
    /// 手动触发RibbonLayoutPatch翻译（用于测试）
    /// </summary>
    public static void TestRibbonPatchTrigger()
    {
        try
        {
            WriteLog("用户手动执行RibbonLayoutPatch翻译");
            // The action is logged before the call, so the log shows the attempt even if the call
            // throws.
            GHChinese.Patches.RibbonLayoutPatch.ExecuteRibbonTranslation();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"手动执行翻译失败: {ex.Message}", "错误");
            WriteLog($"RibbonLayoutPatch执行失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 重新初始化RibbonLayoutPatch（用于测试）
    /// </summary>
    public static void TestRibbonPatchInit()
    {
        try
        {
            WriteLog("用户重新初始化RibbonLayoutPatch");
            // Same pattern as the trigger method above: log the attempt, then on failure show the
            // message and log it too.
            GHChinese.Patches.RibbonLayoutPatch.InitializeRibbonPatch();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"重新初始化失败: {ex.Message}", "错误");
            WriteLog($"RibbonLayoutPatch重新初始化失败: {ex.Message}");
        }
    }

    #endregion
}
