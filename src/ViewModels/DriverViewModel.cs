/*
 * Backs the driver management page, showing the kernel driver service state held in AppServices
 * and letting the user install, start, stop, uninstall or refresh it. Each action command asks for
 * confirmation through DialogService, sets IsBusy, awaits the matching AppServices call, records
 * the result with SetLastOperation, then re-raises bindings through RefreshFromState. The state
 * properties read _services.DriverState on every get and are not cached, so the screen only
 * changes when RefreshFromState raises change notifications. The DriverStateChanged and
 * PolicyStateChanged events trigger the same refresh, and Dispose detaches both handlers.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using BastionFirewall.Helpers;
using BastionFirewall.Services;

namespace BastionFirewall.ViewModels
{
    public sealed class DriverViewModel : ObservableObject, IPageViewModel, IDisposable
    {
        private readonly AppServices _services;

        /// <summary>
        /// Path of the chosen .sys file. It starts from ResolveDefaultPath and changes only through
        /// the DriverPath setter, so the hint and existence flags are re-notified with it.
        /// </summary>
        private string _driverPath;
        private bool _autoStart;
        /// <summary>
        /// Shared busy flag. Every action and refresh sets it, and all four Can* flags depend on
        /// it.
        /// </summary>
        private bool _isBusy;
        private string _busyText = "正在处理…";
        private string _lastOperationText = string.Empty;
        /// <summary>
        /// Holds "info", "success" or "error" as assigned in this class.
        /// </summary>
        private string _lastOperationKind = "info";
        private bool _disposed;

        public DriverViewModel(AppServices services)
        {
            _services = services;
            _driverPath = ResolveDefaultPath();

            BrowseCommand = new RelayCommand(Browse);
            InstallCommand = new AsyncRelayCommand(InstallAsync);
            StartCommand = new AsyncRelayCommand(StartAsync);
            StopCommand = new AsyncRelayCommand(StopAsync);
            UninstallCommand = new AsyncRelayCommand(UninstallAsync);
            // Only the explicit refresh command shows a toast. Navigation refreshes silently with
            // toast set to false.
            RefreshCommand = new AsyncRelayCommand(() => RefreshAsync(toast: true));
            OpenDriverFolderCommand = new RelayCommand(OpenDriverFolder);

            // Both events go to one handler, and Dispose must remove both, or AppServices keeps
            // this instance reachable through its delegates.
            _services.DriverStateChanged += OnDriverStateChanged;
            _services.PolicyStateChanged += OnDriverStateChanged;

            // Raises bindings from the state AppServices already holds. No query is made until a
            // refresh runs.
            RefreshFromState();
        }

        public RelayCommand BrowseCommand { get; }
        public AsyncRelayCommand InstallCommand { get; }
        public AsyncRelayCommand StartCommand { get; }
        public AsyncRelayCommand StopCommand { get; }
        public AsyncRelayCommand UninstallCommand { get; }
        public AsyncRelayCommand RefreshCommand { get; }
        public RelayCommand OpenDriverFolderCommand { get; }

        public string DriverPath
        {
            get => _driverPath;
            set
            {
                // The hint and existence flag are derived from the path, so they are re-notified
                // only when SetProperty reports an actual change.
                if (SetProperty(ref _driverPath, value))
                {
                    OnPropertyChanged(nameof(DriverPathHint));
                    OnPropertyChanged(nameof(DriverPathExists));
                }
            }
        }

        public bool AutoStart
        {
            get => _autoStart;
            set => SetProperty(ref _autoStart, value);
        }

        /// <summary>
        /// Hits the file system on each read, so a file deleted later shows as missing only after
        /// DriverPath changes.
        /// </summary>
        public bool DriverPathExists =>
            !string.IsNullOrWhiteSpace(_driverPath) && File.Exists(_driverPath);

        public string DriverPathHint =>
            DriverPathExists ? "驱动文件存在" : "驱动文件不存在，请重新选择";

        public string ServiceNameText => "BastionFw";

        public string StateText =>
            _services.DriverState?.Summary ?? "未知";

        /// <summary>
        /// Checks run in order. A null state or an uninstalled service gives "missing", installed
        /// but not running gives "stopped", and anything else gives "running".
        /// </summary>
        public string StateKind
        {
            get
            {
                var s = _services.DriverState;
                if (s == null || !s.ServiceInstalled) return "missing";
                if (!s.Running) return "stopped";
                return "running";
            }
        }

        public bool IsInstalled => _services.DriverState?.ServiceInstalled == true;
        public bool IsRunning => _services.DriverState?.Running == true;

        /// <summary>
        /// Shows the dash unless a state object exists and reports the service as installed.
        /// </summary>
        public string StartTypeText =>
            _services.DriverState is { } s && IsInstalled ? s.StartTypeText : "—";

        public string ImagePathText
        {
            get
            {
                var s = _services.DriverState;
                if (s == null || string.IsNullOrWhiteSpace(s.ImagePath)) return "—";
                return s.ImagePath;
            }
        }

        public string DisplayNameText
        {
            get
            {
                var s = _services.DriverState;
                if (s != null && !string.IsNullOrWhiteSpace(s.DisplayName)) return s.DisplayName;
                return "堡垒防火墙内核驱动";
            }
        }

        /// <summary>
        /// The first failing check picks the message. Device availability is only considered once
        /// the service is installed and running.
        /// </summary>
        public string DeviceText
        {
            get
            {
                var s = _services.DriverState;
                if (s == null || !s.ServiceInstalled) return "驱动未安装，设备不可用";
                if (!s.Running) return "驱动未运行，设备不可用";
                if (!s.DeviceAvailable) return "驱动运行中但设备打开失败";
                return "设备可用（\\\\.\\BastionFw）";
            }
        }

        public string DeviceKind
        {
            get
            {
                var s = _services.DriverState;
                // Unlike StateKind there is no "missing" value. Any state short of a running
                // driver with an open device reads as "stopped".
                if (s == null || !s.Running || !s.DeviceAvailable) return "stopped";
                return "running";
            }
        }

        public string ErrorText => _services.DriverState?.ErrorMessage ?? string.Empty;
        public bool HasError => !string.IsNullOrWhiteSpace(ErrorText);

        public string PolicyText
        {
            get
            {
                // Driver readiness outranks the policy flag. When the driver is not ready, the
                // text reports protection unavailable whatever PolicyEnabled holds.
                if (!_services.DriverReady) return "防护不可用";
                if (!_services.PolicyEnabled) return "防护已停止";
                return "防护运行中";
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                if (SetProperty(ref _isBusy, value))
                {
                    // Busy changes every Can* result, so the action availability is re-raised
                    // whenever the flag flips.
                    RaiseActionStates();
                }
            }
        }

        public string BusyText
        {
            get => _busyText;
            private set => SetProperty(ref _busyText, value);
        }

        public string LastOperationText
        {
            get => _lastOperationText;
            private set
            {
                if (SetProperty(ref _lastOperationText, value))
                {
                    OnPropertyChanged(nameof(HasLastOperation));
                }
            }
        }

        public bool HasLastOperation => !string.IsNullOrWhiteSpace(_lastOperationText);

        public string LastOperationKind
        {
            get => _lastOperationKind;
            private set => SetProperty(ref _lastOperationKind, value);
        }

        /// <summary>
        /// Each flag combines the busy guard with installed and running state. For example,
        /// installed and stopped while idle enables Start and Uninstall only.
        /// </summary>
        public bool CanInstall => !IsBusy && !IsInstalled;
        public bool CanStart => !IsBusy && IsInstalled && !IsRunning;
        public bool CanStop => !IsBusy && IsRunning;
        public bool CanUninstall => !IsBusy && IsInstalled;

        public void OnNavigatedTo()
        {
            // Discarded task. Failures are handled inside RefreshAsync by its catch.
            _ = RefreshAsync(toast: false);
        }

        private async Task RefreshAsync(bool toast)
        {
            // A refresh requested during another operation returns at once without a toast.
            if (IsBusy) return;
            IsBusy = true;
            BusyText = "正在查询驱动状态…";
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the notifications and
                // toasts that follow run there.
                await _services.RefreshDriverStateAsync().ConfigureAwait(true);
                RefreshFromState();
                if (toast)
                {
                    ToastService.Info("驱动状态已刷新：" + StateText);
                }
            }
            catch (Exception ex)
            {
                // On failure only a toast is shown. Bindings keep their previous values because
                // RefreshFromState is skipped.
                ToastService.Error("刷新驱动状态失败：" + ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Re-raises every property derived from DriverState or policy flags. Any new derived
        /// property must be added here or it will not update.
        /// </summary>
        private void RefreshFromState()
        {
            OnPropertyChanged(nameof(StateText));
            OnPropertyChanged(nameof(StateKind));
            OnPropertyChanged(nameof(IsInstalled));
            OnPropertyChanged(nameof(IsRunning));
            OnPropertyChanged(nameof(StartTypeText));
            OnPropertyChanged(nameof(ImagePathText));
            OnPropertyChanged(nameof(DisplayNameText));
            OnPropertyChanged(nameof(DeviceText));
            OnPropertyChanged(nameof(DeviceKind));
            OnPropertyChanged(nameof(ErrorText));
            OnPropertyChanged(nameof(HasError));
            OnPropertyChanged(nameof(PolicyText));
            RaiseActionStates();
        }

        private void RaiseActionStates()
        {
            OnPropertyChanged(nameof(CanInstall));
            OnPropertyChanged(nameof(CanStart));
            OnPropertyChanged(nameof(CanStop));
            OnPropertyChanged(nameof(CanUninstall));
        }

        private void Browse()
        {
            var path = Views.DialogService.OpenFile(
                "选择驱动文件",
                "驱动文件 (*.sys)|*.sys|所有文件 (*.*)|*.*");
            // A cancelled dialog gives an empty result and leaves the current path unchanged.
            if (string.IsNullOrWhiteSpace(path)) return;
            DriverPath = path;
            LastOperationText = "已选择驱动文件：" + path;
            LastOperationKind = "info";
        }

        private async Task InstallAsync()
        {
            // Both checks run before the dialog, so an invalid path or an existing service never
            // reaches the confirmation.
            if (!DriverPathExists)
            {
                ToastService.Error("驱动文件不存在：" + DriverPath);
                return;
            }
            if (IsInstalled)
            {
                ToastService.Warning("驱动服务已安装。如需重新安装，请先卸载驱动。");
                return;
            }
            var startDesc = AutoStart ? "自动（开机加载）" : "手动（按需启动）";
            var content =
                "将使用管理员权限通过 SCM 注册内核驱动服务：\n\n" +
                "服务名：BastionFw\n" +
                "驱动文件：" + DriverPath + "\n" +
                "启动类型：" + startDesc + "\n\n" +
                "驱动文件需已签名（测试模式可用测试签名）。确定安装吗？";
            var ok = Views.DialogService.Confirm(
                "安装驱动",
                content,
                okText: "安装驱动",
                danger: false,
                cancelText: "取消");
            if (!ok) return;

            // Busy is only set after confirmation, so a declined dialog leaves the page untouched.
            IsBusy = true;
            BusyText = "正在安装驱动服务…";
            LastOperationKind = "info";
            LastOperationText = "正在安装驱动…";
            try
            {
                var r = await _services.InstallDriverAsync(DriverPath, AutoStart).ConfigureAwait(true);
                SetLastOperation(r);
                // Install queries the state again itself. Start, stop and uninstall only re-raise
                // bindings, showing whatever DriverState holds once their call returns.
                await _services.RefreshDriverStateAsync().ConfigureAwait(true);
                RefreshFromState();
            }
            finally
            {
                // Resets the busy flag even if the service call throws, so the buttons become
                // usable again.
                IsBusy = false;
            }
        }

        private async Task StartAsync()
        {
            var ok = Views.DialogService.Confirm(
                "启动驱动",
                "启动内核驱动 BastionFw。\n" +
                "启动后设备 \\\\.\\BastionFw 应可用，随后会自动同步当前配置。\n\n" +
                "确定启动吗？",
                okText: "启动驱动",
                danger: false,
                cancelText: "取消");
            if (!ok) return;

            IsBusy = true;
            BusyText = "正在启动驱动…";
            LastOperationKind = "info";
            LastOperationText = "正在启动驱动…";
            try
            {
                var r = await _services.StartDriverAsync().ConfigureAwait(true);
                SetLastOperation(r);
                RefreshFromState();
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task StopAsync()
        {
            // Marked as danger, because stopping the driver turns off filtering entirely, unlike
            // the top-bar policy stop the text suggests.
            var ok = Views.DialogService.Confirm(
                "停止驱动",
                "停止驱动后防护立即失效，所有 IP 均可访问本机端口。\n" +
                "已建立的连接不受影响。\n\n" +
                "如果只是临时放开访问，建议使用顶栏「停止防护」。\n\n" +
                "确定停止驱动吗？",
                okText: "停止驱动",
                danger: true,
                cancelText: "取消");
            if (!ok) return;

            IsBusy = true;
            BusyText = "正在停止驱动…";
            LastOperationKind = "info";
            LastOperationText = "正在停止驱动…";
            try
            {
                var r = await _services.StopDriverAsync().ConfigureAwait(true);
                SetLastOperation(r);
                RefreshFromState();
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task UninstallAsync()
        {
            var ok = Views.DialogService.Confirm(
                "卸载驱动",
                "卸载将停止并删除内核驱动服务 BastionFw。\n" +
                "卸载后防护完全不可用，需要重新安装才能使用。\n\n" +
                "确定卸载驱动吗？",
                okText: "卸载驱动",
                danger: true,
                cancelText: "取消");
            if (!ok) return;

            IsBusy = true;
            BusyText = "正在卸载驱动…";
            LastOperationKind = "info";
            LastOperationText = "正在卸载驱动…";
            try
            {
                var r = await _services.UninstallDriverAsync().ConfigureAwait(true);
                SetLastOperation(r);
                RefreshFromState();
            }
            finally
            {
                IsBusy = false;
            }
        }

        private void SetLastOperation(Models.OperationResult result)
        {
            // Prefixes the local time. A message "OK" at 14:05:09 becomes "[14:05:09] OK", with
            // the kind chosen from result.Success.
            LastOperationText = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + result.Message;
            LastOperationKind = result.Success ? "success" : "error";
        }

        private void OpenDriverFolder()
        {
            try
            {
                // GetDirectoryName gives null or empty for an empty path or a root path, and the
                // application base directory is used then. Exceptions from invalid paths are shown
                // as a toast.
                var dir = Path.GetDirectoryName(DriverPath);
                if (string.IsNullOrWhiteSpace(dir))
                {
                    dir = AppContext.BaseDirectory;
                }
                Views.DialogService.OpenFolder(dir!);
            }
            catch (Exception ex)
            {
                ToastService.Error("打开目录失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Prefers the default location, then the installed location. If neither file exists it
        /// still returns the default path, so the hint reports it as missing.
        /// </summary>
        private static string ResolveDefaultPath()
        {
            try
            {
                var localPath = AppPaths.DefaultDriverPath;
                if (File.Exists(localPath)) return localPath;
                var installedPath = AppPaths.InstalledDriverPath;
                if (File.Exists(installedPath)) return installedPath;
                return localPath;
            }
            catch
            {
                return AppPaths.DefaultDriverPath;
            }
        }

        private void OnDriverStateChanged()
        {
            // The events may fire away from this view model's context. The refresh is handed to
            // UiThread.Post instead of raising notifications directly.
            UiThread.Post(() =>
            {
                RefreshFromState();
                OnPropertyChanged(nameof(PolicyText));
            });
        }

        public void Dispose()
        {
            // Guards against a second call, so the handlers are detached only once.
            if (_disposed) return;
            _disposed = true;
            _services.DriverStateChanged -= OnDriverStateChanged;
            _services.PolicyStateChanged -= OnDriverStateChanged;
        }
    }
}
