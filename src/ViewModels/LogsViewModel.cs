/*
 * Backs the logs page, which shows either intercepted-connection records or operation records,
 * depending on which tab is active. Every tab switch, filter change, debounced search edit,
 * navigation, clear or new operation entry ends in RefreshActive. RefreshActive rebuilds only the
 * active list. It takes a fresh snapshot from the log service, then filters it and reverses it.
 * The block list is further collapsed to one row per IP. Export reruns the same filtering without
 * the display caps and writes the result to a user-chosen file. The view model subscribes to
 * OperationAppended on construction and must be disposed to unsubscribe.
 */
using System.Text;
using System.Windows.Threading;

using BastionFirewall.Helpers;
using BastionFirewall.Models;
using BastionFirewall.Services;
using BastionFirewall.Views;

namespace BastionFirewall.ViewModels;

public sealed class LogsViewModel : ObservableObject, IPageViewModel, IDisposable
{
    /// <summary>
    /// Caps on rows put into the bound lists. Export ignores both caps and writes every filtered
    /// record.
    /// </summary>
    private const int BlockDisplayLimit = 100;
    private const int OperationDisplayLimit = 500;

    private readonly AppServices _services;
    /// <summary>
    /// Debounces typing in the search box so each keystroke does not refilter the whole snapshot.
    /// </summary>
    private readonly DispatcherTimer _searchTimer;
    private bool _disposed;

    private bool _isBlockTab = true;
    /// <summary>
    /// Holds one of the keys matched by the IsType* properties. Any other value means no type
    /// filtering.
    /// </summary>
    private string _typeFilter = "all";
    private string _timeFilter = "all";
    private string _searchText = string.Empty;
    private IReadOnlyList<BlockRecord> _blocksView = Array.Empty<BlockRecord>();
    private IReadOnlyList<OperationRecord> _operationsView = Array.Empty<OperationRecord>();
    private string _blockInfoText = string.Empty;
    private string _operationInfoText = string.Empty;

    public LogsViewModel(AppServices services)
    {
        _services = services;
        _searchTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(300)
        };
        // Stopping inside Tick makes the timer fire once per burst of edits instead of every 300
        // ms.
        _searchTimer.Tick += (_, _) =>
        {
            _searchTimer.Stop();
            RefreshActive();
        };

        ExportCsvCommand = new RelayCommand(() => Export(true));
        ExportTxtCommand = new RelayCommand(() => Export(false));
        ClearCommand = new RelayCommand(ClearActive);
        RefreshCommand = new RelayCommand(RefreshActive);

        _services.Logs.OperationAppended += OnOperationAppended;
    }

    public RelayCommand ExportCsvCommand { get; }

    public RelayCommand ExportTxtCommand { get; }

    public RelayCommand ClearCommand { get; }

    public RelayCommand RefreshCommand { get; }

    /// <summary>
    /// Changing tabs rebuilds only the newly active list. The other tab's list keeps its last
    /// contents until it becomes active again.
    /// </summary>
    public bool IsBlockTab
    {
        get => _isBlockTab;
        set
        {
            if (!SetProperty(ref _isBlockTab, value))
            {
                return;
            }

            // SetProperty only notifies IsBlockTab, so every property derived from the tab flag is
            // raised here by hand.
            OnPropertyChanged(nameof(IsOperationTab));
            OnPropertyChanged(nameof(ActiveTitle));
            OnPropertyChanged(nameof(ActiveInfoText));
            RefreshActive();
        }
    }

    public bool IsOperationTab => !_isBlockTab;

    public string ActiveTitle => _isBlockTab ? "拦截日志" : "操作日志";

    public string ActiveInfoText => _isBlockTab ? _blockInfoText : _operationInfoText;

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (!SetProperty(ref _searchText, value))
            {
                return;
            }

            // Stop then Start restarts the 300 ms interval, so the refresh happens 300 ms after
            // the last edit.
            _searchTimer.Stop();
            _searchTimer.Start();
        }
    }

    /// <summary>
    /// Only the type filter changes the block list. GetFilteredOperations never reads it.
    /// </summary>
    public string TypeFilter
    {
        get => _typeFilter;
        private set
        {
            if (!SetProperty(ref _typeFilter, value))
            {
                return;
            }

            RaiseTypeFilterState();
            RefreshActive();
        }
    }

    /// <summary>
    /// These act as a radio group. Setting one to false is ignored, and setting one to true
    /// replaces the whole filter value.
    /// </summary>
    public bool IsTypeAll
    {
        get => _typeFilter == "all";
        set { if (value) TypeFilter = "all"; }
    }

    public bool IsTypeBlock
    {
        get => _typeFilter == "block";
        set { if (value) TypeFilter = "block"; }
    }

    public bool IsTypeHoneypot
    {
        get => _typeFilter == "honeypot";
        set { if (value) TypeFilter = "honeypot"; }
    }

    public bool IsTypeRate
    {
        get => _typeFilter == "rate";
        set { if (value) TypeFilter = "rate"; }
    }

    public bool IsTypeConn
    {
        get => _typeFilter == "conn";
        set { if (value) TypeFilter = "conn"; }
    }

    public bool IsTypeAuto
    {
        get => _typeFilter == "auto";
        set { if (value) TypeFilter = "auto"; }
    }

    /// <summary>
    /// All six are raised because one selection turns true and the previously selected one turns
    /// false.
    /// </summary>
    private void RaiseTypeFilterState()
    {
        OnPropertyChanged(nameof(IsTypeAll));
        OnPropertyChanged(nameof(IsTypeBlock));
        OnPropertyChanged(nameof(IsTypeHoneypot));
        OnPropertyChanged(nameof(IsTypeRate));
        OnPropertyChanged(nameof(IsTypeConn));
        OnPropertyChanged(nameof(IsTypeAuto));
    }

    public string TimeFilter
    {
        get => _timeFilter;
        private set
        {
            if (!SetProperty(ref _timeFilter, value))
            {
                return;
            }

            RaiseTimeFilterState();
            RefreshActive();
        }
    }

    /// <summary>
    /// These follow the same radio-group pattern as the IsType* properties, over the keys
    /// GetTimeCutoff understands.
    /// </summary>
    public bool IsTimeAll
    {
        get => _timeFilter == "all";
        set { if (value) TimeFilter = "all"; }
    }

    public bool IsTimeHour
    {
        get => _timeFilter == "1h";
        set { if (value) TimeFilter = "1h"; }
    }

    public bool IsTimeToday
    {
        get => _timeFilter == "today";
        set { if (value) TimeFilter = "today"; }
    }

    public bool IsTimeWeek
    {
        get => _timeFilter == "7d";
        set { if (value) TimeFilter = "7d"; }
    }

    private void RaiseTimeFilterState()
    {
        OnPropertyChanged(nameof(IsTimeAll));
        OnPropertyChanged(nameof(IsTimeHour));
        OnPropertyChanged(nameof(IsTimeToday));
        OnPropertyChanged(nameof(IsTimeWeek));
    }

    /// <summary>
    /// Each assignment replaces the whole list reference, so the view rebinds rather than tracking
    /// item changes.
    /// </summary>
    public IReadOnlyList<BlockRecord> BlocksView
    {
        get => _blocksView;
        private set
        {
            _blocksView = value;
            OnPropertyChanged(nameof(BlocksView));
            OnPropertyChanged(nameof(HasBlocks));
        }
    }

    public IReadOnlyList<OperationRecord> OperationsView
    {
        get => _operationsView;
        private set
        {
            _operationsView = value;
            OnPropertyChanged(nameof(OperationsView));
            OnPropertyChanged(nameof(HasOperations));
        }
    }

    public bool HasBlocks => _blocksView != null && _blocksView.Count > 0;

    public bool HasOperations => _operationsView != null && _operationsView.Count > 0;

    public void OnNavigatedTo()
    {
        RefreshActive();
    }

    private void RefreshActive()
    {
        if (IsBlockTab)
        {
            RefreshBlocks();
            return;
        }

        RefreshOperations();
    }

    /// <summary>
    /// Collapses the filtered blocks to one row per IP, in case-insensitive order. A null IP is
    /// grouped with the empty string. The first pass counts every occurrence. The second pass keeps
    /// the first record seen for each IP and stamps the total onto its Count. For example, IPs [A,
    /// B, a, C] produce rows A (Count 2), B (1) and C (1).
    /// </summary>
    private void RefreshBlocks()
    {
        try
        {
            List<BlockRecord> filtered = GetFilteredBlocks();
            var countMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (BlockRecord b in filtered)
            {
                string ip = b.Ip ?? string.Empty;
                countMap.TryGetValue(ip, out int current);
                countMap[ip] = current + 1;
            }

            var unique = new List<BlockRecord>(Math.Min(BlockDisplayLimit, filtered.Count));
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (BlockRecord b in filtered)
            {
                string ip = b.Ip ?? string.Empty;
                if (!seen.Add(ip))
                {
                    continue;
                }

                // This writes into the record object that came from the snapshot.
                b.Count = countMap.TryGetValue(ip, out int c) ? c : 1;
                unique.Add(b);
                // The count map already covers all filtered records, so stopping here still leaves
                // correct totals on the kept rows.
                if (unique.Count >= BlockDisplayLimit)
                {
                    break;
                }
            }

            BlocksView = unique;
            _blockInfoText = $"显示最近 {unique.Count:N0} 个 IP"
                + $" / 共 {filtered.Count:N0} 条拦截（按 IP 去重，最多显示 {BlockDisplayLimit} 个 IP，内存上限 1 万条）";
            OnPropertyChanged(nameof(ActiveInfoText));
        }
        catch (Exception ex)
        {
            LogFile.Write("刷新拦截日志失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Filters in this order: type, then time, then search. The snapshot is then reversed, so the
    /// last snapshot entries come first. Both RefreshBlocks and Export rely on this order.
    /// </summary>
    private List<BlockRecord> GetFilteredBlocks()
    {
        IEnumerable<BlockRecord> query = _services.Logs.SnapshotBlocks();

        switch (_typeFilter)
        {
            case "block":
                // The numeric Type codes correspond one-to-one to the filter keys.
                query = query.Where(static b => b.Type == 1);
                break;
            case "honeypot":
                query = query.Where(static b => b.Type == 2);
                break;
            case "rate":
                query = query.Where(static b => b.Type == 3);
                break;
            case "conn":
                query = query.Where(static b => b.Type == 4);
                break;
            case "auto":
                query = query.Where(static b => b.Type == 5);
                break;
        }

        DateTime? cutoff = GetTimeCutoff();
        if (cutoff.HasValue)
        {
            query = query.Where(b => b.Time >= cutoff.Value);
        }

        // The search text is trimmed, so whitespace-only input disables the search filter.
        string search = (_searchText ?? string.Empty).Trim();
        if (search.Length > 0)
        {
            // This is a case-insensitive substring match against the IP, the reason text or the
            // type text.
            query = query.Where(b =>
                (b.Ip ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                || (b.ReasonText ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                || (b.TypeText ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        var list = query.ToList();
        list.Reverse();
        return list;
    }

    private void RefreshOperations()
    {
        try
        {
            List<OperationRecord> filtered = GetFilteredOperations();
            // Because the filtered list is reversed, Take keeps the entries from the end of the
            // snapshot.
            List<OperationRecord> display = filtered.Take(OperationDisplayLimit).ToList();
            OperationsView = display;
            _operationInfoText = $"显示最近 {display.Count:N0} 条 / 共 {filtered.Count:N0} 条";
            OnPropertyChanged(nameof(ActiveInfoText));
        }
        catch (Exception ex)
        {
            LogFile.Write("刷新操作日志失败: " + ex.Message);
        }
    }

    /// <summary>
    /// Applies the same time filter, search rule and reversal as GetFilteredBlocks, but matches the
    /// search against action, target and result.
    /// </summary>
    private List<OperationRecord> GetFilteredOperations()
    {
        IEnumerable<OperationRecord> query = _services.Logs.SnapshotOperations();

        DateTime? cutoff = GetTimeCutoff();
        if (cutoff.HasValue)
        {
            query = query.Where(o => o.Time >= cutoff.Value);
        }

        string search = (_searchText ?? string.Empty).Trim();
        if (search.Length > 0)
        {
            query = query.Where(o =>
                (o.Action ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                || (o.Target ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                || (o.Result ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        var list = query.ToList();
        list.Reverse();
        return list;
    }

    /// <summary>
    /// Cutoffs use local time. "today" means local midnight, while "1h" and "7d" are rolling
    /// windows back from now. For example, at 14:30 the "today" filter keeps records from 00:00
    /// onwards. Unknown keys, including "all", return null and skip time filtering.
    /// </summary>
    private DateTime? GetTimeCutoff()
    {
        DateTime now = DateTime.Now;
        return _timeFilter switch
        {
            "1h" => now.AddHours(-1),
            "today" => now.Date,
            "7d" => now.AddDays(-7),
            _ => null
        };
    }

    private void Export(bool csv)
    {
        // The tab flag is captured once, so the title, file name and content all refer to the same
        // tab.
        bool isBlocks = IsBlockTab;
        string title = "导出" + (isBlocks ? "拦截日志" : "操作日志");
        string filter = csv ? "CSV 文件 (*.csv)|*.csv|所有文件 (*.*)|*.*" : "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*";
        string fileName = (isBlocks ? "blocks" : "operations")
            + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss")
            + (csv ? ".csv" : ".txt");

        string? path = DialogService.SaveFile(title, filter, fileName);
        // A null or blank path means the dialog was cancelled, and nothing is written or logged.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            var sb = new StringBuilder();
            if (isBlocks)
            {
                List<BlockRecord> list = GetFilteredBlocks();
                if (csv)
                {
                    sb.AppendLine("时间,类型,IP,方向,本地端口,远端端口,原因,进程ID,详情");
                }

                foreach (BlockRecord b in list)
                {
                    sb.AppendLine(csv ? b.ToCsvRow() : b.ToTxtRow());
                }
            }
            else
            {
                List<OperationRecord> list = GetFilteredOperations();
                if (csv)
                {
                    sb.AppendLine("时间,操作,对象,结果");
                }

                foreach (OperationRecord o in list)
                {
                    sb.AppendLine(csv ? o.ToCsvRow() : o.ToTxtRow());
                }
            }

            // UTF8Encoding(true) writes a byte-order mark, so CSV files get a BOM and TXT files do
            // not.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(csv));
            // The export is recorded as an operation only after the file write succeeds. Any
            // exception goes to the error toast instead.
            _services.LogOperation(title, Path.GetFileName(path), "导出成功");
            ToastService.Success("日志已导出：" + Path.GetFileName(path));
        }
        catch (Exception ex)
        {
            ToastService.Error("导出失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Clears only the active tab's log, and only after confirmation. It records the clear as an
    /// operation and then rebuilds the now-empty list.
    /// </summary>
    private void ClearActive()
    {
        if (IsBlockTab)
        {
            if (!DialogService.Confirm(
                    "清空拦截日志",
                    "将清空 GUI 内存与 blocks.log 中的拦截日志（不影响驱动内部的事件计数）。\n\n确定清空吗？",
                    "清空",
                    true,
                    "取消"))
            {
                return;
            }

            _services.Logs.ClearBlocks();
            _services.LogOperation("清空拦截日志", "blocks.log", "已清空");
            ToastService.Success("拦截日志已清空。");
        }
        else
        {
            if (!DialogService.Confirm(
                    "清空操作日志",
                    "将清空 GUI 操作日志（operations.log）。\n\n确定清空吗？",
                    "清空",
                    true,
                    "取消"))
            {
                return;
            }

            _services.Logs.ClearOperations();
            _services.LogOperation("清空操作日志", "operations.log", "已清空");
            ToastService.Success("操作日志已清空。");
        }

        RefreshActive();
    }

    /// <summary>
    /// The refresh is queued through UiThread.Post rather than run inline. The tab check runs when
    /// the posted action executes, so entries added while the block tab is showing do not refresh
    /// anything.
    /// </summary>
    private void OnOperationAppended(OperationRecord record)
    {
        UiThread.Post(() =>
        {
            if (!IsOperationTab)
            {
                return;
            }

            RefreshActive();
        });
    }

    /// <summary>
    /// Guarded so a second call does nothing. Unsubscribing removes the log service's reference to
    /// this instance.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _searchTimer.Stop();
        _services.Logs.OperationAppended -= OnOperationAppended;
    }
}
