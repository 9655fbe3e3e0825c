/*
 * Gathers host facts from the registry, network adapters and the kernel, and classifies IP
 * addresses as loopback, public or protected. Protected addresses are the loopbacks plus each
 * adapter's unicast, gateway and DNS addresses. They are built lazily into a list and a string
 * set, held as shared static state, and kept until RefreshProtectedAddresses rebuilds them.
 * IsProtectedAddress normalizes its input the same way entries were normalized, so string keys
 * match. TestSigningDetector is read-only: an environment override takes precedence, and otherwise
 * the kernel code-integrity flags decide.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace BastionFirewall.Helpers;

public static class SystemInfo
{
    /// <summary>
    /// Every write to the two cache fields happens inside this lock and replaces both together, so
    /// the list and the set always describe the same snapshot.
    /// </summary>
    private static readonly object ProtectedGate = new();
    /// <summary>
    /// Null until the first lookup or refresh. Callers only ever receive copies of this list.
    /// </summary>
    private static System.Collections.Generic.List<IPAddress>? _protectedAddresses;
    /// <summary>
    /// Holds the normalized ToString form of each cached address, giving constant-time membership
    /// tests.
    /// </summary>
    private static System.Collections.Generic.HashSet<string>? _protectedAddressSet;

    /// <summary>
    /// Returns the RDP listening port configured in the registry, or 3389 whenever the value is
    /// missing, unreadable or out of range.
    /// </summary>
    public static int DetectRdpPort()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.LocalMachine
                .OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp");
            // The value is null when either the key or the value is absent; the null-conditional
            // covers the missing key.
            var raw = key?.GetValue("PortNumber");
            if (raw is null) return 3389;
            // A DWORD value arrives as an int. Any other type is parsed from its text, so "3390"
            // gives 3390 and "abc" gives 3389.
            int port = raw switch
            {
                int i => i,
                _ => int.TryParse(raw.ToString(), out var parsed) ? parsed : 3389,
            };
            // Only 1–65535 is accepted; a stored 0 or 70000 falls back to 3389.
            return port is > 0 and < 65536 ? port : 3389;
        }
        catch
        {
        }
        // Reached only after a registry exception, such as denied access.
        return 3389;
    }

    /// <summary>
    /// Enumerates non-loopback IPv4 addresses from up, non-loopback network cards.
    /// </summary>
    public static System.Collections.Generic.List<string> GetLocalIPv4Addresses()
    {
        var result = new System.Collections.Generic.List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork)
                    {
                        continue;
                    }
                    var text = unicast.Address.ToString();
                    // The linear Contains check drops an address seen on a second adapter while
                    // keeping first-seen order.
                    if (!result.Contains(text))
                    {
                        result.Add(text);
                    }
                }
            }
        }
        catch
        {
            // Ignore network enumeration failures.
        }
        return result;
    }

    /// <summary>
    /// Enumerates usable remote-administration addresses from up, non-loopback network cards.
    /// IPv4-mapped IPv6 addresses are returned in their IPv4 form, while link-local,
    /// site-local and multicast IPv6 addresses are filtered out because they are not
    /// appropriate LAN whitelist entries.
    /// </summary>
    public static System.Collections.Generic.List<string> GetLocalWhitelistAddresses()
    {
        var result = new System.Collections.Generic.List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    var ip = unicast.Address;
                    if (ip.IsIPv4MappedToIPv6)
                    {
                        ip = ip.MapToIPv4();
                    }

                    if (IPAddress.IsLoopback(ip))
                    {
                        continue;
                    }

                    if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Multicast)
                        {
                            continue;
                        }

                        var bytes = ip.GetAddressBytes();
                        if (bytes.Length == 16 && bytes[0] == 0xFE && (bytes[1] & 0xC0) == 0x80) // fe80::/10
                        {
                            continue;
                        }
                    }
                    else if (ip.AddressFamily != AddressFamily.InterNetwork)
                    {
                        // Any address family other than IPv4 and IPv6 is skipped.
                        continue;
                    }

                    var text = ip.ToString();
                    if (!result.Contains(text))
                    {
                        result.Add(text);
                    }
                }
            }
        }
        catch
        {
            // Ignore network enumeration failures.
        }

        return result;
    }

    /// <summary>
    /// Picks a reasonable primary LAN IPv4 address for UI defaults. Prefers
    /// RFC1918 private ranges (192.168/16, 10/8, 172.16/12), falling back
    /// to the first non-loopback IPv4 address and finally 127.0.0.1.
    /// </summary>
    public static string GetPrimaryLanIp()
    {
        var all = GetLocalIPv4Addresses();
        var preferred = all.FirstOrDefault(ip => ip.StartsWith("192.168.", StringComparison.Ordinal))
            ?? all.FirstOrDefault(ip => ip.StartsWith("10.", StringComparison.Ordinal))
            ?? all.FirstOrDefault(ip =>
            {
                var parts = ip.Split('.');
                if (parts.Length != 4)
                {
                    return false;
                }
                return int.TryParse(parts[1], out var second)
                    && second >= 16 && second <= 31
                    && parts[0] == "172";
            });

        return preferred ?? all.FirstOrDefault() ?? "127.0.0.1";
    }

    public static bool IsLoopback(IPAddress? ip)
    {
        if (ip == null)
        {
            return false;
        }

        if (IPAddress.IsLoopback(ip))
        {
            return true;
        }

        return ip.AddressFamily == AddressFamily.InterNetworkV6
            && ip.Equals(IPAddress.IPv6Loopback);
    }

    /// <summary>
    /// Returns true only when the address falls in none of the non-public ranges checked below;
    /// null returns false.
    /// </summary>
    public static bool IsPublicIp(IPAddress? ip)
    {
        if (ip == null)
        {
            return false;
        }

        if (ip.IsIPv4MappedToIPv6)
        {
            ip = ip.MapToIPv4();
        }

        if (IPAddress.IsLoopback(ip))
        {
            return false;
        }

        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            if (ip.Equals(IPAddress.IPv6Any) || ip.Equals(IPAddress.IPv6Loopback))
            {
                return false;
            }

            if (ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Multicast)
            {
                return false;
            }

            // fc00::/7 (Unique Local Address) is treated as non-public.
            var bytes = ip.GetAddressBytes();
            // The mask keeps the top seven bits: fd12:: gives 0xFD & 0xFE = 0xFC, so it is
            // non-public, and so is fc00::.
            if ((bytes[0] & 0xFE) == 0xFC)
            {
                return false;
            }

            // Every IPv6 address that got past the checks above counts as public.
            return true;
        }

        var ipv4 = ip.GetAddressBytes();
        if (ipv4.Length != 4)
        {
            return false;
        }

        // 0.0.0.0/8 — current network / unspecified
        if (ipv4[0] == 0)
        {
            return false;
        }

        // 10.0.0.0/8 — private
        if (ipv4[0] == 10)
        {
            return false;
        }

        // 127.0.0.0/8 — loopback (defensive)
        if (ipv4[0] == 127)
        {
            return false;
        }

        // 169.254.0.0/16 — link-local
        if (ipv4[0] == 169 && ipv4[1] == 254)
        {
            return false;
        }

        // 172.16.0.0/12 — private
        if (ipv4[0] == 172 && ipv4[1] >= 16 && ipv4[1] <= 31)
        {
            return false;
        }

        // 192.168.0.0/16 — private
        if (ipv4[0] == 192 && ipv4[1] == 168)
        {
            return false;
        }

        // 100.64.0.0/10 — CGNAT shared address space
        if (ipv4[0] == 100 && ipv4[1] >= 64 && ipv4[1] <= 127)
        {
            return false;
        }

        // 224.0.0.0/4 — multicast/reserved
        if (ipv4[0] >= 224)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The first call builds the cache. Later calls return a copy of it, which does not reflect
    /// adapter changes until RefreshProtectedAddresses runs.
    /// </summary>
    public static System.Collections.Generic.List<IPAddress> GetProtectedAddresses()
    {
        lock (ProtectedGate)
        {
            if (_protectedAddresses == null)
            {
                return RefreshProtectedAddressesCore();
            }

            return new System.Collections.Generic.List<IPAddress>(_protectedAddresses);
        }
    }

    /// <summary>
    /// Re-reads every adapter, replaces both caches for later lookups and returns a copy of the new
    /// list.
    /// </summary>
    public static System.Collections.Generic.List<IPAddress> RefreshProtectedAddresses()
    {
        lock (ProtectedGate)
        {
            return RefreshProtectedAddressesCore();
        }
    }

    /// <summary>
    /// Both input and cache entries pass through NormalizeAddress, so fe80::1%12 is looked up as
    /// "fe80::1" and matches an adapter entry.
    /// </summary>
    public static bool IsProtectedAddress(IPAddress? ip)
    {
        if (ip == null)
        {
            return false;
        }

        ip = NormalizeAddress(ip);
        if (IsLoopback(ip))
        {
            return true;
        }

        lock (ProtectedGate)
        {
            if (_protectedAddressSet == null)
            {
                // After this call the set is non-null, which makes the null-forgiving access below
                // valid.
                RefreshProtectedAddressesCore();
            }

            return _protectedAddressSet!.Contains(ip.ToString());
        }
    }

    /// <summary>
    /// The text is trimmed before parsing; null, blank or unparseable input returns false.
    /// </summary>
    public static bool IsProtectedAddress(string? ipText)
    {
        return !string.IsNullOrWhiteSpace(ipText)
            && IPAddress.TryParse(ipText.Trim(), out var ip)
            && IsProtectedAddress(ip);
    }

    /// <summary>
    /// Every caller holds ProtectedGate. It builds fresh collections, assigns both cache fields at
    /// the end and returns a copy of the list.
    /// </summary>
    private static System.Collections.Generic.List<IPAddress> RefreshProtectedAddressesCore()
    {
        var list = new System.Collections.Generic.List<IPAddress>();
        var set = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        // The loopbacks are seeded before enumeration, so they stay protected even if adapter
        // enumeration throws.
        AddProtectedAddress(list, set, IPAddress.Loopback);
        AddProtectedAddress(list, set, IPAddress.IPv6Loopback);

        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic == null)
                {
                    continue;
                }

                IPInterfaceProperties properties;
                try
                {
                    // Each adapter gets its own try blocks, so one failing adapter or table does
                    // not stop the others from being read.
                    properties = nic.GetIPProperties();
                }
                catch
                {
                    continue;
                }

                if (properties == null)
                {
                    continue;
                }

                try
                {
                    // Only unicast addresses require an up, non-loopback adapter. Gateway and DNS
                    // entries below are taken from every adapter whose properties could be read.
                    if (nic.OperationalStatus == OperationalStatus.Up &&
                        nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        foreach (var unicast in properties.UnicastAddresses)
                        {
                            if (unicast != null)
                            {
                                AddProtectedAddress(list, set, unicast.Address);
                            }
                        }
                    }
                }
                catch
                {
                    // Ignore a broken address table for one adapter and continue.
                }

                try
                {
                    foreach (var gateway in properties.GatewayAddresses)
                    {
                        if (gateway != null)
                        {
                            AddProtectedAddress(list, set, gateway.Address);
                        }
                    }
                }
                catch
                {
                    // Ignore a broken gateway table for one adapter and continue.
                }

                try
                {
                    foreach (var dns in properties.DnsAddresses)
                    {
                        AddProtectedAddress(list, set, dns);
                    }
                }
                catch
                {
                    // Ignore a broken DNS table for one adapter and continue.
                }
            }
        }
        catch
        {
            // Ignore adapter enumeration failures; loopback addresses remain protected.
        }

        _protectedAddresses = list;
        _protectedAddressSet = set;
        return new System.Collections.Generic.List<IPAddress>(list);
    }

    /// <summary>
    /// Adds a normalized address unless it is unspecified, broadcast, not IPv4 or IPv6, multicast,
    /// or already present.
    /// </summary>
    private static void AddProtectedAddress(System.Collections.Generic.List<IPAddress> list,
        System.Collections.Generic.HashSet<string> set,
        IPAddress? ip)
    {
        if (ip == null)
        {
            return;
        }

        ip = NormalizeAddress(ip);
        if (ip.Equals(IPAddress.Any)
            || ip.Equals(IPAddress.IPv6Any)
            || ip.Equals(IPAddress.Broadcast)
            || (ip.AddressFamily != AddressFamily.InterNetwork && ip.AddressFamily != AddressFamily.InterNetworkV6)
            || (ip.AddressFamily == AddressFamily.InterNetworkV6 && ip.IsIPv6Multicast))
        {
            return;
        }

        var bytes = ip.GetAddressBytes();
        // This excludes IPv4 first octets 224–239: 239 gives 0xEF & 0xF0 = 0xE0 and is skipped,
        // while 240 gives 0xF0 and is kept.
        if (bytes.Length == 4 && (bytes[0] & 0xF0) == 0xE0)
        {
            return;
        }

        var key = ip.ToString();
        // The string key lets a DNS server shared by two adapters enter the list only once.
        if (!set.Add(key))
        {
            return;
        }

        list.Add(ip);
    }

    /// <summary>
    /// Converts mapped IPv4 to plain IPv4, then rebuilds scoped IPv6 from its bytes, dropping the
    /// "%12" suffix from ToString so keys compare equal.
    /// </summary>
    private static IPAddress NormalizeAddress(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6)
        {
            ip = ip.MapToIPv4();
        }

        if (ip.AddressFamily == AddressFamily.InterNetworkV6 && ip.ScopeId != 0)
        {
            ip = new IPAddress(ip.GetAddressBytes());
        }

        return ip;
    }

    /// <summary>
    /// Maps numeric ServiceControllerStatus values to display text; any other number gets the
    /// fallback text.
    /// </summary>
    public static string DescribeState(uint serviceState)
    {
        return serviceState switch
        {
            (uint)ServiceControllerStatus.Stopped => "已停止",
            (uint)ServiceControllerStatus.StartPending => "启动中",
            (uint)ServiceControllerStatus.StopPending => "停止中",
            (uint)ServiceControllerStatus.Running => "运行中",
            (uint)ServiceControllerStatus.ContinuePending => "继续挂起",
            (uint)ServiceControllerStatus.PausePending => "暂停挂起",
            (uint)ServiceControllerStatus.Paused => "已暂停",
            _ => "未知状态"
        };
    }
}

/// <summary>
/// Read-only Windows test-signing / unsigned-driver risk detector.
/// It does not change bcdedit or driver state; the environment variable is only a test backdoor.
/// </summary>
public static class TestSigningDetector
{
    /// <summary>
    /// The struct is passed by ref so the kernel fills CodeIntegrityOptions in place; the return
    /// value is an NTSTATUS, where 0 means success.
    /// </summary>
    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(
        int systemInformationClass,
        ref SystemCodeIntegrityInformation systemInformation,
        int systemInformationLength,
        out int returnLength);

    /// <summary>SystemCodeIntegrityInformation.</summary>
    private const int SystemCodeIntegrityInformationClass = 103;

    /// <summary>CODEINTEGRITY_OPTION_TESTSIGN.</summary>
    private const int CodeIntegrityOptionTestSign = 0x00000002;

    /// <summary>
    /// Sequential layout keeps Length first and CodeIntegrityOptions second, matching the native
    /// structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemCodeIntegrityInformation
    {
        public int Length;
        public int CodeIntegrityOptions;
    }

    /// <summary>
    /// A non-blank override of "0" or "1" decides first; any other value falls through to the
    /// kernel query.
    /// </summary>
    public static bool IsTestSigningEnabled()
    {
        try
        {
            var forced = Environment.GetEnvironmentVariable("WELRENIX_FORCE_TESTSIGNING");
            if (!string.IsNullOrWhiteSpace(forced))
            {
                var value = forced.Trim();
                if (value == "0")
                {
                    return false;
                }

                if (value == "1")
                {
                    return true;
                }
            }
        }
        catch
        {
            // Ignore diagnostic-only environment variable errors.
        }

        try
        {
            // Length tells the kernel the buffer size; two ints make 8 bytes.
            var info = new SystemCodeIntegrityInformation
            {
                Length = Marshal.SizeOf(typeof(SystemCodeIntegrityInformation)),
            };
            var status = NtQuerySystemInformation(SystemCodeIntegrityInformationClass, ref info, info.Length, out _);
            if (status != 0)
            {
                // Fail closed: losing the Code Integrity signal must not be displayed as normal signing.
                return true;
            }

            // True only when the test-sign bit is set in the returned options.
            return (info.CodeIntegrityOptions & CodeIntegrityOptionTestSign) != 0;
        }
        catch
        {
            // Exceptions are treated as unable to verify and raise the risk level, not take normal signing.
            return true;
        }
    }
}
