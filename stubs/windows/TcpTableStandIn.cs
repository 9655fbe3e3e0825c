// Stand-in for the TCP table of iphlpapi (GetExtendedTcpTable, SetTcpEntry in src/Services/NativeMethods.cs):
// the rows come from /proc/net/tcp and /proc/net/tcp6, with the owning PID found through the socket inode
// (/proc/<pid>/fd links), written in the native MIB_TCP(6)TABLE_OWNER_PID layout; SetTcpEntry with DELETE_TCB
// ends that connection with `ss -K` (iproute2) for its four-tuple.
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;

namespace BastionFirewall.Services;

internal static partial class NativeMethods
{
    /// <summary>Linux TCP state (index, include/net/tcp_states.h) to MIB_TCP_STATE.</summary>
    private static readonly uint[] MibTcpStates = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9, 4 };

    internal static uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, int reserved)
    {
        bool v6 = ulAf == 23;
        var lines = File.ReadAllLines(v6 ? "/proc/net/tcp6" : "/proc/net/tcp").Skip(1)
            .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries)).ToList();
        int rowSize = v6 ? Marshal.SizeOf<MibTcp6RowOwnerPid>() : Marshal.SizeOf<MibTcpRowOwnerPid>();
        int needed = 4 + lines.Count * rowSize;
        if (pTcpTable == IntPtr.Zero || pdwSize < needed)
        {
            pdwSize = needed;
            return ERROR_INSUFFICIENT_BUFFER;
        }

        var owners = SocketOwners();
        Marshal.WriteInt32(pTcpTable, lines.Count);
        for (int i = 0; i < lines.Count; i++)
        {
            // sl local_address rem_address st tx:rx tr:when retrnsmt uid timeout inode
            var f = lines[i];
            var (localAddr, localPort) = Endpoint(f[1]);
            var (remoteAddr, remotePort) = Endpoint(f[2]);
            uint state = MibTcpStates[int.Parse(f[3], NumberStyles.HexNumber)];
            uint pid = owners.GetValueOrDefault(f[9]);
            IntPtr at = pTcpTable + 4 + i * rowSize;
            if (v6)
            {
                Marshal.StructureToPtr(new MibTcp6RowOwnerPid
                {
                    LocalAddr = localAddr, LocalPort = localPort, RemoteAddr = remoteAddr, RemotePort = remotePort,
                    State = state, OwningPid = pid
                }, at, false);
            }
            else
            {
                Marshal.StructureToPtr(new MibTcpRowOwnerPid
                {
                    State = state, LocalAddr = BitConverter.ToUInt32(localAddr), LocalPort = localPort,
                    RemoteAddr = BitConverter.ToUInt32(remoteAddr), RemotePort = remotePort, OwningPid = pid
                }, at, false);
            }
        }
        return 0;
    }

    internal static uint SetTcpEntry(ref MibTcpRow pTcpRow)
    {
        if (pTcpRow.State != 12)
        {
            return 87; // ERROR_INVALID_PARAMETER: only DELETE_TCB is stood in for
        }
        try
        {
            var start = new ProcessStartInfo("ss") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[]
            {
                "-K", "-H", "-4", "-t", "-n",
                "src", new IPAddress(pTcpRow.LocalAddr).ToString(), "sport", "=", ":" + HostPort(pTcpRow.LocalPort),
                "dst", new IPAddress(pTcpRow.RemoteAddr).ToString(), "dport", "=", ":" + HostPort(pTcpRow.RemotePort)
            })
            {
                start.ArgumentList.Add(arg);
            }
            using var ss = Process.Start(start)!;
            var error = ss.StandardError.ReadToEndAsync();
            string killed = ss.StandardOutput.ReadToEnd();
            ss.WaitForExit();
            error.Wait();
            // ss -K lists the sockets it ended; none listed means the connection was not ended.
            return ss.ExitCode == 0 && killed.Trim().Length > 0 ? 0u : 1168u; // ERROR_NOT_FOUND
        }
        catch
        {
            return 1168;
        }
    }

    /// <summary>"0100007F:9D35": the address as the kernel prints its 32-bit words, the port in host order.</summary>
    private static (byte[] Address, uint Port) Endpoint(string text)
    {
        var parts = text.Split(':');
        var address = new byte[parts[0].Length / 2];
        for (int w = 0; w < address.Length / 4; w++)
        {
            BitConverter.GetBytes(uint.Parse(parts[0].Substring(w * 8, 8), NumberStyles.HexNumber)).CopyTo(address, w * 4);
        }
        uint port = uint.Parse(parts[1], NumberStyles.HexNumber);
        return (address, ((port & 0xFF) << 8) | (port >> 8));
    }

    private static int HostPort(uint value) => (int)(((value & 0xFF) << 8) | ((value >> 8) & 0xFF));

    /// <summary>Socket inode → owning PID, from the "socket:[inode]" links in /proc/&lt;pid&gt;/fd.</summary>
    private static Dictionary<string, uint> SocketOwners()
    {
        var owners = new Dictionary<string, uint>();
        foreach (var dir in Directory.EnumerateDirectories("/proc"))
        {
            if (!uint.TryParse(Path.GetFileName(dir), out var pid))
            {
                continue;
            }
            try
            {
                foreach (var fd in Directory.EnumerateFileSystemEntries(Path.Combine(dir, "fd")))
                {
                    var target = new FileInfo(fd).LinkTarget;
                    if (target != null && target.StartsWith("socket:[", StringComparison.Ordinal))
                    {
                        owners[target[8..^1]] = pid;
                    }
                }
            }
            catch
            {
                // The process ended or its fds cannot be read: its sockets keep PID 0.
            }
        }
        return owners;
    }
}
