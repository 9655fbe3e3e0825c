/*
 * Covers three forms of the log records. The first is the persisted tab-separated line that a new
 * LogStore reads back. The second is the parse path, which returns null on malformed input. The
 * third is the CSV row used for export. Event builds a BastionEvent whose timestamp is a fixed UTC
 * file time, so time round trips can be compared exactly.
 */
using System.Net;
using Bastion.Firewall;
using BastionFirewall.Models;
using BastionFirewall.Services;

namespace BastionFirewall.Tests;

public class LogRecordTests
{
    private static BastionEvent Event(string ip, uint type, uint reason) => new()
    {
        TimestampFileTimeUtc = new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Utc).ToFileTimeUtc(),
        Type = type, Reason = reason, Direction = 0, ProcessId = 4242, LocalPort = 3389, RemotePort = 51000,
        Key = BastionIpKey.From(IPAddress.Parse(ip))
    };

    [Fact]
    public async Task LogsPageReadsBackAfterRestart()
    {
        var logs = AppServices.Create().Logs;
        // The target contains a comma, to show the persisted form does not split on commas.
        logs.AppendOperation("测试操作", "对象,带逗号", "成功");
        logs.AppendBlocks(new[] { Event("2001:db8::7", 2, 3) });
        // Flush writes the records to disk before a fresh LogStore loads the file's tail.
        logs.Flush();

        var reloaded = new LogStore();
        await reloaded.LoadTailAsync();

        // Last is used because the log may already hold entries from earlier runs with the same
        // action.
        var op = reloaded.SnapshotOperations().Last(o => o.Action == "测试操作");
        Assert.Equal("对象,带逗号", op.Target);
        var block = reloaded.SnapshotBlocks().Last(b => b.Ip == "2001:db8::7");
        Assert.Equal((2u, 3u, 3389, 51000, 4242u), (block.Type, block.Reason, block.LocalPort, block.RemotePort, block.ProcessId));
        // The loaded time is compared after ToUniversalTime, since the record may hold local time.
        Assert.Equal(new DateTime(2026, 12, 1, 8, 30, 0, DateTimeKind.Utc), block.Time.ToUniversalTime());
    }

    [Fact]
    public void PersistLinesRoundTripAndRejectMalformed()
    {
        var block = BlockRecord.From(Event("198.51.100.9", 5, 4));
        var back = BlockRecord.ParsePersistLine(block.ToPersistLine())!;
        // Comparing the CSV rows compares every exported field at once.
        Assert.Equal(block.ToCsvRow(), back.ToCsvRow());

        var op = new OperationRecord { Time = DateTime.Now, Action = "导入", Target = "a\tb\nc", Result = "完成" };
        var opBack = OperationRecord.ParsePersistLine(op.ToPersistLine())!;
        // The tab and newline in the target come back as spaces, since they would break the
        // one-record-per-line format; Time round trips exactly.
        Assert.Equal(("导入", "a b c", "完成", op.Time), (opBack.Action, opBack.Target, opBack.Result, opBack.Time));

        Assert.Null(BlockRecord.ParsePersistLine("not a record"));
        // A non-numeric type field rejects the whole line.
        Assert.Null(BlockRecord.ParsePersistLine(block.ToPersistLine().Replace("\t5\t", "\tfive\t")));
        // An impossible date yields null rather than an exception, and so does an empty line.
        Assert.Null(OperationRecord.ParsePersistLine("2026-13-40\ta\tb\tc"));
        Assert.Null(OperationRecord.ParsePersistLine(""));
    }

    [Fact]
    public void CsvRowsFollowTheExportHeaderAndQuote()
    {
        var row = BlockRecord.From(Event("203.0.113.5", 1, 2)).ToCsvRow().Split(',');
        Assert.Equal(9, row.Length);   // 时间,类型,IP,方向,本地端口,远端端口,原因,进程ID,详情
        // The reason (index 6) and detail (index 8) columns are not checked here.
        Assert.Equal(("拦截", "203.0.113.5", "入站", "3389", "51000", "4242"), (row[1], row[2], row[3], row[4], row[5], row[7]));

        var op = new OperationRecord { Time = new DateTime(2026, 1, 2, 3, 4, 5), Action = "a,b", Target = "say \"hi\"", Result = "x\ny" };
        // Fields holding a comma, quote or newline are wrapped in quotes, inner quotes are
        // doubled, and the time is written as yyyy-MM-dd HH:mm:ss.
        Assert.Equal("2026-01-02 03:04:05,\"a,b\",\"say \"\"hi\"\"\",\"x\ny\"", op.ToCsvRow());
    }
}
