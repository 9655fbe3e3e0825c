/*
 * Defines the data the firewall service passes around: event payloads describing IP-list and port
 * changes, and per-call tallies for IP and port additions whose Describe methods turn the counts
 * into a one-line summary.
 */
using System.Collections.Concurrent;
using BastionFirewall.Models;
using Microsoft.Win32;

namespace BastionFirewall.Services;

public sealed class IpListChangedEventArgs : EventArgs
{
    public uint ListType;
    public IReadOnlyList<IpRecord> Added;
    public IReadOnlyList<IpRecord> Removed;
    public bool Cleared;
}

public sealed class PortsChangedEventArgs : EventArgs
{
    public bool Cleared;
    public bool HoneypotChanged;
    public IReadOnlyList<int> AddedPorts;
    public IReadOnlyList<int> RemovedPorts;
    public IReadOnlyList<PortRecord> CurrentPorts;
    public IReadOnlyList<int> CurrentHoneypots;
}

/// <summary>
/// IP 添加的统计结果。
/// </summary>
public sealed class IpAddResult
{
    public int Added;
    public int Duplicate;
    public int Invalid;
    public int Protected;
    public int RemovedFromOpposite;
    public List<string> InvalidSamples = [];
    public List<string> ProtectedSamples = [];

    /// <summary>
    /// Added is always reported, and each other count is appended only when above zero, so Added=3,
    /// Invalid=1 yields just the added and invalid phrases; the sample lists are not included.
    /// </summary>
    public string Describe()
    {
        var s = $"新增 {Added} 个";
        if (Duplicate > 0) s += $"，重复 {Duplicate} 个";
        if (Invalid > 0) s += $"，无效 {Invalid} 个";
        if (Protected > 0) s += $"，受保护地址 {Protected} 个";
        if (RemovedFromOpposite > 0) s += $"，从对侧名单移除 {RemovedFromOpposite} 个";
        return s;
    }
}

public sealed class PortAddResult
{
    public int Added;
    public int Duplicate;
    public int Invalid;

    /// <summary>
    /// Same pattern as the IP summary: zero duplicate or invalid counts are left out.
    /// </summary>
    public string Describe()
    {
        var s = $"新增 {Added} 个端口";
        if (Duplicate > 0) s += $"，重复 {Duplicate} 个";
        if (Invalid > 0) s += $"，无效 {Invalid} 个";
        return s;
    }
}
