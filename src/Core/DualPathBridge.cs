/*
 * Relays loopback TCP connections to a remote relay server over one of two physical network
 * adapters. It picks the adapter for each connection and switches adapters when probes show the
 * active one has stopped answering. StartAsync resolves the server hosts into an ordered candidate
 * list and opens a loopback listener on a port the OS picks. It then starts an accept loop and a
 * once-a-second pool loop, and both share one cancellation token. Each accepted client gets an
 * upstream socket, either from a per-channel pool of pre-connected sockets or freshly connected,
 * and two pumps copy bytes in both directions while counting traffic. Nothing in this class calls
 * ProbeChannelsL4Async, so it must be driven from outside to update RTT, weights, speeds and
 * handover. _targetLock guards the relay candidates, while channel fields are read and written
 * across tasks without a lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace ZalveVik.Core
{
    /// <summary>
    /// Smart Dual-Path Bridge: локальный TCP-релей. VLESS-outbound ядра подключается к
    /// 127.0.0.1:ListenPort, мост несёт каждое соединение к серверу через основной (Wi-Fi) или
    /// резервный (Ethernet, USB-модем, хотспот телефона) адаптер.
    /// </summary>
    public sealed class DualPathBridge : IDisposable
    {
        /// <summary>Pre-warmed sockets kept per channel.</summary>
        private const int PoolSize = 2;
        /// <summary>A pooled socket older than this is closed, so the server never drops it idle.</summary>
        private const int PoolSocketMaxAgeMs = 8000;
        /// <summary>
        /// Bounds both DNS resolution in ResolveAndPrimeHostAsync and every fresh upstream connect
        /// for relayed or pooled sockets; probes use their own 2000 ms limit.
        /// </summary>
        private const int ConnectTimeoutMs = 5000;
        /// <summary>Probe results kept per channel for RTT, jitter and loss.</summary>
        private const int ProbeWindow = 10;

        /// <summary>
        /// Один физический канал: адаптер, статистика L4-проб, пул и счётчики трафика.
        /// </summary>
        private sealed class Channel
        {
            /// <summary>
            /// Kind must match the channel's slot in _channels, because the code indexes that array
            /// with (int)_activeKind and finds the other channel with 1 minus that index.
            /// </summary>
            public PhysicalChannelKind Kind { get; init; }
            /// <summary>
            /// Placeholder shown while no adapter matches this channel; ApplyAdapter writes it back
            /// whenever the adapter disappears.
            /// </summary>
            public string AdapterName = "Не обнаружен";
            public string Description = string.Empty;
            public IPAddress? LocalIp;
            public string GatewayIp = string.Empty;
            /// <summary>
            /// True only while RefreshPhysicalAdapters found an up, non-virtual adapter with an
            /// IPv4 address for this slot; whether the relay answers through it is tracked
            /// separately by LastProbeOk.
            /// </summary>
            public bool IsOnline;
            /// <summary>RTT in ms per probe; -1 is a lost probe.</summary>
            public readonly Queue<int> Probes = new();
            public bool LastProbeOk;
            /// <summary>
            /// Percent chance that PickChannel sends a new connection here in dual-link mode;
            /// UpdateWeightsAndSpeeds keeps the two channels' weights summing to 100.
            /// </summary>
            public int WeightPercent = 50;
            /// <summary>
            /// Each pooled socket carries the endpoint it was connected to and its TickCount64
            /// creation time. A socket opened for an earlier relay, or older than
            /// PoolSocketMaxAgeMs, is therefore closed instead of being handed out.
            /// </summary>
            public readonly ConcurrentQueue<(Socket Socket, IPEndPoint Target, long Tick)> Pool = new();
            /// <summary>
            /// Rx and Tx are added with Interlocked from the pump tasks and read with
            /// Interlocked.Read by the speed sampler and snapshots.
            /// </summary>
            public long RxBytes;
            public long TxBytes;
            /// <summary>
            /// The previous speed sample; a LastSampleTick of zero means no sample yet, so the
            /// first UpdateWeightsAndSpeeds call only records a baseline.
            /// </summary>
            public long LastSampleBytes;
            public long LastSampleTick;
            public double SpeedMbps;
            public double PeakSpeedMbps;
        }

        /// <summary>
        /// Keeps both sockets of a relayed connection, so CloseLiveSockets can reset the pair
        /// together; Channel is null when the connection went out on the default route.
        /// </summary>
        private sealed class RelayedConnection
        {
            public required Socket Client { get; init; }
            public required Socket Upstream { get; init; }
            public Channel? Channel { get; init; }
        }

        /// <summary>
        /// WiFi must stay at index 0 and Secondary at index 1, since probing, handover, PickChannel
        /// and snapshots all address the channels by these positions.
        /// </summary>
        private readonly Channel[] _channels =
        {
            new Channel { Kind = PhysicalChannelKind.WiFi },
            new Channel { Kind = PhysicalChannelKind.Secondary },
        };
        /// <summary>
        /// Last non-empty resolution per host key, compared case-insensitively;
        /// ResolveAndPrimeHostAsync falls back to it when DNS fails or returns nothing.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<string>> _hostIpCache = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Used as a concurrent set, with the byte value ignored: an IP is announced through
        /// OnDynamicRelayIpResolved only the first time it is added in a session.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _announcedIps = new();
        /// <summary>
        /// Live connections keyed by an ever-increasing id from _nextConnectionId, so each entry
        /// can be removed by whichever side closes it first.
        /// </summary>
        private readonly ConcurrentDictionary<long, RelayedConnection> _live = new();
        /// <summary>
        /// Guards _candidates, _primaryCount, _activeIndex and _port, which must change together so
        /// GetActiveEndpoint never pairs a new list with an old index.
        /// </summary>
        private readonly object _targetLock = new();

        private TcpListener? _listener;
        private CancellationTokenSource? _cts;
        private long _nextConnectionId;

        // Цель релея: IP основного хоста, затем IP резервного; _activeIndex — текущий
        private List<IPAddress> _candidates = new();
        /// <summary>
        /// Count of leading entries in _candidates that came from the primary host; any entries
        /// after it belong to the backup host.
        /// </summary>
        private int _primaryCount;
        /// <summary>
        /// Reads go through a modulo of the candidate count, so a stale index still lands inside
        /// the list.
        /// </summary>
        private int _activeIndex;
        private int _port;
        /// <summary>
        /// Preferred channel for new connections; StartAsync sets it from Wi-Fi availability and
        /// ProbeChannelsL4Async changes it on handover.
        /// </summary>
        private PhysicalChannelKind _activeKind = PhysicalChannelKind.WiFi;

        private long _totalRx;
        private long _totalTx;
        private int _handoverCount;
        private int _smartFlushCount;

        public event Action<string>? OnBridgeLog;
        /// <summary>Raised once per session (StartAsync) for each relay IP the bridge resolves.</summary>
        public event Action<string>? OnDynamicRelayIpResolved;

        /// <summary>Both links carry connections at once, split by weight.</summary>
        public bool SimultaneousDualLink { get; set; }
        /// <summary>Set while TUN captures the default route: upstream sockets then bind to the adapter IP.</summary>
        public bool IsTunRouteActive { get; set; }
        /// <summary>
        /// Assigned by the OS on every StartAsync, so the port differs between sessions and the
        /// loopback client must be pointed at the current value.
        /// </summary>
        public int ListenPort { get; private set; }
        public long TotalRxBytes => Interlocked.Read(ref _totalRx);
        public long TotalTxBytes => Interlocked.Read(ref _totalTx);
        public int HandoverCount => Volatile.Read(ref _handoverCount);
        /// <summary>Pool flushes the bridge made by itself after finding a dead pooled socket.</summary>
        public int SmartFlushCount => Volatile.Read(ref _smartFlushCount);

        /// <summary>
        /// Shows "—" while no relay candidates exist, for example before the first StartAsync.
        /// </summary>
        public string ActiveRelayEndpoint
        {
            get
            {
                var ep = GetActiveEndpoint();
                return ep != null ? ep.ToString() : "—";
            }
        }

        /// <summary>
        /// Fills the channel cards before any session starts, so snapshots already show adapter
        /// names and IPs.
        /// </summary>
        public DualPathBridge()
        {
            // Карточки каналов показывают адаптеры и до подключения
            RefreshPhysicalAdapters();
        }

        /// <summary>
        /// Stops any previous session, resets counters, resolves the hosts, fixes the relay target
        /// and adapters, and only then opens the listener. Throws if the primary host yields no IP
        /// either from DNS or from the cache.
        /// </summary>
        public async Task StartAsync(string address, string backupAddress, int port)
        {
            // Stops first so the old loops and listener are cancelled before counters and probe
            // windows are zeroed underneath them.
            Stop();
            // Маршруты к релеям удаляются при каждом отключении — новая сессия объявляет IP заново
            _announcedIps.Clear();
            Interlocked.Exchange(ref _totalRx, 0);
            Interlocked.Exchange(ref _totalTx, 0);
            foreach (var ch in _channels)
            {
                ch.RxBytes = ch.TxBytes = ch.LastSampleBytes = 0;
                ch.SpeedMbps = ch.PeakSpeedMbps = 0;
                lock (ch.Probes) ch.Probes.Clear();
            }

            // The primary host must resolve. A backup resolution failure is tolerated; it only
            // leaves the backup out of the candidates.
            var primaryIps = await ResolveAndPrimeHostAsync(address).ConfigureAwait(false);
            if (primaryIps.Count == 0)
                throw new InvalidOperationException($"[DPB] Не удалось разрешить адрес сервера {address}.");
            if (!string.IsNullOrWhiteSpace(backupAddress))
                await ResolveAndPrimeHostAsync(backupAddress).ConfigureAwait(false);

            // The backup was just resolved into the cache, so ResolveCachedOrNow inside this call
            // normally hits the cache instead of blocking on DNS.
            UpdateTargetRelay(address, backupAddress, port, primaryIps);
            // Новая сессия начинает с основного релея, даже если прошлая ушла на резерв
            lock (_targetLock) _activeIndex = 0;
            RefreshPhysicalAdapters();
            // Falls back to Secondary even if that channel is offline too; MainChannel then
            // returns null and connections use the default route.
            _activeKind = _channels[0].IsOnline ? PhysicalChannelKind.WiFi : PhysicalChannelKind.Secondary;

            _cts = new CancellationTokenSource();
            // Port 0 lets the OS choose a free loopback port, which is read back on the following
            // lines.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            ListenPort = ((IPEndPoint)_listener.LocalEndpoint).Port;

            var ct = _cts.Token;
            // Both loops run detached on the session token; Stop cancels it, which ends the accept
            // loop and makes the pool loop flush its sockets.
            _ = Task.Run(() => AcceptLoopAsync(_listener, ct), ct);
            _ = Task.Run(() => MaintainPoolLoopAsync(ct), ct);
            Log($"[DPB] Мост запущен: 127.0.0.1:{ListenPort} → {ActiveRelayEndpoint}");
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the cached list; an unknown host gives an empty
        /// list.
        /// </summary>
        public List<string> GetCachedHostIps(string host)
        {
            return _hostIpCache.TryGetValue((host ?? string.Empty).Trim(), out var ips) ? ips.ToList() : new List<string>();
        }

        /// <summary>
        /// Разрешает хост (IPv4 первыми), кладёт адреса в кэш и сообщает о каждом новом IP.
        /// При ошибке DNS возвращает кэш (возможно, пустой).
        /// </summary>
        public async Task<List<string>> ResolveAndPrimeHostAsync(string host)
        {
            // The trimmed text is also the cache key, so " host " and "host" share one entry.
            string key = (host ?? string.Empty).Trim();
            List<string> ips;
            // Literal addresses skip DNS, including bracketed IPv6 such as "[::1]", whose brackets
            // are stripped before parsing.
            if (IPAddress.TryParse(key.Trim('[', ']'), out var literal))
            {
                ips = new List<string> { literal.ToString() };
            }
            else
            {
                try
                {
                    using var cts = new CancellationTokenSource(ConnectTimeoutMs);
                    var addrs = await Dns.GetHostAddressesAsync(key, cts.Token).ConfigureAwait(false);
                    // OrderBy is stable, so IPv4 addresses come first and each family keeps the
                    // order DNS returned; Distinct drops repeated addresses.
                    ips = addrs
                        .OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
                        .Select(a => a.ToString())
                        .Distinct()
                        .ToList();
                }
                catch (Exception ex)
                {
                    Log($"[DPB] DNS {key}: {ex.Message}");
                    // On DNS failure or timeout the cache is returned unchanged, possibly empty,
                    // and no new IP is announced.
                    return GetCachedHostIps(key);
                }
            }

            // An empty answer does not overwrite an earlier non-empty cache entry.
            if (ips.Count == 0)
                return GetCachedHostIps(key);

            _hostIpCache[key] = ips;
            foreach (var ip in ips)
            {
                // TryAdd succeeds once per IP per session because StartAsync clears _announcedIps,
                // so every relay IP is announced again after a restart.
                if (_announcedIps.TryAdd(ip, 0))
                    OnDynamicRelayIpResolved?.Invoke(ip);
            }
            // Returns a copy, so the caller cannot change the list just stored in the cache.
            return ips.ToList();
        }

        /// <summary>
        /// Перенацеливание релея (горячий перезапуск): новые соединения идут на первый IP хоста.
        /// </summary>
        public void UpdateTargetRelay(string address, string backupAddress, int port, List<string> ips)
        {
            // Strings that do not parse as IP addresses are dropped silently.
            var primary = ParseIps(ips);
            // May block on DNS synchronously when the backup host is not cached yet.
            var backup = string.IsNullOrWhiteSpace(backupAddress) ? new List<IPAddress>() : ParseIps(ResolveCachedOrNow(backupAddress));
            bool changed;
            lock (_targetLock)
            {
                var before = GetActiveEndpoint();
                // Primary IPs first, then backup IPs not already among them. For example, primary
                // [A, B] and backup [B, C] give [A, B, C] with _primaryCount 2.
                var candidates = primary.Concat(backup.Where(b => !primary.Contains(b))).ToList();
                // Тот же сервер (горячий перезапуск после переключения на резерв) — релей не меняется
                if (port != _port || !candidates.SequenceEqual(_candidates))
                {
                    // Replaced only when the port or list differ. Otherwise the active index
                    // survives, so a hot restart on the same server stays on the backup relay it
                    // had switched to.
                    _candidates = candidates;
                    _primaryCount = primary.Count;
                    _activeIndex = 0;
                    _port = port;
                }
                var after = GetActiveEndpoint();
                // False on the first call, when there was no endpoint before, and whenever the
                // endpoint is the same; in those cases nothing is flushed or logged.
                changed = before != null && !Equals(before, after);
            }

            if (changed)
            {
                // Pooled sockets point at the old endpoint, so they are closed; connections
                // already being relayed keep their old target.
                FlushPools();
                Log($"[DPB] Релей перенацелен на {ActiveRelayEndpoint} ({address}).");
            }
        }

        /// <summary>
        /// Новые соединения — на резервный адрес, а без него — на следующий IP хоста; пул сбрасывается.
        /// </summary>
        public void SwitchToBackupRelay()
        {
            // Chooses the next candidate under the lock; flushing and logging happen after the
            // lock is released.
            lock (_targetLock)
            {
                // With a single candidate there is nothing to switch to, so the target and pools
                // stay as they are.
                if (_candidates.Count < 2)
                {
                    Log($"[DPB] Резервного релея нет — остаёмся на {ActiveRelayEndpoint}.");
                    return;
                }
                bool hasBackup = _candidates.Count > _primaryCount;
                // From a primary IP it jumps to the first backup IP; otherwise it steps
                // round-robin. With [A, B, C] and _primaryCount 2, index 0 becomes 2, and from 2
                // it wraps to 0. Without a backup, [A, B] alternates 0 and 1.
                _activeIndex = hasBackup && _activeIndex < _primaryCount
                    ? _primaryCount
                    : (_activeIndex + 1) % _candidates.Count;
            }

            // Only the pools are dropped; live connections continue on the relay they opened
            // against.
            FlushPools();
            Log($"[DPB] Переключение на резервный релей {ActiveRelayEndpoint}.");
        }

        /// <summary>
        /// Закрывает пул и все живые соединения через TCP RST.
        /// </summary>
        public void ForceResetPool(string reason)
        {
            // The count includes each pooled socket once and two sockets for each live connection.
            int closed = CloseAllSockets();
            Log($"[DPB] Сброс пула сокетов (RST): {reason} — закрыто сокетов: {closed}.");
        }

        /// <summary>
        /// Сон, пробуждение, ремонт сети: закрывает все сокеты и забывает статистику каналов.
        /// </summary>
        public void AbortAllChannels()
        {
            // With probe windows cleared, both channels have LastProbeOk false, so no handover can
            // happen until the next probe round succeeds somewhere.
            int closed = CloseAllSockets();
            foreach (var ch in _channels)
            {
                lock (ch.Probes) ch.Probes.Clear();
                ch.LastProbeOk = false;
            }
            Log($"[DPB] Все каналы прерваны (закрыто сокетов: {closed}).");
        }

        /// <summary>
        /// Переопределяет адаптеры: Wi-Fi — основной канал, Ethernet / USB-модем / PPP — резервный.
        /// Виртуальные адаптеры и адаптеры без IPv4 пропускаются.
        /// </summary>
        public void RefreshPhysicalAdapters()
        {
            // Only the first matching adapter of each kind is kept; any further Wi-Fi or wired
            // adapters are ignored.
            NetworkInterface? wifi = null;
            NetworkInterface? secondary = null;
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Skips adapters that are down, look virtual by type or name, or lack a
                    // non-loopback IPv4 address, since upstream binding needs an IPv4 local IP.
                    if (nic.OperationalStatus != OperationalStatus.Up || IsVirtualAdapter(nic) || GetIpv4(nic) == null)
                        continue;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                        wifi ??= nic;
                    else if (nic.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.GigabitEthernet
                             or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx
                             or NetworkInterfaceType.Ppp or NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2)
                        secondary ??= nic;
                }
            }
            catch { }

            // If enumeration throws, whatever was found before the failure is applied; a channel
            // with no match goes offline and its pool is drained.
            ApplyAdapter(_channels[0], wifi);
            ApplyAdapter(_channels[1], secondary);
        }

        /// <summary>
        /// L4-проба каждого онлайн-канала (время TCP-подключения к релею): RTT, джиттер, потери,
        /// веса, скорости и handover, когда активный канал перестал отвечать, а другой отвечает.
        /// </summary>
        public async Task ProbeChannelsL4Async(CancellationToken ct)
        {
            // Adapters are refreshed first, so a vanished adapter goes offline and is not probed
            // this round.
            RefreshPhysicalAdapters();
            // Without a relay target no probe runs, but speeds, weights and the handover check
            // below still run.
            var target = GetActiveEndpoint();
            if (target != null)
            {
                var online = _channels.Where(c => c.IsOnline).ToArray();
                await Task.WhenAll(online.Select(async ch =>
                {
                    // Stays -1 when the connect fails or times out; -1 is recorded as a lost
                    // probe.
                    int rtt = -1;
                    try
                    {
                        var sw = Stopwatch.StartNew();
                        // Only the TCP connect time through this channel's adapter is measured;
                        // the socket is disposed right away, with a 2000 ms limit.
                        using var s = await ConnectUpstreamAsync(ch, target, 2000, ct).ConfigureAwait(false);
                        // A connect under 1 ms is recorded as 1, because GetProbeStats counts only
                        // values above 0 as successful.
                        rtt = Math.Max(1, (int)sw.ElapsedMilliseconds);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        // Only cancellation by the caller propagates; cancellation caused by the
                        // 2000 ms timeout falls into the general catch and counts as a loss.
                        throw;
                    }
                    catch { }

                    // The queue is locked because snapshots read it from other threads; the window
                    // is trimmed to the newest ProbeWindow results.
                    lock (ch.Probes)
                    {
                        ch.Probes.Enqueue(rtt);
                        while (ch.Probes.Count > ProbeWindow) ch.Probes.Dequeue();
                    }
                    ch.LastProbeOk = rtt > 0;
                })).ConfigureAwait(false);
            }

            // Runs after every probe has finished, so weights use this round's results.
            UpdateWeightsAndSpeeds();

            var active = _channels[(int)_activeKind];
            var other = _channels[1 - (int)_activeKind];
            // Handover happens when the active channel is offline or its latest probe failed,
            // while the other channel is online and its latest probe succeeded. Only the latest
            // probe decides, not the whole window.
            if (!(active.IsOnline && active.LastProbeOk) && other.IsOnline && other.LastProbeOk)
            {
                _activeKind = other.Kind;
                Interlocked.Increment(ref _handoverCount);
                // The old channel's pooled sockets go first, so the pool loop cannot hand them out
                // again.
                DrainPool(active);
                // Живые соединения мёртвого канала закрываются через RST — ядро переподключится по новому
                CloseLiveSockets(c => ReferenceEquals(c.Channel, active));
                // Connections that chose the default route, with a null channel, are not closed by
                // this handover.
                Log($"[DPB] Handover: канал {active.Kind} не отвечает — трафик переведён на {other.Kind} ({other.AdapterName}).");
            }
        }

        /// <summary>
        /// Wi-Fi first, then Secondary, matching the channel order in _channels.
        /// </summary>
        public (AdapterChannelSnapshot, AdapterChannelSnapshot) GetSnapshots()
        {
            return (BuildSnapshot(_channels[0]), BuildSnapshot(_channels[1]));
        }

        /// <summary>
        /// Cancels the token first so both loops exit quietly, and stops the listener so a pending
        /// accept ends. Traffic counters and probe windows are left for the next StartAsync.
        /// </summary>
        public void Stop()
        {
            try { _cts?.Cancel(); } catch { }
            try { _listener?.Stop(); } catch { }
            // Cleared so a later Stop, or StartAsync's own Stop, does not touch the old listener
            // again.
            _listener = null;
            CloseAllSockets();
            foreach (var ch in _channels)
                ch.SpeedMbps = 0;
        }

        /// <summary>
        /// Disposing is just Stop; the object can be started again afterwards.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }

        // ── Relay ──

        private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
        {
            // Runs until cancelled or until the listener is stopped or disposed.
            while (!ct.IsCancellationRequested)
            {
                Socket client;
                try
                {
                    client = await listener.AcceptSocketAsync(ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ct.IsCancellationRequested || ex is ObjectDisposedException or InvalidOperationException)
                {
                    // These exceptions mean the session is ending, so the loop exits instead of
                    // retrying.
                    return;
                }
                catch
                {
                    // Соединение сброшено до accept (в Windows — SocketException): ждём следующее
                    continue;
                }
                // Each connection runs in its own task, so a slow upstream connect does not hold
                // up the next accept.
                _ = Task.Run(() => RelayConnectionAsync(client, ct), ct);
            }
        }

        /// <summary>
        /// The target and channel are taken once, at accept time; later retargeting or handover
        /// affects only new connections unless they close this one.
        /// </summary>
        private async Task RelayConnectionAsync(Socket client, CancellationToken ct)
        {
            // NoDelay turns off Nagle batching on the loopback side, as on the upstream socket.
            client.NoDelay = true;
            var target = GetActiveEndpoint();
            var channel = PickChannel();
            Socket? upstream = null;
            try
            {
                // Without a candidate relay the client is closed without any upstream attempt.
                if (target == null)
                    throw new InvalidOperationException("релей не задан");
                // A fresh pooled socket skips the connect delay; otherwise a new upstream is
                // connected, or left unbound when the channel is null.
                upstream = TakePooledSocket(channel, target)
                           ?? await ConnectUpstreamAsync(channel, target, ConnectTimeoutMs, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log($"[DPB] Не удалось подключиться к релею {target}: {ex.Message}");
                // The client gets a normal FIN close, so the local core sees a refused relay
                // rather than a reset.
                CloseQuietly(client, reset: false);
                return;
            }

            long id = Interlocked.Increment(ref _nextConnectionId);
            // Registered only after the upstream exists, so CloseLiveSockets can reset both sides
            // on handover, pool reset or stop.
            _live[id] = new RelayedConnection { Client = client, Upstream = upstream, Channel = channel };
            try
            {
                var up = PumpAsync(client, upstream, channel, upstreamDirection: true);
                var down = PumpAsync(upstream, client, channel, upstreamDirection: false);
                // Waits until both directions end; each ends at end of stream or on any socket
                // error.
                await Task.WhenAll(up, down).ConfigureAwait(false);
            }
            finally
            {
                // Removal is a no-op if CloseLiveSockets already took this entry; the closes below
                // then hit already-closed sockets quietly.
                _live.TryRemove(id, out _);
                CloseQuietly(client, reset: false);
                CloseQuietly(upstream, reset: false);
            }
        }

        /// <summary>
        /// Copies one direction until end of stream, adding the bytes to session totals and, when
        /// the channel is known, to that channel's counters.
        /// </summary>
        private async Task PumpAsync(Socket from, Socket to, Channel? channel, bool upstreamDirection)
        {
            // Each direction of each connection allocates its own 64 KiB buffer.
            var buffer = new byte[64 * 1024];
            try
            {
                while (true)
                {
                    // Zero bytes means the sender finished its side of the stream.
                    int n = await from.ReceiveAsync(buffer, SocketFlags.None).ConfigureAwait(false);
                    if (n <= 0)
                        break;
                    // Bytes are counted only after the send completes, so data received but not
                    // delivered is not counted.
                    await to.SendAsync(buffer.AsMemory(0, n), SocketFlags.None).ConfigureAwait(false);
                    if (upstreamDirection)
                    {
                        Interlocked.Add(ref _totalTx, n);
                        if (channel != null) Interlocked.Add(ref channel.TxBytes, n);
                    }
                    else
                    {
                        Interlocked.Add(ref _totalRx, n);
                        if (channel != null) Interlocked.Add(ref channel.RxBytes, n);
                    }
                }
                // Forwards the half-close, so the other direction keeps running until its own end
                // of stream.
                to.Shutdown(SocketShutdown.Send);
            }
            catch
            {
                // Соединение закрыто (RST, сброс пула или остановка моста)
                CloseQuietly(from, reset: false);
                // Closing both sockets makes the opposite pump's pending call fail too, so the
                // whole connection ends after an error on either side.
                CloseQuietly(to, reset: false);
            }
        }

        /// <summary>
        /// Канал для нового соединения: при Dual-Path с двумя онлайн-каналами — по весу, иначе
        /// активный, а без него — другой онлайн. null — маршрут по умолчанию.
        /// </summary>
        private Channel? PickChannel()
        {
            // Draws 0–99 and compares it with the Wi-Fi weight. With weight 70, draws 0–69 pick
            // Wi-Fi, which is about 70 percent of new connections.
            if (SimultaneousDualLink && _channels.All(c => c.IsOnline))
                return Random.Shared.Next(100) < _channels[0].WeightPercent ? _channels[0] : _channels[1];
            // Outside dual-link mode, or with one channel offline, all connections follow the
            // preferred channel.
            return MainChannel();
        }

        /// <summary>Активный канал, если он онлайн, иначе другой онлайн-канал, иначе null.</summary>
        private Channel? MainChannel()
        {
            var active = _channels[(int)_activeKind];
            var other = _channels[1 - (int)_activeKind];
            // Null means neither adapter is online; callers then leave the socket unbound and let
            // the OS route it.
            return active.IsOnline ? active : other.IsOnline ? other : null;
        }

        /// <summary>
        /// Opens a TCP socket to the target, optionally bound to the channel's adapter IP, within
        /// timeoutMs or until ct is cancelled.
        /// </summary>
        private async Task<Socket> ConnectUpstreamAsync(Channel? channel, IPEndPoint target, int timeoutMs, CancellationToken ct)
        {
            // The socket family follows the target, so IPv6 relays get IPv6 sockets.
            var socket = new Socket(target.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                // Привязка к IP адаптера: под TUN (иначе сокет уйдёт в туннель) и когда работают оба канала
                bool bind = IsTunRouteActive || _channels.All(c => c.IsOnline);
                // Binding only happens when the local IP matches the target's address family; an
                // IPv6 target with an IPv4 adapter IP goes out unbound.
                if (bind && channel?.LocalIp != null && channel.LocalIp.AddressFamily == target.AddressFamily)
                    socket.Bind(new IPEndPoint(channel.LocalIp, 0));

                // Linking the tokens lets either caller cancellation or the timeout abort the
                // connect.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(timeoutMs);
                await socket.ConnectAsync(target, cts.Token).ConfigureAwait(false);
                return socket;
            }
            catch
            {
                // The half-opened socket is disposed before rethrowing, so the caller owns a
                // socket only on success.
                socket.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Берёт свежий сокет из пула канала. Мёртвый сокет (сервер закрыл его) сбрасывает весь
        /// пул канала: это считается умной очисткой (SmartFlushCount).
        /// </summary>
        private Socket? TakePooledSocket(Channel? channel, IPEndPoint target)
        {
            // Connections without a channel use no pool and always connect fresh.
            if (channel == null)
                return null;
            // Keeps dequeuing until a usable socket appears, closing stale ones along the way.
            while (channel.Pool.TryDequeue(out var item))
            {
                // Fresh means younger than PoolSocketMaxAgeMs and connected to the current target.
                // For example, a socket created 9000 ms ago is stale.
                bool fresh = Environment.TickCount64 - item.Tick < PoolSocketMaxAgeMs && Equals(item.Target, target);
                bool dead = false;
                // A socket that polls readable but has no data available has been closed by the
                // peer; any exception here also counts as dead.
                try { dead = item.Socket.Poll(0, SelectMode.SelectRead) && item.Socket.Available == 0; } catch { dead = true; }
                if (dead)
                {
                    CloseQuietly(item.Socket, reset: true);
                    // Once one pooled socket is found dead, the rest of this channel's pool is
                    // closed too and the caller connects fresh; the log count adds the dead socket
                    // itself.
                    int flushed = DrainPool(channel);
                    Interlocked.Increment(ref _smartFlushCount);
                    Log($"[DPB] Мёртвый сокет в пуле {channel.AdapterName} — пул очищен (сокетов: {flushed + 1}).");
                    return null;
                }
                if (fresh)
                    return item.Socket;
                // A live socket that is only stale or aimed at an old target gets a normal close,
                // and the search continues.
                CloseQuietly(item.Socket, reset: false);
            }
            return null;
        }

        /// <summary>
        /// Раз в секунду: старые сокеты пула закрываются, пул используемых каналов пополняется.
        /// </summary>
        private async Task MaintainPoolLoopAsync(CancellationToken ct)
        {
            // Each pass keeps fresh sockets for channels in use, closes the rest, and tops each
            // in-use pool up to PoolSize.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var target = GetActiveEndpoint();
                    foreach (var ch in _channels)
                    {
                        // A channel is in use if it is the preferred live channel, or if dual-link
                        // mode is on with both channels online.
                        bool inUse = target != null && ch.IsOnline
                                     && (ReferenceEquals(ch, MainChannel()) || (SimultaneousDualLink && _channels.All(c => c.IsOnline)));
                        int kept = 0;
                        // The count is taken once, so sockets put back during this pass are not
                        // examined twice.
                        int count = ch.Pool.Count;
                        for (int i = 0; i < count && ch.Pool.TryDequeue(out var item); i++)
                        {
                            if (inUse && Environment.TickCount64 - item.Tick < PoolSocketMaxAgeMs && Equals(item.Target, target))
                            {
                                ch.Pool.Enqueue(item);
                                kept++;
                            }
                            else
                            {
                                CloseQuietly(item.Socket, reset: false);
                            }
                        }

                        // Refills one connect at a time. A failed connect throws out of the
                        // foreach, so later channels wait until the next pass.
                        for (; inUse && kept < PoolSize; kept++)
                        {
                            // target is non-null here because inUse requires it.
                            var s = await ConnectUpstreamAsync(ch, target!, ConnectTimeoutMs, ct).ConfigureAwait(false);
                            ch.Pool.Enqueue((s, target!, Environment.TickCount64));
                        }
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Only session cancellation ends the loop; other failures are retried after
                    // the delay.
                    break;
                }
                catch
                {
                    // Релей недоступен — пул пополнится на следующем круге
                }

                // The delay fails only on cancellation, which ends the loop.
                try { await Task.Delay(1000, ct).ConfigureAwait(false); } catch { break; }
            }
            // On exit every pooled socket is reset, so nothing connected stays behind after Stop.
            FlushPools();
        }

        // ── Helpers ──

        private IPEndPoint? GetActiveEndpoint()
        {
            lock (_targetLock)
            {
                // The modulo keeps the index inside the list even if the list shrank under an old
                // index.
                return _candidates.Count == 0 ? null : new IPEndPoint(_candidates[_activeIndex % _candidates.Count], _port);
            }
        }

        /// <summary>
        /// Uses the cache when it has entries; otherwise it resolves synchronously and blocks the
        /// calling thread for up to the DNS timeout.
        /// </summary>
        private List<string> ResolveCachedOrNow(string host)
        {
            var cached = GetCachedHostIps(host);
            if (cached.Count > 0)
                return cached;
            try
            {
                // Resolution failures turn into an empty list, so a missing backup never stops
                // retargeting.
                return ResolveAndPrimeHostAsync(host).GetAwaiter().GetResult();
            }
            catch
            {
                return new List<string>();
            }
        }

        private static List<IPAddress> ParseIps(IEnumerable<string> ips)
        {
            // Distinct uses IPAddress equality, so the same address written twice appears once.
            return ips.Select(s => IPAddress.TryParse(s, out var ip) ? ip : null).OfType<IPAddress>().Distinct().ToList();
        }

        private int CloseAllSockets()
        {
            // Pools are flushed before live connections are closed; the result is the total number
            // of sockets closed.
            return FlushPools() + CloseLiveSockets(_ => true);
        }

        private int CloseLiveSockets(Func<RelayedConnection, bool> match)
        {
            int closed = 0;
            // Works on a snapshot. TryRemove lets only one closer handle each connection, even if
            // the relay task or another reset removes it at the same time.
            foreach (var pair in _live.ToArray())
            {
                if (match(pair.Value) && _live.TryRemove(pair.Key, out var conn))
                {
                    CloseQuietly(conn.Client, reset: true);
                    CloseQuietly(conn.Upstream, reset: true);
                    closed += 2;
                }
            }
            return closed;
        }

        private int FlushPools()
        {
            // Sum of sockets closed across both channels' pools.
            return _channels.Sum(DrainPool);
        }

        private static int DrainPool(Channel channel)
        {
            int n = 0;
            // Every pooled socket is reset rather than closed gracefully.
            while (channel.Pool.TryDequeue(out var item))
            {
                CloseQuietly(item.Socket, reset: true);
                n++;
            }
            return n;
        }

        /// <summary>
        /// reset: true закрывает сокет через TCP RST (linger 0), а не FIN.
        /// </summary>
        private static void CloseQuietly(Socket socket, bool reset)
        {
            try
            {
                if (reset)
                    socket.LingerState = new LingerOption(true, 0);
            }
            catch { }
            // The close is attempted even if setting the linger option failed, for example on an
            // already-disposed socket.
            try { socket.Close(); } catch { }
        }

        /// <summary>
        /// Turns the byte counters into per-channel Mbps since the last call, then sets routing
        /// weights from the probe windows.
        /// </summary>
        private void UpdateWeightsAndSpeeds()
        {
            long now = Environment.TickCount64;
            foreach (var ch in _channels)
            {
                long bytes = Interlocked.Read(ref ch.RxBytes) + Interlocked.Read(ref ch.TxBytes);
                // A sample is computed only when a previous tick exists and time has moved
                // forward.
                if (ch.LastSampleTick > 0 && now > ch.LastSampleTick)
                {
                    // Bits divided by elapsed seconds times one million. For example, 1,250,000
                    // bytes over 1000 ms gives 10 Mbps. Max(0) keeps the speed from going negative
                    // after StartAsync zeroes the counters.
                    ch.SpeedMbps = Math.Max(0, bytes - ch.LastSampleBytes) * 8.0 / ((now - ch.LastSampleTick) / 1000.0 * 1_000_000.0);
                    ch.PeakSpeedMbps = Math.Max(ch.PeakSpeedMbps, ch.SpeedMbps);
                }
                ch.LastSampleBytes = bytes;
                ch.LastSampleTick = now;
            }

            var wifi = _channels[0];
            var second = _channels[1];
            if (SimultaneousDualLink && wifi.IsOnline && second.IsOnline)
            {
                // Вес обратно пропорционален RTT и уменьшается с потерями
                double Score(Channel c)
                {
                    var (rtt, _, loss) = GetProbeStats(c);
                    // Score is 1000 divided by RTT, scaled down by loss, plus 0.01; a channel with
                    // no successful probe scores 0.01. For example, Wi-Fi at 20 ms with no loss
                    // scores 50.01, the other at 50 ms with 10 percent loss scores 18.01, so Wi-Fi
                    // gets 74 and the other 26.
                    return rtt <= 0 ? 0.01 : 1000.0 / rtt * (1 - loss / 100.0) + 0.01;
                }
                double a = Score(wifi);
                double b = Score(second);
                wifi.WeightPercent = (int)Math.Round(a / (a + b) * 100);
                // The second weight is derived from the first, so the pair always sums to 100
                // despite rounding.
                second.WeightPercent = 100 - wifi.WeightPercent;
            }
            else
            {
                // Outside dual routing, the channel PickChannel would use gets 100 and the other
                // 0; with no online channel both show 50.
                var used = PickChannel();
                foreach (var ch in _channels)
                    ch.WeightPercent = used == null ? 50 : ReferenceEquals(ch, used) ? 100 : 0;
            }
        }

        /// <summary>
        /// Средний RTT успешных проб, средняя разница соседних RTT и доля потерь в окне.
        /// </summary>
        private static (int RttMs, int JitterMs, double LossPercent) GetProbeStats(Channel ch)
        {
            int[] probes;
            // Copied under the lock, so the statistics run on a stable array while probes keep
            // arriving.
            lock (ch.Probes) probes = ch.Probes.ToArray();
            if (probes.Length == 0)
                return (0, 0, 0);
            var ok = probes.Where(p => p > 0).ToArray();
            // For example, the window [30, -1, 40, 50] gives 25 percent loss, a mean RTT of 40 and
            // a jitter of 10. Jitter comes from neighbouring successful probes only, with losses
            // skipped.
            double loss = (probes.Length - ok.Length) * 100.0 / probes.Length;
            if (ok.Length == 0)
                return (0, 0, loss);
            int jitter = ok.Length < 2 ? 0 : (int)Math.Round(ok.Zip(ok.Skip(1), (x, y) => Math.Abs(x - y)).Average());
            return ((int)Math.Round(ok.Average()), jitter, loss);
        }

        private AdapterChannelSnapshot BuildSnapshot(Channel ch)
        {
            // Combines probe statistics, adapter data, live-connection and pool counts, and
            // traffic figures; the live count scans every entry in _live.
            var (rtt, jitter, loss) = GetProbeStats(ch);
            return new AdapterChannelSnapshot
            {
                Kind = ch.Kind,
                IsOnline = ch.IsOnline,
                AdapterName = ch.AdapterName,
                InterfaceDescription = ch.Description,
                LocalIp = ch.LocalIp?.ToString() ?? "—",
                GatewayIp = ch.GatewayIp,
                RttMs = rtt,
                JitterMs = jitter,
                LossPercent = loss,
                WeightPercent = ch.WeightPercent,
                ActiveSockets = _live.Values.Count(c => ReferenceEquals(c.Channel, ch)),
                PreWarmedSockets = ch.Pool.Count,
                RxBytes = Interlocked.Read(ref ch.RxBytes),
                TxBytes = Interlocked.Read(ref ch.TxBytes),
                SpeedMbps = ch.SpeedMbps,
                PeakSpeedMbps = ch.PeakSpeedMbps
            };
        }

        /// <summary>
        /// Copies an adapter's name, description, IPv4 and gateway into the channel, or marks the
        /// channel offline when no adapter matched.
        /// </summary>
        private void ApplyAdapter(Channel ch, NetworkInterface? nic)
        {
            if (nic == null)
            {
                // The pool is drained only on an online-to-offline transition; its sockets were
                // bound to an address that is now gone.
                if (ch.IsOnline)
                    DrainPool(ch);
                ch.IsOnline = false;
                ch.AdapterName = "Не обнаружен";
                ch.Description = string.Empty;
                ch.LocalIp = null;
                ch.GatewayIp = string.Empty;
                return;
            }

            ch.IsOnline = true;
            ch.AdapterName = nic.Name;
            ch.Description = nic.Description;
            ch.LocalIp = GetIpv4(nic);
            try
            {
                // Takes the first IPv4 gateway and leaves the field empty when there is none or
                // the lookup throws.
                ch.GatewayIp = nic.GetIPProperties().GatewayAddresses
                    .Select(g => g.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)?.ToString() ?? string.Empty;
            }
            catch
            {
                ch.GatewayIp = string.Empty;
            }
        }

        private static IPAddress? GetIpv4(NetworkInterface nic)
        {
            try
            {
                // First non-loopback IPv4 unicast address; null causes RefreshPhysicalAdapters to
                // skip the adapter.
                return nic.GetIPProperties().UnicastAddresses
                    .Select(u => u.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Treats loopback and tunnel types as virtual, and otherwise does a case-insensitive
        /// substring match of the markers against the name and description. For example, any text
        /// containing "tun" matches.
        /// </summary>
        internal static bool IsVirtualAdapter(NetworkInterface nic)
        {
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                return true;
            string text = (nic.Name + " " + nic.Description).ToLowerInvariant();
            string[] markers = { "virtual", "vmware", "hyper-v", "vbox", "wintun", "tap-", "tun", "vpn", "loopback", "pseudo", "docker", "wsl", "bluetooth" };
            return markers.Any(text.Contains);
        }

        private void Log(string line)
        {
            // Handler exceptions are swallowed, so a throwing subscriber cannot interrupt relay,
            // probe or pool code.
            try { OnBridgeLog?.Invoke(line); } catch { }
        }
    }
}
