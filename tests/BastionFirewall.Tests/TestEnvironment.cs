using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Bastion.Firewall;
using BastionFirewall.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BastionFirewall.Tests;

/// <summary>
/// Points the data folder at a fresh temporary folder before AppPaths is first touched, and holds
/// what several test classes share: a free port, a driver file, the stand-in driver started and
/// removed through the app, and one read from the device.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string DataDir = Path.Combine(Path.GetTempPath(), "bastion-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataDir);
        Environment.SetEnvironmentVariable("BASTION_DATA_DIR", DataDir);
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>A driver file to install (the stand-in service only checks that it exists).</summary>
    public static string SysFile()
    {
        var path = Path.Combine(DataDir, "BastionFw-" + Guid.NewGuid().ToString("N") + ".sys");
        File.WriteAllBytes(path, new byte[] { 0x4D, 0x5A });
        return path;
    }

    /// <summary>Installs and starts the stand-in driver through the app, as the Driver page does.</summary>
    public static async Task<AppServices> StartDriverAsync()
    {
        var services = AppServices.Create();
        await services.InitializeAsync();
        var install = await services.InstallDriverAsync(SysFile(), false);
        Assert.True(install.Success, install.Message);
        var start = await services.StartDriverAsync();
        Assert.True(start.Success, start.Message);
        return services;
    }

    public static async Task RemoveDriverAsync(AppServices services)
    {
        AppServices.ReadOnlyMode = false;
        await services.UninstallDriverAsync();
        File.Delete(AppPaths.InstalledDriverPath);
    }

    public static T Device<T>(DriverService driver, Func<BastionClient, T> call)
    {
        Assert.True(driver.TryExecute(call, out var value, out var error), error);
        return value;
    }
}
