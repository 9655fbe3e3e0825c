// Stand-in for the Windows service control manager (advapi32: OpenSCManager, CreateService, OpenService,
// QueryServiceStatus, QueryServiceConfig, StartService, ControlService, DeleteService, CloseServiceHandle),
// compiled by the tests instead of src/Services/NativeMethods.cs. Services live in an in-memory table;
// errors are reported as Win32 error codes through the last P/Invoke error, as the real calls do.
using System.Runtime.InteropServices;

namespace BastionFirewall.Services;

internal static partial class NativeMethods
{
    /// <summary>
    /// Machine name, database and desired access are ignored, so this call always succeeds.
    /// advapi32 OpenSCManager can fail with access denied.
    /// </summary>
    internal static IntPtr OpenSCManager(string? lpMachineName, string? lpDatabaseName, uint dwDesiredAccess) =>
        ServiceControlManagerStandIn.OpenManager();

    /// <summary>
    /// Desired access, load order group, tag, dependencies, account and password are dropped here,
    /// and QueryConfig later reports the group, dependencies and account as empty strings. The real
    /// SCM records them.
    /// </summary>
    internal static IntPtr CreateService(IntPtr hSCManager, string lpServiceName, string lpDisplayName, uint dwDesiredAccess,
        uint dwServiceType, uint dwStartType, uint dwErrorControl, string lpBinaryPathName, string? lpLoadOrderGroup,
        IntPtr lpdwTagId, string? lpDependencies, string? lpServiceStartName, string? lpPassword) =>
        ServiceControlManagerStandIn.Create(hSCManager, lpServiceName, lpDisplayName, dwServiceType, dwStartType, dwErrorControl, lpBinaryPathName);

    internal static IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess) =>
        ServiceControlManagerStandIn.Open(hSCManager, lpServiceName);

    internal static bool QueryServiceStatus(IntPtr hService, out SERVICE_STATUS lpServiceStatus) =>
        ServiceControlManagerStandIn.QueryStatus(hService, out lpServiceStatus);

    internal static bool QueryServiceConfig(IntPtr hService, IntPtr lpServiceConfig, uint cbBufSize, out uint pcbBytesNeeded) =>
        ServiceControlManagerStandIn.QueryConfig(hService, lpServiceConfig, cbBufSize, out pcbBytesNeeded);

    internal static bool StartService(IntPtr hService, uint dwNumServiceArgs, string[]? lpServiceArgVectors) =>
        ServiceControlManagerStandIn.Start(hService);

    internal static bool ControlService(IntPtr hService, uint dwControl, out SERVICE_STATUS lpServiceStatus) =>
        ServiceControlManagerStandIn.Control(hService, dwControl, out lpServiceStatus);

    internal static bool DeleteService(IntPtr hService) => ServiceControlManagerStandIn.Delete(hService);

    internal static bool CloseServiceHandle(IntPtr hSCObject) => ServiceControlManagerStandIn.Close(hSCObject);
}

/// <summary>The in-memory service table behind the stand-in calls above.</summary>
internal static class ServiceControlManagerStandIn
{
    private sealed class Service
    {
        public required string Name;
        public required string DisplayName;
        public uint Type, StartType, ErrorControl;
        public required string ImagePath;
        public uint State = NativeMethods.SERVICE_STOPPED;
        public int Generation;
        public bool Deleted;
    }

    private static readonly object Gate = new();
    private static readonly object Manager = new();
    private static readonly Dictionary<string, Service> Services = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<IntPtr, object> Handles = new();
    private static long _nextHandle = 0x100;
    private static int _generation;

    /// <summary>Whether the service runs; generation changes with every start, so a device can tell one load from the next.</summary>
    internal static bool IsRunning(string name, out int generation)
    {
        lock (Gate)
        {
            var running = Services.TryGetValue(name, out var s) && s.State == NativeMethods.SERVICE_RUNNING;
            generation = running ? s!.Generation : 0;
            return running;
        }
    }

    internal static IntPtr OpenManager()
    {
        lock (Gate) return NewHandle(Manager);
    }

    internal static IntPtr Create(IntPtr manager, string name, string displayName, uint type, uint startType, uint errorControl, string imagePath)
    {
        lock (Gate)
        {
            if (!Handles.TryGetValue(manager, out var m) || m != Manager) return Error(NativeMethods.ERROR_INVALID_HANDLE, IntPtr.Zero);
            if (Services.ContainsKey(name)) return Error(NativeMethods.ERROR_SERVICE_EXISTS, IntPtr.Zero);
            var s = new Service { Name = name, DisplayName = displayName, Type = type, StartType = startType, ErrorControl = errorControl, ImagePath = imagePath };
            Services[name] = s;
            return NewHandle(s);
        }
    }

    internal static IntPtr Open(IntPtr manager, string name)
    {
        lock (Gate)
        {
            if (!Handles.TryGetValue(manager, out var m) || m != Manager) return Error(NativeMethods.ERROR_INVALID_HANDLE, IntPtr.Zero);
            return Services.TryGetValue(name, out var s) ? NewHandle(s) : Error(NativeMethods.ERROR_SERVICE_DOES_NOT_EXIST, IntPtr.Zero);
        }
    }

    internal static bool QueryStatus(IntPtr handle, out NativeMethods.SERVICE_STATUS status)
    {
        lock (Gate)
        {
            status = default;
            if (!TryGetService(handle, out var s)) return false;
            status = StatusOf(s);
            return true;
        }
    }

    /// <summary>Writes QUERY_SERVICE_CONFIGW and its strings into the caller's buffer, as the real call does.</summary>
    internal static bool QueryConfig(IntPtr handle, IntPtr buffer, uint size, out uint needed)
    {
        lock (Gate)
        {
            needed = 0;
            if (!TryGetService(handle, out var s)) return false;
            int head = Marshal.SizeOf<NativeMethods.QUERY_SERVICE_CONFIG>();
            string[] texts = { s.ImagePath, "", "", "", s.DisplayName };
            needed = (uint)(head + texts.Sum(t => (t.Length + 1) * 2));
            if (size < needed) return Error(NativeMethods.ERROR_INSUFFICIENT_BUFFER, false);

            var pointers = new IntPtr[texts.Length];
            int offset = head;
            for (int i = 0; i < texts.Length; i++)
            {
                pointers[i] = buffer + offset;
                var bytes = System.Text.Encoding.Unicode.GetBytes(texts[i] + "\0");
                Marshal.Copy(bytes, 0, pointers[i], bytes.Length);
                offset += bytes.Length;
            }
            Marshal.StructureToPtr(new NativeMethods.QUERY_SERVICE_CONFIG
            {
                dwServiceType = s.Type,
                dwStartType = s.StartType,
                dwErrorControl = s.ErrorControl,
                lpBinaryPathName = pointers[0],
                lpLoadOrderGroup = pointers[1],
                lpDependencies = pointers[2],
                lpServiceStartName = pointers[3],
                lpDisplayName = pointers[4]
            }, buffer, false);
            return true;
        }
    }

    /// <summary>Starting loads the image file: a missing file fails with ERROR_FILE_NOT_FOUND, as SCM reports it.</summary>
    internal static bool Start(IntPtr handle)
    {
        lock (Gate)
        {
            if (!TryGetService(handle, out var s)) return false;
            if (s.State == NativeMethods.SERVICE_RUNNING) return Error(NativeMethods.ERROR_SERVICE_ALREADY_RUNNING, false);
            if (!File.Exists(s.ImagePath)) return Error(NativeMethods.ERROR_FILE_NOT_FOUND, false);
            s.State = NativeMethods.SERVICE_RUNNING;
            s.Generation = ++_generation;
            return true;
        }
    }

    internal static bool Control(IntPtr handle, uint control, out NativeMethods.SERVICE_STATUS status)
    {
        lock (Gate)
        {
            status = default;
            if (!TryGetService(handle, out var s)) return false;
            // Only SERVICE_CONTROL_STOP is accepted here, while the real ControlService also
            // accepts SERVICE_CONTROL_INTERROGATE.
            if (control != NativeMethods.SERVICE_CONTROL_STOP) return Error(NativeMethods.ERROR_INVALID_SERVICE_CONTROL, false);
            if (s.State != NativeMethods.SERVICE_RUNNING) return Error(NativeMethods.ERROR_SERVICE_NOT_ACTIVE, false);
            s.State = NativeMethods.SERVICE_STOPPED;
            status = StatusOf(s);
            return true;
        }
    }

    internal static bool Delete(IntPtr handle)
    {
        lock (Gate)
        {
            if (!TryGetService(handle, out var s)) return false;
            s.Deleted = true;
            // In this stub the entry leaves the table at once, so the same name can be created
            // again straight away. In the real SCM a service marked for delete remains until its
            // handles are closed and it has stopped, and CreateService with that name fails with
            // ERROR_SERVICE_MARKED_FOR_DELETE.
            Services.Remove(s.Name);
            return true;
        }
    }

    internal static bool Close(IntPtr handle)
    {
        lock (Gate) return Handles.Remove(handle) || Error(NativeMethods.ERROR_INVALID_HANDLE, false);
    }

    private static NativeMethods.SERVICE_STATUS StatusOf(Service s) => new()
    {
        dwServiceType = s.Type,
        dwCurrentState = s.State,
        dwControlsAccepted = s.State == NativeMethods.SERVICE_RUNNING ? NativeMethods.SERVICE_ACCEPT_STOP : 0
    };

    private static bool TryGetService(IntPtr handle, out Service service)
    {
        service = Handles.TryGetValue(handle, out var o) ? o as Service : null;
        if (service == null) return Error(NativeMethods.ERROR_INVALID_HANDLE, false);
        return !service.Deleted || Error(NativeMethods.ERROR_SERVICE_MARKED_FOR_DELETE, false);
    }

    private static IntPtr NewHandle(object target)
    {
        var handle = new IntPtr(++_nextHandle);
        Handles[handle] = target;
        return handle;
    }

    private static T Error<T>(int code, T result)
    {
        Marshal.SetLastPInvokeError(code);
        return result;
    }
}
