using BastionFirewall.Models;

namespace BastionFirewall.Services;

// SKELETON — filled in by issue 9.
/// <summary>更新清单（JSON）：版本、安装包地址及其 SHA-256。</summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
}

public sealed class UpdateService
{
    public const string CurrentVersion = "1.6.11";

    /// <summary>最近一次检查发现的较新版本；没有更新时为 null。</summary>
    public UpdateManifest? Latest { get; private set; }

    /// <summary>读取清单，比对版本。成功时 Latest 为新版本或 null；失败返回原因。</summary>
    public Task<OperationResult> CheckAsync(string manifestUrl) => throw new NotImplementedException();

    /// <summary>下载 Latest 的安装包到暂存目录并校验 SHA-256。</summary>
    public Task<OperationResult> DownloadAsync() => throw new NotImplementedException();

    /// <summary>写出并启动替换脚本（等待本进程退出、覆盖程序目录、重新启动）；成功后调用方退出程序。</summary>
    public OperationResult Apply() => throw new NotImplementedException();
}
