/*
 * Keeps settings, allowed ports and honeypot ports in config.json, and keeps each IP list in its
 * own tab-separated text file, with all of it held in memory behind one lock. Every mutation
 * changes memory and writes the affected file while holding _gate, then raises IpListChanged or
 * PortsChanged after releasing it, so handlers can call back into the store. Adding an address to
 * one list removes it from the other list in the same locked step. A settings change is either
 * written at once or coalesced by a one-shot timer, and Dispose flushes any write still waiting.
 * Until Load runs, the lists are empty and Settings is a fresh AppSettings that FillDefaults has
 * not touched.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using BastionFirewall.Helpers;
using BastionFirewall.Models;

namespace BastionFirewall.Services;

/// <summary>
/// 程序设置、黑白名单、放行端口与蜜罐端口的存储（数据目录下的 config.json、whitelist.txt、blacklist.txt）。
/// 所有成员可在任意线程调用；变更事件在锁外触发。
/// </summary>
public sealed class ConfigStore : IDisposable
{
    /// <summary>UpdateSettings(…, false) 排队的写盘延迟。</summary>
    private const int QueuedSaveDelayMs = 500;
    /// <summary>
    /// Caps the invalid and protected sample lists in an IpAddResult at ten each, so a large bad
    /// import still reports full counts but keeps only the first ten offending entries.
    /// </summary>
    private const int MaxSamples = 10;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        IgnoreReadOnlyProperties = true,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Descriptions filled in for well-known ports when AddPorts gets no text; DescribePort also
    /// uses the 3389 entry for a detected RDP port that is not 3389.
    /// </summary>
    private static readonly Dictionary<int, string> CommonPorts = new()
    {
        [21] = "FTP", [22] = "SSH", [23] = "Telnet", [25] = "SMTP", [53] = "DNS", [80] = "HTTP",
        [110] = "POP3", [143] = "IMAP", [443] = "HTTPS", [445] = "SMB", [1433] = "SQL Server",
        [3306] = "MySQL", [3389] = "远程桌面 (RDP)", [5432] = "PostgreSQL", [6379] = "Redis",
        [8080] = "HTTP 备用", [8443] = "HTTPS 备用"
    };

    /// <summary>
    /// Guards both IP lists, the port and honeypot lists, Settings, LoadWarning and the save-timer
    /// state; event handlers always run after it is released.
    /// </summary>
    private readonly object _gate = new();
    private readonly IpList _white = new(AppPaths.WhitelistFile);
    private readonly IpList _black = new(AppPaths.BlacklistFile);
    /// <summary>
    /// Kept sorted by port: Load and ImportBundle sort through CleanPorts, AddPortsCore re-sorts
    /// after appending, and removal keeps the existing order.
    /// </summary>
    private List<PortRecord> _ports = new();
    /// <summary>
    /// Kept sorted and free of repeats: Load and ImportBundle clean it, and ChangeHoneypot adds
    /// only absent ports and then re-sorts.
    /// </summary>
    private List<int> _honeypots = new();
    /// <summary>
    /// True while a settings change waits for the timer; every SaveConfigLocked call clears it,
    /// because that write already includes the pending settings.
    /// </summary>
    private bool _configPending;
    /// <summary>
    /// Created on the first deferred save and re-armed on each later one, so a burst of changes
    /// produces one write 500 ms after the last change.
    /// </summary>
    private Timer? _saveTimer;
    /// <summary>
    /// Once set, UpdateSettings writes immediately, because the timer has been disposed and will
    /// not fire again.
    /// </summary>
    private bool _disposed;

    public event EventHandler<IpListChangedEventArgs>? IpListChanged;
    public event EventHandler<PortsChangedEventArgs>? PortsChanged;

    /// <summary>最近一次 Load 时读不出的文件及原因；都读出（或不存在）时为 null。</summary>
    public string? LoadWarning { get; private set; }

    /// <summary>设置根；Policy、Collector、Tray 不为 null。修改请经 UpdateSettings。</summary>
    public AppSettings Settings { get; private set; } = new();

    public int WhitelistCount { get { lock (_gate) return _white.Records.Count; } }
    public int BlacklistCount { get { lock (_gate) return _black.Records.Count; } }
    /// <summary>
    /// Scans the whole blacklist under the lock on every read, so its cost grows with the size of
    /// the list.
    /// </summary>
    public int AutoBlacklistCount { get { lock (_gate) return _black.Records.Count(r => r.IsAutoBlacklisted); } }
    public int PortCount { get { lock (_gate) return _ports.Count; } }
    public int HoneypotCount { get { lock (_gate) return _honeypots.Count; } }

    #region 加载 / 设置

    /// <summary>
    /// 读取三个文件。不存在的文件保留默认值且不算警告；读不出的文件保留默认值，原因写入 LoadWarning。
    /// </summary>
    public void Load()
    {
        var warnings = new List<string>();
        var data = new ConfigData();
        try
        {
            // A missing file keeps the defaults and adds no warning; a file holding the JSON
            // literal null also falls back to defaults through the ?? operator.
            if (File.Exists(AppPaths.ConfigFile))
                data = JsonSerializer.Deserialize<ConfigData>(File.ReadAllText(AppPaths.ConfigFile), JsonOptions) ?? new ConfigData();
        }
        catch (Exception ex)
        {
            // A read or parse failure discards any partial result and continues with defaults, so
            // a bad config.json does not stop the IP lists from loading.
            data = new ConfigData();
            warnings.Add($"读取 config.json 失败，已使用默认设置：{ex.Message}");
        }

        // Both list files are read before taking the lock, so disk I/O does not block other
        // callers; only the swap of in-memory state happens under _gate.
        var white = ReadListFile(AppPaths.WhitelistFile, "whitelist.txt", warnings);
        var black = ReadListFile(AppPaths.BlacklistFile, "blacklist.txt", warnings);

        lock (_gate)
        {
            // FillDefaults supplies missing Policy, Collector and Tray sections; CleanPorts drops
            // ports outside 1 to 65535 and repeats, CleanHoneypots only removes repeats, and both
            // sort ascending.
            Settings = FillDefaults(data.Settings);
            _ports = CleanPorts(data.Ports);
            _honeypots = CleanHoneypots(data.HoneypotPorts);
            // Replace rebuilds each address index, and ReadListFile has already removed repeated
            // addresses, so ToDictionary never meets a duplicate key here.
            _white.Replace(white);
            _black.Replace(black);
            // Warnings are joined with a full-width semicolon; null means every file was either
            // read or absent.
            LoadWarning = warnings.Count > 0 ? string.Join("；", warnings) : null;
        }
    }

    /// <summary>
    /// 在锁内修改设置。persist 为 true 时返回前写入 config.json；为 false 时排队写盘（稍后或 Dispose 时写入）。
    /// </summary>
    public void UpdateSettings(Action<AppSettings> change, bool persist = true)
    {
        // change runs while _gate is held, so other threads see either all of its edits or none of
        // them, and a slow delegate stalls every other store call.
        lock (_gate)
        {
            change(Settings);
            // After Dispose the timer is gone, so a deferred request is written immediately
            // instead of being queued.
            if (persist || _disposed)
            {
                SaveConfigLocked();
                return;
            }
            _configPending = true;
            // The timer is created disarmed with an infinite due time and Change arms it as
            // one-shot; calling Change again before it fires pushes the write back to 500 ms after
            // the latest change.
            _saveTimer ??= new Timer(_ => FlushQueuedConfig(), null, Timeout.Infinite, Timeout.Infinite);
            _saveTimer.Change(QueuedSaveDelayMs, Timeout.Infinite);
        }
    }

    /// <summary>
    /// Runs on a timer thread; the pending check skips the write when an immediate save or Dispose
    /// has already flushed the change.
    /// </summary>
    private void FlushQueuedConfig()
    {
        lock (_gate)
        {
            if (_configPending) SaveConfigLocked();
        }
    }

    /// <summary>写出仍在排队的设置。</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            // A repeated call returns early, so the final flush happens at most once.
            if (_disposed) return;
            _disposed = true;
            // The timer is disposed before the final write; a callback that is already running
            // waits on _gate and then finds nothing pending.
            _saveTimer?.Dispose();
            if (_configPending) SaveConfigLocked();
        }
    }

    #endregion

    #region 黑白名单

    /// <summary>添加一个地址；返回新记录，地址无效、已存在或受保护（黑名单）时返回 null。</summary>
    public IpRecord? AddSingleIp(uint listType, string ip, uint source)
    {
        // Reuses AddCore with a one-line input and reads the outcome from the added list, so a
        // null return does not say whether the text was invalid, a duplicate or protected.
        var added = new List<IpRecord>();
        AddCore(listType, new[] { ip }, source, null, added);
        return added.Count == 1 ? added[0] : null;
    }

    /// <summary>
    /// 每行为“IP”或“IP 备注”（IPv4 / IPv6），行内无备注时用 note。加入一侧名单会把同一地址从另一侧移除；
    /// 受保护地址（本机 / 网关 / DNS / 回环）不能加入黑名单。
    /// </summary>
    public IpAddResult AddIps(uint listType, IEnumerable<string> lines, uint source = 0, string? note = null) =>
        AddCore(listType, lines, source, note, new List<IpRecord>());

    /// <summary>
    /// Parses every line, updates both lists and writes both files under one lock, then raises
    /// events outside it: first the removal from the opposite list, then the additions to the
    /// target.
    /// </summary>
    private IpAddResult AddCore(uint listType, IEnumerable<string> lines, uint source, string? note, List<IpRecord> added)
    {
        var result = new IpAddResult();
        var removedOpposite = new List<IpRecord>();
        lock (_gate)
        {
            var target = List(listType);
            // List type 0 is the blacklist and any other value selects the whitelist, whose
            // opposite is then the blacklist.
            var opposite = List(listType == 0 ? 1u : 0u);
            foreach (var raw in lines ?? Enumerable.Empty<string>())
            {
                var line = (raw ?? string.Empty).Trim();
                if (line.Length == 0) continue;
                int split = line.IndexOfAny(new[] { ' ', '\t' });
                var text = split < 0 ? line : line[..split];
                var lineNote = split < 0 ? string.Empty : line[(split + 1)..].Trim();
                var ip = NormalizeIp(text);
                // Every invalid line is counted, but only the first ten raw texts are kept as
                // samples.
                if (ip == null)
                {
                    result.Invalid++;
                    if (result.InvalidSamples.Count < MaxSamples) result.InvalidSamples.Add(text);
                    continue;
                }
                if (target.Index.ContainsKey(ip))
                {
                    result.Duplicate++;
                    continue;
                }
                // Only blacklist additions are checked for protection; the whitelist accepts
                // protected addresses.
                if (listType == 0 && SystemInfo.IsProtectedAddress(ip))
                {
                    result.Protected++;
                    if (result.ProtectedSamples.Count < MaxSamples) result.ProtectedSamples.Add(ip);
                    continue;
                }
                // Entries to drop from the opposite list are only collected here and are removed
                // together after the loop.
                if (opposite.Index.TryGetValue(ip, out var old))
                    removedOpposite.Add(old);
                // AddedAt uses local time; a note on the line wins over the note argument, and
                // either one passes through CsvText.Clean.
                var record = new IpRecord
                {
                    Ip = ip,
                    Source = source,
                    AddedAt = DateTime.Now,
                    Note = CsvText.Clean(lineNote.Length > 0 ? lineNote : note)
                };
                target.Add(record);
                added.Add(record);
            }
            result.Added = added.Count;
            result.RemovedFromOpposite = removedOpposite.Count;
            // A file is written only if its list changed, so a batch made entirely of duplicates
            // writes no file and raises no event.
            if (removedOpposite.Count > 0)
            {
                opposite.Remove(removedOpposite);
                opposite.Save();
            }
            if (added.Count > 0) target.Save();
        }
        // Events fire after the lock is released, so handlers can call back into the store.
        if (removedOpposite.Count > 0) RaiseIpListChanged(listType == 0 ? 1u : 0u, null, removedOpposite, false);
        if (added.Count > 0) RaiseIpListChanged(listType, added, null, false);
        return result;
    }

    /// <summary>按地址文本删除，返回删除条数。</summary>
    public int RemoveIps(uint listType, IEnumerable<string> ips) =>
        RemoveWhere(listType, (ips ?? Enumerable.Empty<string>()).Select(s => NormalizeIp((s ?? string.Empty).Trim()) ?? (s ?? string.Empty).Trim()));

    /// <summary>按记录删除，返回删除条数。</summary>
    public int RemoveIps(uint listType, IEnumerable<IpRecord> records) =>
        RemoveWhere(listType, (records ?? Enumerable.Empty<IpRecord>()).Where(r => r != null).Select(r => r.Ip));

    /// <summary>
    /// Addresses that are not on the list are skipped without being counted.
    /// </summary>
    private int RemoveWhere(uint listType, IEnumerable<string> ips)
    {
        List<IpRecord> removed;
        lock (_gate)
        {
            var list = List(listType);
            removed = ips.Distinct().Select(ip => list.Index.GetValueOrDefault(ip)).OfType<IpRecord>().ToList();
            // When nothing matched, the method returns 0 without saving or raising an event.
            if (removed.Count == 0) return 0;
            list.Remove(removed);
            list.Save();
        }
        RaiseIpListChanged(listType, null, removed, false);
        return removed.Count;
    }

    /// <summary>
    /// Swaps in a new empty list and saves it; the event carries every old record with Cleared set,
    /// so listeners can drop them all at once.
    /// </summary>
    public void ClearList(uint listType)
    {
        List<IpRecord> removed;
        lock (_gate)
        {
            var list = List(listType);
            // The copy is taken before Replace, so the event can still report the removed records.
            removed = list.Records.ToList();
            list.Replace(new List<IpRecord>());
            list.Save();
        }
        RaiseIpListChanged(listType, null, removed, true);
    }

    /// <summary>读入“IP”或“IP 备注”行的文本文件（来源 6 导入）；文件读不出时抛出异常。</summary>
    public IpAddResult ImportList(uint listType, string path) => AddIps(listType, File.ReadAllLines(path), 6u);

    /// <summary>写出“IP”或“IP 备注”行，ImportList / AddIps 可原样读回。</summary>
    public void ExportList(uint listType, string path)
    {
        // The snapshot is copied under the lock but the file is written outside it; list type 0
        // exports the blacklist and any other value the whitelist. Source and time are not
        // written, so re-importing the file marks every entry with source 6.
        var records = listType == 0 ? SnapshotBlacklist() : SnapshotWhitelist();
        File.WriteAllLines(path, records.Select(r => r.Note.Length > 0 ? r.Ip + " " + r.Note : r.Ip), new UTF8Encoding(false));
    }

    /// <summary>
    /// The returned arrays are new, but the IpRecord objects inside them are the same objects the
    /// store holds.
    /// </summary>
    public IpRecord[] SnapshotWhitelist() { lock (_gate) return _white.Records.ToArray(); }
    public IpRecord[] SnapshotBlacklist() { lock (_gate) return _black.Records.ToArray(); }

    /// <summary>从黑名单剔除已成为受保护地址的条目，返回剔除条数。</summary>
    public int PruneProtectedBlacklist()
    {
        List<IpRecord> removed;
        lock (_gate)
        {
            // Checks every current entry, because AddCore checks protection only when an address
            // is added.
            removed = _black.Records.Where(r => SystemInfo.IsProtectedAddress(r.Ip)).ToList();
            if (removed.Count == 0) return 0;
            _black.Remove(removed);
            _black.Save();
        }
        RaiseIpListChanged(0, null, removed, false);
        return removed.Count;
    }

    /// <summary>
    /// Type 0 maps to the blacklist and every other value maps to the whitelist.
    /// </summary>
    private IpList List(uint listType) => listType == 0 ? _black : _white;

    /// <summary>
    /// A null added or removed list becomes an empty list, so handlers never receive null
    /// collections.
    /// </summary>
    private void RaiseIpListChanged(uint listType, List<IpRecord>? added, List<IpRecord>? removed, bool cleared) =>
        IpListChanged?.Invoke(this, new IpListChangedEventArgs
        {
            ListType = listType,
            Added = added ?? new List<IpRecord>(),
            Removed = removed ?? new List<IpRecord>(),
            Cleared = cleared
        });

    /// <summary>规范化地址文本；无效时返回 null。IPv4 须为完整的四段点分形式，IPv4 映射的 IPv6 按 IPv4 记。</summary>
    private static string? NormalizeIp(string text)
    {
        if (!IPAddress.TryParse(text, out var ip)) return null;
        if (ip.AddressFamily == AddressFamily.InterNetwork && text.Count(c => c == '.') != 3) return null;
        return (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString();
    }

    #endregion

    #region 端口

    /// <summary>推荐放行端口：远程桌面（本机 RDP 端口）、80、443。</summary>
    public List<int> GetRecommendedPorts() => new() { SystemInfo.DetectRdpPort(), 80, 443 };

    /// <summary>补上缺少的推荐端口，added 为新加入的端口。</summary>
    public void EnsureRecommendedPorts(out List<int> added)
    {
        // Goes through AddPortsCore with origin "auto"; ports already present count as duplicates
        // and are left out of added, and if the RDP port is itself 80 or 443, the second
        // occurrence counts as a duplicate.
        added = new List<int>();
        AddPortsCore(GetRecommendedPorts().Select(p => p.ToString(CultureInfo.InvariantCulture)), "auto", added);
    }

    /// <summary>每行为“端口”或“端口|说明”（1~65535）；未给说明的常用端口自动填写说明。</summary>
    public PortAddResult AddPorts(IEnumerable<string> lines, string origin) => AddPortsCore(lines, origin, new List<int>());

    /// <summary>
    /// The RDP port is detected once, before the lock, so the lookup is neither repeated per line
    /// nor done while _gate is held.
    /// </summary>
    private PortAddResult AddPortsCore(IEnumerable<string> lines, string origin, List<int> added)
    {
        var result = new PortAddResult();
        int rdpPort = SystemInfo.DetectRdpPort();
        lock (_gate)
        {
            foreach (var raw in lines ?? Enumerable.Empty<string>())
            {
                var line = (raw ?? string.Empty).Trim();
                if (line.Length == 0) continue;
                // Splits at the first bar only, so "8080|web | test" gives port 8080 and
                // description "web | test".
                int bar = line.IndexOf('|');
                var portText = bar < 0 ? line : line[..bar].Trim();
                var description = bar < 0 ? string.Empty : line[(bar + 1)..].Trim();
                // NumberStyles.None rejects signs and separators, so "+80" and "1,000" count as
                // invalid, as do 0 and 65536.
                if (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port < 1 || port > 65535)
                {
                    result.Invalid++;
                    continue;
                }
                // Each new port is appended to _ports at once, so a port repeated later in the
                // same input counts as a duplicate.
                if (_ports.Any(r => r.Port == port))
                {
                    result.Duplicate++;
                    continue;
                }
                // Given text wins; otherwise DescribePort supplies a known name or an empty
                // string, and a null origin is stored as empty.
                _ports.Add(new PortRecord { Port = port, Description = description.Length > 0 ? description : DescribePort(port, rdpPort), Origin = origin ?? string.Empty });
                added.Add(port);
            }
            result.Added = added.Count;
            // With nothing added, the method returns inside the lock and skips the sort, the save
            // and the event.
            if (added.Count == 0) return result;
            // The list is re-sorted after appending, so it stays in port order.
            _ports.Sort((a, b) => a.Port.CompareTo(b.Port));
            SaveConfigLocked();
        }
        RaisePortsChanged(added, null, false);
        return result;
    }

    /// <summary>删除放行端口，返回删除个数。</summary>
    public int RemovePorts(IEnumerable<int> ports)
    {
        List<int> removed;
        lock (_gate)
        {
            // The input becomes a set for constant-time lookups; each port appears once in _ports,
            // so a port repeated in the input is reported only once.
            var set = (ports ?? Enumerable.Empty<int>()).ToHashSet();
            removed = _ports.Where(r => set.Contains(r.Port)).Select(r => r.Port).ToList();
            if (removed.Count == 0) return 0;
            _ports.RemoveAll(r => set.Contains(r.Port));
            SaveConfigLocked();
        }
        RaisePortsChanged(null, removed, false);
        return removed.Count;
    }

    /// <summary>
    /// As with the IP snapshots, the array is new but the PortRecord objects in it are the stored
    /// ones.
    /// </summary>
    public PortRecord[] SnapshotPorts() { lock (_gate) return _ports.ToArray(); }
    public int[] SnapshotHoneypots() { lock (_gate) return _honeypots.ToArray(); }

    /// <summary>已存在时返回 false。</summary>
    public bool AddHoneypot(int port) => ChangeHoneypot(port, add: true);

    /// <summary>不存在时返回 false。</summary>
    public bool RemoveHoneypot(int port) => ChangeHoneypot(port, add: false);

    private bool ChangeHoneypot(int port, bool add)
    {
        lock (_gate)
        {
            // When Contains already equals add, there is nothing to do: adding a present port or
            // removing an absent one returns false without saving.
            if (_honeypots.Contains(port) == add) return false;
            if (add)
            {
                _honeypots.Add(port);
                _honeypots.Sort();
            }
            else _honeypots.Remove(port);
            SaveConfigLocked();
        }
        // The event carries no added or removed ports, only the honeypot flag and snapshots of the
        // current ports and honeypots.
        RaisePortsChanged(null, null, false, honeypotChanged: true);
        return true;
    }

    /// <summary>
    /// Known ports take priority; a port that matches only the detected RDP port borrows the 3389
    /// text, so RDP on 3390 gets the remote desktop name, and any other port gets an empty
    /// description.
    /// </summary>
    private static string DescribePort(int port, int rdpPort) =>
        CommonPorts.TryGetValue(port, out var text) ? text
        : port == rdpPort ? CommonPorts[3389] : string.Empty;

    private void RaisePortsChanged(List<int>? added, List<int>? removed, bool cleared, bool honeypotChanged = false)
    {
        // Copying the handler and returning early skips the snapshots when nobody is listening.
        var handler = PortsChanged;
        if (handler == null) return;
        PortRecord[] ports;
        int[] honeypots;
        // Snapshots are taken in a separate lock after the change, so if another change lands in
        // between, the event shows that later state.
        lock (_gate)
        {
            ports = _ports.ToArray();
            honeypots = _honeypots.ToArray();
        }
        handler(this, new PortsChangedEventArgs
        {
            Cleared = cleared,
            HoneypotChanged = honeypotChanged,
            AddedPorts = added ?? new List<int>(),
            RemovedPorts = removed ?? new List<int>(),
            CurrentPorts = ports,
            CurrentHoneypots = honeypots
        });
    }

    #endregion

    #region 配置包导入 / 导出

    /// <summary>把设置、黑白名单、放行端口与蜜罐端口写成一个 JSON 文件。</summary>
    public void ExportBundle(string path)
    {
        string json;
        lock (_gate)
        {
            // Serializing under the lock takes settings, lists and ports from one consistent
            // moment; the file is written after the lock is released.
            json = JsonSerializer.Serialize(new Bundle
            {
                Settings = Settings,
                Whitelist = _white.Records.ToList(),
                Blacklist = _black.Records.ToList(),
                Ports = _ports,
                HoneypotPorts = _honeypots
            }, JsonOptions);
        }
        File.WriteAllText(path, json, new UTF8Encoding(false));
    }

    /// <summary>
    /// 用文件中的内容替换设置、黑白名单、放行端口与蜜罐端口，并保存；返回从其黑名单剔除的受保护地址个数。
    /// 文件读不出时抛出异常，存储保持原样。
    /// </summary>
    public int ImportBundle(string path)
    {
        // Parsing and cleaning happen before the lock, so a malformed file throws before any state
        // changes.
        var bundle = JsonSerializer.Deserialize<Bundle>(File.ReadAllText(path), JsonOptions)
            ?? throw new InvalidDataException("配置文件内容为空。");
        var white = CleanRecords(bundle.Whitelist);
        var black = CleanRecords(bundle.Blacklist);
        // Protected addresses are removed from the imported blacklist and their count is returned;
        // the imported whitelist is kept as it is.
        int dropped = black.RemoveAll(r => SystemInfo.IsProtectedAddress(r.Ip));

        List<IpRecord> oldWhite, oldBlack;
        List<int> oldPorts, newPorts;
        lock (_gate)
        {
            // Old contents are copied first so the events can report them as removed.
            oldWhite = _white.Records.ToList();
            oldBlack = _black.Records.ToList();
            oldPorts = _ports.Select(p => p.Port).ToList();
            Settings = FillDefaults(bundle.Settings);
            _ports = CleanPorts(bundle.Ports);
            _honeypots = CleanHoneypots(bundle.HoneypotPorts);
            newPorts = _ports.Select(p => p.Port).ToList();
            _white.Replace(white);
            _black.Replace(black);
            // All three files are written inside the lock; a failed write is only logged, and
            // memory keeps the imported data.
            SaveConfigLocked();
            _white.Save();
            _black.Save();
        }
        // Each event has Cleared set, with the full old contents as removed and the full new
        // contents as added; honeypots are flagged as changed without any comparison.
        RaiseIpListChanged(1, white, oldWhite, true);
        RaiseIpListChanged(0, black, oldBlack, true);
        RaisePortsChanged(newPorts, oldPorts, true, honeypotChanged: true);
        return dropped;
    }

    #endregion

    #region 文件

    /// <summary>写 config.json；失败只记日志。须持有 _gate。</summary>
    private void SaveConfigLocked()
    {
        // The pending flag is cleared before writing, so a failed write is not retried by the
        // timer and waits for a later change.
        _configPending = false;
        try
        {
            var json = JsonSerializer.Serialize(new ConfigData { Settings = Settings, Ports = _ports, HoneypotPorts = _honeypots }, JsonOptions);
            File.WriteAllText(AppPaths.ConfigFile, json, new UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            LogFile.Write("保存 config.json 失败: " + ex.Message);
        }
    }

    private static List<IpRecord> ReadListFile(string path, string name, List<string> warnings)
    {
        try
        {
            // A missing list file yields an empty list without a warning.
            if (!File.Exists(path)) return new List<IpRecord>();
            var records = new List<IpRecord>();
            foreach (var line in File.ReadAllLines(path))
            {
                // Fields are address, source, time and note separated by tabs; missing or
                // unparsable fields fall back to source 0, the default time and an empty note, and
                // blank lines are later dropped by CleanRecords as invalid addresses.
                var parts = line.Split('\t');
                records.Add(new IpRecord
                {
                    Ip = parts[0],
                    Source = parts.Length > 1 && uint.TryParse(parts[1], out var source) ? source : 0u,
                    AddedAt = parts.Length > 2 && DateTime.TryParse(parts[2], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var time) ? time : default,
                    Note = parts.Length > 3 ? parts[3] : string.Empty
                });
            }
            // CleanRecords normalizes and removes repeats, keeping the first record for each
            // address.
            return CleanRecords(records);
        }
        catch (Exception ex)
        {
            // Any read error leaves that list empty for the session instead of failing Load.
            warnings.Add($"读取 {name} 失败，该名单暂为空：{ex.Message}");
            return new List<IpRecord>();
        }
    }

    /// <summary>丢弃地址无效或重复的记录，地址规范化。</summary>
    private static List<IpRecord> CleanRecords(List<IpRecord>? records)
    {
        var seen = new HashSet<string>();
        var result = new List<IpRecord>();
        foreach (var r in records ?? new List<IpRecord>())
        {
            // Null records and unparsable addresses are skipped; kept records are changed in
            // place, not copied.
            var ip = r == null ? null : NormalizeIp(r.Ip?.Trim() ?? string.Empty);
            if (ip == null || !seen.Add(ip)) continue;
            r!.Ip = ip;
            r.Note = CsvText.Clean(r.Note);
            result.Add(r);
        }
        return result;
    }

    /// <summary>
    /// Keeps the first record for each valid port in input order, fills null Description and Origin
    /// in place, then sorts by port; for example input 443, 80, 443 yields 80 and the first 443.
    /// </summary>
    private static List<PortRecord> CleanPorts(List<PortRecord>? ports) =>
        (ports ?? new List<PortRecord>())
            .Where(p => p != null && p.Port is >= 1 and <= 65535)
            .DistinctBy(p => p.Port)
            .Select(p => { p.Description ??= string.Empty; p.Origin ??= string.Empty; return p; })
            .OrderBy(p => p.Port).ToList();

    /// <summary>
    /// Only removes repeats and sorts; values are not range-checked.
    /// </summary>
    private static List<int> CleanHoneypots(List<int>? ports) =>
        (ports ?? new List<int>()).Distinct().Order().ToList();

    /// <summary>旧版或不完整的 config.json 缺少的设置段取默认值。</summary>
    private static AppSettings FillDefaults(AppSettings? settings)
    {
        // Changes and returns the same object, so the loaded or imported settings keep every
        // section they already had.
        settings ??= new AppSettings();
        settings.Policy ??= SecurityPolicy.CreateDefault();
        settings.Collector ??= new CollectorConfig();
        settings.Tray ??= new TraySettings();
        return settings;
    }

    /// <summary>config.json 的内容。</summary>
    private sealed class ConfigData
    {
        /// <summary>
        /// Every part is nullable because the JSON may lack any of them; Load passes each one
        /// through FillDefaults, CleanPorts or CleanHoneypots.
        /// </summary>
        public AppSettings? Settings { get; set; }
        public List<PortRecord>? Ports { get; set; }
        public List<int>? HoneypotPorts { get; set; }
    }

    /// <summary>ExportBundle / ImportBundle 的文件内容。</summary>
    private sealed class Bundle
    {
        /// <summary>
        /// Any part may be absent; ImportBundle treats a missing list as empty and missing settings
        /// as defaults.
        /// </summary>
        public AppSettings? Settings { get; set; }
        public List<IpRecord>? Whitelist { get; set; }
        public List<IpRecord>? Blacklist { get; set; }
        public List<PortRecord>? Ports { get; set; }
        public List<int>? HoneypotPorts { get; set; }
    }

    /// <summary>一侧名单：按加入顺序的记录、按地址的索引与其文件（每行：地址、来源、加入时间、备注，制表符分隔）。</summary>
    private sealed class IpList(string path)
    {
        /// <summary>
        /// Records keeps insertion order for the file and for snapshots, while Index maps each
        /// normalized address to the same record object; Add, Remove and Replace keep the two in
        /// step.
        /// </summary>
        public List<IpRecord> Records { get; private set; } = new();
        public Dictionary<string, IpRecord> Index { get; private set; } = new();

        public void Add(IpRecord record)
        {
            Records.Add(record);
            Index[record.Ip] = record;
        }

        /// <summary>
        /// Records are removed using the set's equality and index entries by address key, so
        /// callers pass records taken from this list.
        /// </summary>
        public void Remove(List<IpRecord> records)
        {
            var set = records.ToHashSet();
            Records.RemoveAll(set.Contains);
            foreach (var r in records) Index.Remove(r.Ip);
        }

        /// <summary>
        /// Keeps the passed list itself, not a copy, and ToDictionary throws on a repeated address,
        /// so callers pass cleaned records without repeats.
        /// </summary>
        public void Replace(List<IpRecord> records)
        {
            Records = records;
            Index = records.ToDictionary(r => r.Ip);
        }

        /// <summary>写名单文件；失败只记日志。</summary>
        public void Save()
        {
            try
            {
                // Times use the round-trip "o" format, which ReadListFile parses back with
                // RoundtripKind; invariant culture keeps the source number free of local
                // formatting.
                File.WriteAllLines(path, Records.Select(r => string.Join("\t",
                    r.Ip, r.Source.ToString(CultureInfo.InvariantCulture), r.AddedAt.ToString("o", CultureInfo.InvariantCulture), r.Note)),
                    new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                LogFile.Write("保存 " + Path.GetFileName(path) + " 失败: " + ex.Message);
            }
        }
    }

    #endregion
}
