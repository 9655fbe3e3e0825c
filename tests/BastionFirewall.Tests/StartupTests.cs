using BastionFirewall.Services;

namespace BastionFirewall.Tests;

/// <summary>What the App's start-up joins below the windows: licence import refusals.</summary>
public class StartupTests
{
    /// <summary>A licence file with the fields LicenseService reads; never a valid one (no key is made).</summary>
    private static string LicenseFile(string machine, string sig)
    {
        var path = Path.Combine(Path.GetTempPath(), "bastion-licence-" + Guid.NewGuid().ToString("N") + ".keys");
        File.WriteAllText(path, $$"""
            { "product": "{{LicenseService.ProductId}}", "machine": "{{machine}}", "type": "permanent",
              "issued": "2024-01-01", "sig": "{{sig}}" }
            """);
        return path;
    }

    [Theory]
    [InlineData(false, "机器码不匹配")]
    [InlineData(true, "签名校验失败")]
    public void ImportLicense_RefusesOtherMachineAndForgedSignature(bool thisMachine, string reason)
    {
        var license = AppServices.Create().License;
        var machine = thisMachine ? license.MachineCode : "0000-1111-2222-3333";
        var path = LicenseFile(machine, new string('a', 64));
        try
        {
            var result = license.ImportLicense(path);

            Assert.False(result.Success);
            Assert.Contains(reason, result.Message);
            Assert.False(license.Authorized);
            Assert.False(license.State.Authorized);
            Assert.False(File.Exists(Path.Combine(AppPaths.Root, LicenseService.LicenseFileName)));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
