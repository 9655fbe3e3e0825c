using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Bastion.Firewall;

/// <summary>
/// \\.\BastionFw 设备的客户端：每个方法对应一次 DeviceIoControl（METHOD_BUFFERED）。
/// Win32 错误以 Win32Exception 抛出，消息即系统错误说明。
/// </summary>
public sealed class BastionClient : IDisposable
{
    public const string DevicePath = @"\\.\BastionFw";

    private const uint GenericRead = 0x80000000, GenericWrite = 0x40000000, OpenExisting = 3;
    private static readonly IntPtr InvalidHandle = new(-1);

    private IntPtr _handle;

    private BastionClient(IntPtr handle) => _handle = handle;

    /// <summary>打开设备；驱动未运行时抛出 Win32Exception。</summary>
    public static BastionClient Open()
    {
        var handle = NativeMethods.CreateFile(DevicePath, GenericRead | GenericWrite, 0, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero);
        if (handle == InvalidHandle)
        {
            int code = Marshal.GetLastWin32Error();
            throw new Win32Exception(code, "无法打开设备 " + DevicePath + "：" + new Win32Exception(code).Message);
        }
        return new BastionClient(handle);
    }

    public BastionStatus GetStatus() => Read<BastionStatus>(BastionIoctl.GetStatus);
    public BastionConfig GetConfig() => Read<BastionConfig>(BastionIoctl.GetConfig);
    public BastionListCounts GetListCounts() => Read<BastionListCounts>(BastionIoctl.GetListCounts);

    public void SetConfig(BastionConfig config) => Call(BastionIoctl.SetConfig, Pack(config, ReadOnlySpan<byte>.Empty), 0);

    /// <summary>一批名单元素（至多 MaxIpsPerCall 个）加入名单（0 黑名单，1 白名单）。</summary>
    public void AddIps(uint listType, ReadOnlySpan<BastionIpEntry> entries) =>
        Call(BastionIoctl.AddIps, Pack(new BastionIpBatchHeader { ListType = listType, Count = (uint)entries.Length }, entries), 0);

    public void DelIps(uint listType, ReadOnlySpan<BastionIpEntry> entries) =>
        Call(BastionIoctl.DelIps, Pack(new BastionIpBatchHeader { ListType = listType, Count = (uint)entries.Length }, entries), 0);

    public void ClearList(uint listType) => Call(BastionIoctl.ClearList, Pack(listType, ReadOnlySpan<byte>.Empty), 0);

    /// <summary>对放行或蜜罐端口执行增、删或整体设置（BastionIoctl.PortOp*、PortKind*）。</summary>
    public void PortOp(uint op, uint kind, IEnumerable<int> ports)
    {
        var values = ports.Select(p => (uint)p).ToArray();
        Call(BastionIoctl.PortOp, Pack(new BastionPortOpHeader { Op = op, Kind = kind, Count = (uint)values.Length }, values.AsSpan()), 0);
    }

    public BastionPorts GetPorts()
    {
        var reply = Call(BastionIoctl.GetPorts, null, Unsafe.SizeOf<BastionPortsHeader>() + 2 * BastionIoctl.MaxPortsPerKind * sizeof(uint));
        var header = MemoryMarshal.Read<BastionPortsHeader>(reply);
        var ports = MemoryMarshal.Cast<byte, int>(reply.AsSpan(Unsafe.SizeOf<BastionPortsHeader>()));
        return new BastionPorts
        {
            AllowedPorts = ports[..(int)header.AllowedCount].ToArray(),
            HoneypotPorts = ports.Slice((int)header.AllowedCount, (int)header.HoneypotCount).ToArray()
        };
    }

    /// <summary>受保护的本机地址（至多 MaxLocalIps 个），驱动不会自动拉黑它们。</summary>
    public void SetLocalIps(ReadOnlySpan<BastionIpKey> keys) =>
        Call(BastionIoctl.SetLocalIps, Pack(new BastionLocalIpsHeader { Count = (uint)keys.Length }, keys), 0);

    /// <summary>取出驱动队列中的事件（一次至多 MaxEventsPerRead 个）。</summary>
    public BastionEvent[] ReadEvents()
    {
        var reply = Call(BastionIoctl.ReadEvents, null, Unsafe.SizeOf<BastionEventsHeader>() + BastionIoctl.MaxEventsPerRead * Unsafe.SizeOf<BastionEvent>());
        var header = MemoryMarshal.Read<BastionEventsHeader>(reply);
        return MemoryMarshal.Cast<byte, BastionEvent>(reply.AsSpan(Unsafe.SizeOf<BastionEventsHeader>()))[..(int)header.Count].ToArray();
    }

    public void Dispose()
    {
        if (_handle == IntPtr.Zero) return;
        NativeMethods.CloseHandle(_handle);
        _handle = IntPtr.Zero;
    }

    private T Read<T>(uint code) where T : struct => MemoryMarshal.Read<T>(Call(code, null, Unsafe.SizeOf<T>()));

    /// <summary>定长头后接若干定长元素。</summary>
    private static byte[] Pack<THeader, TItem>(THeader header, ReadOnlySpan<TItem> items) where THeader : struct where TItem : struct
    {
        var itemBytes = MemoryMarshal.AsBytes(items);
        var buffer = new byte[Unsafe.SizeOf<THeader>() + itemBytes.Length];
        MemoryMarshal.Write(buffer, in header);
        itemBytes.CopyTo(buffer.AsSpan(Unsafe.SizeOf<THeader>()));
        return buffer;
    }

    /// <summary>发出一次 IOCTL，返回驱动写出的字节（输出缓冲区为 outSize 字节）。</summary>
    private byte[] Call(uint code, byte[]? input, int outSize)
    {
        ObjectDisposedException.ThrowIf(_handle == IntPtr.Zero, this);
        var output = outSize > 0 ? new byte[outSize] : null;
        if (!NativeMethods.DeviceIoControl(_handle, code, input, (uint)(input?.Length ?? 0), output, (uint)outSize, out var returned, IntPtr.Zero))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return output == null ? Array.Empty<byte>() : output.AsSpan(0, (int)returned).ToArray();
    }
}
