/*
 * Checks a JSON manifest for a version newer than CurrentVersion, downloads the package it names
 * into the data directory, verifies its SHA-256 and unpacks it. It then launches a batch script
 * that replaces the program files after this process exits. The calls must run in order:
 * CheckAsync sets Latest, DownloadAsync needs Latest and leaves the unpacked files in place, and
 * Apply needs those files. Each step reports failure through OperationResult instead of throwing.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using BastionFirewall.Models;

namespace BastionFirewall.Services;

/// <summary>更新清单（JSON）：版本、安装包地址及其 SHA-256。</summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
}

/// <summary>
/// 在线更新：读取更新清单，下载安装包（zip，内容为程序目录的文件）到数据目录下的 update\ 暂存并校验 SHA-256，
/// 再由替换脚本在本进程退出后覆盖程序目录并重新启动。
/// </summary>
public sealed class UpdateService
{
    /// <summary>
    /// Read with Version.Parse during the comparison, so it must remain a valid dotted version
    /// string.
    /// </summary>
    public const string CurrentVersion = "1.6.11";

    // 等待旧进程退出，把解压后的文件覆盖到程序目录，再启动新版本；路径经环境变量传入。
    private const string ApplyScript =
        "@echo off\r\n" +
        ":wait\r\n" +
        "tasklist /FI \"PID eq %BASTION_PID%\" /NH | find \"%BASTION_PID%\" >nul && (ping -n 2 127.0.0.1 >nul & goto wait)\r\n" +
        "xcopy \"%BASTION_STAGE%\\*\" \"%BASTION_TARGET%\" /E /Y /I /Q >nul\r\n" +
        "start \"\" \"%BASTION_EXE%\"\r\n";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    private static string StagingDir => Path.Combine(AppPaths.Root, "update");
    private static string StagedFilesDir => Path.Combine(StagingDir, "files");

    /// <summary>最近一次检查发现的较新版本；没有更新时为 null。</summary>
    public UpdateManifest? Latest { get; private set; }

    /// <summary>读取清单，比对版本。成功时 Latest 为新版本或 null；失败返回原因。</summary>
    public async Task<OperationResult> CheckAsync(string manifestUrl)
    {
        UpdateManifest? manifest;
        try
        {
            var json = await Http.GetStringAsync(manifestUrl).ConfigureAwait(false);
            // Case-insensitive matching accepts the property names in any case. A JSON body of
            // null gives a null manifest, which is rejected below.
            manifest = JsonSerializer.Deserialize<UpdateManifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (JsonException ex)
        {
            return OperationResult.Fail("更新清单格式无效：" + ex.Message);
        }
        catch (Exception ex)
        {
            return OperationResult.Fail("检查更新失败：" + ex.Message);
        }

        if (manifest == null || !Version.TryParse(manifest.Version, out var latest))
            return OperationResult.Fail("更新清单无效：缺少有效的版本号。");

        // Version compares each component in turn, so 1.6.12 is newer than 1.6.11 and 1.10.0 is
        // newer than 1.9.0. An equal or older manifest clears Latest.
        if (latest <= Version.Parse(CurrentVersion))
        {
            Latest = null;
            return OperationResult.Ok("当前已是最新版本 v" + CurrentVersion + "。");
        }

        Latest = manifest;
        return OperationResult.Ok("发现新版本 v" + manifest.Version + "。");
    }

    /// <summary>下载 Latest 的安装包到暂存目录并校验 SHA-256，校验通过后解压待替换。</summary>
    public async Task<OperationResult> DownloadAsync()
    {
        // Copied to a local, so the whole download uses one manifest even if Latest changes
        // meanwhile.
        var manifest = Latest;
        if (manifest == null)
            return OperationResult.Fail("没有可下载的新版本。");

        var package = Path.Combine(StagingDir, "package.zip");
        try
        {
            // Wiping the folder first removes earlier packages and unpacked files. This keeps
            // ExtractToDirectory from failing on existing files and keeps Apply from seeing a mix
            // of versions.
            if (Directory.Exists(StagingDir)) Directory.Delete(StagingDir, true);
            Directory.CreateDirectory(StagingDir);

            // ResponseHeadersRead streams the body to disk instead of buffering the whole package
            // in memory.
            using (var response = await Http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                await using var file = File.Create(package);
                await response.Content.CopyToAsync(file).ConfigureAwait(false);
            }

            string hash;
            // The write stream is already closed, so the hash covers the fully written file.
            // ToHexString returns uppercase hex, which is why the comparison ignores case.
            await using (var file = File.OpenRead(package))
                hash = Convert.ToHexString(await SHA256.HashDataAsync(file).ConfigureAwait(false));
            if (!string.Equals(hash, manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(package);
                return OperationResult.Fail("安装包校验失败：SHA-256 与更新清单不一致，已丢弃。");
            }

            // The files are unpacked only after the hash matches, so the existence of
            // StagedFilesDir is what Apply checks.
            ZipFile.ExtractToDirectory(package, StagedFilesDir);
            return OperationResult.Ok("新版本 v" + manifest.Version + " 已下载并校验。");
        }
        catch (Exception ex)
        {
            return OperationResult.Fail("下载更新失败：" + ex.Message);
        }
    }

    /// <summary>写出并启动替换脚本（等待本进程退出、覆盖程序目录、重新启动）；成功后调用方退出程序。</summary>
    public OperationResult Apply()
    {
        if (!Directory.Exists(StagedFilesDir))
            return OperationResult.Fail("没有已下载并校验的更新。");
        try
        {
            var script = Path.Combine(StagingDir, "apply.cmd");
            File.WriteAllText(script, ApplyScript);
            // The doubled quotes keep the script path quoted after cmd /c strips the outer pair,
            // so paths with spaces work.
            var start = new ProcessStartInfo("cmd.exe", "/c \"\"" + script + "\"\"") { UseShellExecute = false, CreateNoWindow = true };
            start.Environment["BASTION_PID"] = Environment.ProcessId.ToString();
            start.Environment["BASTION_STAGE"] = StagedFilesDir;
            // Trimming the trailing separator keeps the quoted target in the script from ending in
            // a backslash just before its closing quote.
            start.Environment["BASTION_TARGET"] = Path.TrimEndingDirectorySeparator(AppPaths.ExeDirectory);
            start.Environment["BASTION_EXE"] = AppPaths.ExePath;
            // The script waits in its loop until this PID is gone, so the files are copied only
            // once the caller exits.
            Process.Start(start);
            return OperationResult.Ok("更新已就绪，程序将重启以完成更新。");
        }
        catch (Exception ex)
        {
            return OperationResult.Fail("启动更新失败：" + ex.Message);
        }
    }
}
