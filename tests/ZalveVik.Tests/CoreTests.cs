using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Xunit;
using ZalveVik.Core;

namespace ZalveVik.Tests;

/// <summary>
/// Parallel runs are turned off because every test here uses the same fixed ports and overwrites
/// the same config file.
/// </summary>
[CollectionDefinition("Core", DisableParallelization = true)]
public class CoreCollection : ICollectionFixture<VlessServerStandIn> { }

/// <summary>
/// Runs stubs/vless-server.json (v2ray) on 127.0.0.1:10086 for the tests that start a core.
/// </summary>
public sealed class VlessServerStandIn : IDisposable
{
    public const string UserId = "5c3a1b2e-6f0d-4e8a-9b71-0d2c4e6f8a10";
    private readonly Process _process;

    public VlessServerStandIn()
    {
        _process = Process.Start(new ProcessStartInfo("v2ray", "-config " + Path.Combine(AppContext.BaseDirectory, "vless-server.json"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // Both redirected streams are read asynchronously so the server does not stall on a full
        // pipe.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        // Waits at most 50 × 100 ms = 5 s for the port; if it never opens, the constructor still
        // returns and the tests fail later.
        for (int i = 0; i < 50 && !PortOpen(10086); i++)
            System.Threading.Thread.Sleep(100);
    }

    /// <summary>
    /// Any exception from the loopback connect, such as a refused connection, counts as a closed
    /// port.
    /// </summary>
    public static bool PortOpen(int port)
    {
        try
        {
            using var c = new TcpClient();
            c.Connect(IPAddress.Loopback, port);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree; an error from a process that has already exited
        // is ignored.
        try { _process.Kill(true); _process.WaitForExit(2000); } catch { }
    }
}

[Collection("Core")]
public class CoreTests
{
    private static readonly string ConfigPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalveVik", "xray_config.json");

    private static VlessProfile LocalProfile() =>
        VlessUriParser.Parse($"vless://{VlessServerStandIn.UserId}@localhost:10086?security=none&type=tcp#Локальный");

    private static async Task<string> GetThroughCoreAsync(string url)
    {
        // The 10 s timeout keeps a stalled tunnel from hanging the test.
        using var handler = new HttpClientHandler { Proxy = new WebProxy("http://127.0.0.1:10809"), UseProxy = true };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
        return await client.GetStringAsync(url);
    }

    private static JsonNode ReadConfig() => JsonNode.Parse(File.ReadAllText(ConfigPath))!;

    [Fact]
    public async Task ConnectCarriesTrafficThroughBridgeAndCoreAndDisconnectEndsIt()
    {
        using var site = new LoopbackHttpServer((_, _) => "ответ через туннель", "127.0.0.2");
        using var bridge = new DualPathBridge();
        using var xray = new XrayProcessManager();
        var profile = LocalProfile();

        await bridge.StartAsync(profile.Address, profile.BackupAddress, profile.Port);
        // After the mode come the four flags enableTun, enableSystemProxy, allowLan and bypassRu,
        // then the direct domains, process paths and server host IPs.
        await xray.StartAsync(profile, bridge.ListenPort, StreamConcurrencyMode.Turbo, false, false, false, false,
            [], [], bridge.GetCachedHostIps(profile.Address));

        Assert.True(xray.IsRunning);
        Assert.False(xray.IsTunActive);
        Assert.Equal("ответ через туннель", await GetThroughCoreAsync(site.BaseUrl));
        // Nonzero byte counts in both directions show that the request really crossed the bridge.
        Assert.True(bridge.TotalRxBytes > 0 && bridge.TotalTxBytes > 0);
        // Turbo mode is expected to write a mux concurrency of 4 on the first outbound.
        Assert.Equal(4, (int)ReadConfig()["outbounds"]![0]!["mux"]!["concurrency"]!);

        xray.Stop();
        bridge.Stop();
        Assert.False(xray.IsRunning);
        Assert.False(VlessServerStandIn.PortOpen(xray.HttpPort));
    }

    [Fact]
    public async Task HotRestartInMaxModeWritesEightStreamsAndTunnelAnswersAgain()
    {
        using var site = new LoopbackHttpServer((_, _) => "ok", "127.0.0.2");
        using var bridge = new DualPathBridge();
        using var xray = new XrayProcessManager();
        var profile = LocalProfile();
        await bridge.StartAsync(profile.Address, profile.BackupAddress, profile.Port);
        var ips = bridge.GetCachedHostIps(profile.Address);
        await xray.StartAsync(profile, bridge.ListenPort, StreamConcurrencyMode.Eco, false, false, false, false, [], [], ips);

        // Only the core restarts, while the bridge keeps its ListenPort; Max mode raises the mux
        // concurrency to 8.
        await xray.RestartCoreOnlyAsync(profile, bridge.ListenPort, StreamConcurrencyMode.Max, false, false, false,
            [], [], forceSystemProxy: false, primaryHostIps: ips);

        Assert.Equal(8, (int)ReadConfig()["outbounds"]![0]!["mux"]!["concurrency"]!);
        Assert.Equal("ok", await GetThroughCoreAsync(site.BaseUrl));
    }

    [Fact]
    public async Task ConfigHoldsLanListenExclusionsAndRuDirectWithoutTun()
    {
        using var xray = new XrayProcessManager();
        var profile = LocalProfile();
        profile.Security = "tls";
        profile.Sni = "cdn.example.org";
        // Port 1 and the immediate Stop mean that only the written config is checked; no traffic
        // is sent.
        await xray.StartAsync(profile, 1, StreamConcurrencyMode.Turbo, enableTun: true, enableSystemProxy: false, allowLan: true,
            bypassRu: true, ["gosuslugi.ru", ".su"], [@"C:\Apps\max.exe"], ["127.0.0.1"]);
        xray.Stop();

        var config = ReadConfig();
        var inbounds = config["inbounds"]!.AsArray();
        Assert.All(inbounds, i => Assert.Equal("0.0.0.0", (string)i!["listen"]!));
        Assert.DoesNotContain(inbounds, i => (string)i!["protocol"]! == "tun");
        Assert.Equal("cdn.example.org", (string)config["outbounds"]![0]!["streamSettings"]!["tlsSettings"]!["serverName"]!);
        // Outbounds after the first are named by tag if they are freedom and by protocol
        // otherwise, which gives direct and then blackhole.
        Assert.Equal(new[] { "direct", "blackhole" }, config["outbounds"]!.AsArray().Skip(1).Select(o => (string)o!["protocol"]! == "freedom" ? (string)o["tag"]! : (string)o["protocol"]!));

        var rules = config["routing"]!["rules"]!.AsArray().Select(r => r!.ToJsonString()).ToList();
        Assert.All(config["routing"]!["rules"]!.AsArray(), r => Assert.Equal("direct", (string)r!["outboundTag"]!));
        Assert.Contains(rules, r => r.Contains("\"ip\":[\"127.0.0.1\"]"));
        // The ".su" entry is expected as "domain:su", with its leading dot dropped.
        Assert.Contains(rules, r => r.Contains("\"domain:gosuslugi.ru\",\"domain:su\""));
        // Only the file name of the process path reaches the rule.
        Assert.Contains(rules, r => r.Contains("\"process\":[\"max.exe\"]"));
        Assert.Contains(rules, r => r.Contains("\"domain:ru\",\"domain:su\",\"domain:xn--p1ai\""));
    }

    [Fact]
    public async Task CoreThatExitsAtStartFailsWithItsOutput()
    {
        using var xray = new XrayProcessManager();
        var logs = new System.Collections.Concurrent.ConcurrentQueue<string>();
        xray.OnProcessLog += logs.Enqueue;

        // The link's VLESS encryption goes into the config; the v2ray stand-in knows only "none" and exits at once
        var profile = LocalProfile();
        profile.Encryption = "mlkem768x25519plus.native.0rtt.dGVzdA";
        // The config is written before launch, so the encryption can still be read from it after
        // the start fails.
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => xray.StartAsync(profile, 1, StreamConcurrencyMode.Turbo,
            false, false, false, false, [], [], []));

        Assert.Contains("encryption", ex.Message);
        Assert.Equal(profile.Encryption, (string)ReadConfig()["outbounds"]![0]!["settings"]!["vnext"]![0]!["users"]![0]!["encryption"]!);
        Assert.False(xray.IsRunning);
        Assert.Contains(logs, l => l.StartsWith("[Xray] ") && l.Contains("encryption"));
    }

    [Fact]
    public void DiagnosticLineLandsInTheLogBesideTheState()
    {
        // A fresh GUID makes the line unique, so text left by earlier runs cannot satisfy the
        // check.
        string line = "[Test] строка " + Guid.NewGuid().ToString("N");
        XrayProcessManager.AppendDiagnosticLogLine(line);
        string log = File.ReadAllText(Path.Combine(Path.GetDirectoryName(ConfigPath)!, "diagnostic.log"));
        Assert.Contains(line, log);
        Assert.Equal(Path.GetDirectoryName(CloudSyncClient.GetStateFilePath()), Path.GetDirectoryName(ConfigPath));
    }
}
