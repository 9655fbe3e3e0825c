/*
 * Takes a snapshot of the machine's TCP connections and can drop every IPv4 connection to one
 * remote address, with both public methods running on the thread pool. Both rely on ReadRows,
 * which reads the IPv4 or IPv6 owner-PID table from GetExtendedTcpTable into Rows with host-order
 * ports. The snapshot groups rows by remote address text and resolves owning processes through a
 * per-call PID cache. Disconnecting rereads the IPv4 table and passes each matching row's native
 * fields back to SetTcpEntry with the DELETE_TCB state.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using BastionFirewall.Models;

namespace BastionFirewall.Services;

/// <summary>
/// 当前 TCP 连接：按远端 IP 聚合的快照（GetExtendedTcpTable），以及断开某 IP 的全部 IPv4 连接（SetTcpEntry / DELETE_TCB）。
/// </summary>
public sealed class ConnectionService
{
    private const int AfInet = 2;
    private const int AfInet6 = 23;
    private const int TcpTableOwnerPidAll = 5;
    private const uint ErrorInsufficientBuffer = 122;
    private const uint StateListen = 2;
    private const uint StateDeleteTcb = 12;

    /// <summary>
    /// Indexed by the native state number, so index 0 is an unused placeholder and, for example,
    /// state 5 reads as ESTABLISHED.
    /// </summary>
    private static readonly string[] StateNames =
    {
        "", "CLOSED", "LISTEN", "SYN_SENT", "SYN_RCVD", "ESTABLISHED", "FIN_WAIT1",
        "FIN_WAIT2", "CLOSE_WAIT", "CLOSING", "LAST_ACK", "TIME_WAIT", "DELETE_TCB"
    };

    /// <summary>读取 IPv4 与 IPv6 连接表，去掉监听行和没有远端地址的行，按远端 IP 聚合（连接数多的在前）。</summary>
    public Task<ConnectionSnapshot> GetSnapshotAsync() => Task.Run(() =>
    {
        // One timestamp is shared by every record and by the snapshot, so all entries report the
        // same refresh time.
        var now = DateTime.Now;
        var rows = ReadRows(AfInet).Concat(ReadRows(AfInet6))
            .Where(r => r.State != StateListen && !r.Remote.Equals(IPAddress.Any) && !r.Remote.Equals(IPAddress.IPv6Any))
            .ToList();
        // Both ProcessName calls per row use this cache, so each PID is looked up at most once per
        // snapshot, including PIDs whose lookup failed.
        var names = new Dictionary<int, string?>();
        // Grouping uses the address text, so IPv4 and IPv6 rows never merge; LocalPorts lists
        // distinct ports in ascending order.
        var items = rows
            .GroupBy(r => r.Remote.ToString())
            .Select(g => new ConnectionRecord
            {
                RemoteIp = g.Key,
                IpFamilyText = g.First().Remote.AddressFamily == AddressFamily.InterNetworkV6 ? "IPv6" : "IPv4",
                Protocol = "TCP",
                Count = g.Count(),
                LocalPorts = string.Join(", ", g.Select(r => r.LocalPort).Distinct().Order()),
                ProcessName = JoinOrNull(g.Select(r => ProcessName(r.Pid, names)).Where(n => n != null).Distinct()),
                LastRefresh = now,
                Connections = g.Select(r => new ConnectionEntry
                {
                    LocalEndpoint = new IPEndPoint(r.Local, r.LocalPort).ToString(),
                    RemoteEndpoint = new IPEndPoint(r.Remote, r.RemotePort).ToString(),
                    State = r.State < StateNames.Length ? StateNames[r.State] : r.State.ToString(),
                    ProcessId = r.Pid,
                    ProcessName = ProcessName(r.Pid, names)
                }).ToList()
            })
            .OrderByDescending(r => r.Count)
            .ToList();
        return new ConnectionSnapshot { Items = items, TakenAt = now };
    });

    /// <summary>把远端地址为 <paramref name="ip"/> 的每一条 IPv4 连接置为 DELETE_TCB；IPv6 不支持。</summary>
    public Task<DisconnectResult> DisconnectAsync(string ip) => Task.Run(() =>
    {
        var result = new DisconnectResult();
        // Unparsable text and non-IPv4 addresses each count as one failure, and no connection is
        // touched.
        if (!IPAddress.TryParse(ip, out var address))
        {
            result.Failed = 1;
            result.Error = "无效的 IP 地址：" + ip;
            return result;
        }
        if (address.AddressFamily != AddressFamily.InterNetwork)
        {
            result.Failed = 1;
            result.Error = "IPv6 连接暂不支持断开：" + ip;
            return result;
        }

        // The table is read fresh on every call; when nothing matches, the result reports zero
        // disconnected and zero failed.
        foreach (var row in ReadRows(AfInet).Where(r => r.Remote.Equals(address)))
        {
            var tcpRow = new MibTcpRow
            {
                State = StateDeleteTcb,
                LocalAddr = row.Native.LocalAddr,
                LocalPort = row.Native.LocalPort,
                RemoteAddr = row.Native.RemoteAddr,
                RemotePort = row.Native.RemotePort
            };
            var error = NativeMethods.SetTcpEntry(ref tcpRow);
            if (error == 0)
            {
                result.Disconnected++;
                continue;
            }
            result.Failed++;
            // Only the first failure's text is kept; later failures only raise the count.
            result.Error ??= $"断开 {row.Local}:{row.LocalPort} -> {row.Remote}:{row.RemotePort} 失败：{new Win32Exception((int)error).Message}（错误码 {error}）";
        }
        return result;
    });

    /// <summary>一行连接（端口为主机字节序）；IPv4 行另留原始行供 SetTcpEntry 使用。</summary>
    private sealed record Row(IPAddress Local, int LocalPort, IPAddress Remote, int RemotePort, uint State, int Pid, MibTcpRowOwnerPid Native);

    /// <summary>
    /// Calls GetExtendedTcpTable once without a buffer to learn the size, then allocates and
    /// retries while the call reports an insufficient buffer. Any other nonzero code ends the loop
    /// and is thrown, including a first call that fails for another reason.
    /// </summary>
    private static List<Row> ReadRows(int family)
    {
        int size = 0;
        var error = NativeMethods.GetExtendedTcpTable(IntPtr.Zero, ref size, false, family, TcpTableOwnerPidAll, 0);
        while (error == ErrorInsufficientBuffer)
        {
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                // The table can grow between the two calls; ERROR_INSUFFICIENT_BUFFER then gives the new size.
                error = NativeMethods.GetExtendedTcpTable(buffer, ref size, false, family, TcpTableOwnerPidAll, 0);
                // The continue passes through finally, so the too-small buffer is freed before the
                // loop allocates one of the newly reported size.
                if (error != 0)
                {
                    continue;
                }
                // MIB_TCPTABLE_OWNER_PID / MIB_TCP6TABLE_OWNER_PID: DWORD dwNumEntries, then the rows.
                int count = Marshal.ReadInt32(buffer);
                var rows = new List<Row>(count);
                for (int i = 0; i < count; i++)
                {
                    if (family == AfInet)
                    {
                        // Rows follow the 4-byte count back to back, so row i starts at 4 + i
                        // times the row size.
                        var r = Marshal.PtrToStructure<MibTcpRowOwnerPid>(buffer + 4 + i * Marshal.SizeOf<MibTcpRowOwnerPid>());
                        // Port swaps the two low bytes: a stored value of 0x5000 gives (0x00 << 8)
                        // | 0x50 = 80.
                        rows.Add(new Row(new IPAddress(r.LocalAddr), Port(r.LocalPort), new IPAddress(r.RemoteAddr), Port(r.RemotePort), r.State, (int)r.OwningPid, r));
                    }
                    else
                    {
                        var r = Marshal.PtrToStructure<MibTcp6RowOwnerPid>(buffer + 4 + i * Marshal.SizeOf<MibTcp6RowOwnerPid>());
                        // IPv6 rows carry the scope IDs into the addresses and keep a default
                        // native row, since only IPv4 rows are ever disconnected.
                        rows.Add(new Row(new IPAddress(r.LocalAddr, r.LocalScopeId), Port(r.LocalPort), new IPAddress(r.RemoteAddr, r.RemoteScopeId), Port(r.RemotePort), r.State, (int)r.OwningPid, default));
                    }
                }
                return rows;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        throw new Win32Exception((int)error, "读取 TCP 连接表失败（错误码 " + error + "）");
    }

    /// <summary>端口以网络字节序存放在 DWORD 的低 16 位。</summary>
    private static int Port(uint value) => (int)(((value & 0xFF) << 8) | ((value >> 8) & 0xFF));

    /// <summary>
    /// Lookup failures of any kind are cached as null, so a PID that has exited or cannot be opened
    /// is not retried within the same snapshot.
    /// </summary>
    private static string? ProcessName(int pid, Dictionary<int, string?> cache)
    {
        if (!cache.TryGetValue(pid, out var name))
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                name = process.ProcessName;
            }
            catch
            {
                name = null;
            }
            cache[pid] = name;
        }
        return name;
    }

    /// <summary>
    /// An empty sequence yields null instead of an empty string, so a group with no resolvable
    /// process name has a null ProcessName.
    /// </summary>
    private static string? JoinOrNull(IEnumerable<string?> names)
    {
        var text = string.Join(", ", names);
        return text.Length == 0 ? null : text;
    }
}

/// <summary>MIB_TCPROW（SetTcpEntry 的参数）：地址为网络字节序，端口为网络字节序放在低 16 位。</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MibTcpRow
{
    /// <summary>
    /// Field order and 32-bit width must match the native row, since the struct is passed by
    /// reference to SetTcpEntry.
    /// </summary>
    public uint State;
    public uint LocalAddr;
    public uint LocalPort;
    public uint RemoteAddr;
    public uint RemotePort;
}

/// <summary>MIB_TCPROW_OWNER_PID（TCP_TABLE_OWNER_PID_ALL 的 IPv4 行）。</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MibTcpRowOwnerPid
{
    public uint State;
    public uint LocalAddr;
    public uint LocalPort;
    public uint RemoteAddr;
    public uint RemotePort;
    public uint OwningPid;
}

/// <summary>MIB_TCP6ROW_OWNER_PID（TCP_TABLE_OWNER_PID_ALL 的 IPv6 行）。</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct MibTcp6RowOwnerPid
{
    /// <summary>
    /// Each address is marshalled as a fixed 16-byte array; unlike the IPv4 row, State follows the
    /// endpoints here, so the declared order must stay as it is.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public byte[] LocalAddr;
    public uint LocalScopeId;
    public uint LocalPort;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
    public byte[] RemoteAddr;
    public uint RemoteScopeId;
    public uint RemotePort;
    public uint State;
    public uint OwningPid;
}
