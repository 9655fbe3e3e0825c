/*
 * Exercises ConfigStore against its files on disk. Each test changes the store that
 * AppServices.Create hands out and checks the change both in memory and in a fresh store that has
 * only run Load. It then undoes its changes in finally so the next test starts from the same
 * files. Covered are list adds and their counts, moves between blacklist and whitelist with their
 * IpListChanged events, immediate and queued settings writes, recovery from missing or malformed
 * files, list and bundle export and import, ports and honeypots, and concurrent adds.
 */
using System.Text.Json.Nodes;
using BastionFirewall.Helpers;
using BastionFirewall.Models;
using BastionFirewall.Services;

namespace BastionFirewall.Tests;

public class ConfigStoreTests
{
    /// <summary>
    /// A property, so every read calls AppServices.Create again; each test reads it once into a
    /// local.
    /// </summary>
    private static ConfigStore Store => AppServices.Create().Store;

    /// <summary>
    /// A new ConfigStore that has only read the files, so anything it holds must have been written
    /// to disk by the store under test.
    /// </summary>
    private static ConfigStore Reload()
    {
        var store = new ConfigStore();
        store.Load();
        return store;
    }

    /// <summary>
    /// A GUID name keeps temporary files of different tests from clashing.
    /// </summary>
    private static string TempFile() => Path.Combine(TestEnvironment.DataDir, Guid.NewGuid().ToString("N") + ".tmp");

    [Fact]
    public void BlacklistAddCountsNotesInvalidDuplicatesAndProtected()
    {
        var store = Store;
        try
        {
            var r = store.AddIps(0, new[] { "192.0.2.10 扫描来源", "192.0.2.11", "not-an-ip", "192.0.2.10", "127.0.0.1", "192.0.2", "::ffff:192.0.2.11" }, 0, null);

            Assert.Equal((2, 2, 2, 1), (r.Added, r.Duplicate, r.Invalid, r.Protected));
            Assert.Equal(new[] { "not-an-ip", "192.0.2" }, r.InvalidSamples);
            Assert.Equal(new[] { "127.0.0.1" }, r.ProtectedSamples);
            Assert.Equal("扫描来源", store.SnapshotBlacklist().Single(x => x.Ip == "192.0.2.10").Note);
            Assert.DoesNotContain(store.SnapshotBlacklist(), x => x.Ip == "127.0.0.1");
            // Protection refuses the blacklist only.
            Assert.NotNull(store.AddSingleIp(1, "::1", 0));
            // A second add of the same address gives null, which is how AddSingleIp reports a
            // duplicate.
            Assert.Null(store.AddSingleIp(1, "::1", 0));
        }
        finally
        {
            store.RemoveIps(0, new[] { "192.0.2.10", "192.0.2.11" });
            store.RemoveIps(1, new[] { "::1" });
        }
    }

    [Fact]
    public void AddingToOneListRemovesFromTheOtherWithAnEventForEach()
    {
        var store = Store;
        var events = new List<IpListChangedEventArgs>();
        EventHandler<IpListChangedEventArgs> handler = (_, e) => events.Add(e);
        try
        {
            store.AddIps(0, new[] { "198.51.100.5" });
            // Subscribed only after the blacklist add, so just the whitelist add's events are
            // caught: one removal from list 0 and one addition to list 1.
            store.IpListChanged += handler;
            var r = store.AddIps(1, new[] { "198.51.100.5 办公室" });

            Assert.Equal((1, 1), (r.Added, r.RemovedFromOpposite));
            Assert.DoesNotContain(store.SnapshotBlacklist(), x => x.Ip == "198.51.100.5");
            Assert.Contains(store.SnapshotWhitelist(), x => x.Ip == "198.51.100.5");
            Assert.Contains(events, e => e.ListType == 0 && e.Removed.Single().Ip == "198.51.100.5" && e.Added.Count == 0);
            Assert.Contains(events, e => e.ListType == 1 && e.Added.Single().Note == "办公室" && !e.Cleared);

            events.Clear();
            // RemoveIps also takes records from a snapshot and returns how many it removed.
            Assert.Equal(1, store.RemoveIps(1, store.SnapshotWhitelist().Where(x => x.Ip == "198.51.100.5").ToList()));
            Assert.Single(events.Single().Removed);
        }
        finally
        {
            store.IpListChanged -= handler;
            store.RemoveIps(1, new[] { "198.51.100.5" });
        }
    }

    [Fact]
    public void WhatTheStoreHoldsSurvivesReload()
    {
        var store = Store;
        try
        {
            // The AddedAt of the returned record must equal the reloaded one exactly, so the
            // stored time round-trips without loss.
            var added = store.AddSingleIp(0, "203.0.113.9", 3);
            store.AddIps(1, new[] { "2001:db8::9" }, 1, "采集");
            // Port text is "port|description", and the second argument becomes the port's Origin.
            store.AddPorts(new[] { "9443|管理后台" }, "manual");
            store.AddHoneypot(2323);

            var reloaded = Reload();

            Assert.Null(reloaded.LoadWarning);
            var black = reloaded.SnapshotBlacklist().Single(x => x.Ip == "203.0.113.9");
            Assert.Equal((3u, added!.AddedAt), (black.Source, black.AddedAt));
            var white = reloaded.SnapshotWhitelist().Single(x => x.Ip == "2001:db8::9");
            Assert.Equal((1u, "采集"), (white.Source, white.Note));
            var port = reloaded.SnapshotPorts().Single(p => p.Port == 9443);
            Assert.Equal(("管理后台", "manual"), (port.Description, port.Origin));
            Assert.Contains(2323, reloaded.SnapshotHoneypots());
        }
        finally
        {
            store.RemoveIps(0, new[] { "203.0.113.9" });
            store.RemoveIps(1, new[] { "2001:db8::9" });
            store.RemovePorts(new[] { 9443 });
            store.RemoveHoneypot(2323);
        }
    }

    [Fact]
    public void SettingsChangesReachDiskImmediatelyWhenQueuedAndOnDispose()
    {
        var store = Store;
        bool close = store.Settings.Tray.CloseToTray, update = store.Settings.AutoCheckUpdate;
        try
        {
            store.UpdateSettings(c => c.Tray.StartMinimizedToTray = !c.Tray.StartMinimizedToTray);
            // Without a second argument UpdateSettings writes at once, so a store built right
            // afterwards already reads the new value.
            Assert.Equal(store.Settings.Tray.StartMinimizedToTray, Reload().Settings.Tray.StartMinimizedToTray);

            store.UpdateSettings(c => c.Tray.CloseToTray = !close, false);
            // With false the write is only queued, so the test polls fresh stores for up to 5000
            // ms.
            Assert.True(SpinWait.SpinUntil(() => Reload().Settings.Tray.CloseToTray != close, 5000));

            // A second store stands for the next session: what it queued is written by Dispose.
            var other = Reload();
            other.UpdateSettings(c => c.AutoCheckUpdate = !update, false);
            other.Dispose();
            Assert.Equal(!update, Reload().Settings.AutoCheckUpdate);
        }
        finally
        {
            // Toggling StartMinimizedToTray again undoes the toggle made at the start, and this
            // immediate write replaces the file.
            store.UpdateSettings(c => { c.Tray.CloseToTray = close; c.Tray.StartMinimizedToTray = !c.Tray.StartMinimizedToTray; });
        }
    }

    [Fact]
    public void LoadFillsMissingSectionsWarnsOnUnreadableFilesAndPrunesProtected()
    {
        var store = Store;
        var whiteBackup = AppPaths.WhitelistFile + ".bak";
        try
        {
            // The whitelist file is moved aside so Load must also cope with it missing, without a
            // warning.
            if (File.Exists(AppPaths.WhitelistFile)) File.Move(AppPaths.WhitelistFile, whiteBackup);
            // Null Policy and Tray sections must come back as defaults, while the PolicyEnabled
            // value that is present is kept.
            File.WriteAllText(AppPaths.ConfigFile, "{\"Settings\":{\"PolicyEnabled\":true,\"Policy\":null,\"Tray\":null}}");
            var partial = Reload();
            Assert.Null(partial.LoadWarning);
            Assert.True(partial.Settings.PolicyEnabled);
            Assert.Equal(SecurityPolicy.CreateDefault().MaxTrackedIps, partial.Settings.Policy.MaxTrackedIps);
            Assert.NotNull(partial.Settings.Tray);

            // Malformed JSON gives a warning naming config.json, default settings with
            // PolicyEnabled false, and no ports.
            File.WriteAllText(AppPaths.ConfigFile, "{ not json");
            var broken = Reload();
            Assert.Contains("config.json", broken.LoadWarning);
            Assert.False(broken.Settings.PolicyEnabled);
            Assert.Empty(broken.SnapshotPorts());

            // A blacklist entry that has become protected since it was saved is pruned.
            File.AppendAllLines(AppPaths.BlacklistFile, new[] { "127.0.0.1\t2\t2026-01-01T00:00:00.0000000\t" });
            var pruning = Reload();
            var events = new List<IpListChangedEventArgs>();
            pruning.IpListChanged += (_, e) => events.Add(e);
            Assert.Equal(1, pruning.PruneProtectedBlacklist());
            Assert.Equal("127.0.0.1", events.Single().Removed.Single().Ip);
            Assert.DoesNotContain(Reload().SnapshotBlacklist(), x => x.Ip == "127.0.0.1");
        }
        finally
        {
            if (File.Exists(whiteBackup)) File.Move(whiteBackup, AppPaths.WhitelistFile, true);
            // An empty update rewrites config.json from this store's settings, replacing the
            // broken file left behind.
            store.UpdateSettings(_ => { });
        }
    }

    [Fact]
    public void ListExportImportRoundTrips()
    {
        var store = Store;
        var file = TempFile();
        try
        {
            store.AddIps(1, new[] { "203.0.113.20 办公室 A 区", "2001:db8::20" });
            store.ExportList(1, file);
            // Export writes the address and note on one line separated by a space, the same form
            // AddIps accepts.
            Assert.Contains("203.0.113.20 办公室 A 区", File.ReadAllLines(file));
            store.RemoveIps(1, new[] { "203.0.113.20", "2001:db8::20" });

            var r = store.ImportList(1, file);

            Assert.Equal(2, r.Added);
            // Every exported line counts as added or duplicate, so none is rejected as invalid on
            // import.
            Assert.Equal(r.Added + r.Duplicate, File.ReadAllLines(file).Length);
            var rec = store.SnapshotWhitelist().Single(x => x.Ip == "203.0.113.20");
            // Imported entries get source 6 and keep their notes.
            Assert.Equal((6u, "办公室 A 区"), (rec.Source, rec.Note));
            Assert.Contains(store.SnapshotWhitelist(), x => x.Ip == "2001:db8::20" && x.Source == 6u);
        }
        finally
        {
            store.RemoveIps(1, new[] { "203.0.113.20", "2001:db8::20" });
            File.Delete(file);
        }
    }

    [Fact]
    public void BundleRoundTripsDropsProtectedAndLeavesStoreOnBadFile()
    {
        var store = Store;
        string backup = TempFile(), file = TempFile(), bad = TempFile();
        // A bundle of the state before any change, imported again in finally to restore it.
        store.ExportBundle(backup);
        try
        {
            store.AddIps(0, new[] { "192.0.2.30 bundle" });
            store.AddIps(1, new[] { "198.51.100.30" });
            store.AddPorts(new[] { "8081|bundle" }, "manual");
            store.AddHoneypot(2222);
            store.UpdateSettings(c => c.Policy.RateLimitPer10s = 77);
            store.ExportBundle(file);
            var json = JsonNode.Parse(File.ReadAllText(file))!;
            // A protected address is injected into the exported JSON, so ImportBundle must drop it
            // and return 1.
            json["Blacklist"]!.AsArray().Add(new JsonObject { ["Ip"] = "127.0.0.1" });
            File.WriteAllText(file, json.ToJsonString());

            var events = new List<IpListChangedEventArgs>();
            // Everything the bundle holds is removed first, so the checks below pass only if the
            // import restored it.
            store.ClearList(0);
            store.ClearList(1);
            store.RemovePorts(new[] { 8081 });
            store.RemoveHoneypot(2222);
            store.UpdateSettings(c => c.Policy.RateLimitPer10s = 0);
            Assert.Equal((0, 0), (store.BlacklistCount, store.WhitelistCount));
            EventHandler<IpListChangedEventArgs> handler = (_, e) => events.Add(e);
            store.IpListChanged += handler;
            int dropped;
            try { dropped = store.ImportBundle(file); }
            finally { store.IpListChanged -= handler; }

            Assert.Equal(1, dropped);
            foreach (var s in new[] { store, Reload() })
            {
                Assert.Equal("bundle", s.SnapshotBlacklist().Single(x => x.Ip == "192.0.2.30").Note);
                Assert.DoesNotContain(s.SnapshotBlacklist(), x => x.Ip == "127.0.0.1");
                Assert.Contains(s.SnapshotWhitelist(), x => x.Ip == "198.51.100.30");
                Assert.Equal("bundle", s.SnapshotPorts().Single(p => p.Port == 8081).Description);
                Assert.Contains(2222, s.SnapshotHoneypots());
                Assert.Equal(77, s.Settings.Policy.RateLimitPer10s);
            }
            // The import raises one Cleared event for each list.
            Assert.Equal(new[] { 0u, 1u }, events.Where(e => e.Cleared).Select(e => e.ListType).Order());

            File.WriteAllText(bad, "{ broken");
            // A file that fails to parse throws and leaves the store as it was, with the rate
            // limit still 77.
            Assert.ThrowsAny<Exception>(() => store.ImportBundle(bad));
            Assert.Equal(77, store.Settings.Policy.RateLimitPer10s);
            Assert.Contains(store.SnapshotBlacklist(), x => x.Ip == "192.0.2.30");
        }
        finally
        {
            store.ImportBundle(backup);
            foreach (var f in new[] { backup, file, bad }) File.Delete(f);
        }
    }

    [Fact]
    public void PortsHoneypotsAndRecommendedPorts()
    {
        var store = Store;
        var recommended = store.GetRecommendedPorts();
        var present = store.SnapshotPorts().Select(p => p.Port).ToHashSet();
        var changes = new List<PortsChangedEventArgs>();
        EventHandler<PortsChangedEventArgs> handler = (_, e) => changes.Add(e);
        store.PortsChanged += handler;
        try
        {
            // Traced against (2, 1, 3), 8443 and 9099 are added, and 0, 70000 and "abc" are
            // invalid. The second 9099 is a duplicate, and the blank entry is counted in none of
            // them. 8443 given without text gets a built-in description.
            var r = store.AddPorts(new[] { "8443", "9099|测试服务", "0", "70000", "abc", "9099", " " }, "manual");

            Assert.Equal((2, 1, 3), (r.Added, r.Duplicate, r.Invalid));
            Assert.Equal("HTTPS 备用", store.SnapshotPorts().Single(p => p.Port == 8443).Description);
            Assert.Equal("测试服务", store.SnapshotPorts().Single(p => p.Port == 9099).Description);
            // The whole batch raises a single PortsChanged event.
            Assert.Equal(new[] { 8443, 9099 }, changes.Single().AddedPorts);
            Assert.Contains(changes.Single().CurrentPorts, p => p.Port == 9099);

            // Recommended ports are the detected RDP port, then 80 and 443, in that order.
            Assert.Equal(new[] { SystemInfo.DetectRdpPort(), 80, 443 }, recommended);
            store.RemovePorts(new[] { 443 });
            // Only missing recommended ports are added, so the second call reports none.
            store.EnsureRecommendedPorts(out var added);
            Assert.Contains(443, added);
            Assert.All(recommended, p => Assert.Contains(store.SnapshotPorts(), x => x.Port == p));
            store.EnsureRecommendedPorts(out var again);
            Assert.Empty(again);

            changes.Clear();
            Assert.True(store.AddHoneypot(2424));
            Assert.False(store.AddHoneypot(2424));
            Assert.True(store.RemoveHoneypot(2424));
            Assert.False(store.RemoveHoneypot(2424));
            // Only the two calls that changed the honeypot set raise an event.
            Assert.Equal(2, changes.Count(e => e.HoneypotChanged));
        }
        finally
        {
            store.PortsChanged -= handler;
            // Removes the test ports and any recommended port that was absent before. 443 is added
            // back with origin "auto" if it was present.
            store.RemovePorts(new[] { 8443, 9099 }.Concat(recommended.Where(p => !present.Contains(p))));
            if (present.Contains(443)) store.AddPorts(new[] { "443" }, "auto");
        }
    }

    [Fact]
    public void ConcurrentAddsFromPoolThreadsAreAllKept()
    {
        var store = Store;
        var ips = Enumerable.Range(1, 200).Select(i => "203.0.113." + i).ToList();
        try
        {
            Parallel.ForEach(ips, ip => store.AddSingleIp(0, ip, 0));
            // Adding the first 50 to the whitelist moves them out of the blacklist, leaving 150
            // there. The reload shows that the 50 whitelist entries also reached disk.
            Parallel.ForEach(ips.Take(50), ip => store.AddIps(1, new[] { ip }));

            Assert.Equal(150, store.SnapshotBlacklist().Count(x => ips.Contains(x.Ip)));
            Assert.Equal(50, Reload().SnapshotWhitelist().Count(x => ips.Contains(x.Ip)));
        }
        finally
        {
            store.RemoveIps(0, ips);
            store.RemoveIps(1, ips);
        }
    }
}
