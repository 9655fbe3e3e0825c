using System.Runtime.InteropServices;

namespace BastionFirewall.Services;

/// <summary>Windows API declarations of the services (the TCP row structs are beside ConnectionService).</summary>
internal static partial class NativeMethods
{
    /// <summary>
    /// iphlpapi GetExtendedTcpTable: fills <paramref name="pTcpTable"/> with a MIB_TCPTABLE_OWNER_PID (AF_INET) or
    /// MIB_TCP6TABLE_OWNER_PID (AF_INET6) for TCP_TABLE_OWNER_PID_ALL; returns ERROR_INSUFFICIENT_BUFFER and the size needed
    /// when the buffer is too small.
    /// </summary>
    [DllImport("iphlpapi.dll")]
    internal static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, int reserved);

    /// <summary>iphlpapi SetTcpEntry: with state DELETE_TCB (12) ends the IPv4 connection; returns a Win32 error code.</summary>
    [DllImport("iphlpapi.dll")]
    internal static extern uint SetTcpEntry(ref MibTcpRow pTcpRow);
}
