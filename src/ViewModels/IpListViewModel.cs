/*
 * Backs the whitelist or blacklist page: it takes a snapshot of one list from the store and
 * narrows it by a debounced search text and a source filter. It then slices the result into pages
 * of PageSize records for binding. The add, delete, clear and import commands change the store
 * through `_listType` and then reload the snapshot; export writes the list to a file without
 * reloading. Store change events for this list, and on the whitelist page collector events, are
 * routed through `UiThread.Post` to reload or refresh. Dispose detaches those same handlers and
 * stops the search timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BastionFirewall.Helpers;
using BastionFirewall.Models;
using BastionFirewall.Services;
using BastionFirewall.Views;

namespace BastionFirewall.ViewModels
{
    /// <summary>白名单 / 黑名单页：搜索 + 来源筛选 + 分页。</summary>
    public sealed class IpListViewModel : ObservableObject, IPageViewModel, IDisposable
    {
        /// <summary>
        /// Records per page; the page count is a rounded-up division, so 250 matching records give
        /// (250 + 99) / 100 = 3 pages, and 0 records still give 1 page because of the Math.Max in
        /// RebuildFiltered.
        /// </summary>
        public const int PageSize = 100;

        private readonly AppServices _services;
        /// <summary>
        /// Passed to every store call and compared with IpListChangedEventArgs.ListType, so events
        /// for the other list are ignored.
        /// </summary>
        private readonly uint _listType;     // 0 黑名单 / 1 白名单
        /// <summary>
        /// Debounces typing: each text change restarts it, so filtering runs once, 300 ms after the
        /// last keystroke, instead of on every character.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _searchTimer;
        private bool _disposed;

        /// <summary>
        /// `_all` holds the full snapshot from the store, `_filtered` the search and source subset
        /// of it, and `PageItems` the current slice of `_filtered`; each is rebuilt from the one
        /// before.
        /// </summary>
        private IpRecord[] _all = Array.Empty<IpRecord>();
        private List<IpRecord> _filtered = new List<IpRecord>();
        /// <summary>当前选中项（用于删除），由 View 同步。</summary>
        public List<IpRecord> SelectedItems { get; set; } = new List<IpRecord>();

        public IpListViewModel(AppServices services, bool isWhitelist)
        {
            _services = services;
            IsWhitelist = isWhitelist;
            _listType = isWhitelist ? 1u : 0u;

            // A DispatcherTimer raises Tick on the dispatcher of the thread that created it, so
            // RebuildFiltered runs on that thread without extra marshalling.
            _searchTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            _searchTimer.Tick += (s, e) =>
            {
                // Stopping first makes the timer fire once per pause; otherwise it would keep
                // rebuilding every 300 ms.
                _searchTimer.Stop();
                RebuildFiltered();
            };

            AddCommand = new RelayCommand(AddIps);
            DeleteSelectedCommand = new RelayCommand(DeleteSelected);
            ClearCommand = new RelayCommand(ClearAll);
            ImportCommand = new RelayCommand(Import);
            ExportCommand = new RelayCommand(Export);
            // These can-execute checks are re-evaluated when InvalidateCommands asks WPF to
            // requery, which happens whenever the page or the page count changes.
            PrevPageCommand = new RelayCommand(PrevPage, () => CurrentPage > 1);
            NextPageCommand = new RelayCommand(NextPage, () => CurrentPage < TotalPages);
            GoToPageCommand = new RelayCommand(GoToPage);
            RefreshCommand = new RelayCommand(ReloadFromStore);
            OpenCollectorCommand = new RelayCommand(() => DialogService.ShowCollector());

            // The store and the collector hold references to these handlers, so they must be
            // removed in Dispose or this view model stays reachable after its page is gone.
            _services.Store.IpListChanged += OnIpListChanged;
            if (isWhitelist)
            {
                // Only the whitelist page subscribes to collector events, and Dispose unsubscribes
                // under the same condition.
                _services.Collector.StatusChanged += OnCollectorChanged;
                _services.Collector.IpCollected += OnCollectorChangedIp;
            }

            // The initial load fills `_all`, `_filtered` and `PageItems` before the view binds,
            // and RefreshCollectorStatus sets the badge on the whitelist page.
            ReloadFromStore();
            RefreshCollectorStatus();
        }

        /// <summary>true=白名单 false=黑名单。</summary>
        public bool IsWhitelist { get; }
        /// <summary>true=黑名单。</summary>
        public bool IsBlacklist => !IsWhitelist;

        public RelayCommand AddCommand { get; }
        public RelayCommand DeleteSelectedCommand { get; }
        public RelayCommand ClearCommand { get; }
        public RelayCommand ImportCommand { get; }
        public RelayCommand ExportCommand { get; }
        public RelayCommand PrevPageCommand { get; }
        public RelayCommand NextPageCommand { get; }
        public RelayCommand GoToPageCommand { get; }
        public RelayCommand RefreshCommand { get; }
        public RelayCommand OpenCollectorCommand { get; }

        public string ListName => IsWhitelist ? "白名单" : "黑名单";
        public string AddButtonText => IsWhitelist ? "添加白名单 IP" : "添加黑名单 IP";
        public string SearchPlaceholder => "搜索 IP 或来源…";
        public string InfoText => IsWhitelist
            ? "白名单 IP 不受任何策略限制，可访问本机所有端口。可使用「HTTP 白名单采集」让访客打开网页后自动加入。"
            : "黑名单 IP 禁止访问任何端口（放行端口也禁止），由手动添加或安全策略自动拉黑产生。";

        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set
            {
                // SetProperty returns true only when the value actually changed, so retyping the
                // same text does not restart the debounce.
                if (SetProperty(ref _searchText, value))
                {
                    _searchTimer.Stop();
                    _searchTimer.Start();
                }
            }
        }

        // --- 来源筛选（默认 all）---
        private string _sourceFilter = "all";
        public string SourceFilter
        {
            get => _sourceFilter;
            // Private setter; the page changes the filter only through the IsSource* radio-button
            // properties, and unlike search text it rebuilds immediately.
            private set
            {
                if (SetProperty(ref _sourceFilter, value))
                {
                    RaiseSourceFilterState();
                    RebuildFiltered();
                }
            }
        }
        /// <summary>
        /// The setters ignore false because the radio button being unchecked must not change the
        /// filter; only the newly checked button sets SourceFilter.
        /// </summary>
        public bool IsSourceAll { get => _sourceFilter == "all"; set { if (value) SourceFilter = "all"; } }
        public bool IsSourceAuto { get => _sourceFilter == "auto"; set { if (value) SourceFilter = "auto"; } }
        public bool IsSourceManual { get => _sourceFilter == "manual"; set { if (value) SourceFilter = "manual"; } }
        public bool IsSourceHttp { get => _sourceFilter == "http"; set { if (value) SourceFilter = "http"; } }
        public bool IsSourceImport { get => _sourceFilter == "import"; set { if (value) SourceFilter = "import"; } }

        /// <summary>黑名单页显示「自动拉黑」筛选项。</summary>
        public bool ShowSourceAuto => IsBlacklist;
        /// <summary>白名单页显示「HTTP 采集」筛选项。</summary>
        public bool ShowSourceHttp => IsWhitelist;

        /// <summary>白/黑名单页各自独立的 RadioButton 分组名（来源筛选）。</summary>
        public string SourceFilterGroupName => IsWhitelist ? "IpSourceFilterWhite" : "IpSourceFilterBlack";

        /// <summary>切换来源筛选后通知 5 个 IsSource* RadioButton 同步自身选中状态。</summary>
        private void RaiseSourceFilterState()
        {
            OnPropertyChanged(nameof(IsSourceAll));
            OnPropertyChanged(nameof(IsSourceAuto));
            OnPropertyChanged(nameof(IsSourceManual));
            OnPropertyChanged(nameof(IsSourceHttp));
            OnPropertyChanged(nameof(IsSourceImport));
        }

        // --- 分页 ---
        public IReadOnlyList<IpRecord> PageItems
        {
            get => _pageItems;
            // HasItems and IsEmpty derive from `_pageItems`, so they are raised here every time
            // the slice is replaced.
            private set { _pageItems = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasItems)); OnPropertyChanged(nameof(IsEmpty)); }
        }
        private IReadOnlyList<IpRecord> _pageItems = Array.Empty<IpRecord>();

        public bool HasItems => _pageItems != null && _pageItems.Count > 0;
        public bool IsEmpty => !HasItems;

        public string EmptyText
        {
            get
            {
                // With no search text and the "all" filter, an empty result means the list itself
                // is empty, so a guidance message is shown instead of "no match".
                if (string.IsNullOrWhiteSpace(_searchText) && _sourceFilter == "all")
                {
                    return IsWhitelist
                        ? "白名单为空，点击「添加IP」或使用「HTTP白名单采集」自动收集访客 IP"
                        : "黑名单为空，系统会根据安全策略自动拉黑非法 IP";
                }
                return "没有匹配的 IP";
            }
        }

        private int _currentPage = 1;
        public int CurrentPage
        {
            get => _currentPage;
            // Raises the page text and the prev/next flags and requeries the commands only when
            // the page number really changes.
            private set { if (SetProperty(ref _currentPage, value)) { OnPropertyChanged(nameof(PageInfoText)); OnPropertyChanged(nameof(CanGoPrev)); OnPropertyChanged(nameof(CanGoNext)); InvalidateCommands(); } }
        }
        private int _totalPages = 1;
        public int TotalPages
        {
            get => _totalPages;
            private set { if (SetProperty(ref _totalPages, value)) { OnPropertyChanged(nameof(PageInfoText)); OnPropertyChanged(nameof(CanGoNext)); InvalidateCommands(); } }
        }
        public int FilteredCount => _filtered.Count;
        public string TotalCountText => _all.Length.ToString("N0") + " 个 IP";
        public string PageInfoText => $"共 {FilteredCount:N0} 个IP / 第 {CurrentPage}/{TotalPages} 页";
        public bool CanGoPrev => CurrentPage > 1;
        public bool CanGoNext => CurrentPage < TotalPages;
        private string _jumpText = string.Empty;
        public string JumpText { get => _jumpText; set => SetProperty(ref _jumpText, value); }

        /// <summary>HTTP 采集状态提示（白名单页）。</summary>
        private string _collectorStatusText = "采集未启用";
        public string CollectorStatusText { get => _collectorStatusText; private set => SetProperty(ref _collectorStatusText, value); }
        /// <summary>running / stopped，用于页面徽标。</summary>
        private string _collectorStatusKind = "stopped";
        public string CollectorStatusKind { get => _collectorStatusKind; private set => SetProperty(ref _collectorStatusKind, value); }

        public void OnNavigatedTo()
        {
            // 切到本页时从存储重新加载，确保展示的是最新数据。
            // 筛选条件（搜索词 / 来源）保留用户当前选择，不在此复位。
            ReloadFromStore();
            RefreshCollectorStatus();
        }

        private void ReloadFromStore()
        {
            try
            {
                // On failure the exception is logged and the previous `_all` and page stay in
                // place.
                _all = IsWhitelist ? _services.Store.SnapshotWhitelist() : _services.Store.SnapshotBlacklist();
                OnPropertyChanged(nameof(TotalCountText));
                RebuildFiltered();
            }
            catch (Exception ex)
            {
                LogFile.Write("刷新 IP 列表失败: " + ex.Message);
            }
        }

        private void RebuildFiltered()
        {
            IEnumerable<IpRecord> q = _all;
            string search = (_searchText ?? string.Empty).Trim();
            if (search.Length > 0)
            {
                q = q.Where(r => r.Ip.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                 r.SourceText.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            // "auto" filters on the IsAutoBlacklisted flag while the others compare Source codes;
            // "all" or any other value leaves the query unfiltered.
            switch (_sourceFilter)
            {
                case "auto": q = q.Where(r => r.IsAutoBlacklisted); break;
                case "manual": q = q.Where(r => r.Source == 0u); break;
                case "http": q = q.Where(r => r.Source == 1u); break;
                case "import": q = q.Where(r => r.Source == 6u); break;
            }
            _filtered = q.ToList();

            // The current page is clamped into range by writing the field directly, for example
            // page 5 with 120 matches becomes page 2, and ApplyPage then raises all the
            // notifications at once.
            int total = Math.Max(1, (_filtered.Count + PageSize - 1) / PageSize);
            if (_currentPage > total) _currentPage = total;
            if (_currentPage < 1) _currentPage = 1;
            TotalPages = total;
            ApplyPage();
        }

        private void ApplyPage()
        {
            // For page 3, skip = 200, so the slice is records 200–299 of `_filtered`, or fewer on
            // the last page.
            int skip = (_currentPage - 1) * PageSize;
            PageItems = _filtered.Skip(skip).Take(PageSize).ToList();
            OnPropertyChanged(nameof(CurrentPage));
            OnPropertyChanged(nameof(TotalPages));
            OnPropertyChanged(nameof(FilteredCount));
            OnPropertyChanged(nameof(PageInfoText));
            OnPropertyChanged(nameof(TotalCountText));
            OnPropertyChanged(nameof(CanGoPrev));
            OnPropertyChanged(nameof(CanGoNext));
            OnPropertyChanged(nameof(EmptyText));
            InvalidateCommands();
        }

        // ------------------------------------------------------------------
        // 操作
        // ------------------------------------------------------------------
        private void AddIps()
        {
            string title = IsWhitelist ? "添加白名单 IP" : "添加黑名单 IP";
            string message = "每行一个 IP，支持多行批量粘贴（也支持「IP 备注」）。\n重复 IP 与无效 IP 会自动忽略。";
            string hint = IsWhitelist ? "例如：\n192.168.0.10\n10.0.0.1" : "例如：\n203.0.113.7";
            // A null return means the dialog was cancelled; nothing is sent to the store.
            var text = DialogService.Prompt(title, message, string.Empty, hint, true, 140, "添加");
            if (text == null) return;

            // Splits on CRLF, CR or LF and drops empty lines; each line is passed as-is to the
            // store, which decides what is valid, duplicate or protected.
            var lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            // Source code 0u is the same code the "manual" filter selects.
            IpAddResult res = _services.Store.AddIps(_listType, lines, 0u, null);
            _services.LogOperation("添加" + ListName + "IP", res.Describe(), res.Added > 0 ? "成功" : "无新增");
            if (res.Added > 0)
            {
                ToastService.Success($"已添加 {res.Added} 个 IP 到{ListName}。"
                    + (res.Invalid > 0 ? $"（忽略无效 {res.Invalid} 个）" : string.Empty)
                    + (res.Protected > 0 ? $"（拒绝受保护地址 {res.Protected} 个）" : string.Empty)
                    + (res.RemovedFromOpposite > 0 ? $"（已从{(IsWhitelist ? "黑名单" : "白名单")}移除同名 IP {res.RemovedFromOpposite} 个）" : string.Empty));
            }
            else if (res.Invalid > 0)
            {
                ToastService.Warning("没有有效的 IP。" + string.Join("，", res.InvalidSamples.Take(3)));
            }
            else
            {
                ToastService.Warning("没有新增 IP（可能已存在）。");
            }
            // When nothing was added, the success toast is skipped, so the cross-list removal is
            // reported separately here.
            if (res.RemovedFromOpposite > 0 && res.Added == 0)
            {
                ToastService.Info($"已从{(IsWhitelist ? "黑名单" : "白名单")}移除同名 IP {res.RemovedFromOpposite} 个（黑白名单互斥）。");
            }
            // The protected-address warning is shown in every case, alongside whichever toast was
            // shown above.
            var protectedReject = BuildProtectedRejectText(res);
            if (protectedReject != null) ToastService.Warning(protectedReject);
            ReloadFromStore();
        }

        private void DeleteSelected()
        {
            var selected = SelectedItems;
            if (selected == null || selected.Count == 0)
            {
                ToastService.Warning("请先在列表中选择要删除的 IP。");
                return;
            }
            // The preview lists at most 6 IPs, for example 9 selected gives six IPs followed by "
            // 等 9 个".
            List<string> ips = selected.Select(r => r.Ip).ToList();
            string preview = string.Join("，", ips.Take(6)) + (ips.Count > 6 ? $" 等 {ips.Count} 个" : string.Empty);
            if (!DialogService.Confirm("删除" + ListName + " IP", "确定从" + ListName + "中删除以下 IP 吗？\n\n" + preview, "删除", true, "取消"))
                return;
            // The count is whatever the store reports as removed, which can be less than the
            // selection size.
            int removed = _services.Store.RemoveIps(_listType, selected);
            _services.LogOperation("删除" + ListName + "IP", preview, "已删除 " + removed + " 个");
            ToastService.Success($"已删除 {removed} 个 IP。");
            ReloadFromStore();
        }

        private void ClearAll()
        {
            // The count in the prompt comes from the current snapshot, not from a fresh query of
            // the store.
            if (!DialogService.Confirm("清空" + ListName, "确定清空" + ListName + "的全部 " + _all.Length.ToString("N0") + " 个 IP 吗？此操作不可恢复。", "清空" + ListName, true, "取消"))
                return;
            // The count is captured before clearing so the log and toast show how many IPs were
            // removed.
            int n = _all.Length;
            _services.Store.ClearList(_listType);
            _services.LogOperation("清空" + ListName, ListName + " " + n + " 个 IP", "已清空");
            ToastService.Success("已清空" + ListName + $"（{n} 个 IP）。");
            ReloadFromStore();
        }

        private void Import()
        {
            // An empty or null path means the dialog was cancelled.
            string path = DialogService.OpenFile("导入" + ListName, "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*");
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                IpAddResult res = _services.Store.ImportList(_listType, path);
                _services.LogOperation("导入" + ListName, System.IO.Path.GetFileName(path), res.Describe());
                ToastService.Success("导入完成：" + res.Describe() + "。");
                var protectedReject = BuildProtectedRejectText(res);
                if (protectedReject != null) ToastService.Warning(protectedReject);
                ReloadFromStore();
            }
            catch (Exception ex)
            {
                // Any exception from reading or importing the file is shown as an error toast, and
                // the list is not reloaded.
                ToastService.Error("导入失败：" + ex.Message);
            }
        }

        /// <summary>把"有 N 个地址被系统保护拒绝"折成一行简短提示；没有被拒绝返回 null 让调用方跳过。</summary>
        private static string BuildProtectedRejectText(IpAddResult result)
        {
            // A null result or no protected rejections yields null, which callers use to skip the
            // warning.
            if (result == null || result.Protected <= 0) return null;
            string samples = string.Join(" / ", result.ProtectedSamples.Take(5));
            // The " 等 N 个" suffix is appended when the reported count exceeds the number of
            // collected samples, for example Protected = 12 with 5 samples.
            string more = result.Protected > result.ProtectedSamples.Count ? $" 等 {result.Protected} 个" : string.Empty;
            return $"禁止加入黑名单：{samples}{more} 是本机 / 网关 / DNS / 回环地址（系统保护，永不拦截）。";
        }

        private void Export()
        {
            string suggestedName = IsWhitelist ? "whitelist.txt" : "blacklist.txt";
            string path = DialogService.SaveFile("导出" + ListName, "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*", suggestedName);
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                _services.Store.ExportList(_listType, path);
                // The logged and displayed count is the size of the snapshot in `_all`, not a
                // count returned by the export.
                _services.LogOperation("导出" + ListName, System.IO.Path.GetFileName(path), "导出 " + _all.Length + " 个 IP");
                ToastService.Success($"已导出 {_all.Length} 个 IP 到 {System.IO.Path.GetFileName(path)}。");
            }
            catch (Exception ex)
            {
                ToastService.Error("导出失败：" + ex.Message);
            }
        }

        private void PrevPage()
        {
            if (CurrentPage <= 1) return;
            // The setter raises the page notifications; ApplyPage then replaces the visible slice.
            CurrentPage--;
            ApplyPage();
        }
        private void NextPage()
        {
            if (CurrentPage >= TotalPages) return;
            CurrentPage++;
            ApplyPage();
        }
        private void GoToPage()
        {
            // Non-numeric input keeps JumpText so the user can correct it; numbers are clamped, so
            // "0" goes to page 1 and "999" with 3 pages goes to page 3.
            if (!int.TryParse((JumpText ?? string.Empty).Trim(), out int p))
            {
                ToastService.Warning("请输入要跳转的页码。");
                return;
            }
            if (p < 1) p = 1;
            if (p > TotalPages) p = TotalPages;
            CurrentPage = p;
            ApplyPage();
            // The jump box is cleared only after a successful jump.
            JumpText = string.Empty;
        }

        // ------------------------------------------------------------------
        // 采集状态（白名单页）
        // ------------------------------------------------------------------
        private void RefreshCollectorStatus()
        {
            // The blacklist page has no collector status, so its text and kind keep their initial
            // "stopped" values.
            if (!IsWhitelist) return;
            var c = _services.Collector;
            if (c.IsRunning)
            {
                CollectorStatusKind = "running";
                CollectorStatusText = $"HTTP 采集运行中 · 端口 {c.Port} · 已采集 {c.TotalAccepted} 个（重复/已在白名单 {c.TotalDuplicates} 个）";
            }
            else
            {
                CollectorStatusKind = "stopped";
                CollectorStatusText = "HTTP 采集未启用";
            }
        }

        /// <summary>
        /// Both collector events only re-read the collector's running state, port and counters,
        /// through UiThread.Post before bound properties are touched.
        /// </summary>
        private void OnCollectorChanged() => UiThread.Post(RefreshCollectorStatus);
        private void OnCollectorChangedIp(string ip) => UiThread.Post(RefreshCollectorStatus);

        private void OnIpListChanged(object sender, IpListChangedEventArgs e)
        {
            // The store raises one event type for both lists, so changes to the other list are
            // dropped here.
            if (e.ListType != _listType) return;
            UiThread.Post(ReloadFromStore);
        }

        private void InvalidateCommands()
        {
            // Makes WPF re-evaluate every command's can-execute, including PrevPageCommand and
            // NextPageCommand.
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }

        public void Dispose()
        {
            // Repeated Dispose calls are no-ops, so handlers are never detached twice.
            if (_disposed) return;
            _disposed = true;
            _searchTimer.Stop();
            _services.Store.IpListChanged -= OnIpListChanged;
            if (IsWhitelist)
            {
                _services.Collector.StatusChanged -= OnCollectorChanged;
                _services.Collector.IpCollected -= OnCollectorChangedIp;
            }
        }
    }
}
