// Stand-in for the BastionFw kernel driver's device \\.\BastionFw (kernel32: CreateFile, DeviceIoControl,
// CloseHandle), compiled by the tests instead of src/Bastion.Firewall/NativeMethods.cs. The device keeps
// config, both lists, allowed and honeypot ports, protected local addresses, counters and an event queue in
// memory, decodes the requests with the protocol structs of BastionProtocol.cs, and opens only while the
// stand-in service BastionFw runs; each start of the service loads a fresh, empty device.
// Tests queue block events with BastionDeviceStandIn.QueueEvent, as traffic would.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BastionFirewall.Services;

namespace Bastion.Firewall;

internal static partial class NativeMethods
{
    /// <summary>
    /// Only the path reaches the device here, and access, share mode, creation disposition and
    /// flags are ignored. kernel32 CreateFile applies them, so any access mask opens the device in
    /// this stub.
    /// </summary>
    internal static IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes,
        uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile) =>
        BastionDeviceStandIn.Open(lpFileName);

    /// <summary>
    /// lpOverlapped is ignored here, and every request completes before the call returns. kernel32
    /// DeviceIoControl can return pending instead when the handle was opened for overlapped I/O.
    /// </summary>
    internal static bool DeviceIoControl(IntPtr hDevice, uint dwIoControlCode, byte[]? lpInBuffer, uint nInBufferSize,
        byte[]? lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped) =>
        BastionDeviceStandIn.Control(hDevice, dwIoControlCode, lpInBuffer.AsSpan(0, (int)nInBufferSize),
            lpOutBuffer.AsSpan(0, (int)nOutBufferSize), out lpBytesReturned);

    /// <summary>
    /// This CloseHandle only knows handles from this stub's CreateFile and fails any other with
    /// ERROR_INVALID_HANDLE, while kernel32 CloseHandle closes any kernel handle.
    /// </summary>
    internal static bool CloseHandle(IntPtr hObject) => BastionDeviceStandIn.Close(hObject);
}

/// <summary>The in-memory BastionFw device behind the stand-in calls above.</summary>
internal static class BastionDeviceStandIn
{
    private const int ErrorInvalidFunction = 1, ErrorFileNotFound = 2, ErrorInvalidHandle = 6,
        ErrorInvalidParameter = 87, ErrorInsufficientBuffer = 122, ErrorDeviceNotConnected = 1167;
    private const int EventQueueCapacity = 4096;

    private static readonly object Gate = new();
    private static readonly Dictionary<IntPtr, int> Handles = new();   // handle → generation of the load it was opened on
    private static long _nextHandle = 0x2000;
    private static int _loaded = -1;

    private static BastionConfig _config;
    private static readonly Dictionary<string, uint>[] Lists = { new(), new() };   // [0] blacklist, [1] whitelist: address → source
    private static readonly SortedSet<int> Allowed = new(), Honeypots = new();
    private static BastionIpKey[] _localIps = Array.Empty<BastionIpKey>();
    private static readonly Queue<BastionEvent> Events = new();
    private static uint _dropped;
    private static BastionStatus _status;
    private static DateTime _loadedAt;

    /// <summary>Queues a block event in the running device, as traffic would, and counts it.</summary>
    public static void QueueEvent(BastionEvent ev)
    {
        lock (Gate)
        {
            if (!EnsureLoaded()) throw new InvalidOperationException("BastionFw is not running.");
            if (ev.TimestampFileTimeUtc == 0) ev.TimestampFileTimeUtc = DateTime.UtcNow.ToFileTimeUtc();
            _status.TotalClassifyCalls++;
            if (ev.Direction == 0) _status.PacketsIn++; else _status.PacketsOut++;
            if (ev.Type is >= 1 and <= 5) _status.TotalBlocked++;
            if (Events.Count < EventQueueCapacity) Events.Enqueue(ev); else _dropped++;
        }
    }

    internal static IntPtr Open(string path)
    {
        lock (Gate)
        {
            if (path != BastionClient.DevicePath || !EnsureLoaded()) return Error(ErrorFileNotFound, new IntPtr(-1));
            var handle = new IntPtr(++_nextHandle);
            Handles[handle] = _loaded;
            return handle;
        }
    }

    internal static bool Close(IntPtr handle)
    {
        lock (Gate) return Handles.Remove(handle) || Error(ErrorInvalidHandle, false);
    }

    internal static bool Control(IntPtr handle, uint code, ReadOnlySpan<byte> input, Span<byte> output, out uint returned)
    {
        returned = 0;
        lock (Gate)
        {
            if (!Handles.TryGetValue(handle, out var generation)) return Error(ErrorInvalidHandle, false);
            if (!EnsureLoaded() || generation != _loaded) return Error(ErrorDeviceNotConnected, false);
            try
            {
                int written = Dispatch(code, input, output);
                if (written < 0) return Error(-written, false);
                returned = (uint)written;
                return true;
            }
            catch (ArgumentException)
            {
                return Error(ErrorInvalidParameter, false);   // a request shorter than its structs
            }
        }
    }

    /// <summary>Handles one request; returns the bytes written, or a negated Win32 error code.</summary>
    private static int Dispatch(uint code, ReadOnlySpan<byte> input, Span<byte> output)
    {
        if (code == BastionIoctl.GetStatus)
        {
            _status.UptimeSeconds = (ulong)(DateTime.UtcNow - _loadedAt).TotalSeconds;
            _status.PolicyEnabled = _config.PolicyEnabled;
            return Write(output, _status);
        }
        if (code == BastionIoctl.GetConfig) return Write(output, _config);
        if (code == BastionIoctl.SetConfig)
        {
            _config = MemoryMarshal.Read<BastionConfig>(input);
            return 0;
        }
        if (code == BastionIoctl.GetListCounts)
            return Write(output, new BastionListCounts { WhitelistCount = (uint)Lists[1].Count, BlacklistCount = (uint)Lists[0].Count });
        if (code == BastionIoctl.ClearList)
        {
            var listType = MemoryMarshal.Read<uint>(input);
            if (listType > 1) return -ErrorInvalidParameter;
            Lists[listType].Clear();
            return 0;
        }
        if (code == BastionIoctl.AddIps || code == BastionIoctl.DelIps)
        {
            var header = MemoryMarshal.Read<BastionIpBatchHeader>(input);
            var entries = Items<BastionIpEntry>(input, Unsafe.SizeOf<BastionIpBatchHeader>(), header.Count);
            if (header.ListType > 1 || header.Count > BastionIoctl.MaxIpsPerCall) return -ErrorInvalidParameter;
            foreach (var e in entries)
            {
                if (code == BastionIoctl.AddIps) Lists[header.ListType][e.Key.ToString()] = e.Source;
                else Lists[header.ListType].Remove(e.Key.ToString());
            }
            return 0;
        }
        if (code == BastionIoctl.PortOp)
        {
            var header = MemoryMarshal.Read<BastionPortOpHeader>(input);
            var ports = Items<uint>(input, Unsafe.SizeOf<BastionPortOpHeader>(), header.Count);
            var set = header.Kind switch { BastionIoctl.PortKindAllowed => Allowed, BastionIoctl.PortKindHoneypot => Honeypots, _ => null };
            if (set == null || header.Count > BastionIoctl.MaxPortsPerKind) return -ErrorInvalidParameter;
            if (header.Op == BastionIoctl.PortOpSet) set.Clear();
            foreach (var p in ports)
            {
                if (p is 0 or > 65535) return -ErrorInvalidParameter;
                if (header.Op == BastionIoctl.PortOpDelete) set.Remove((int)p);
                else if (header.Op is BastionIoctl.PortOpAdd or BastionIoctl.PortOpSet) set.Add((int)p);
                else return -ErrorInvalidParameter;
            }
            return 0;
        }
        if (code == BastionIoctl.GetPorts)
        {
            int head = Unsafe.SizeOf<BastionPortsHeader>();
            if (output.Length < head + (Allowed.Count + Honeypots.Count) * sizeof(uint)) return -ErrorInsufficientBuffer;
            MemoryMarshal.Write(output, new BastionPortsHeader { AllowedCount = (uint)Allowed.Count, HoneypotCount = (uint)Honeypots.Count });
            var ports = Allowed.Concat(Honeypots).Select(p => (uint)p).ToArray();
            MemoryMarshal.AsBytes(ports.AsSpan()).CopyTo(output[head..]);
            return head + ports.Length * sizeof(uint);
        }
        if (code == BastionIoctl.SetLocalIps)
        {
            var header = MemoryMarshal.Read<BastionLocalIpsHeader>(input);
            var keys = Items<BastionIpKey>(input, Unsafe.SizeOf<BastionLocalIpsHeader>(), header.Count);
            if (header.Count > BastionIoctl.MaxLocalIps) return -ErrorInvalidParameter;
            _localIps = keys.ToArray();
            return 0;
        }
        if (code == BastionIoctl.ReadEvents)
        {
            int head = Unsafe.SizeOf<BastionEventsHeader>(), size = Unsafe.SizeOf<BastionEvent>();
            if (output.Length < head) return -ErrorInsufficientBuffer;
            int count = Math.Min(Math.Min(Events.Count, BastionIoctl.MaxEventsPerRead), (output.Length - head) / size);
            var events = new BastionEvent[count];
            for (int i = 0; i < count; i++) events[i] = Events.Dequeue();
            MemoryMarshal.Write(output, new BastionEventsHeader { Count = (uint)count, Dropped = _dropped });
            MemoryMarshal.AsBytes(events.AsSpan()).CopyTo(output[head..]);
            _dropped = 0;
            return head + count * size;
        }
        return -ErrorInvalidFunction;
    }

    /// <summary>Count elements after a header; a request of another length is invalid.</summary>
    private static ReadOnlySpan<T> Items<T>(ReadOnlySpan<byte> input, int headerSize, uint count) where T : struct
    {
        if (input.Length != headerSize + (long)count * Unsafe.SizeOf<T>()) throw new ArgumentException("request length");
        return MemoryMarshal.Cast<byte, T>(input[headerSize..]);
    }

    private static int Write<T>(Span<byte> output, T value) where T : struct
    {
        if (output.Length < Unsafe.SizeOf<T>()) return -ErrorInsufficientBuffer;
        MemoryMarshal.Write(output, in value);
        return Unsafe.SizeOf<T>();
    }

    /// <summary>Whether the service runs; a new start of the service loads an empty device.</summary>
    private static bool EnsureLoaded()
    {
        if (!ServiceControlManagerStandIn.IsRunning(DriverService.ServiceName, out var generation)) return false;
        if (generation == _loaded) return true;
        _loaded = generation;
        _loadedAt = DateTime.UtcNow;
        _config = default;
        _status = new BastionStatus { ProtocolVersion = BastionIoctl.ProtocolVersion };
        foreach (var list in Lists) list.Clear();
        Allowed.Clear();
        Honeypots.Clear();
        _localIps = Array.Empty<BastionIpKey>();
        Events.Clear();
        _dropped = 0;
        return true;
    }

    private static T Error<T>(int code, T result)
    {
        Marshal.SetLastPInvokeError(code);
        return result;
    }
}
