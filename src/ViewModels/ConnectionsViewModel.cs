/*
 * Shows a manually refreshed snapshot of TCP connections grouped by remote IP, with search,
 * 100-per-page paging, and actions that disconnect, blacklist or whitelist the chosen addresses.
 * RefreshAsync loads a snapshot from the connection service into _all. RebuildFiltered narrows
 * _all by the search text into _filtered and clamps the page number, then ApplyPage slices out the
 * visible page and raises change notifications for every derived property. Typing in the search
 * box is debounced by a 300 ms timer that restarts on each change. Disconnecting always refreshes
 * the snapshot afterwards, blacklisting refreshes only when some connection was closed, and
 * whitelisting never refreshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using BastionFirewall.Helpers;
using BastionFirewall.Models;
using BastionFirewall.Services;
using BastionFirewall.Views;

#pragma warning disable CS1591

namespace BastionFirewall.ViewModels
{
    /// <summary>实时 TCP 连接 ViewModel（按远端 IP 聚合、每页 100 个 IP）。</summary>
    public sealed class ConnectionsViewModel : ObservableObject, IPageViewModel, IDisposable
    {
        /// <summary>
        /// Number of grouped IP records per page, used both in the ceiling division for TotalPages
        /// and in the skip offset of ApplyPage.
        /// </summary>
        public const int PageSize = 100;

        private readonly AppServices _services;
        /// <summary>
        /// Debounce timer for the search box; its tick handler stops it, so one pause in typing
        /// causes exactly one rebuild.
        /// </summary>
        private readonly DispatcherTimer _searchTimer;

        /// <summary>
        /// Records of the latest successful snapshot, unfiltered and replaced wholesale on each
        /// refresh; a failed refresh leaves it unchanged. TotalIpText and TotalConnText read this
        /// list, so those totals ignore the search filter.
        /// </summary>
        private List<ConnectionRecord> _all = new List<ConnectionRecord>();
        /// <summary>
        /// Subset of _all that matches the current search; PageInfoText counts it and ApplyPage
        /// slices pages from it.
        /// </summary>
        private List<ConnectionRecord> _filtered = new List<ConnectionRecord>();

        private bool _isRefreshing;
        /// <summary>
        /// Becomes true after the first successful snapshot and never resets; it selects the
        /// EmptyText wording and stops OnNavigatedTo from refreshing again.
        /// </summary>
        private bool _loadedOnce;
        private IReadOnlyList<ConnectionRecord> _pageItems = Array.Empty<ConnectionRecord>();
        private string _searchText = string.Empty;
        private string _jumpText = string.Empty;
        private int _currentPage = 1;
        private int _totalPages = 1;
        private string _lastRefreshText = "尚未刷新";
        /// <summary>
        /// Stays null until a snapshot succeeds, which selects the second wording of RefreshHint.
        /// </summary>
        private DateTime? _lastRefreshTime;
        private bool _disposed;

        /// <summary>视图绑定的多选 IP 列表。</summary>
        public List<ConnectionRecord> SelectedItems { get; set; } = new List<ConnectionRecord>();

        public ConnectionsViewModel(AppServices services)
        {
            _services = services;
            _searchTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            // Stopping inside the tick makes the timer one-shot; the rebuild resets to page 1
            // because earlier page numbers may not exist in the new result set.
            _searchTimer.Tick += (s, e) =>
            {
                _searchTimer.Stop();
                RebuildFiltered(resetPage: true);
            };

            // Row commands receive the clicked ConnectionRecord as parameter, while the *Selected
            // commands read SelectedItems instead.
            RefreshCommand = new AsyncRelayCommand(RefreshAsync);
            PrevPageCommand = new RelayCommand(PrevPage, () => CurrentPage > 1);
            NextPageCommand = new RelayCommand(NextPage, () => CurrentPage < TotalPages);
            GoToPageCommand = new RelayCommand(GoToPage);

            DisconnectSelectedCommand = new AsyncRelayCommand(DisconnectSelectedAsync);
            BlacklistSelectedCommand = new AsyncRelayCommand(BlacklistSelectedAsync);
            WhitelistSelectedCommand = new RelayCommand(WhitelistSelected);

            RowDisconnectCommand = new AsyncParameterCommand(RowDisconnectAsync);
            RowBlacklistCommand = new AsyncParameterCommand(RowBlacklistAsync);
            RowWhitelistCommand = new RelayCommand(RowWhitelist);
            // The as cast hands null to the dialog for any parameter that is not a
            // ConnectionRecord.
            DetailCommand = new RelayCommand(p => DialogService.ShowConnectionDetail(p as ConnectionRecord));

            // At construction _all is empty, so this produces an empty page, TotalPages of 1 and
            // the not-yet-loaded EmptyText.
            RefreshView();
        }

        public AsyncRelayCommand RefreshCommand { get; }
        public RelayCommand PrevPageCommand { get; }
        public RelayCommand NextPageCommand { get; }
        public RelayCommand GoToPageCommand { get; }
        public AsyncRelayCommand DisconnectSelectedCommand { get; }
        public AsyncRelayCommand BlacklistSelectedCommand { get; }
        public RelayCommand WhitelistSelectedCommand { get; }
        public AsyncParameterCommand RowDisconnectCommand { get; }
        public AsyncParameterCommand RowBlacklistCommand { get; }
        public RelayCommand RowWhitelistCommand { get; }
        public RelayCommand DetailCommand { get; }

        public string SearchText
        {
            get => _searchText;
            set
            {
                // SetProperty reports false when the value is unchanged, so setting identical text
                // does not restart the debounce.
                if (!SetProperty(ref _searchText, value))
                {
                    return;
                }
                // Stop then Start restarts the full 300 ms interval, so a burst of keystrokes
                // yields a single rebuild after the last one.
                _searchTimer.Stop();
                _searchTimer.Start();
            }
        }

        public IReadOnlyList<ConnectionRecord> PageItems
        {
            get => _pageItems;
            // Raises notifications on every assignment, even for an equal list, and also for
            // HasItems and IsEmpty, which depend on it.
            private set
            {
                _pageItems = value;
                OnPropertyChanged(nameof(PageItems));
                OnPropertyChanged(nameof(HasItems));
                OnPropertyChanged(nameof(IsEmpty));
            }
        }

        public bool HasItems => _pageItems != null && _pageItems.Count > 0;
        public bool IsEmpty => !HasItems;

        /// <summary>
        /// Three messages: a prompt before the first snapshot, "no connections" when the search is
        /// blank, and "no match" when a search filtered everything out.
        /// </summary>
        public string EmptyText
        {
            get
            {
                if (!_loadedOnce)
                {
                    return "点击「刷新」获取当前 TCP 连接快照（按远端 IP 聚合）";
                }
                return string.IsNullOrWhiteSpace(_searchText) ? "当前没有 TCP 连接" : "没有匹配的 IP";
            }
        }

        public int CurrentPage
        {
            get => _currentPage;
            private set
            {
                // Only a real change notifies the dependent page text, the CanGo flags, and
                // requery of command state.
                if (!SetProperty(ref _currentPage, value))
                {
                    return;
                }
                OnPropertyChanged(nameof(PageInfoText));
                OnPropertyChanged(nameof(CanGoPrev));
                OnPropertyChanged(nameof(CanGoNext));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public int TotalPages
        {
            get => _totalPages;
            private set
            {
                if (!SetProperty(ref _totalPages, value))
                {
                    return;
                }
                OnPropertyChanged(nameof(PageInfoText));
                OnPropertyChanged(nameof(CanGoNext));
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>
        /// Example: 250 matching IPs while on page 2 gives "共 250 个IP / 第 2/3 页"; N0 adds
        /// culture-specific group separators.
        /// </summary>
        public string PageInfoText => "共 " + _filtered.Count.ToString("N0") + " 个IP / 第 " + CurrentPage + "/" + TotalPages + " 页";

        /// <summary>总 IP 数（异常监控用）。</summary>
        public string TotalIpText => _all.Count.ToString("N0");

        /// <summary>总连接数（异常监控用）。</summary>
        public string TotalConnText => _all.Sum(r => r.Count).ToString("N0");

        /// <summary>
        /// Same conditions as the CanExecute predicates of PrevPageCommand and NextPageCommand.
        /// </summary>
        public bool CanGoPrev => CurrentPage > 1;
        public bool CanGoNext => CurrentPage < TotalPages;

        public string JumpText
        {
            get => _jumpText;
            set => SetProperty(ref _jumpText, value);
        }

        /// <summary>
        /// Also serves as the re-entry guard that RefreshAsync and OnNavigatedTo check.
        /// </summary>
        public bool IsRefreshing
        {
            get => _isRefreshing;
            private set
            {
                if (!SetProperty(ref _isRefreshing, value))
                {
                    return;
                }
                OnPropertyChanged(nameof(RefreshButtonText));
                OnPropertyChanged(nameof(RefreshHint));
            }
        }

        public string RefreshButtonText => IsRefreshing ? "正在刷新…" : "刷新";

        public string LastRefreshText
        {
            get => _lastRefreshText;
            private set => SetProperty(ref _lastRefreshText, value);
        }

        public string RefreshHint
        {
            get
            {
                if (IsRefreshing)
                {
                    return "正在枚举 TCP 连接表…";
                }
                // The timestamp uses the snapshot's TakenAt, not the time the refresh finished.
                return _lastRefreshTime.HasValue
                    ? "快照时间 " + _lastRefreshTime.Value.ToString("yyyy-MM-dd HH:mm:ss") + " · 本页不会自动刷新"
                    : "手动刷新获取快照；本页不会自动刷新";
            }
        }

        // ---------------- IPageViewModel ----------------

        public void OnNavigatedTo()
        {
            // Only the first visit loads automatically; later visits keep showing the existing
            // snapshot until the user refreshes.
            if (_loadedOnce || IsRefreshing)
            {
                return;
            }
            // Fire-and-forget: the task is discarded, and RefreshAsync catches its own exceptions
            // and reports them as a toast.
            _ = RefreshAsync();
        }

        // ---------------- 刷新与分页 ----------------

        private async Task RefreshAsync()
        {
            // A second call while one is running returns at once without waiting, so a caller that
            // awaits it does not get newer data in that case.
            if (IsRefreshing)
            {
                return;
            }
            IsRefreshing = true;
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the bound properties
                // below are updated where the call started.
                ConnectionSnapshot snapshot = await _services.Connections.GetSnapshotAsync().ConfigureAwait(true);
                // A null Items collection becomes an empty list; ToList gives this view model its
                // own list instance.
                _all = snapshot.Items != null ? snapshot.Items.ToList() : new List<ConnectionRecord>();
                _lastRefreshTime = snapshot.TakenAt;
                _loadedOnce = true;
                LastRefreshText = "最后刷新 " + snapshot.TakenAt.ToString("HH:mm:ss");
                OnPropertyChanged(nameof(RefreshHint));
                OnPropertyChanged(nameof(TotalIpText));
                OnPropertyChanged(nameof(TotalConnText));
                // The current page is kept and only clamped down if the new snapshot has fewer
                // pages.
                RebuildFiltered(resetPage: false);
            }
            catch (Exception exception)
            {
                // On failure _all, _loadedOnce and the refresh time keep their previous values, so
                // the last good snapshot stays on screen.
                LogFile.Write("刷新连接快照失败: " + exception);
                ToastService.Error("刷新连接失败：" + exception.Message);
            }
            finally
            {
                IsRefreshing = false;
            }
        }

        private void RefreshView()
        {
            RebuildFiltered(resetPage: false);
            OnPropertyChanged(nameof(LastRefreshText));
            OnPropertyChanged(nameof(RefreshHint));
        }

        private void RebuildFiltered(bool resetPage)
        {
            // Whitespace-only search counts as no search.
            string search = (_searchText ?? string.Empty).Trim();
            IEnumerable<ConnectionRecord> query = _all;
            if (search.Length > 0)
            {
                // Case-insensitive substring match on the remote IP or the process name; a null
                // process name is treated as empty and never matches a non-empty search.
                query = query.Where(r =>
                    r.RemoteIp.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (r.ProcessName ?? string.Empty).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            _filtered = query.ToList();

            // Ceiling division with a floor of 1: 0 records give 1 page, 100 give 1, 101 give 2,
            // 250 give 3.
            int totalPages = Math.Max(1, (_filtered.Count + PageSize - 1) / PageSize);
            if (resetPage)
            {
                // Order matters: reset first, then clamp into 1..totalPages. CurrentPage is set
                // before TotalPages is updated.
                CurrentPage = 1;
            }
            if (CurrentPage > totalPages)
            {
                CurrentPage = totalPages;
            }
            if (CurrentPage < 1)
            {
                CurrentPage = 1;
            }
            TotalPages = totalPages;
            ApplyPage();
        }

        private void ApplyPage()
        {
            // Example: page 3 skips 200 records and takes up to the next 100; the last page may
            // hold fewer.
            int skip = (CurrentPage - 1) * PageSize;
            PageItems = _filtered.Skip(skip).Take(PageSize).ToList();
            // These are raised even if the setters did not fire, so bindings refresh whenever the
            // page content is rebuilt.
            OnPropertyChanged(nameof(CurrentPage));
            OnPropertyChanged(nameof(TotalPages));
            OnPropertyChanged(nameof(PageInfoText));
            OnPropertyChanged(nameof(TotalIpText));
            OnPropertyChanged(nameof(TotalConnText));
            OnPropertyChanged(nameof(CanGoPrev));
            OnPropertyChanged(nameof(CanGoNext));
            OnPropertyChanged(nameof(EmptyText));
            OnPropertyChanged(nameof(RefreshHint));
            CommandManager.InvalidateRequerySuggested();
        }

        private void PrevPage()
        {
            // Repeats the CanExecute check so a direct call cannot move below page 1.
            if (CurrentPage <= 1)
            {
                return;
            }
            CurrentPage--;
            ApplyPage();
        }

        private void NextPage()
        {
            if (CurrentPage >= TotalPages)
            {
                return;
            }
            CurrentPage++;
            ApplyPage();
        }

        private void GoToPage()
        {
            // Non-numeric input only warns and keeps the typed text. Numbers are clamped, so "0"
            // goes to page 1 and "99" with 3 pages goes to page 3; the box is cleared only after a
            // successful jump.
            if (!int.TryParse((JumpText ?? string.Empty).Trim(), out int target))
            {
                ToastService.Warning("请输入要跳转的页码。");
                return;
            }
            if (target < 1)
            {
                target = 1;
            }
            if (target > TotalPages)
            {
                target = TotalPages;
            }
            CurrentPage = target;
            ApplyPage();
            JumpText = string.Empty;
        }

        private List<string> GetSelectedIps()
        {
            // Blank addresses are dropped and duplicate addresses collapse, so two selected rows
            // with the same IP act once.
            List<ConnectionRecord> selected = SelectedItems;
            if (selected == null || selected.Count == 0)
            {
                return new List<string>();
            }
            return selected.Select(r => r.RemoteIp).Where(ip => !string.IsNullOrWhiteSpace(ip)).Distinct().ToList();
        }

        private async Task DisconnectSelectedAsync()
        {
            List<string> ips = GetSelectedIps();
            await DisconnectIpsAsync(ips).ConfigureAwait(true);
        }

        private async Task RowDisconnectAsync(object parameter)
        {
            // Any other parameter type is ignored without a message.
            if (!(parameter is ConnectionRecord record))
            {
                return;
            }
            await DisconnectIpsAsync(new List<string> { record.RemoteIp }).ConfigureAwait(true);
        }

        private async Task DisconnectIpsAsync(List<string> ips)
        {
            // Reached with an empty list only from the selection path; a row click always passes
            // one address.
            if (ips.Count == 0)
            {
                ToastService.Warning("请先选择要断开的连接（行或勾选）。");
                return;
            }

            // At most six addresses are listed; for example, nine IPs show six of them followed by
            // "等 9 个 IP".
            string preview = string.Join("，", ips.Take(6));
            if (ips.Count > 6)
            {
                preview += " 等 " + ips.Count + " 个 IP";
            }
            bool ok = DialogService.Confirm(
                "断开连接",
                "将向以下 IP 的所有 IPv4 TCP 连接发送断开请求（SetTcpEntry / DELETE_TCB）：\n\n" + preview + "\n\nIPv6 连接暂不支持断开。确定继续吗？",
                "断开连接",
                true,
                "取消");
            if (!ok)
            {
                return;
            }

            int disconnected = 0;
            int failed = 0;
            string firstError = null;
            foreach (string ip in ips)
            {
                // An address that parses but is not IPv4 counts as one failure without calling the
                // service. A string that does not parse is still passed to DisconnectAsync.
                if (IPAddress.TryParse(ip, out IPAddress parsed) && parsed.AddressFamily != AddressFamily.InterNetwork)
                {
                    failed++;
                    if (firstError == null)
                    {
                        firstError = "IPv6 连接暂不支持断开：" + ip;
                    }
                    continue;
                }
                // Not wrapped in try here, so an exception leaves the loop and skips the log, the
                // toasts and the refresh below.
                DisconnectResult result = await _services.Connections.DisconnectAsync(ip).ConfigureAwait(true);
                // Counts add up over all addresses, and only the first non-blank error message is
                // kept for the report.
                disconnected += result.Disconnected;
                failed += result.Failed;
                if (!string.IsNullOrWhiteSpace(result.Error) && firstError == null)
                {
                    firstError = result.Error;
                }
            }

            // The log records the shortened preview, not the full address list.
            _services.LogOperation("断开连接", preview, "成功 " + disconnected + " 条 / 失败 " + failed + (firstError != null ? " / " + firstError : string.Empty));

            // Any successful disconnection yields a success toast with the failure count appended;
            // otherwise the first error, or a generic text, is shown as a warning.
            if (disconnected > 0)
            {
                ToastService.Success("已断开 " + disconnected + " 条连接" + (failed > 0 ? "（失败 " + failed + " 条）" : "") + "。");
            }
            else
            {
                ToastService.Warning(firstError ?? "未能断开连接。");
            }

            // Runs after every confirmed attempt, even if nothing was closed.
            await RefreshAsync().ConfigureAwait(true);
        }

        private async Task BlacklistSelectedAsync()
        {
            List<string> ips = GetSelectedIps();
            if (ips.Count == 0)
            {
                ToastService.Warning("请先选择要拉黑的 IP。");
                return;
            }
            await BlacklistIpsAsync(ips).ConfigureAwait(true);
        }

        private async Task RowBlacklistAsync(object parameter)
        {
            if (!(parameter is ConnectionRecord record))
            {
                return;
            }
            await BlacklistIpsAsync(new List<string> { record.RemoteIp }).ConfigureAwait(true);
        }

        private async Task BlacklistIpsAsync(List<string> ips)
        {
            // Unlike the disconnect preview, no "and N more" suffix is added here; the count
            // appears in the dialog text instead.
            string preview = string.Join("，", ips.Take(6));
            bool ok = DialogService.Confirm(
                "加入黑名单",
                "确定将以下 " + ips.Count + " 个 IP 加入黑名单吗？\n\n" + preview + "\n\n加入黑名单后：\n· 这些 IP 将无法访问任何端口；\n· 会立即自动断开这些 IP 的现有连接（IPv4 TCP；IPv6 暂不支持断开）。",
                "拉黑并断开",
                true,
                "取消");
            if (!ok)
            {
                return;
            }

            // The addresses are stored before any disconnect is attempted, so storing does not
            // depend on disconnects succeeding. The Added, Duplicate and Protected counts in the
            // result drive the toasts below.
            IpAddResult result = _services.Store.AddIps(0, ips, 0, null);
            int disconnected = 0;
            int failed = 0;
            string firstError = null;
            foreach (string ip in ips)
            {
                // Unlike the disconnect-only path, an unparseable entry is skipped silently here,
                // and so is an address the store refused as protected. Neither is counted as
                // disconnected or as failed.
                if (!IPAddress.TryParse(ip, out IPAddress parsed) || SystemInfo.IsProtectedAddress(parsed))
                {
                    continue;
                }
                // Addresses that parse but are not IPv4 stay stored yet count as one failure each,
                // since only IPv4 disconnects are attempted.
                if (parsed.AddressFamily != AddressFamily.InterNetwork)
                {
                    failed++;
                    if (firstError == null)
                    {
                        firstError = "IPv6 连接暂不支持断开：" + ip;
                    }
                    continue;
                }
                // Each disconnect is isolated, so an exception counts as one failure and the
                // remaining addresses are still processed.
                try
                {
                    DisconnectResult disconnectResult = await _services.Connections.DisconnectAsync(ip).ConfigureAwait(true);
                    disconnected += disconnectResult.Disconnected;
                    failed += disconnectResult.Failed;
                    if (!string.IsNullOrWhiteSpace(disconnectResult.Error) && firstError == null)
                    {
                        firstError = disconnectResult.Error;
                    }
                }
                catch (Exception exception)
                {
                    failed++;
                    if (firstError == null)
                    {
                        firstError = exception.Message;
                    }
                }
            }

            // One log entry combines the store result and the disconnect totals.
            _services.LogOperation("从连接拉黑", preview, result.Describe() + "；断开连接成功 " + disconnected + " 条 / 失败 " + failed + " 条");

            // The success toast appears when at least one address was newly added; otherwise the
            // warning still reports the disconnect totals.
            if (result.Added > 0)
            {
                ToastService.Success("已拉黑 " + result.Added + " 个 IP" + (result.Duplicate > 0 ? "（重复 " + result.Duplicate + " 个）" : string.Empty) + (result.Protected > 0 ? "（拒绝受保护地址 " + result.Protected + " 个）" : string.Empty) + "，已断开 " + disconnected + " 条现有连接" + (failed > 0 ? "（失败 " + failed + " 条" + (firstError != null ? "：" + firstError : "") + "）" : "") + "。");
            }
            else
            {
                ToastService.Warning("这些 IP 已在黑名单中；已断开 " + disconnected + " 条现有连接" + (failed > 0 ? "（失败 " + failed + " 条" + (firstError != null ? "：" + firstError : "") + "）" : "") + "。");
            }
            // Up to five refused samples are shown in a separate warning in addition to the toast
            // above.
            if (result.Protected > 0)
            {
                ToastService.Warning("本机 / 网关 / DNS / 回环地址始终放行，禁止加入黑名单：" + string.Join(" / ", result.ProtectedSamples.Take(5)));
            }

            // 已断开的连接不再存在，立即刷新一次连接列表
            if (disconnected > 0)
            {
                await RefreshAsync().ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Unlike the row path, an empty selection is stopped here with a warning before the
        /// dialog.
        /// </summary>
        private void WhitelistSelected()
        {
            List<string> ips = GetSelectedIps();
            if (ips.Count == 0)
            {
                ToastService.Warning("请先选择要加入白名单的 IP。");
                return;
            }
            WhitelistIps(ips);
        }

        private void RowWhitelist(object parameter)
        {
            if (!(parameter is ConnectionRecord record))
            {
                return;
            }
            WhitelistIps(new List<string> { record.RemoteIp });
        }

        /// <summary>
        /// Whitelisting closes no connections and does not refresh the snapshot.
        /// </summary>
        private void WhitelistIps(List<string> ips)
        {
            string preview = string.Join("，", ips.Take(6));
            bool ok = DialogService.Confirm(
                "加入白名单",
                "确定将以下 " + ips.Count + " 个 IP 加入白名单吗？白名单 IP 不受任何策略限制。\n\n" + preview,
                "加入白名单",
                false,
                "取消");
            if (!ok)
            {
                return;
            }

            // Entries are removed under first argument 0, the value BlacklistIpsAsync adds with,
            // before being added under 1; the removal happens whatever the add later reports.
            _services.Store.RemoveIps(0, ips);
            IpAddResult result = _services.Store.AddIps(1, ips, 0, null);
            _services.LogOperation("从连接加白", preview, result.Describe());
            if (result.Added > 0)
            {
                // Added counts only new entries, and addresses already present are reported as
                // duplicates.
                ToastService.Success("已加入白名单 " + result.Added + " 个 IP（重复 " + result.Duplicate + " 个）。");
            }
            else
            {
                ToastService.Warning("这些 IP 已在白名单中。");
            }
        }

        /// <summary>
        /// Repeated calls are ignored. Only the debounce timer is stopped; the tick handler stays
        /// attached and the lists are kept.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _searchTimer.Stop();
        }
    }
}
