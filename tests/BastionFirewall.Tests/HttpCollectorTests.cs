using System.Net;
using System.Net.Sockets;
using BastionFirewall.Models;
using BastionFirewall.Services;
using static BastionFirewall.Tests.TestEnvironment;

namespace BastionFirewall.Tests;

/// <summary>The HTTP collector as the program runs it: AppServices.StartCollectorAsync on a free port, visited from 127.0.0.2.</summary>
public class HttpCollectorTests
{
    private const string Visitor = "127.0.0.2";

    /// <summary>An HttpClient whose sockets are bound to 127.0.0.2, the way SelfCheckRunner visits the collector.</summary>
    private static HttpClient VisitorClient() => new(new SocketsHttpHandler
    {
        ConnectCallback = async (context, token) =>
        {
            // The handler's own connect is replaced so each connection's source address is fixed
            // to Visitor; port 0 leaves the source port to the OS.
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Bind(new IPEndPoint(IPAddress.Parse(Visitor), 0));
            await socket.ConnectAsync(context.DnsEndPoint, token);
            // ownsSocket: true makes disposing the stream close the socket.
            return new NetworkStream(socket, ownsSocket: true);
        }
    }) { Timeout = TimeSpan.FromSeconds(10) };

    private static IpRecord? Whitelisted(AppServices services, string ip) =>
        services.Store.SnapshotWhitelist().FirstOrDefault(r => r.Ip == ip);

    /// <summary>Sets the collector settings and starts it; the action runs with the base URL; everything added is removed afterwards.</summary>
    private static async Task WithCollectorAsync(Action<CollectorConfig> configure, Func<AppServices, string, CollectorConfig, Task> body)
    {
        var services = AppServices.Create();
        var port = FreePort();
        // Fresh tokens each run; PublicHost decides the host written into the collect code's
        // script URL.
        var cfg = new CollectorConfig { Port = port, ApiToken = CollectorConfig.CreateToken(), PublicHost = "127.0.0.1" };
        configure(cfg);
        services.Store.UpdateSettings(c => c.Collector = cfg, false);
        // Both snapshots are taken before start, so cleanup can tell which port and whitelist
        // entries this run added.
        var portExisted = services.Store.SnapshotPorts().Any(p => p.Port == port);
        var whitelistBefore = services.Store.SnapshotWhitelist().Select(r => r.Ip).ToHashSet();
        try
        {
            var start = await services.StartCollectorAsync(false, false);
            Assert.True(start.Success, start.Message);
            Assert.True(services.Collector.IsRunning);
            await body(services, $"http://127.0.0.1:{port}", cfg);
        }
        finally
        {
            await services.StopCollectorAsync(false, false);
            // Only addresses absent before the run are removed, so entries the user already had
            // stay.
            services.Store.RemoveIps(1u, services.Store.SnapshotWhitelist().Select(r => r.Ip).Where(ip => !whitelistBefore.Contains(ip)).ToList());
            if (!portExisted) services.Store.RemovePorts(new[] { port });
        }
    }

    [Fact]
    public async Task CollectCodeScriptAddsVisitorWithSourceHttpAndWrongTokenAddsNothing()
    {
        await WithCollectorAsync(_ => { }, async (services, url, cfg) =>
        {
            using var http = VisitorClient();
            // The ping path answers without any token.
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(url + "/c/ping")).StatusCode);

            // A valid-looking token that is not the configured one gets 403 and whitelists
            // nothing.
            var refused = await http.GetAsync(url + "/c/collect.js?token=" + CollectorConfig.CreateToken());
            Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
            Assert.Null(Whitelisted(services, Visitor));

            // The line a site owner pastes: its script URL is what a browser loads.
            var code = services.BuildCollectCode();
            var src = code.Split('"').Single(part => part.StartsWith("http://"));
            // The script URL carries cfg.Token, the collect token, not ApiToken.
            Assert.Equal($"{url}/c/collect.js?token={cfg.Token}", src);
            var js = await http.GetStringAsync(src);
            Assert.Contains("Bastion", js);
            // Loading the script is what whitelists the visitor, with source 1, and it records
            // LastCollectedIp.
            Assert.Equal(1u, Whitelisted(services, Visitor)?.Source);
            Assert.Equal(Visitor, services.Collector.LastCollectedIp);

            var accepted = services.Collector.TotalAccepted;
            var duplicates = services.Collector.TotalDuplicates;
            var api = await http.GetAsync($"{url}/api/collect?token={cfg.Token}");
            Assert.Equal(HttpStatusCode.OK, api.StatusCode);
            Assert.Equal("*", Assert.Single(api.Headers.GetValues("Access-Control-Allow-Origin")));
            // A second collect from an address already whitelisted counts as a duplicate and
            // leaves TotalAccepted unchanged. The API reply allows any origin.
            Assert.Equal((accepted, duplicates + 1), (services.Collector.TotalAccepted, services.Collector.TotalDuplicates));
        });
    }

    [Fact]
    public async Task WhitelistApiTakesOnlyTheApiToken()
    {
        const string given = "203.0.113.41";
        await WithCollectorAsync(_ => { }, async (services, url, cfg) =>
        {
            using var http = VisitorClient();
            // The collect token is refused on the whitelist API.
            Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync($"{url}/api/whitelist?token={cfg.Token}&ip={given}")).StatusCode);
            Assert.Null(Whitelisted(services, given));

            // The API token whitelists the address given in the query, not the caller's own
            // address.
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync($"{url}/api/whitelist?token={cfg.ApiToken}&ip={given}")).StatusCode);
            Assert.Equal(1u, Whitelisted(services, given)?.Source);
            Assert.Null(Whitelisted(services, Visitor));
            // An unparsable ip gives 400 rather than 403 or 200.
            Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync($"{url}/api/whitelist?token={cfg.ApiToken}&ip=not-an-ip")).StatusCode);
        });

        // An empty API token leaves the interface closed, also to a request with an empty token.
        await WithCollectorAsync(c => c.ApiToken = string.Empty, async (services, url, cfg) =>
        {
            using var http = VisitorClient();
            Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync($"{url}/api/whitelist?token=&ip={given}")).StatusCode);
            Assert.Null(Whitelisted(services, given));
        });
    }

    [Fact]
    public async Task PublicOnlyIgnoresPrivateCallerAndForwardedForIsTrustedOnlyWhenSet()
    {
        const string forwarded = "203.0.113.42";
        await WithCollectorAsync(c => c.PublicOnly = true, async (services, url, cfg) =>
        {
            using var http = VisitorClient();
            var ignored = services.Collector.TotalIgnored;
            var request = new HttpRequestMessage(HttpMethod.Get, $"{url}/api/collect?token={cfg.Token}");
            request.Headers.Add("X-Forwarded-For", forwarded);
            Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(request)).StatusCode);
            Assert.Equal(ignored + 1, services.Collector.TotalIgnored);
            Assert.Null(Whitelisted(services, Visitor));
            Assert.Null(Whitelisted(services, forwarded));
        });

        await WithCollectorAsync(c => c.TrustXForwardedFor = true, async (services, url, cfg) =>
        {
            using var http = VisitorClient();
            var request = new HttpRequestMessage(HttpMethod.Get, $"{url}/api/collect?token={cfg.Token}");
            request.Headers.Add("X-Forwarded-For", forwarded + ", 10.1.2.3");
            await http.SendAsync(request);
            Assert.Equal(1u, Whitelisted(services, forwarded)?.Source);
            Assert.Null(Whitelisted(services, Visitor));
        });
    }

    [Fact]
    public async Task StopFreesThePortAndAnOccupiedPortFailsWithAMessage()
    {
        var services = AppServices.Create();
        int port = 0;
        // This AppServices is separate from the one WithCollectorAsync starts, yet afterwards it
        // sees the collector stopped on that same port.
        await WithCollectorAsync(_ => { }, (s, url, cfg) => { port = cfg.Port; return Task.CompletedTask; });
        Assert.False(services.Collector.IsRunning);
        Assert.Equal(port, services.Collector.Port);
        var again = new TcpListener(IPAddress.Any, port);
        again.Start();   // throws if Stop left the port bound
        try
        {
            // Starting on a port the listener now holds must fail with a message naming the port
            // and leave the collector stopped.
            var res = await services.Collector.StartAsync(port, CollectorConfig.CreateToken(), string.Empty, false, false);
            Assert.False(res.Success);
            Assert.Contains(port.ToString(), res.Message);
            Assert.False(services.Collector.IsRunning);
        }
        finally
        {
            again.Stop();
        }
    }
}
