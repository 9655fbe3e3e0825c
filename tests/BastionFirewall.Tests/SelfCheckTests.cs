using System.Text.Json;
using BastionFirewall.Services;
using static BastionFirewall.Tests.TestEnvironment;

namespace BastionFirewall.Tests;

/// <summary>The program's own end-to-end self-check (--test=selfcheck) on the stand-ins.</summary>
public class SelfCheckTests
{
    [Fact]
    public async Task SelfCheckPassesEveryItem()
    {
        var services = await StartDriverAsync();
        try
        {
            var result = await SelfCheckRunner.RunAsync(services);

            using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppPaths.Root, "selftest-report.json")));
            var failed = report.RootElement.GetProperty("Items").EnumerateArray()
                .Where(i => !i.GetProperty("Pass").GetBoolean())
                .Select(i => i.GetProperty("Name").GetString() + ": " + i.GetProperty("Detail").GetString());
            Assert.Empty(failed);
            Assert.True(result.Success, result.Message);
            Assert.Equal(21, report.RootElement.GetProperty("PassCount").GetInt32());
            Assert.False(services.PolicyEnabled);
        }
        finally
        {
            await RemoveDriverAsync(services);
        }
    }
}
