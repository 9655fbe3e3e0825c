/*
 * Declares the Win32 service control manager access rights, service type and start values, control
 * and state codes, error codes, and the two sequential-layout structs that the service calls
 * marshal.
 */
using System.Runtime.InteropServices;

namespace BastionFirewall.Services;

/// <summary>
/// NativeMethods 中服务控制管理器调用所用的结构与常量（Win32 定义）。
/// 只有声明，没有调用：调用只在 NativeMethods.cs。
/// </summary>
internal static partial class NativeMethods
{
    internal const uint SC_MANAGER_CONNECT = 0x0001;
    internal const uint SC_MANAGER_CREATE_SERVICE = 0x0002;

    internal const uint SERVICE_QUERY_CONFIG = 0x0001;
    internal const uint SERVICE_QUERY_STATUS = 0x0004;
    internal const uint SERVICE_START = 0x0010;
    internal const uint SERVICE_STOP = 0x0020;
    /// <summary>
    /// DELETE is a standard access right rather than a service-specific one, which is why its bit
    /// lies far above the others; it is combined with them by OR.
    /// </summary>
    internal const uint DELETE = 0x00010000;

    internal const uint SERVICE_KERNEL_DRIVER = 0x00000001;
    internal const uint SERVICE_AUTO_START = 2;
    internal const uint SERVICE_DEMAND_START = 3;
    internal const uint SERVICE_ERROR_NORMAL = 1;

    internal const uint SERVICE_CONTROL_STOP = 1;
    internal const uint SERVICE_ACCEPT_STOP = 1;

    internal const uint SERVICE_STOPPED = 1;
    internal const uint SERVICE_RUNNING = 4;

    /// <summary>
    /// The error codes are int while the flags are uint, so they compare directly with the int that
    /// Marshal.GetLastWin32Error returns.
    /// </summary>
    internal const int ERROR_FILE_NOT_FOUND = 2;
    internal const int ERROR_INVALID_HANDLE = 6;
    internal const int ERROR_INSUFFICIENT_BUFFER = 122;
    internal const int ERROR_INVALID_SERVICE_CONTROL = 1052;
    internal const int ERROR_SERVICE_ALREADY_RUNNING = 1056;
    internal const int ERROR_SERVICE_DOES_NOT_EXIST = 1060;
    internal const int ERROR_SERVICE_NOT_ACTIVE = 1062;
    internal const int ERROR_SERVICE_MARKED_FOR_DELETE = 1072;
    internal const int ERROR_SERVICE_EXISTS = 1073;

    /// <summary>
    /// The seven uint fields must keep this order and type so that the Sequential layout matches
    /// the native structure. Reordering or retyping one shifts every later value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SERVICE_STATUS
    {
        public uint dwServiceType;
        public uint dwCurrentState;
        public uint dwControlsAccepted;
        public uint dwWin32ExitCode;
        public uint dwServiceSpecificExitCode;
        public uint dwCheckPoint;
        public uint dwWaitHint;
    }

    /// <summary>QUERY_SERVICE_CONFIGW：字符串字段为指向同一缓冲区内 UTF-16 文本的指针。</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct QUERY_SERVICE_CONFIG
    {
        public uint dwServiceType;
        public uint dwStartType;
        public uint dwErrorControl;
        /// <summary>
        /// These IntPtr fields point into the caller's buffer and must be turned into strings while
        /// that buffer is still alive; copying the struct does not copy the text.
        /// </summary>
        public IntPtr lpBinaryPathName;
        public IntPtr lpLoadOrderGroup;
        public uint dwTagId;
        public IntPtr lpDependencies;
        public IntPtr lpServiceStartName;
        public IntPtr lpDisplayName;
    }
}
