/*
 * Keeps in-memory lists of block and operation records for display and appends each record as a
 * line to one of two log files. Each append adds the record and its persisted line under _gate,
 * then re-arms a one-shot timer. A burst of appends is therefore written in one batch once a
 * second passes with no new append, while Flush and Dispose write immediately. LoadTailAsync fills
 * a list from the end of its file only while that list is still empty, and the clear methods empty
 * the memory, the pending lines and the file.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Bastion.Firewall;
using BastionFirewall.Models;

namespace BastionFirewall.Services;

/// <summary>日志持久化与内存缓存（最多 10000 条拦截）。</summary>
public sealed class LogStore : IDisposable
{
    private const int BlockCapacity = 10000;
    private const int OperationCapacity = 5000;
    /// <summary>
    /// Trimming removes this extra chunk so it does not run on every append: 10001 blocks lose
    /// 10001 - 10000 + 2000 = 2001, leaving 8000.
    /// </summary>
    private const int BlockTrimChunk = 2000;

    private readonly object _gate = new();
    // Serialises flushes and clears of the log files, so two flushes never open the same file at
    // once and a clear never runs between a flush's copy of pending lines and its write.
    private readonly object _fileGate = new();
    private readonly List<BlockRecord> _blocks = new();
    private readonly List<OperationRecord> _operations = new();
    /// <summary>
    /// Trimming the in-memory lists does not touch these pending lines, so every appended record
    /// still gets a line written.
    /// </summary>
    private readonly List<string> _blockPending = new();
    private readonly List<string> _operationPending = new();
    private Timer? _writeTimer;
    /// <summary>
    /// Volatile so that ScheduleWrite calls on other threads see Dispose's flag.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// Receives only the newly added records; ClearBlocks raises it with an empty list. Both events
    /// are raised outside the lock, after the write is scheduled.
    /// </summary>
    public event Action<IReadOnlyList<BlockRecord>>? BlocksAppended;
    public event Action<OperationRecord>? OperationAppended;

    public int BlockCapacityValue => BlockCapacity;

    /// <summary>
    /// Returns a copy, so callers can enumerate it without holding the lock.
    /// </summary>
    public IReadOnlyList<BlockRecord> SnapshotBlocks()
    {
        lock (_gate)
            return _blocks.ToArray();
    }

    public IReadOnlyList<OperationRecord> SnapshotOperations()
    {
        lock (_gate)
            return _operations.ToArray();
    }

    public int BlockCount
    {
        get { lock (_gate) return _blocks.Count; }
    }

    public int OperationCount
    {
        get { lock (_gate) return _operations.Count; }
    }

    public void AppendBlocks(IEnumerable<BastionEvent> events)
    {
        if (events == null)
            return;

        var added = new List<BlockRecord>();
        lock (_gate)
        {
            foreach (var ev in events)
            {
                var record = BlockRecord.From(ev);
                added.Add(record);
                _blocks.Add(record);
                _blockPending.Add(record.ToPersistLine());
            }

            // Empty input returns here, before a write is scheduled or an event is raised.
            if (added.Count == 0)
                return;

            TrimBlocksLocked();
        }

        ScheduleWrite();
        BlocksAppended?.Invoke(added);
    }

    public void AppendBlockRecords(IEnumerable<BlockRecord> records)
    {
        if (records == null)
            return;

        var added = new List<BlockRecord>();
        lock (_gate)
        {
            foreach (var record in records)
            {
                // Null entries are skipped, so they are not stored, persisted or reported.
                if (record == null)
                    continue;
                added.Add(record);
                _blocks.Add(record);
                _blockPending.Add(record.ToPersistLine());
            }

            if (added.Count == 0)
                return;

            TrimBlocksLocked();
        }

        ScheduleWrite();
        BlocksAppended?.Invoke(added);
    }

    /// <summary>
    /// Callers must hold _gate; the oldest records are at the front, so they are the ones removed.
    /// </summary>
    private void TrimBlocksLocked()
    {
        if (_blocks.Count <= BlockCapacity)
            return;

        var removeCount = _blocks.Count - BlockCapacity + BlockTrimChunk;
        if (removeCount > _blocks.Count)
            removeCount = _blocks.Count;
        _blocks.RemoveRange(0, removeCount);
    }

    public void AppendOperation(string action, string target, string result)
    {
        var op = new OperationRecord
        {
            Time = DateTime.Now,
            Action = action ?? string.Empty,
            Target = target ?? string.Empty,
            Result = result ?? string.Empty
        };

        lock (_gate)
        {
            _operations.Add(op);
            _operationPending.Add(op.ToPersistLine());
            // Operations are kept until the count passes 6000, then cut back to 5000: 6001
            // operations lose 1001.
            if (_operations.Count > OperationCapacity + 1000)
                _operations.RemoveRange(0, _operations.Count - OperationCapacity);
        }

        ScheduleWrite();
        OperationAppended?.Invoke(op);
    }

    private void ScheduleWrite()
    {
        if (_disposed)
            return;

        lock (_gate)
        {
            // Created lazily and paused; each call pushes the single firing to 1000 ms from now.
            _writeTimer ??= new Timer(_ => FlushPending(), null, Timeout.Infinite, Timeout.Infinite);
            try
            {
                _writeTimer.Change(1000, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            {
                // 已释放，忽略
            }
        }
    }

    /// <summary>
    /// _fileGate is taken first, and _gate only long enough to move the pending lines out, so
    /// appends are not blocked while the disk is written; lines taken here are not put back if the
    /// write throws.
    /// </summary>
    private void FlushPending()
    {
        lock (_fileGate)
        {
            List<string>? blocks = null;
            List<string>? ops = null;
            lock (_gate)
            {
                if (_blockPending.Count > 0)
                {
                    blocks = new List<string>(_blockPending);
                    _blockPending.Clear();
                }

                if (_operationPending.Count > 0)
                {
                    ops = new List<string>(_operationPending);
                    _operationPending.Clear();
                }
            }

            try
            {
                if (blocks != null)
                    AppendLines(AppPaths.BlocksLogFile, blocks);
                if (ops != null)
                    AppendLines(AppPaths.OperationsLogFile, ops);
            }
            catch (Exception ex)
            {
                Helpers.LogFile.Write($"日志写盘失败: {ex}");
            }
        }
    }

    private static void AppendLines(string path, List<string> lines)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // FileShare.Read lets readers such as ReadTailLines open the file while it is being
        // appended.
        using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
        using var sw = new StreamWriter(fs, new UTF8Encoding(false));
        foreach (var line in lines)
            sw.WriteLine(line);
    }

    /// <summary>
    /// Runs on the thread pool and parses outside the lock; lines that ParsePersistLine rejects are
    /// skipped. Loaded records are not queued for writing and raise no event.
    /// </summary>
    public Task LoadTailAsync()
    {
        return Task.Run(() =>
        {
            try
            {
                var blocksRaw = ReadTailLines(AppPaths.BlocksLogFile, BlockCapacity, 8 * 1024 * 1024);
                var opsRaw = ReadTailLines(AppPaths.OperationsLogFile, OperationCapacity, 2 * 1024 * 1024);

                var blocks = new List<BlockRecord>();
                foreach (var line in blocksRaw)
                {
                    var rec = BlockRecord.ParsePersistLine(line);
                    if (rec != null)
                        blocks.Add(rec);
                }

                var ops = new List<OperationRecord>();
                foreach (var line in opsRaw)
                {
                    var rec = OperationRecord.ParsePersistLine(line);
                    if (rec != null)
                        ops.Add(rec);
                }

                lock (_gate)
                {
                    // If records were appended before loading finished, the history for that list
                    // is dropped rather than mixed in.
                    if (_blocks.Count == 0)
                        _blocks.AddRange(blocks);
                    if (_operations.Count == 0)
                        _operations.AddRange(ops);
                }
            }
            catch (Exception ex)
            {
                Helpers.LogFile.Write($"加载历史日志失败: {ex}");
            }
        });
    }

    /// <summary>
    /// Reads only the last maxBytes of the file and keeps its last maxLines lines; for example, a
    /// 10 MiB blocks log is read from the 2 MiB mark. FileShare.ReadWrite allows opening the file
    /// while it is being appended.
    /// </summary>
    private static List<string> ReadTailLines(string path, int maxLines, long maxBytes)
    {
        var result = new List<string>();
        if (!File.Exists(path))
            return result;

        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var length = fs.Length;
        var start = Math.Max(0, length - maxBytes);
        fs.Seek(start, SeekOrigin.Begin);
        using var reader = new StreamReader(fs, Encoding.UTF8);
        if (start > 0)
            reader.ReadLine(); // 跳过可能不完整首行

        var queue = new Queue<string>(maxLines + 8);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            queue.Enqueue(line);
            if (queue.Count > maxLines)
                queue.Dequeue();
        }

        result.AddRange(queue);
        return result;
    }

    /// <summary>
    /// Truncates the file only if it exists; the empty event lets listeners reset their view.
    /// ClearOperations raises no event.
    /// </summary>
    public void ClearBlocks()
    {
        lock (_fileGate)
        {
            lock (_gate)
            {
                _blocks.Clear();
                _blockPending.Clear();
            }

            try
            {
                if (File.Exists(AppPaths.BlocksLogFile))
                    File.WriteAllText(AppPaths.BlocksLogFile, string.Empty, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                Helpers.LogFile.Write($"清空 blocks.log 失败: {ex}");
            }
        }

        BlocksAppended?.Invoke(Array.Empty<BlockRecord>());
    }

    public void ClearOperations()
    {
        lock (_fileGate)
        {
            lock (_gate)
            {
                _operations.Clear();
                _operationPending.Clear();
            }

            try
            {
                if (File.Exists(AppPaths.OperationsLogFile))
                    File.WriteAllText(AppPaths.OperationsLogFile, string.Empty, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                Helpers.LogFile.Write($"清空 operations.log 失败: {ex}");
            }
        }
    }

    /// <summary>
    /// Writes pending lines synchronously on the calling thread instead of waiting for the timer.
    /// </summary>
    public void Flush()
    {
        FlushPending();
    }

    /// <summary>
    /// The flag is set first, so later ScheduleWrite calls return early; a second Dispose does
    /// nothing. A final flush then writes whatever is still pending, and _fileGate serialises it
    /// with any timer callback that is still running.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;

        lock (_gate)
        {
            if (_writeTimer != null)
            {
                try
                {
                    _writeTimer.Dispose();
                }
                catch
                {
                    // ignore
                }

                _writeTimer = null;
            }
        }

        try
        {
            FlushPending();
        }
        catch (Exception ex)
        {
            Helpers.LogFile.Write($"LogStore Dispose 失败: {ex}");
        }
    }
}
