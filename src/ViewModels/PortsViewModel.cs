/*
 * Backs the allowed-ports page. It shows a snapshot of the store's ports and lets the user add
 * ports from pasted text or a text file, delete a multi-selection after confirmation, restore
 * recommended ports and export to a text file. Each change goes through the store, is logged,
 * produces a toast and is followed by a re-read of the snapshot. The PortsChanged subscription
 * also reloads through the UI thread, so the list follows changes made elsewhere until Dispose
 * removes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BastionFirewall.Helpers;
using BastionFirewall.Models;
using BastionFirewall.Services;
using BastionFirewall.Views;
using IOPath = System.IO.Path;

#nullable enable

namespace BastionFirewall.ViewModels
{
    /// <summary>
    /// 放行端口页：添加（支持批量粘贴）、删除（批量）、恢复推荐端口、导入导出。
    /// </summary>
    public sealed class PortsViewModel : ObservableObject, IPageViewModel, IDisposable
    {
        private readonly AppServices _services;
        private bool _disposed;
        /// <summary>
        /// Starts empty and is filled by ReloadFromStore at the end of the constructor.
        /// </summary>
        private IReadOnlyList<PortRecord> _ports = new List<PortRecord>();

        public PortsViewModel(AppServices services)
        {
            _services = services;

            AddCommand = new RelayCommand(AddPorts);
            DeleteSelectedCommand = new RelayCommand(DeleteSelected);
            RestoreRecommendedCommand = new RelayCommand(RestoreRecommended);
            ImportCommand = new RelayCommand(Import);
            ExportCommand = new RelayCommand(Export);
            RefreshCommand = new RelayCommand(ReloadFromStore);

            _services.Store.PortsChanged += OnPortsChanged;
            ReloadFromStore();
        }

        public RelayCommand AddCommand { get; }

        public RelayCommand DeleteSelectedCommand { get; }

        public RelayCommand RestoreRecommendedCommand { get; }

        public RelayCommand ImportCommand { get; }

        public RelayCommand ExportCommand { get; }

        public RelayCommand RefreshCommand { get; }

        /// <summary>列表中的多选项。</summary>
        public List<PortRecord> SelectedItems { get; set; } = new List<PortRecord>();

        public IReadOnlyList<PortRecord> Ports
        {
            get => _ports;
            private set
            {
                _ports = value;
                OnPropertyChanged(nameof(Ports));
                OnPropertyChanged(nameof(HasPorts));
                OnPropertyChanged(nameof(TotalText));
                OnPropertyChanged(nameof(EmptyText));
            }
        }

        public bool HasPorts => _ports != null && _ports.Count > 0;

        public string TotalText => $"共 {_ports?.Count ?? 0} 个放行端口";

        public string EmptyText => "暂无放行端口，点击「添加端口」或「恢复推荐端口」开始配置";

        /// <summary>
        /// Only the first recommended port is read from the store; 80 and 443 are literal text.
        /// </summary>
        public string RecommendedHint => $"推荐端口：远程桌面 {_services.Store.GetRecommendedPorts()[0]} / 80 / 443";

        #region 命令实现

        /// <summary>
        /// A failure is only written to the log file, and the previous list stays on screen.
        /// </summary>
        private void ReloadFromStore()
        {
            try
            {
                Ports = _services.Store.SnapshotPorts();
                // Raised here because it is not tied to the Ports setter.
                OnPropertyChanged(nameof(RecommendedHint));
            }
            catch (Exception ex)
            {
                LogFile.Write("刷新放行端口失败: " + ex.Message);
            }
        }

        /// <summary>
        /// A null prompt result means the dialog was cancelled.
        /// </summary>
        private void AddPorts()
        {
            var input = DialogService.Prompt(
                "添加放行端口",
                "每行一个端口，支持批量粘贴；可写「端口|说明」，例如：8080|内部服务。\n常见端口会自动生成说明，重复端口自动忽略。",
                string.Empty,
                "例如：\n8080\n8443|HTTPS-Alt",
                true,
                140,
                "添加");
            if (input == null)
            {
                return;
            }

            // Splitting on both CR and LF with empty entries removed turns
            // "8080\r\n\r\n8443|HTTPS-Alt" into two lines. Parsing and duplicate handling of each
            // line are left to the store.
            var lines = input.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // The "manual" tag separates these entries from the "import" ones added by Import.
            var result = _services.Store.AddPorts(lines, "manual");
            // Logged whatever the outcome; a toast then reports success or a warning depending on
            // Added.
            _services.LogOperation("添加放行端口", result.Describe(), result.Added > 0 ? "成功" : "无新增");

            if (result.Added > 0)
            {
                ToastService.Success(result.Describe() + "。");
            }
            else
            {
                ToastService.Warning("没有新增端口：" + result.Describe());
            }

            ReloadFromStore();
        }

        private void DeleteSelected()
        {
            var selected = SelectedItems;
            if (selected == null || selected.Count == 0)
            {
                ToastService.Warning("请先在列表中选择要删除的端口。");
                return;
            }

            var ports = selected.Select(p => p.Port).ToList();
            // The preview lists at most 20 ports. With 25 selected, 20 are shown followed by a
            // suffix, while the message still states 25.
            var preview = string.Join(", ", ports.Take(20));
            if (ports.Count > 20)
            {
                preview += " 等";
            }

            if (!DialogService.Confirm("删除放行端口",
                $"确定删除以下 {ports.Count} 个放行端口吗？\n\n{preview}\n\n删除后非白名单 IP 将无法访问这些端口。",
                "删除", true, "取消"))
            {
                return;
            }

            // The store returns the number actually removed, which is what the log and toast
            // report; the log receives the preview, not the full list.
            var removed = _services.Store.RemovePorts(ports);
            _services.LogOperation("删除放行端口", preview, $"已删除 {removed} 个");
            ToastService.Success($"已删除 {removed} 个放行端口。");
            ReloadFromStore();
        }

        private void RestoreRecommended()
        {
            var result = _services.EnsureRecommendedPorts();
            // Reloaded before checking the result, so the list reflects whatever the store now
            // holds even on failure; only a failure raises a toast here.
            ReloadFromStore();
            if (!result.Success)
            {
                ToastService.Warning(result.Message);
            }
        }

        private void Import()
        {
            var path = DialogService.OpenFile("导入放行端口", "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*");
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                // An exception while reading or adding ends in an error toast with no reload. A
                // success toast is shown even when nothing new was added.
                var lines = System.IO.File.ReadAllLines(path);
                var result = _services.Store.AddPorts(lines, "import");
                _services.LogOperation("导入放行端口", IOPath.GetFileName(path), result.Describe());
                ToastService.Success("导入完成：" + result.Describe() + "。");
                ReloadFromStore();
            }
            catch (Exception ex)
            {
                ToastService.Error("导入失败：" + ex.Message);
            }
        }

        private void Export()
        {
            var path = DialogService.SaveFile("导出放行端口", "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*", "ports.txt");
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                var ports = _services.Store.SnapshotPorts();
                // Writes one line per port using ToExportLine. File.WriteAllLines replaces any
                // existing file at the path.
                System.IO.File.WriteAllLines(path, ports.Select(p => p.ToExportLine()));
                _services.LogOperation("导出放行端口", IOPath.GetFileName(path), $"导出 {ports.Length} 个");
                ToastService.Success($"已导出 {ports.Length} 个放行端口。");
            }
            catch (Exception ex)
            {
                ToastService.Error("导出失败：" + ex.Message);
            }
        }

        #endregion

        #region 事件 / 导航

        private void OnPortsChanged(object? sender, PortsChangedEventArgs e)
        {
            // Reloads on the UI thread for any port change, whatever the event arguments say.
            UiThread.Post(ReloadFromStore);
        }

        /// <summary>
        /// Safe to call more than once; only the first call removes the handler.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _services.Store.PortsChanged -= OnPortsChanged;
        }

        #endregion

        /// <summary>
        /// Each visit to the page re-reads the store.
        /// </summary>
        public void OnNavigatedTo() => ReloadFromStore();
    }
}
