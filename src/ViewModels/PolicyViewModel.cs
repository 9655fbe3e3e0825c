/*
 * Backs the security policy page. It copies the stored policy into editable fields and tracks
 * unapplied edits. On apply it validates the text fields, builds a new policy and hands it to the
 * services layer, reloading from settings when the result reports success. A separate toggle
 * starts or stops protection, guarded by a driver-ready check and, when stopping, a confirmation
 * dialog. Honeypot ports bypass the apply step: they are written straight to the store and re-read
 * as a snapshot. Event subscriptions are made in the constructor, removed in Dispose, and their
 * handlers post updates to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BastionFirewall.Helpers;
using BastionFirewall.Models;
using BastionFirewall.Services;
using BastionFirewall.Views;

#nullable enable

namespace BastionFirewall.ViewModels
{
    /// <summary>
    /// 安全策略页：自动拉黑、蜜罐端口、限速、连接数限制、日志 + 保存策略按钮。
    /// </summary>
    public sealed class PolicyViewModel : ObservableObject, IPageViewModel, IDisposable
    {
        private readonly AppServices _services;
        /// <summary>
        /// MarkDirty returns early while this is set, and LoadFromSettings holds it for the whole
        /// copy from settings, resetting it in a finally block.
        /// </summary>
        private bool _loading;
        private bool _disposed;

        /// <summary>
        /// These initial values are overwritten by the LoadFromSettings call at the end of the
        /// constructor.
        /// </summary>
        private bool _autoBlacklistEnabled = true;
        private bool _onHoneypot = true;
        private bool _onRateLimit = true;
        private bool _onConnLimit = true;
        private bool _onBlockedPort;
        private bool _blockOutbound = true;
        private bool _logBlocked = true;
        /// <summary>
        /// The limit fields hold raw user text and are parsed only in ApplyAsync, so invalid text
        /// can sit in the form without error until apply is pressed.
        /// </summary>
        private string _rateLimitText = "0";
        private string _connLimitText = "0";
        private string _maxBlacklistText = "1000000";
        private bool _isDirty;
        private bool _isBusy;
        private IReadOnlyList<int> _honeypotPorts = Array.Empty<int>();
        private string _busyText = "正在应用策略…";

        public PolicyViewModel(AppServices services)
        {
            _services = services;

            TogglePolicyCommand = new AsyncRelayCommand(TogglePolicyAsync);
            ApplyCommand = new AsyncRelayCommand(ApplyAsync);
            RestoreDefaultCommand = new AsyncRelayCommand(RestoreDefaultAsync);
            AddHoneypotCommand = new RelayCommand(AddHoneypot);
            RemoveHoneypotCommand = new RelayCommand(RemoveHoneypot);
            RefreshCommand = new RelayCommand(() => LoadFromSettings());

            // Both events keep a reference to this instance until Dispose removes the handlers.
            _services.PolicyStateChanged += OnPolicyStateChanged;
            _services.Store.PortsChanged += OnPortsChanged;

            // Runs after the commands and subscriptions exist and leaves IsDirty false.
            LoadFromSettings();
        }

        #region 顶部双态按钮

        public AsyncRelayCommand TogglePolicyCommand { get; }

        public RelayCommand RefreshCommand { get; }

        /// <summary>
        /// Read live from the services rather than cached, so the derived status properties below
        /// only refresh when change notifications are raised by hand in RaiseAllPolicyProps or
        /// OnPolicyStateChanged.
        /// </summary>
        public bool IsPolicyRunning => _services.PolicyEnabled;

        public string PolicyStatusText => IsPolicyRunning ? "防护已启动" : "防护已停止";

        public string PolicyStatusKind => IsPolicyRunning ? "running" : "stopped";

        public string PolicyActionText => IsPolicyRunning ? "停止防护" : "启动防护";

        /// <summary>
        /// Three cases: driver not ready, driver ready with protection running, and driver ready
        /// with protection stopped.
        /// </summary>
        public string DriverHint => !_services.DriverReady
            ? "驱动未运行：策略可先保存，驱动启动后自动同步。"
            : (IsPolicyRunning ? "策略已生效，修改后点击「应用策略」立即下发。" : "驱动运行中；启动防护后策略才会生效。");

        private async Task TogglePolicyAsync()
        {
            // Without a ready driver nothing is changed; the user is warned and sent to the driver
            // page instead.
            if (!_services.DriverReady)
            {
                ToastService.Warning("驱动未运行，请先在「驱动管理」启动驱动。");
                AppEvents.RequestNavigation("driver");
                return;
            }

            // Confirmation is asked only when the action is a stop; starting goes straight
            // through, and cancelling leaves the state as it was.
            if (_services.PolicyEnabled && !DialogService.Confirm("停止防护",
                "停止防护后，白名单 / 黑名单 / 放行端口限制全部失效，已建立连接不受影响。\n\n确定停止防护吗？",
                "停止防护", true, "取消"))
            {
                return;
            }

            // Requests the opposite of the current state, then re-raises the status properties
            // because IsPolicyRunning is computed from the services.
            await _services.SetPolicyEnabledAsync(!_services.PolicyEnabled).ConfigureAwait(true);
            RaiseAllPolicyProps();
        }

        #endregion

        #region 表单属性

        public bool IsDirty
        {
            get => _isDirty;
            private set
            {
                // DirtyHint is computed from IsDirty, so it has to be notified whenever IsDirty
                // actually changes.
                if (SetProperty(ref _isDirty, value))
                {
                    OnPropertyChanged(nameof(DirtyHint));
                }
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set => SetProperty(ref _isBusy, value);
        }

        public string BusyText
        {
            get => _busyText;
            private set => SetProperty(ref _busyText, value);
        }

        public string DirtyHint => IsDirty ? "有未应用的修改，点击「应用策略」下发到驱动。" : "当前显示的是已保存并生效的配置。";

        public bool AutoBlacklistEnabled
        {
            get => _autoBlacklistEnabled;
            set
            {
                if (SetProperty(ref _autoBlacklistEnabled, value))
                {
                    MarkDirty();
                }
            }
        }

        public bool OnHoneypot
        {
            get => _onHoneypot;
            set { if (SetProperty(ref _onHoneypot, value)) MarkDirty(); }
        }

        public bool OnRateLimit
        {
            get => _onRateLimit;
            set { if (SetProperty(ref _onRateLimit, value)) MarkDirty(); }
        }

        public bool OnConnLimit
        {
            get => _onConnLimit;
            set { if (SetProperty(ref _onConnLimit, value)) MarkDirty(); }
        }

        public bool OnBlockedPort
        {
            get => _onBlockedPort;
            set { if (SetProperty(ref _onBlockedPort, value)) MarkDirty(); }
        }

        public bool BlockOutbound
        {
            get => _blockOutbound;
            set { if (SetProperty(ref _blockOutbound, value)) MarkDirty(); }
        }

        /// <summary>
        /// Fixed to true and not editable; ApplyAsync always sends true for this setting.
        /// </summary>
        public bool AllowLoopback => true;

        public bool LogBlocked
        {
            get => _logBlocked;
            set { if (SetProperty(ref _logBlocked, value)) MarkDirty(); }
        }

        public string RateLimitText
        {
            get => _rateLimitText;
            set { if (SetProperty(ref _rateLimitText, value)) MarkDirty(); }
        }

        public string ConnLimitText
        {
            get => _connLimitText;
            set { if (SetProperty(ref _connLimitText, value)) MarkDirty(); }
        }

        public string MaxBlacklistText
        {
            get => _maxBlacklistText;
            set { if (SetProperty(ref _maxBlacklistText, value)) MarkDirty(); }
        }

        /// <summary>
        /// Writes the backing fields directly instead of going through the setters, so no per-field
        /// notifications or MarkDirty calls happen. Everything is then raised in one pass and the
        /// dirty flag is cleared. Any edits that were not applied are discarded.
        /// </summary>
        private void LoadFromSettings()
        {
            _loading = true;
            try
            {
                // When no policy is stored, the form shows the defaults.
                var p = _services.Store.Settings.Policy ?? SecurityPolicy.CreateDefault();
                _autoBlacklistEnabled = p.AutoBlacklistEnabled;
                _onHoneypot = p.AutoBlacklistOnHoneypot;
                _onRateLimit = p.AutoBlacklistOnRateLimit;
                _onConnLimit = p.AutoBlacklistOnConnLimit;
                _onBlockedPort = p.AutoBlacklistOnBlockedPort;
                _blockOutbound = p.BlockOutboundBlacklisted;
                _logBlocked = p.LogBlocked;
                _rateLimitText = p.RateLimitPer10s.ToString();
                _connLimitText = p.ConnLimitPerIp.ToString();
                _maxBlacklistText = p.MaxBlacklistEntries.ToString();
                // Goes through the property setter, which raises the honeypot notifications
                // itself.
                HoneypotPorts = _services.Store.SnapshotHoneypots();
            }
            finally
            {
                _loading = false;
            }

            RaiseAllPolicyProps();
            // Cleared after the notifications are raised, so the form ends in the saved, not-dirty
            // state.
            IsDirty = false;
        }

        private void RaiseAllPolicyProps()
        {
            OnPropertyChanged(nameof(AutoBlacklistEnabled));
            OnPropertyChanged(nameof(OnHoneypot));
            OnPropertyChanged(nameof(OnRateLimit));
            OnPropertyChanged(nameof(OnConnLimit));
            OnPropertyChanged(nameof(OnBlockedPort));
            OnPropertyChanged(nameof(BlockOutbound));
            OnPropertyChanged(nameof(AllowLoopback));
            OnPropertyChanged(nameof(LogBlocked));
            OnPropertyChanged(nameof(RateLimitText));
            OnPropertyChanged(nameof(ConnLimitText));
            OnPropertyChanged(nameof(MaxBlacklistText));
            OnPropertyChanged(nameof(IsPolicyRunning));
            OnPropertyChanged(nameof(PolicyStatusText));
            OnPropertyChanged(nameof(PolicyStatusKind));
            OnPropertyChanged(nameof(PolicyActionText));
            OnPropertyChanged(nameof(DriverHint));
            OnPropertyChanged(nameof(DirtyHint));
        }

        private void MarkDirty()
        {
            if (_loading)
            {
                return;
            }

            IsDirty = true;
        }

        #endregion

        #region 应用 / 恢复默认

        public AsyncRelayCommand ApplyCommand { get; }

        public AsyncRelayCommand RestoreDefaultCommand { get; }

        /// <summary>
        /// The three text fields are checked in order and the first failure stops with an error
        /// toast. Blank text counts as 0 (see TryParseNonNegative), so clearing a limit field turns
        /// that limit off.
        /// </summary>
        private async Task ApplyAsync()
        {
            if (!TryParseNonNegative(RateLimitText, out var rate))
            {
                ToastService.Error("入站限速必须是非负整数（次/10秒，0 = 关闭）。");
                return;
            }

            if (!TryParseNonNegative(ConnLimitText, out var conn))
            {
                ToastService.Error("单 IP 最大并发连接数必须是非负整数（0 = 关闭）。");
                return;
            }

            if (!TryParseNonNegative(MaxBlacklistText, out var maxBl))
            {
                ToastService.Error("黑名单上限必须是非负整数。");
                return;
            }

            // Numbers are clamped before sending: a rate of 250000 becomes 100000, and a blacklist
            // limit of 2000000 becomes 1000000. MaxTrackedIps is not on the form, so it is carried
            // over from the stored policy.
            var policy = new SecurityPolicy
            {
                AutoBlacklistEnabled = AutoBlacklistEnabled,
                AutoBlacklistOnHoneypot = OnHoneypot,
                AutoBlacklistOnRateLimit = OnRateLimit,
                AutoBlacklistOnConnLimit = OnConnLimit,
                AutoBlacklistOnBlockedPort = OnBlockedPort,
                BlockOutboundBlacklisted = BlockOutbound,
                AllowLoopback = true,
                LogBlocked = LogBlocked,
                RateLimitPer10s = Math.Min(rate, 100000),
                ConnLimitPerIp = Math.Min(conn, 100000),
                MaxBlacklistEntries = Math.Min(maxBl, 1000000),
                MaxTrackedIps = _services.Store.Settings.Policy.MaxTrackedIps
            };

            // Set only after validation passes, so a parse error never shows the busy state.
            IsBusy = true;
            BusyText = "正在下发安全策略…";
            try
            {
                var result = await _services.ApplyPolicyAsync(policy).ConfigureAwait(true);
                // On failure the form keeps the user's edits and IsDirty stays true.
                if (result.Success)
                {
                    IsDirty = false;
                    // Reloading shows the values as stored, so clamped numbers replace what was
                    // typed, for example 250000 is redisplayed as 100000.
                    LoadFromSettings();
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Applies the built-in default policy after confirmation. Unsaved form edits are not used.
        /// On success the operation is logged and LoadFromSettings refreshes the form and clears
        /// IsDirty; on failure the form is left untouched.
        /// </summary>
        private async Task RestoreDefaultAsync()
        {
            if (!DialogService.Confirm("恢复默认策略",
                "将安全策略恢复为默认值（自动拉黑开启、本机/回环地址始终放行、记录拦截日志、限速与连接数限制关闭）。\n\n确定恢复默认吗？",
                "恢复默认", false, "取消"))
            {
                return;
            }

            IsBusy = true;
            BusyText = "正在恢复默认策略…";
            try
            {
                var result = await _services.ApplyPolicyAsync(SecurityPolicy.CreateDefault()).ConfigureAwait(true);
                if (result.Success)
                {
                    _services.LogOperation("恢复默认策略", "安全策略", "成功");
                    LoadFromSettings();
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        #endregion

        #region 蜜罐端口

        public IReadOnlyList<int> HoneypotPorts
        {
            get => _honeypotPorts;
            // There is no equality check; every assignment raises all three notifications.
            private set
            {
                _honeypotPorts = value;
                OnPropertyChanged(nameof(HoneypotPorts));
                OnPropertyChanged(nameof(HasHoneypots));
                OnPropertyChanged(nameof(HoneypotHint));
            }
        }

        public bool HasHoneypots => _honeypotPorts != null && _honeypotPorts.Count > 0;

        public string HoneypotHint => HasHoneypots ? "访问以下蜜罐端口的 IP 会被立即拦截并自动拉黑" : "尚未配置蜜罐端口";

        public RelayCommand AddHoneypotCommand { get; }

        public RelayCommand RemoveHoneypotCommand { get; }

        /// <summary>
        /// Writes directly to the store, outside the IsDirty / apply flow. A null prompt result
        /// means the dialog was cancelled.
        /// </summary>
        private void AddHoneypot()
        {
            var input = DialogService.Prompt("添加蜜罐端口",
                "访问蜜罐端口的 IP 会被拦截并（按自动拉黑策略）加入黑名单。\n请输入 1~65535 的端口号。",
                string.Empty, "例如：33891", false, 0, "添加");
            if (input == null)
            {
                return;
            }

            // Trims the input and accepts only 1 to 65535; for example "0", "70000" and "abc" are
            // all rejected.
            if (!int.TryParse(input.Trim(), out var port) || port < 1 || port > 65535)
            {
                ToastService.Error("端口无效，请输入 1~65535 的数字。");
                return;
            }

            // A false result from the store means the port is already listed, which is shown as a
            // warning. The list is re-read in both cases.
            if (_services.Store.AddHoneypot(port))
            {
                _services.LogOperation("添加蜜罐端口", port.ToString(), "成功");
                ToastService.Success($"蜜罐端口 {port} 已添加。");
            }
            else
            {
                ToastService.Warning("该端口已存在于蜜罐列表。");
            }

            HoneypotPorts = _services.Store.SnapshotHoneypots();
        }

        /// <summary>
        /// The command parameter may be a boxed int or any value whose ToString parses as an int,
        /// such as the string "3389". Anything else is ignored silently.
        /// </summary>
        private void RemoveHoneypot(object? parameter)
        {
            if (!(parameter is int port) && !int.TryParse(parameter?.ToString(), out port))
            {
                return;
            }

            // When the store reports nothing removed, no toast is shown, but the list is still
            // re-read.
            if (_services.Store.RemoveHoneypot(port))
            {
                _services.LogOperation("删除蜜罐端口", port.ToString(), "成功");
                ToastService.Success($"蜜罐端口 {port} 已删除。");
            }

            HoneypotPorts = _services.Store.SnapshotHoneypots();
        }

        #endregion

        #region 工具 / 事件

        /// <summary>
        /// Null, empty or whitespace text succeeds with 0, which the messages in ApplyAsync treat
        /// as off. " 42 " gives 42, and "-5" or "x" fails.
        /// </summary>
        private static bool TryParseNonNegative(string? text, out int value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return true;
            }

            return int.TryParse(text.Trim(), out value) && value >= 0;
        }

        private void OnPolicyStateChanged()
        {
            // The notifications are posted to the UI thread regardless of which thread raised the
            // event. Only the status properties are refreshed, so unapplied form edits survive a
            // policy state change.
            UiThread.Post(() =>
            {
                OnPropertyChanged(nameof(IsPolicyRunning));
                OnPropertyChanged(nameof(PolicyStatusText));
                OnPropertyChanged(nameof(PolicyStatusKind));
                OnPropertyChanged(nameof(PolicyActionText));
                OnPropertyChanged(nameof(DriverHint));
            });
        }

        /// <summary>
        /// The event arguments are not inspected; any port change re-reads the honeypot snapshot.
        /// </summary>
        private void OnPortsChanged(object? sender, PortsChangedEventArgs e)
        {
            // 蜜罐端口也变了
            UiThread.Post(() => HoneypotPorts = _services.Store.SnapshotHoneypots());
        }

        /// <summary>
        /// Safe to call more than once; only the first call removes the handlers.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _services.PolicyStateChanged -= OnPolicyStateChanged;
            _services.Store.PortsChanged -= OnPortsChanged;
        }

        #endregion

        /// <summary>
        /// Each visit reloads from settings, dropping edits that were not applied.
        /// </summary>
        public void OnNavigatedTo() => LoadFromSettings();
    }
}
