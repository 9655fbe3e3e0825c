using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Bastion.Firewall;

/// <summary>
/// BastionFw 驱动协议（版本 0x00010000）：METHOD_BUFFERED 的 IOCTL 与定长结构。
/// 变长请求为一个定长头后接若干定长元素。
/// </summary>
public static class BastionIoctl
{
    public const uint ProtocolVersion = 0x00010000;

    private static uint Code(uint function) => (0x22u << 16) | (function << 2);   // FILE_DEVICE_UNKNOWN, METHOD_BUFFERED, FILE_ANY_ACCESS

    public static readonly uint GetStatus = Code(0x800);
    public static readonly uint GetConfig = Code(0x801);
    public static readonly uint SetConfig = Code(0x802);
    public static readonly uint AddIps = Code(0x803);
    public static readonly uint DelIps = Code(0x804);
    /// <summary>请求为一个 uint 名单类型。</summary>
    public static readonly uint ClearList = Code(0x805);
    public static readonly uint GetListCounts = Code(0x806);
    public static readonly uint PortOp = Code(0x807);
    public static readonly uint GetPorts = Code(0x808);
    public static readonly uint SetLocalIps = Code(0x809);
    public static readonly uint ReadEvents = Code(0x80A);

    /// <summary>PORT_OP 的操作与端口种类。</summary>
    public const uint PortOpAdd = 1, PortOpDelete = 2, PortOpSet = 3;
    public const uint PortKindAllowed = 0, PortKindHoneypot = 1;

    /// <summary>一次请求的上限：名单元素、端口、受保护地址、一次读出的事件。</summary>
    public const int MaxIpsPerCall = 512;
    public const int MaxPortsPerKind = 4096;
    public const int MaxLocalIps = 128;
    public const int MaxEventsPerRead = 256;
}

[InlineArray(16)]
public struct BastionAddressBytes
{
    private byte _element0;
}

/// <summary>驱动中的一个 IP 键：地址族（AF_INET 2 / AF_INET6 23）与 16 字节地址（IPv4 占前 4 字节）。</summary>
[StructLayout(LayoutKind.Sequential)]
public struct BastionIpKey
{
    public uint Family;
    public BastionAddressBytes Address;

    public static BastionIpKey From(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        var key = new BastionIpKey { Family = ip.AddressFamily == AddressFamily.InterNetwork ? 2u : 23u };
        ip.GetAddressBytes().CopyTo(key.Address);
        return key;
    }

    public override string ToString()
    {
        ReadOnlySpan<byte> bytes = Address;
        return new IPAddress(Family == 2u ? bytes[..4] : bytes).ToString();
    }
}

/// <summary>ADD_IPS / DEL_IPS 的元素：IP 键与来源代码。</summary>
[StructLayout(LayoutKind.Sequential)]
public struct BastionIpEntry
{
    public BastionIpKey Key;
    public uint Source;
}

/// <summary>ADD_IPS / DEL_IPS 的请求头，后接 Count 个 BastionIpEntry。名单 0 黑名单，1 白名单。</summary>
[StructLayout(LayoutKind.Sequential)]
public struct BastionIpBatchHeader
{
    public uint ListType;
    public uint Count;
}

/// <summary>SET_LOCAL_IPS 的请求头，后接 Count 个 BastionIpKey（至多 MaxLocalIps 个）。</summary>
[StructLayout(LayoutKind.Sequential)]
public struct BastionLocalIpsHeader
{
    public uint Count;
}

/// <summary>PORT_OP 的请求头，后接 Count 个 uint 端口。</summary>
[StructLayout(LayoutKind.Sequential)]
public struct BastionPortOpHeader
{
    public uint Op;
    public uint Kind;
    public uint Count;
}

/// <summary>GET_PORTS 的应答头，后接 AllowedCount + HoneypotCount 个 uint 端口。</summary>
[StructLayout(LayoutKind.Sequential)]
public struct BastionPortsHeader
{
    public uint AllowedCount;
    public uint HoneypotCount;
}

/// <summary>GET_STATUS 的应答。</summary>
[StructLayout(LayoutKind.Sequential)]
public struct BastionStatus
{
    public uint ProtocolVersion;
    public uint PolicyEnabled;
    public ulong UptimeSeconds;
    public ulong TotalClassifyCalls;
    public ulong TotalBlocked;
    public ulong PacketsIn;
    public ulong PacketsOut;
}

/// <summary>GET_CONFIG / SET_CONFIG：开关为 0/1，限制为 0 表示关闭。</summary>
[StructLayout(LayoutKind.Sequential)]
public struct BastionConfig
{
    public uint PolicyEnabled;
    public uint AutoBlacklistEnabled;
    public uint AutoBlacklistOnHoneypot;
    public uint AutoBlacklistOnRateLimit;
    public uint AutoBlacklistOnConnLimit;
    public uint AutoBlacklistOnBlockedPort;
    public uint BlockOutboundBlacklisted;
    public uint AllowLoopback;
    public uint LogBlocked;
    public uint RateLimitPer10s;
    public uint ConnLimitPerIp;
    public uint MaxBlacklistEntries;
    public uint MaxTrackedIps;
}

/// <summary>GET_LIST_COUNTS 的应答。</summary>
[StructLayout(LayoutKind.Sequential)]
public struct BastionListCounts
{
    public uint WhitelistCount;
    public uint BlacklistCount;
}

/// <summary>放行端口与蜜罐端口（GET_PORTS 解码后）。</summary>
public sealed class BastionPorts
{
    public int[] AllowedPorts { get; init; } = Array.Empty<int>();
    public int[] HoneypotPorts { get; init; } = Array.Empty<int>();
}

/// <summary>
/// READ_EVENTS 的一个事件。Type：1 拦截，2 蜜罐，3 限速，4 连接数，5 自动拉黑，6 非拦截事件。
/// Direction：0 入站，1 出站。
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct BastionEvent
{
    public long TimestampFileTimeUtc;
    public uint Type;
    public uint Reason;
    public uint Direction;
    public uint ProcessId;
    public ushort LocalPort;
    public ushort RemotePort;
    public BastionIpKey Key;

    public DateTime Time => TimestampFileTimeUtc > 0 ? DateTime.FromFileTimeUtc(TimestampFileTimeUtc).ToLocalTime() : DateTime.Now;
}

/// <summary>READ_EVENTS 的应答头，后接 Count 个 BastionEvent。</summary>
[StructLayout(LayoutKind.Sequential)]
public struct BastionEventsHeader
{
    public uint Count;
    public uint Dropped;
}

/// <summary>驱动拦截原因代码的显示文字。</summary>
public static class BastionReasonText
{
    public static string Describe(uint reason) => reason switch
    {
        1u => "命中黑名单",
        2u => "端口未放行",
        3u => "访问蜜罐端口",
        4u => "超过速率限制",
        5u => "超过连接数限制",
        6u => "出站目标在黑名单",
        _ => "其他（" + reason + "）"
    };
}
