/*
 * Tests for TunnelWatchdog: parsing exit-IP probe replies in trace, JSON and bare-IP form, and a
 * live run in which failing probes lead to the first heal step on the bridge.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using ZalveVik.Core;

namespace ZalveVik.Tests;

public class WatchdogTests
{
    [Fact]
    public void ExitIpPayloadShapes()
    {
        // In trace form, "ip=" gives the address and "loc=" gives the location in upper case.
        Assert.True(TunnelWatchdog.TryParseExitIpPayload("fl=29f\nh=1.1.1.1\nip=198.51.100.7\nts=1\nloc=nl\n", out var ip, out var loc));
        Assert.Equal(("198.51.100.7", "NL"), (ip, loc));

        // JSON with success false is rejected, and both out values are reset to empty.
        Assert.False(TunnelWatchdog.TryParseExitIpPayload("{\"success\":false,\"ip\":\"198.51.100.7\"}", out ip, out loc));
        Assert.Equal((string.Empty, string.Empty), (ip, loc));

        Assert.True(TunnelWatchdog.TryParseExitIpPayload(
            "{\"ip\":\"198.51.100.8\",\"cc\":\"FI\",\"country\":\"Finland\",\"city\":\"Helsinki\",\"connection\":{\"isp\":\"Hoster Oy\"}}", out ip, out loc));
        // Code, city and the ISP nested under connection are joined with ", ".
        Assert.Equal(("198.51.100.8", "FI, Helsinki, Hoster Oy"), (ip, loc));
        Assert.True(TunnelWatchdog.TryParseExitIpPayload("{\"ip\":\"198.51.100.9\",\"country\":\"Germany\",\"org\":\"AS1 Net\"}", out _, out loc));
        Assert.Equal("Germany, AS1 Net", loc);
        // country_code is used in preference to cc.
        Assert.True(TunnelWatchdog.TryParseExitIpPayload("{\"ip\":\"198.51.100.9\",\"country_code\":\"DE\",\"cc\":\"XX\"}", out _, out loc));
        Assert.Equal("DE", loc);

        // A bare address is trimmed, and the location is left empty.
        Assert.True(TunnelWatchdog.TryParseExitIpPayload("  2001:db8::1\n", out ip, out loc));
        Assert.Equal(("2001:db8::1", string.Empty), (ip, loc));

        Assert.False(TunnelWatchdog.TryParseExitIpPayload("<html>blocked</html>", out _, out _));
        Assert.False(TunnelWatchdog.TryParseExitIpPayload("{broken", out _, out _));
    }

    [Fact]
    public async Task FourFailedPassesRunHealStepOneOnTheBridge()
    {
        using var echo = new LoopbackEcho();
        using var bridge = new DualPathBridge();
        var logs = new ConcurrentQueue<string>();
        bridge.OnBridgeLog += logs.Enqueue;
        await bridge.StartAsync("127.0.0.1", "", echo.Port);

        // Nothing listens on this free port, so every probe that goes through it fails.
        int closedPort = LoopbackHttpServer.FreePort();
        var restarts = 0;
        // The restart callback only counts calls; the test expects the heal step to reset the
        // bridge without using it.
        using var watchdog = new TunnelWatchdog(bridge, () => { restarts++; return Task.CompletedTask; });
        watchdog.OnWatchdogLog += logs.Enqueue;
        watchdog.Start(() => closedPort);

        var until = DateTime.UtcNow.AddSeconds(45);
        // Polls every 200 ms for up to 45 s until the first heal is recorded.
        while (watchdog.GetSnapshot().AutoHealCount == 0 && DateTime.UtcNow < until)
            await Task.Delay(200);
        watchdog.Stop();

        Assert.Equal(1, watchdog.GetSnapshot().AutoHealCount);
        Assert.Equal(0, restarts);
        Assert.Contains(logs, l => l.StartsWith("[DPB] Сброс пула сокетов (RST): Watchdog L7 Step 1"));
    }
}
