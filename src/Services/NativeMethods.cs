using System.Runtime.InteropServices;

namespace BastionFirewall.Services;

/// <summary>
/// Windows API declarations of the services: the service control manager (advapi32; its structs and
/// constants are in NativeMethods.Types.cs) and the TCP table (iphlpapi; the TCP row structs are beside
/// ConnectionService).
/// </summary>
internal static partial class NativeMethods
{
    [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr OpenSCManager(string? lpMachineName, string? lpDatabaseName, uint dwDesiredAccess);

    [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr CreateService(IntPtr hSCManager, string lpServiceName, string lpDisplayName, uint dwDesiredAccess,
        uint dwServiceType, uint dwStartType, uint dwErrorControl, string lpBinaryPathName, string? lpLoadOrderGroup,
        IntPtr lpdwTagId, string? lpDependencies, string? lpServiceStartName, string? lpPassword);

    [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool QueryServiceStatus(IntPtr hService, out SERVICE_STATUS lpServiceStatus);

    /// <summary>lpServiceConfig 指向 cbBufSize 字节的非托管缓冲区，接收 QUERY_SERVICE_CONFIG 及其字符串。</summary>
    [DllImport("advapi32.dll", EntryPoint = "QueryServiceConfigW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool QueryServiceConfig(IntPtr hService, IntPtr lpServiceConfig, uint cbBufSize, out uint pcbBytesNeeded);

    [DllImport("advapi32.dll", EntryPoint = "StartServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool StartService(IntPtr hService, uint dwNumServiceArgs, string[]? lpServiceArgVectors);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ControlService(IntPtr hService, uint dwControl, out SERVICE_STATUS lpServiceStatus);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DeleteService(IntPtr hService);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool CloseServiceHandle(IntPtr hSCObject);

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
