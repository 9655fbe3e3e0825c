/*
 * Runs UpdateService against an HttpListener on a free loopback port that serves byte arrays by
 * request path and returns 404 for any path not registered. Tests publish a JSON manifest naming a
 * version, the package URL and its SHA-256, then call CheckAsync, DownloadAsync and Apply. The
 * tests cover version comparison, staging only a package whose hash matches, and the failure
 * messages for an unreachable server or a body that is not a manifest.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using BastionFirewall.Services;
using static BastionFirewall.Tests.TestEnvironment;

namespace BastionFirewall.Tests;

/// <summary>Update check, download and hash check against a manifest and a package served on 127.0.0.1.</summary>
public sealed class UpdateServiceTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _files = new();
    /// <summary>
    /// A new port is picked per instance, and xUnit creates one instance per test, so every test
    /// gets its own listener.
    /// </summary>
    private readonly string _base = "http://127.0.0.1:" + FreePort() + "/";

    public UpdateServiceTests()
    {
        _listener.Prefixes.Add(_base);
        _listener.Start();
        // GetContextAsync throws once Dispose closes the listener, and that exception ends this
        // loop.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                if (_files.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body)) await ctx.Response.OutputStream.WriteAsync(body);
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();

    /// <summary>
    /// Registers or replaces the body for a path and returns its full URL, e.g. "/fhq.json" becomes
    /// the base URL plus "fhq.json".
    /// </summary>
    private string Serve(string path, byte[] body)
    {
        _files[path] = body;
        return _base + path.TrimStart('/');
    }

    /// <summary>
    /// Every manifest points at pkg.zip on this listener, and a later call overwrites the earlier
    /// manifest at the same path.
    /// </summary>
    private string ServeManifest(string version, string sha256) => Serve("/fhq.json", Encoding.UTF8.GetBytes(
        $$"""{"version":"{{version}}","url":"{{_base}}pkg.zip","sha256":"{{sha256}}"}"""));

    [Fact]
    public async Task Check_FindsNewerVersion_NotAnEqualOne()
    {
        var updater = AppServices.Create().Updater;

        // A newer version sets Latest, while an equal version still succeeds but leaves Latest
        // null. The hash is not used by a check.
        var newer = await updater.CheckAsync(ServeManifest("1.10.0", "00"));
        Assert.True(newer.Success, newer.Message);
        Assert.Equal("1.10.0", updater.Latest?.Version);

        var same = await updater.CheckAsync(ServeManifest(UpdateService.CurrentVersion, "00"));
        Assert.True(same.Success, same.Message);
        Assert.Null(updater.Latest);
    }

    [Fact]
    public async Task Download_StagesPackageWhenHashMatches_RefusesItOtherwise()
    {
        var zip = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, and that disposal
        // is what writes the finished zip into it.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        using (var writer = new StreamWriter(archive.CreateEntry("BastionFirewall.exe").Open()))
            writer.Write("new build");
        var package = zip.ToArray();
        Serve("/pkg.zip", package);
        var staged = Path.Combine(AppPaths.Root, "update", "files", "BastionFirewall.exe");
        var updater = new UpdateService();

        Assert.True((await updater.CheckAsync(ServeManifest("2.0", Convert.ToHexString(SHA256.HashData(package))))).Success);
        var ok = await updater.DownloadAsync();
        Assert.True(ok.Success, ok.Message);
        Assert.Equal("new build", File.ReadAllText(staged));

        // The second manifest's hash belongs to other bytes, so the download must fail, delete the
        // file staged before, and leave nothing for Apply.
        Assert.True((await updater.CheckAsync(ServeManifest("2.0", Convert.ToHexString(SHA256.HashData(new byte[] { 1 }))))).Success);
        var refused = await updater.DownloadAsync();
        Assert.False(refused.Success);
        Assert.Contains("SHA-256", refused.Message);
        Assert.False(File.Exists(staged));
        Assert.Equal("没有已下载并校验的更新。", updater.Apply().Message);
    }

    [Fact]
    public async Task Check_FailsWithReason_WhenUnreachableOrManifestIsBad()
    {
        var updater = new UpdateService();

        // A second free port has no listener on it, so the connection fails, and the message must
        // carry a reason after its prefix.
        var unreachable = await updater.CheckAsync("http://127.0.0.1:" + FreePort() + "/fhq.json");
        Assert.False(unreachable.Success);
        Assert.StartsWith("检查更新失败：", unreachable.Message);
        Assert.True(unreachable.Message.Length > "检查更新失败：".Length);

        var bad = await updater.CheckAsync(Serve("/bad.json", Encoding.UTF8.GetBytes("<html>")));
        Assert.False(bad.Success);
        Assert.StartsWith("更新清单格式无效", bad.Message);
        Assert.Null(updater.Latest);
    }
}
