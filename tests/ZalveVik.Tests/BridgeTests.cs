/*
 * Drives DualPathBridge end to end over loopback. LoopbackEcho plays the relay, echoing every byte
 * and counting connections that carried data. Each test starts a bridge toward one or two such
 * relays, pushes bytes through bridge.ListenPort with RoundTripAsync, then checks the bridge's
 * counters, active endpoint, pool behaviour or probe results. Where the bridge's numbers may lag
 * the client, tests poll with WaitForAsync before asserting.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using ZalveVik.Core;

namespace ZalveVik.Tests;

/// <summary>
/// A loopback TCP server that echoes what it reads and counts the connections that sent data.
/// </summary>
public sealed class LoopbackEcho : IDisposable
{
    private readonly TcpListener _listener;
    public int Port { get; }
    /// <summary>
    /// This is a public field so Interlocked.Increment can take it by ref. A connection that opens
    /// and closes without sending leaves it unchanged.
    /// </summary>
    public int DataConnections;

    public LoopbackEcho(string ip = "127.0.0.1", int port = 0)
    {
        _listener = new TcpListener(IPAddress.Parse(ip), port);
        _listener.Start();
        // With port 0 the OS picks the port, so it is known only after Start and is read from the
        // bound endpoint.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                Socket s;
                // Stopping the listener makes the pending accept throw, which is the only way out
                // of this loop.
                try { s = await _listener.AcceptSocketAsync(); } catch { return; }
                _ = Task.Run(async () =>
                {
                    var buf = new byte[8192];
                    bool counted = false;
                    try
                    {
                        int n;
                        // A receive of 0 bytes means the peer closed its side, which ends the
                        // echo. Each chunk is sent back before the next read.
                        while ((n = await s.ReceiveAsync(buf, SocketFlags.None)) > 0)
                        {
                            // The flag makes the count rise once per connection, however many
                            // chunks arrive.
                            if (!counted) { counted = true; Interlocked.Increment(ref DataConnections); }
                            await s.SendAsync(buf.AsMemory(0, n), SocketFlags.None);
                        }
                    }
                    catch { }
                    // Resets and aborts fall into the empty catch, so the socket is disposed on
                    // every path out of the loop.
                    s.Dispose();
                });
            }
        });
    }

    /// <summary>
    /// This only stops accepting; connections already being echoed run until their peer closes
    /// them.
    /// </summary>
    public void Dispose() => _listener.Stop();
}

public class BridgeTests
{
    /// <summary>
    /// Writes size bytes counting 0..255 and wrapping, so 4096 bytes give 16 such runs. It expects
    /// the same bytes back and returns the still-open client for the caller to dispose.
    /// </summary>
    private static async Task<TcpClient> RoundTripAsync(int port, int size = 4096)
    {
        var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, port);
        var data = Enumerable.Range(0, size).Select(i => (byte)i).ToArray();
        var stream = client.GetStream();
        await stream.WriteAsync(data);
        var back = new byte[size];
        using var cts = new CancellationTokenSource(5000);
        // Throws if the stream ends early or the 5-second token fires, so a stalled echo fails the
        // test instead of hanging it.
        await stream.ReadExactlyAsync(back, cts.Token);
        Assert.Equal(data, back);
        return client;
    }

    /// <summary>
    /// Polls every 20 ms until the condition holds or ms elapse. On timeout it returns quietly and
    /// leaves the failure to the caller's next assert.
    /// </summary>
    private static async Task WaitForAsync(Func<bool> condition, int ms = 5000)
    {
        var until = Environment.TickCount64 + ms;
        while (!condition() && Environment.TickCount64 < until)
            await Task.Delay(20);
    }

    [Fact]
    public async Task RelayCarriesBytesBothWaysAndCountsThem()
    {
        using var echo = new LoopbackEcho();
        using var bridge = new DualPathBridge();
        var announced = new ConcurrentBag<string>();
        // Both expected entries are equal, so the bag's unordered enumeration cannot affect the
        // comparison at the end.
        bridge.OnDynamicRelayIpResolved += announced.Add;

        await bridge.StartAsync("127.0.0.1", "", echo.Port);
        Assert.Equal($"127.0.0.1:{echo.Port}", bridge.ActiveRelayEndpoint);
        using (await RoundTripAsync(bridge.ListenPort, 4096)) { }
        // One 4096-byte round trip should count 4096 each way. Rx may trail the client's read, so
        // the test waits for the full amount first.
        await WaitForAsync(() => bridge.TotalRxBytes == 4096);
        Assert.Equal((4096L, 4096L), (bridge.TotalTxBytes, bridge.TotalRxBytes));

        // A second StartAsync without Stop is expected to begin a fresh session: counters back at
        // zero and the relay IP announced again.
        await bridge.StartAsync("127.0.0.1", "", echo.Port);
        Assert.Equal((0L, 0L), (bridge.TotalTxBytes, bridge.TotalRxBytes));
        // Each session announces its relay IPs again: the disconnect deleted their host routes
        Assert.Equal(new[] { "127.0.0.1", "127.0.0.1" }, announced);
        // The host cache still holds one entry for the name, not one per session.
        Assert.Equal(new[] { "127.0.0.1" }, bridge.GetCachedHostIps("127.0.0.1"));
    }

    [Fact]
    public async Task PoolResetAndAbortCutLiveConnections()
    {
        using var echo = new LoopbackEcho();
        using var bridge = new DualPathBridge();
        await bridge.StartAsync("127.0.0.1", "", echo.Port);

        // Both cuts run on the same bridge in turn. Each hits a freshly round-tripped client whose
        // connection is live at the moment of the cut.
        foreach (Action<DualPathBridge> cut in new Action<DualPathBridge>[] { b => b.ForceResetPool("тест"), b => b.AbortAllChannels() })
        {
            using var client = await RoundTripAsync(bridge.ListenPort, 100);
            cut(bridge);
            int read;
            try
            {
                using var cts = new CancellationTokenSource(3000);
                // A cut connection reads 0 or throws an IO or socket error, and both count as 0.
                // If the connection stays open, the 3-second token fires; that cancellation is not
                // caught, so the test fails.
                read = await client.GetStream().ReadAsync(new byte[16], cts.Token);
            }
            catch (Exception ex) when (ex is System.IO.IOException or SocketException)
            {
                read = 0;
            }
            Assert.Equal(0, read);
        }
    }

    [Fact]
    public async Task SwitchToBackupSendsNewConnectionsToTheBackup()
    {
        using var primary = new LoopbackEcho();
        using var backup = new LoopbackEcho("127.0.0.2", primary.Port);
        using var bridge = new DualPathBridge();
        await bridge.StartAsync("127.0.0.1", "127.0.0.2", primary.Port);

        using (await RoundTripAsync(bridge.ListenPort, 10)) { }
        bridge.SwitchToBackupRelay();
        // The hot restart that follows heal step 3 retargets to the same server and keeps the backup
        bridge.UpdateTargetRelay("127.0.0.1", "127.0.0.2", primary.Port, await bridge.ResolveAndPrimeHostAsync("127.0.0.1"));
        // After the retarget the backup stays active, so this round trip lands on 127.0.0.2.
        Assert.Equal($"127.0.0.2:{primary.Port}", bridge.ActiveRelayEndpoint);
        using (await RoundTripAsync(bridge.ListenPort, 10)) { }
        Assert.Equal((1, 1), (primary.DataConnections, backup.DataConnections));

        // Disconnect and connect again: the new session begins on the primary
        bridge.Stop();
        await bridge.StartAsync("127.0.0.1", "127.0.0.2", primary.Port);
        using (await RoundTripAsync(bridge.ListenPort, 10)) { }
        // Counts are cumulative, so (2, 1) means only the primary got the new session's
        // connection.
        Assert.Equal((2, 1), (primary.DataConnections, backup.DataConnections));
    }

    [Fact]
    public async Task DeadPooledSocketMakesTheBridgeFlushItsPool()
    {
        // A relay that hangs up on every connection: the pre-warmed sockets die in the pool
        var hangUp = new TcpListener(IPAddress.Loopback, 0);
        hangUp.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                // Each accepted socket is closed at once, so connections the bridge opens ahead of
                // use die while idle. The loop ends when hangUp.Stop makes the accept throw.
                try { (await hangUp.AcceptSocketAsync()).Close(); } catch { return; }
            }
        });
        using var bridge = new DualPathBridge();
        await bridge.StartAsync("127.0.0.1", "", ((IPEndPoint)hangUp.LocalEndpoint).Port);
        // Item1 and Item2 are the two channels' snapshots. The wait ends once either one holds a
        // pre-warmed socket.
        await WaitForAsync(() => bridge.GetSnapshots().Item1.PreWarmedSockets + bridge.GetSnapshots().Item2.PreWarmedSockets > 0);
        await Task.Delay(200);

        using var client = new TcpClient();
        // The client connects but sends nothing. Reaching the dead pooled sockets must raise
        // SmartFlushCount to exactly one.
        await client.ConnectAsync(IPAddress.Loopback, bridge.ListenPort);
        await WaitForAsync(() => bridge.SmartFlushCount > 0);
        Assert.Equal(1, bridge.SmartFlushCount);
        hangUp.Stop();
    }

    [Fact]
    public async Task ProbeGivesOnlineChannelsAnRtt()
    {
        using var echo = new LoopbackEcho();
        using var bridge = new DualPathBridge();
        await bridge.StartAsync("127.0.0.1", "", echo.Port);
        await bridge.ProbeChannelsL4Async(CancellationToken.None);

        var (wifi, secondary) = bridge.GetSnapshots();
        // Only online channels are checked. At least one must answer on loopback, each with a
        // measured RTT and no loss, and together their weights must make exactly 100.
        var online = new[] { wifi, secondary }.Where(s => s.IsOnline).ToList();
        Assert.NotEmpty(online);
        Assert.All(online, s => Assert.True(s.RttMs > 0 && s.LossPercent == 0));
        Assert.Equal(100, online.Sum(s => s.WeightPercent));
    }
}
