/*
 * Watches a tunnel built on a DualPathBridge and a local HTTP proxy, reports its state and tries
 * staged recovery when end-to-end traffic stops. Start launches three background tasks that share
 * one cancellation token: an L4 channel probe every 1.5 s, an L7 probe through the proxy every 4.5
 * s, and a one-off exit-IP lookup. The L7 loop owns the failure streak and the backoff, and calls
 * ExecuteAutoHealAsync at streaks 4, 6 and 8 or more. State changes reach subscribers through
 * PublishSnapshot, and Stop cancels the token and resets the visible state.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZalveVik.Core
{
    /// <summary>
    /// WatchDog туннеля: L4/L7-проверки, определение выходного IP и ступенчатое автолечение.
    /// </summary>
    public sealed class TunnelWatchdog : IDisposable
    {
        // ── SEMAPHORE: только одна операция лечения одновременно ──
        private readonly SemaphoreSlim _autoHealLock = new(1, 1);

        private readonly DualPathBridge _bridge;
        /// <summary>
        /// Awaited by heal steps 2 and 3 to restart the core; it is the only restart path this
        /// class has.
        /// </summary>
        private readonly Func<Task> _onHotRestartCore;
        private CancellationTokenSource? _cts;

        // Health state
        private int _consecutiveL7Failures = 0;
        // P-05: backoff датчик (мс) — нарастает x2 после каждого лечения, сброс при живом L7
        private long _healBackoffMs;
        /// <summary>
        /// Earliest Environment.TickCount64 value at which another heal may start; 0 means no wait
        /// is pending.
        /// </summary>
        private long _nextHealAllowedTick64;
        private int _autoHealCount = 0;
        private int _lastL7PingMs = 0;
        private bool _isHealthy = false;
        /// <summary>
        /// Start of the grace window: L7 failures are not counted until 8 s after this tick, and
        /// steps 2 and 3 move it forward after a restart.
        /// </summary>
        private long _startedTick64;
        private string _exitIp = string.Empty;
        private string _exitLocation = "Не подключено";
        /// <summary>
        /// Tick of the last exit-IP lookup that was started; 0 means none yet, which forces a
        /// lookup on the next successful L7 probe.
        /// </summary>
        private long _lastIpLookupTick64;
        /// <summary>
        /// Limits the "could not determine exit IP" log line to at most one every 25 s.
        /// </summary>
        private long _lastIpErrorLogTick64;

        private string _statusText = "Остановлен";

        public event Action<WatchdogSnapshot>? OnSnapshotUpdated;
        public event Action<string>? OnWatchdogLog;

        public TunnelWatchdog(DualPathBridge bridge, Func<Task> onHotRestartCore)
        {
            _bridge = bridge;
            _onHotRestartCore = onHotRestartCore;
        }

        /// <summary>
        /// Сбрасывает маскировочный IP при переключении серверов/портов,
        /// чтобы заново запросить выходной адрес через HttpProxy.
        /// </summary>
        public void ResetExitIp()
        {
            // Clears the IP and the backoff state and restarts the grace window without touching
            // the running loops, so the next successful probe starts a new lookup.
            _exitIp = string.Empty;
            _exitLocation = "Определение IP через VPN...";
            _lastIpLookupTick64 = 0;
            _consecutiveL7Failures = 0;
            _healBackoffMs = 0;
            _nextHealAllowedTick64 = 0;
            _startedTick64 = Environment.TickCount64;
            PublishSnapshot();
        }

        /// <summary>
        /// Bridge receive counter as read at the end of the previous L7 iteration; the loop
        /// measures traffic since then against it.
        /// </summary>
        private long _lastObservedRxBytes;
        /// <summary>
        /// 0/1 flag switched with Interlocked, so at most one ResolveExitIpThroughTunnelAsync runs
        /// at a time.
        /// </summary>
        private int _ipLookupInProgress;

        public void Start(Func<int> getHttpProxyPort)
        {
            // Cancels the token of any previous run first, so old loops end before new ones start
            // with fresh state.
            Stop();
            _cts = new CancellationTokenSource();
            _consecutiveL7Failures = 0;
            _healBackoffMs = 0;
            _nextHealAllowedTick64 = 0;
            _startedTick64 = Environment.TickCount64;
            _lastIpLookupTick64 = 0;
            _lastIpErrorLogTick64 = 0;
            // Sets the traffic baseline here so the first L7 iteration does not count bytes
            // received before this run began.
            _lastObservedRxBytes = _bridge.TotalRxBytes;
            _isHealthy = true;
            _exitIp = string.Empty;
            _exitLocation = "Определение IP через VPN...";
            _statusText = "Прогрев каналов и запрос выходного IP...";

            PublishSnapshot();

            var ct = _cts.Token;

            // Фоновый опрос каналов (L4)
            _ = Task.Run(() => RunL4LoopAsync(ct), ct);

            // Основной тест связи: пакеты THROUGH прокси
            _ = Task.Run(() => RunL7LoopAsync(getHttpProxyPort, ct), ct);

            // Одноразовый запрос выходного IP после прогрева
            _ = Task.Run(async () =>
            {
                try
                {
                    // The lookup waits 700 ms for the proxy to come up. The L7 loop may also start
                    // a lookup after its first success, and the in-progress flag makes the later
                    // of the two return at once.
                    await Task.Delay(700, ct);
                    await ResolveExitIpThroughTunnelAsync(getHttpProxyPort(), ct);
                }
                catch (OperationCanceledException)
                {
                }
            }, ct);
        }

        public WatchdogSnapshot GetSnapshot()
        {
            // Builds a new object on each call from fields that the background tasks write without
            // locks; only the heal counter is read with Volatile.
            return new WatchdogSnapshot
            {
                IsHealthy = _isHealthy,
                L7PingMs = _lastL7PingMs,
                ExitIp = _exitIp,
                ExitLocation = _exitLocation,
                AutoHealCount = Volatile.Read(ref _autoHealCount),
                StatusText = _statusText
            };
        }

        private async Task RunL4LoopAsync(CancellationToken ct)
        {
            // Runs until cancelled. Errors other than cancellation are ignored, and the probe is
            // retried after the same 1.5 s pause.
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await _bridge.ProbeChannelsL4Async(ct);
                    PublishSnapshot();
                    await Task.Delay(1500, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    await Task.Delay(1500, ct);
                }
            }
        }

        private async Task RunL7LoopAsync(Func<int> getHttpProxyPort, CancellationToken ct)
        {
            // Первая проба сразу после warmup Xray/HttpProxy
            await Task.Delay(1500, ct);

            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // The port is read on every iteration, so a port change by the owner takes
                    // effect on the next probe without a restart.
                    int proxyPort = getHttpProxyPort();
                    long rxBefore = _bridge.TotalRxBytes;
                    var (pingOk, pingMs) = await ProbeTunnelGenerate204Async(proxyPort, ct);
                    long rxAfter = _bridge.TotalRxBytes;
                    long rxDelta = rxAfter - _lastObservedRxBytes;
                    // Counts as traffic when more than 64 KiB arrived since the previous iteration
                    // or more than 32 KiB arrived during this probe. Example: 40 000 bytes during
                    // the probe passes the second test even if the total since the last check is
                    // below 65 536.
                    bool traffic = rxDelta > 65536 || rxAfter - rxBefore > 32768;
                    _lastObservedRxBytes = rxAfter;

                    // L7 успешен, когда проба через Xray вернула HTTP 2xx/3xx или по туннелю идёт трафик.
                    if (pingOk || traffic)
                    {
                        _consecutiveL7Failures = 0;
                        _healBackoffMs = 0;
                        _nextHealAllowedTick64 = 0;
                        // A success that came only from traffic has pingMs 0. The last measured
                        // ping is then kept, or 180 ms is shown if nothing has been measured yet.
                        if (pingMs > 0)
                            _lastL7PingMs = pingMs;
                        else if (_lastL7PingMs <= 0)
                            _lastL7PingMs = 180;

                        _isHealthy = true;
                        _statusText = $"L7 OK ({_lastL7PingMs} мс) • Туннель активен";

                        // IP-идентификация: повтор не чаще раза в 45 с, первый — сразу после первого ping
                        if (string.IsNullOrWhiteSpace(_exitIp)
                            || Environment.TickCount64 - _lastIpLookupTick64 > 45000
                            || _lastIpLookupTick64 == 0)
                        {
                            _lastIpLookupTick64 = Environment.TickCount64;
                            _ = Task.Run(() => ResolveExitIpThroughTunnelAsync(proxyPort, ct), ct);
                        }
                    }
                    else
                    {
                        // L7 не успешен, но во время пробы пришли данные
                        if (string.IsNullOrWhiteSpace(_exitIp)
                            && rxAfter - rxBefore > 4096
                            && Environment.TickCount64 - _lastIpLookupTick64 > 8000)
                        {
                            _lastIpLookupTick64 = Environment.TickCount64;
                            _ = Task.Run(() => ResolveExitIpThroughTunnelAsync(proxyPort, ct), ct);
                        }

                        // Failures within 8 s of start or of a restart are not counted, because
                        // the proxy and core may still be warming up.
                        if (Environment.TickCount64 - _startedTick64 > 8000)
                        {
                            _consecutiveL7Failures++;
                            _isHealthy = false;
                            _statusText = $"L7 таймаут ({_consecutiveL7Failures}/4) — проверка...";

                            // Ступени лечения: каждая при своём streak, без каскадного срабатывания.
                            // Backoff не даёт лечить чаще, чем позволяет нарастающая пауза.
                            // Пороги: 4 (RST), 6 (Xray), 8+ (релей)
                            if (_consecutiveL7Failures is 4 or 6 or >= 8)
                            {
                                long now = Environment.TickCount64;
                                if (now >= _nextHealAllowedTick64)
                                {
                                    // The backoff doubles after each heal and is capped at 120 s:
                                    // 15 s before the first heal, then 30, 60, 120, 120 s. Any L7
                                    // success sets it back to 0.
                                    _healBackoffMs = _healBackoffMs <= 0
                                        ? 15000
                                        : Math.Min(_healBackoffMs * 2, 120000);
                                    _nextHealAllowedTick64 = now + _healBackoffMs;

                                    await ExecuteAutoHealAsync(_consecutiveL7Failures, ct);
                                }
                                else
                                {
                                    // Whole seconds left, truncated: 14 900 ms remaining shows as
                                    // 14.
                                    int waitSec = (int)((_nextHealAllowedTick64 - now) / 1000);
                                    _statusText = $"L7 таймаут — повторное лечение через {waitSec} с";
                                    // Steps 1 and 2 hold their streak, so the step waits out the
                                    // backoff instead of being skipped.
                                    if (_consecutiveL7Failures < 8)
                                        _consecutiveL7Failures--;
                                }
                            }
                        }
                    }

                    PublishSnapshot();
                    await Task.Delay(4500, ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    await Task.Delay(4500, ct);
                }
            }
        }

        /// <summary>
        /// Tries the URLs in order, and the first HTTP 2xx or 3xx answer ends the probe. With a 6 s
        /// client timeout for each URL, an unreachable tunnel can keep one probe busy for about 30
        /// s across the five URLs.
        /// </summary>
        private async Task<(bool Ok, int PingMs)> ProbeTunnelGenerate204Async(int httpProxyPort, CancellationToken ct)
        {
            // gstatic и Cloudflare — только через Xray HTTP-прокси (не L4 hub-probe).
            string[] urls =
            {
                "http://cp.cloudflare.com/generate_204",
                "https://1.1.1.1/cdn-cgi/trace",
                "http://www.gstatic.com/generate_204",
                "https://www.gstatic.com/generate_204",
                "https://cp.cloudflare.com/generate_204",
            };

            // A new handler and client are built for each probe and disposed at its end, so no
            // pooled connection outlives one probe.
            using var handler = new SocketsHttpHandler
            {
                Proxy = new WebProxy($"http://127.0.0.1:{httpProxyPort}"),
                UseProxy = true,
                ConnectTimeout = TimeSpan.FromMilliseconds(4500)
            };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(6000) };

            foreach (string url in urls)
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    // ResponseHeadersRead stops the timer when the headers arrive, so the body
                    // size does not affect the measured ping.
                    using var resp = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
                    sw.Stop();
                    int code = (int)resp.StatusCode;
                    // Math.Max(1, …) keeps a success non-zero, because the caller treats 0 as "not
                    // measured".
                    if (code is >= 200 and < 400)
                        return (true, Math.Max(1, (int)sw.ElapsedMilliseconds));
                }
                catch
                {
                    /* следующий URL */
                }
            }

            // Every URL failed, or every response was outside 200–399.
            return (false, 0);
        }

        public static bool TryParseCloudflareTrace(string body, out string ip, out string countryCode)
        {
            ip = string.Empty;
            countryCode = string.Empty;
            if (string.IsNullOrWhiteSpace(body))
                return false;

            foreach (var line in body.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = line.IndexOf('=');
                if (eq <= 0)
                    continue;
                string key = line[..eq].Trim();
                string val = line[(eq + 1)..].Trim();
                if (key.Equals("ip", StringComparison.OrdinalIgnoreCase)
                    && IPAddress.TryParse(val, out var parsedIp))
                    ip = parsedIp.ToString();
                else if (key.Equals("loc", StringComparison.OrdinalIgnoreCase)
                         && val.Length is >= 2 and <= 4)
                    countryCode = val.ToUpperInvariant();
            }

            // Returns true only when an IP was parsed, even if no country was found.
            return !string.IsNullOrWhiteSpace(ip);
        }

        /// <summary>
        /// Accepts three formats checked in order: trace text, a JSON object, and plain text whose
        /// first non-empty line is the IP. On false, ip and location are empty strings.
        /// </summary>
        public static bool TryParseExitIpPayload(string raw, out string ip, out string location)
        {
            ip = string.Empty;
            location = string.Empty;
            string text = (raw ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text))
                return false;

            // Cloudflare /cdn-cgi/trace (origin host, не заблокирован у провайдера)
            if (text.Contains("ip=", StringComparison.OrdinalIgnoreCase)
                && text.Contains("fl=", StringComparison.OrdinalIgnoreCase))
            {
                if (TryParseCloudflareTrace(text, out ip, out string cc))
                {
                    location = !string.IsNullOrWhiteSpace(cc) ? cc : "Активный VPN-туннель";
                    return true;
                }

                return false;
            }

            if (text.StartsWith('{'))
            {
                try
                {
                    using var doc = JsonDocument.Parse(text);
                    var root = doc.RootElement;

                    // A JSON "success": false makes the whole payload count as a failure, even if
                    // an ip field is present.
                    if (root.TryGetProperty("success", out var success)
                        && success.ValueKind == JsonValueKind.False)
                    {
                        return false;
                    }

                    if (root.TryGetProperty("ip", out var ipEl))
                    {
                        string parsedIp = (ipEl.GetString() ?? string.Empty).Trim();
                        if (IPAddress.TryParse(parsedIp, out var addr))
                        {
                            ip = addr.ToString();
                            // The country comes from country_code, then cc, then country, and the
                            // first non-blank one is used.
                            string cc = root.TryGetProperty("country_code", out var ccEl)
                                ? ccEl.GetString() ?? string.Empty
                                : string.Empty;
                            if (string.IsNullOrWhiteSpace(cc))
                                cc = root.TryGetProperty("cc", out ccEl) ? ccEl.GetString() ?? string.Empty : string.Empty;
                            if (string.IsNullOrWhiteSpace(cc))
                                cc = root.TryGetProperty("country", out ccEl) ? ccEl.GetString() ?? string.Empty : string.Empty;

                            string city = root.TryGetProperty("city", out var cityEl)
                                ? cityEl.GetString() ?? string.Empty
                                : string.Empty;
                            string provider = root.TryGetProperty("org", out var orgEl)
                                ? orgEl.GetString() ?? string.Empty
                                : string.Empty;
                            // The provider comes from top-level org, then connection.org, then
                            // connection.isp.
                            if (root.TryGetProperty("connection", out var conn)
                                && conn.ValueKind == JsonValueKind.Object)
                            {
                                if (string.IsNullOrWhiteSpace(provider)
                                    && conn.TryGetProperty("org", out var orgConn))
                                    provider = orgConn.GetString() ?? string.Empty;
                                if (string.IsNullOrWhiteSpace(provider)
                                    && conn.TryGetProperty("isp", out var ispConn))
                                    provider = ispConn.GetString() ?? string.Empty;
                            }

                            // Blank parts are dropped. Example: country "DE", city "Berlin" and no
                            // provider give "DE, Berlin".
                            string[] parts = new[] { cc.Trim(), city.Trim(), provider.Trim() };
                            location = string.Join(
                                ", ",
                                parts.Where(s => !string.IsNullOrWhiteSpace(s)));
                            return true;
                        }
                    }
                }
                catch
                {
                    return false;
                }

                return false;
            }

            string firstLine = text
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault()?.Trim() ?? string.Empty;
            // 45 characters bounds the first line before IPAddress.TryParse sees it.
            if (firstLine.Length <= 45 && IPAddress.TryParse(firstLine, out var plainIp))
            {
                ip = plainIp.ToString();
                location = string.Empty;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Запрос выходного IP+страны строго через локальный HTTP-прокси Xray (никогда не через bypass/direct).
        /// Приоритет: 1.1.1.1/cdn-cgi/trace → ipinfo.io → ipwho.is → простые endpoints.
        /// </summary>
        public async Task ResolveExitIpThroughTunnelAsync(int httpProxyPort, CancellationToken ct = default)
        {
            // Returns at once if another lookup is running. The caller gets no result and no log
            // line in that case.
            if (Interlocked.CompareExchange(ref _ipLookupInProgress, 1, 0) != 0)
                return;

            try
            {
                using var handler = new SocketsHttpHandler
                {
                    Proxy = new WebProxy($"http://127.0.0.1:{httpProxyPort}"),
                    UseProxy = true,
                    ConnectTimeout = TimeSpan.FromMilliseconds(4500)
                };
                using var client = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(6500) };
                client.DefaultRequestHeaders.UserAgent.ParseAdd("ZalveVik/2.12");

                string resolvedIp = string.Empty;
                string resolvedLoc = string.Empty;
                string? lastError = null;

                string[] endpoints =
                {
                    "https://1.1.1.1/cdn-cgi/trace",
                    "https://ipinfo.io/json",
                    "https://ipwho.is/?fields=success,ip,country_code,country,city,connection",
                    "https://api.ipify.org?format=json",
                    "https://api.myip.com",
                    "https://checkip.amazonaws.com",
                    "https://icanhazip.com",
                    "https://ifconfig.me/ip"
                };

                // The first endpoint whose reply parses wins, and its result is applied at once.
                // Failures only record the host and message for the log line.
                foreach (string url in endpoints)
                {
                    if (ct.IsCancellationRequested)
                        return;
                    try
                    {
                        string text = await client.GetStringAsync(url, ct);
                        if (TryParseExitIpPayload(text, out string parsedIp, out string parsedLoc))
                        {
                            resolvedIp = parsedIp;
                            resolvedLoc = parsedLoc;
                            ApplyResolvedExitIp(resolvedIp, resolvedLoc);
                            break;
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        lastError = new Uri(url).Host + ": " + ex.Message;
                    }
                }

                if (string.IsNullOrWhiteSpace(resolvedIp))
                {
                    long now = Environment.TickCount64;
                    if (now - _lastIpErrorLogTick64 > 25000)
                    {
                        _lastIpErrorLogTick64 = now;
                        Log($"[Watchdog] Не удалось определить выходной IP через прокси 127.0.0.1:{httpProxyPort} ({lastError ?? "нет ответа"}).");
                    }
                    return;
                }

                // A location of 3 characters or fewer, such as a bare "DE", or the placeholder
                // leads to two more queries that may return country, city and provider.
                if (string.IsNullOrWhiteSpace(resolvedLoc)
                    || resolvedLoc.Length <= 3
                    || resolvedLoc == "Активный VPN-туннель")
                {
                    string[] enrichEndpoints = { "https://ipinfo.io/json", "https://ipwho.is/?fields=success,ip,country_code,country,city,connection" };
                    foreach (string enrichUrl in enrichEndpoints)
                    {
                        if (ct.IsCancellationRequested)
                            return;
                        try
                        {
                            string txt = await client.GetStringAsync(enrichUrl, ct);
                            // A result is applied only if its location is longer than 3
                            // characters. The IP from this reply is applied as well and may differ
                            // from the first one.
                            if (TryParseExitIpPayload(txt, out string pIp, out string pLoc)
                                && !string.IsNullOrWhiteSpace(pLoc)
                                && pLoc.Length > 3)
                            {
                                ApplyResolvedExitIp(pIp, pLoc);
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            finally
            {
                // The flag is cleared in finally, so an exception or an early return cannot block
                // later lookups.
                Interlocked.Exchange(ref _ipLookupInProgress, 0);
            }
        }

        private void ApplyResolvedExitIp(string ip, string location)
        {
            if (string.IsNullOrWhiteSpace(ip))
                return;

            // An empty location becomes the tunnel placeholder, so the UI never shows a blank
            // value.
            string cleanLoc = string.IsNullOrWhiteSpace(location) ? "Активный VPN-туннель" : location;

            bool ipChanged = !string.Equals(_exitIp, ip, StringComparison.OrdinalIgnoreCase);
            // Counts as an improvement only when the new text differs and is longer. Example: "DE"
            // to "DE, Berlin" replaces it, while "DE, Berlin" to "DE" does not.
            bool locImproved = !string.Equals(_exitLocation, cleanLoc, StringComparison.Ordinal)
                && cleanLoc.Length > _exitLocation.Length;

            _exitIp = ip;
            // A changed IP always replaces the location. So does a current location that is blank
            // or still the "Определение…" placeholder.
            if (ipChanged || locImproved || string.IsNullOrWhiteSpace(_exitLocation)
                || _exitLocation.StartsWith("Определение", StringComparison.Ordinal))
            {
                _exitLocation = cleanLoc;
            }

            PublishSnapshot();
            // Logs only when the IP itself changes; location-only updates are published without a
            // log line.
            if (ipChanged)
                Log($"[Watchdog] Выходной IP в VPN получен: {_exitIp} ({_exitLocation})");
        }

        private async Task ExecuteAutoHealAsync(int failureStreak, CancellationToken ct)
        {
            // ── SEMAPHORE: только одна операция лечения одновременно ──
            if (!await _autoHealLock.WaitAsync(0, ct))
                return; // уже выполняется в другом таске — пропускаем

            try
            {
                // Incremented before the step runs, so a heal that later throws is still counted.
                int healNum = Interlocked.Increment(ref _autoHealCount);

                // Step 1 (streak==4): Flush sockets, keep Xray & DPB alive
                if (failureStreak == 4)
                {
                    _statusText = "Auto-Heal Step 1: сброс пула сокетов (TCP RST)...";
                    Log($"[Watchdog] Auto-Heal #{healNum} (Step 1): мягкий сброс пула сокетов DualPathBridge.");
                    // The streak is not reset here or in step 2, so failures keep counting toward
                    // the next step.
                    _bridge.ForceResetPool("Watchdog L7 Step 1");
                }
                // Step 2 (streak==6): Hot-restart Xray только (DPB pool живёт)
                else if (failureStreak == 6)
                {
                    _statusText = "Auto-Heal Step 2: горячий перезапуск Xray-core...";
                    Log($"[Watchdog] Auto-Heal #{healNum} (Step 2): горячий перезапуск Xray-core.");
                    await _onHotRestartCore();
                    // Restarts the grace window, so failures during the core's warm-up are not
                    // counted.
                    _startedTick64 = Environment.TickCount64;
                }
                // Step 3 (streak>=8): резервный релей и полный hot-restart
                else if (failureStreak >= 8)
                {
                    _statusText = "Auto-Heal Step 3: перебалансировка релея...";
                    Log($"[Watchdog] Auto-Heal #{healNum} (Step 3): перебалансировка каналов релея.");
                    _bridge.SwitchToBackupRelay();
                    await _onHotRestartCore();
                    // Only step 3 resets the streak to 0. The loop then starts again at step 1
                    // once the new grace window ends.
                    _consecutiveL7Failures = 0;
                    _startedTick64 = Environment.TickCount64;
                }
            }
            catch (Exception ex)
            {
                // Errors from the bridge or the restart callback are logged and not thrown, so the
                // L7 loop keeps running.
                Log($"[Watchdog] Ошибка Auto-Heal: {ex.Message}");
            }
            finally
            {
                _autoHealLock.Release();
            }
        }

        private void PublishSnapshot()
        {
            // Handlers run on whichever thread publishes: a loop task, a lookup task or the caller
            // of Start and Stop.
            OnSnapshotUpdated?.Invoke(GetSnapshot());
        }

        private void Log(string msg)
        {
            OnWatchdogLog?.Invoke(msg);
        }

        public void Stop()
        {
            try
            {
                // Cancel can throw if the source was disposed, so errors are ignored and the state
                // below is still reset.
                _cts?.Cancel();
            }
            catch
            {
            }

            // The token source is cancelled here but not replaced; the next Start creates a new
            // one.
            _isHealthy = false;
            _lastL7PingMs = 0;
            _exitIp = string.Empty;
            _exitLocation = "Не подключено";
            _statusText = "Остановлен";
            PublishSnapshot();
        }

        public void Dispose()
        {
            // Stop runs before the semaphore is disposed, so cancellation reaches the loops first.
            Stop();
            _autoHealLock.Dispose();
        }
    }
}
