/*
 * Data holders for a self-check run: each SelfCheckItem is one named check with a pass flag and a
 * detail text, and SelfCheckReport groups the items with start and finish times, pass and fail
 * counts, an overall result, an optional error and a driver summary.
 */
using System.Collections.Generic;
using System.Net.NetworkInformation;

using Bastion.Firewall;

namespace BastionFirewall.Services;

public sealed class SelfCheckItem
{
    public string Name { get; set; }
    public bool Pass { get; set; }
    public string Detail { get; set; }
}

public sealed class SelfCheckReport
{
    public DateTime StartedAt { get; set; }
    public DateTime FinishedAt { get; set; }
    public bool Pass { get; set; }
    public int PassCount { get; set; }
    public int FailCount { get; set; }
    public List<SelfCheckItem> Items { get; set; } = new();
    public string? Error { get; set; }
    public string? DriverSummary { get; set; }
    /// <summary>
    /// Defaults to a fixed text naming the GUI release build folder.
    /// </summary>
    public string BuildExeHashNote { get; set; } = "GUI build: gui\\bin\\Release (framework-dependent)";
    public ulong BaselineBlocked { get; set; }
}
