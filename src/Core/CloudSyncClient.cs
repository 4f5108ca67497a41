/*
 * Keeps a local JSON cache of VLESS profiles, settings, the session token and the user in a state
 * file, and exchanges it with an HTTP gateway. The constructor loads the cache, and the import,
 * ping, sign-in, sync and sign-out paths write it back through SaveLocalState. Profiles enter the
 * list by three routes: user import through UpsertProfilesIntoState, server replies through
 * MergeProfilesIntoLocal, and load-time deduplication. Each route matches profiles by Id or by raw
 * URI. Sign-in either runs a browser flow that waits on a loopback listener or posts an e-mail to
 * the gateway, then calls SyncNowAsync, and all status text leaves through OnSyncLog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace ZalveVik.Core
{
    /// <summary>
    /// Синхронизация профилей и настроек с облачным шлюзом и вход через Google (OAuth loopback).
    /// </summary>
    public sealed class CloudSyncClient
    {
        /// <summary>
        /// The environment variable is read on every use, so changing it affects the next request.
        /// A non-empty value wins and has trailing slashes trimmed, so appending "/sync" or
        /// "/status" never yields a double slash.
        /// </summary>
        private static string GatewayBaseUrl => Environment.GetEnvironmentVariable("ZALVEVIK_GATEWAY_URL") is { Length: > 0 } url ? url.TrimEnd('/') : "https://gateway.vpncloud.example/api/v1/vpn";
        private readonly HttpClient _http;
        private readonly string _stateFilePath;

        /// <summary>
        /// LoadLocalState replaces this object wholesale. Every other member mutates the current
        /// instance in place and persists it through SaveLocalState.
        /// </summary>
        public LocalPersistentState State { get; private set; } = new LocalPersistentState();
        /// <summary>
        /// Set only after PingAllProfilesAsync finds at least one target, and cleared in a finally
        /// block so an exception cannot leave it stuck at true.
        /// </summary>
        public bool IsPinging { get; private set; }

        /// <summary>
        /// Receives each message from Log already prefixed with "[CloudSync]". When nobody
        /// subscribes, the messages are dropped.
        /// </summary>
        public event Action<string>? OnSyncLog;

        /// <summary>Путь к state.json.</summary>
        public static string GetStateFilePath()
        {
            string baseDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZalveVik");
            // Creating the folder here lets callers write the returned path without checking it
            // first. The call does nothing when the folder already exists.
            Directory.CreateDirectory(baseDir);
            return Path.Combine(baseDir, "state.json");
        }

        /// <summary>
        /// Сохранённый пользователем TUN-флаг. До миграции дефолта — всегда true.
        /// </summary>
        public static bool IsSavedTunModeEnabled(string? customStateFilePath = null)
        {
            try
            {
                // A blank custom path falls back to the default location, just as the constructor
                // does.
                string path = string.IsNullOrWhiteSpace(customStateFilePath)
                    ? GetStateFilePath()
                    : customStateFilePath!;
                // A missing file, missing settings, an unset TunDefaultV2129Applied flag or any
                // read or parse exception all answer true, matching the default LoadLocalState
                // applies. The stored EnableTunMode counts only once the flag is set.
                if (!File.Exists(path))
                    return true;
                // Any leading U+FEFF is trimmed so that a byte-order mark left in the text never
                // reaches the JSON parser.
                string json = File.ReadAllText(path, System.Text.Encoding.UTF8).TrimStart('\uFEFF');
                var st = JsonSerializer.Deserialize<LocalPersistentState>(json);
                if (st?.Settings == null)
                    return true;
                if (!st.Settings.TunDefaultV2129Applied)
                    return true;
                return st.Settings.EnableTunMode;
            }
            catch
            {
                return true;
            }
        }

        public CloudSyncClient(string? customStateFilePath = null)
        {
            // UseProxy=false makes requests ignore proxy settings. ConnectTimeout caps only the
            // TCP connect, while the client Timeout of 8 s below caps each whole request.
            var handler = new SocketsHttpHandler
            {
                UseProxy = false,
                ConnectTimeout = TimeSpan.FromSeconds(5)
            };

            _http = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(8)
            };
            // These headers go on every request this client sends, including auth, status and
            // sync.
            _http.DefaultRequestHeaders.TryAddWithoutValidation("Cookie", "beget=begetok");
            _http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "ZalveVik-Windows/2.12");
            _http.DefaultRequestHeaders.TryAddWithoutValidation("X-Client-Platform", "Windows-NET9");

            _stateFilePath = string.IsNullOrWhiteSpace(customStateFilePath) ? GetStateFilePath() : customStateFilePath;
            // Loading in the constructor means State is populated before any other member runs.
            LoadLocalState();
        }

        /// <summary>
        /// Загрузка или создание локального кэша конфигурации профилей и настроек.
        /// </summary>
        public void LoadLocalState()
        {
            try
            {
                if (File.Exists(_stateFilePath))
                {
                    string rawJson = File.ReadAllText(_stateFilePath, System.Text.Encoding.UTF8).TrimStart('\uFEFF');
                    var parsed = JsonSerializer.Deserialize<LocalPersistentState>(rawJson);
                    if (parsed != null)
                    {
                        // The parsed object replaces State. The null-coalescing lines then
                        // guarantee non-null collections and filter text, so later code can
                        // enumerate them without checks even if the file held nulls.
                        State = parsed;
                        State.Settings ??= new CloudSettingsDto();
                        State.Settings.CollapsedGroups ??= new List<string>();
                        State.Settings.ExcludedDomains ??= new List<string>();
                        State.Settings.ExcludedApps ??= new List<string>();
                        State.Settings.FilterCountryQuery ??= string.Empty;

                        // Дефолт: включён TUN, системный прокси выключен (применяется один раз).
                        if (!State.Settings.TunDefaultV2129Applied)
                        {
                            // One-time migration: TUN is forced on and the system proxy off, then
                            // the flag is set and saved at once, so a user's later choice is never
                            // overwritten on the next load.
                            State.Settings.EnableTunMode = true;
                            State.Settings.EnableSystemProxy = false;
                            State.Settings.TunDefaultV2129Applied = true;
                            SaveLocalState();
                        }

                        // Runs after the migration and may save a second time if duplicates were
                        // found.
                        DeduplicateProfilesInState();
                    }
                }
                else
                {
                    // With no file, the defaults are set in memory only. Nothing is written to
                    // disk until some later call saves.
                    State.Settings.EnableTunMode = true;
                    State.Settings.EnableSystemProxy = false;
                    State.Settings.DualPathEnabled = false;
                    State.Settings.TunDefaultV2129Applied = true;
                }
            }
            catch
            {
                // Any exception, such as an unreadable file or invalid JSON, discards whatever was
                // partly applied and starts fresh with the same defaults as a missing file. The
                // bad file stays on disk until the next save replaces it.
                State = new LocalPersistentState();
                State.Settings.EnableTunMode = true;
                State.Settings.EnableSystemProxy = false;
                State.Settings.DualPathEnabled = false;
                State.Settings.TunDefaultV2129Applied = true;
            }

            // Repairs the selection. An empty list clears it, and a blank or dangling id moves it
            // to the first profile. Example: profiles [A, B] with SelectedProfileId "X" becomes
            // A.Id.
            if (State.Profiles.Count == 0)
            {
                State.SelectedProfileId = string.Empty;
            }
            else if (string.IsNullOrWhiteSpace(State.SelectedProfileId)
                     || !State.Profiles.Any(p => p.Id == State.SelectedProfileId))
            {
                State.SelectedProfileId = State.Profiles[0].Id;
            }
        }

        /// <summary>
        /// Проверка и очистка дубликатов профилей в локальном состоянии при загрузке.
        /// </summary>
        private void DeduplicateProfilesInState()
        {
            if (State.Profiles == null || State.Profiles.Count == 0) return;

            bool anyRemoved = false;
            var uniqueProfiles = new List<VlessProfile>(State.Profiles.Count);
            // Keys compare case-insensitively. Each key is the profile's RawUri, or the URI
            // rebuilt by VlessUriParser.ToUri when RawUri is blank.
            var seenKeys = new Dictionary<string, VlessProfile>(StringComparer.OrdinalIgnoreCase);
            string selectedId = State.SelectedProfileId ?? string.Empty;

            foreach (VlessProfile profile in State.Profiles)
            {
                string key = !string.IsNullOrWhiteSpace(profile.RawUri)
                    ? profile.RawUri
                    : VlessUriParser.ToUri(profile);

                // The first occurrence of a key wins, and the surviving profiles keep their
                // original order.
                if (!seenKeys.TryGetValue(key, out VlessProfile? existing))
                {
                    seenKeys[key] = profile;
                    uniqueProfiles.Add(profile);
                }
                else
                {
                    // Сохраняем отметку выбора за существующим профилем
                    if (profile.Id == selectedId)
                    {
                        // If the dropped duplicate was the selected one, the selection moves to
                        // the kept copy. Example: A and B share a URI and B is selected, so
                        // selectedId becomes A.Id.
                        selectedId = existing.Id;
                    }
                    anyRemoved = true;
                }
            }

            // The list is rewritten and saved only when something was removed, so a clean load
            // causes no disk write.
            if (anyRemoved)
            {
                State.Profiles = uniqueProfiles;
                State.SelectedProfileId = selectedId;
                SaveLocalState();
            }
        }

        /// <summary>
        /// Сохранение локального кэша на диск.
        /// </summary>
        public void SaveLocalState()
        {
            try
            {
                // UpdatedAt is stamped before serialization so the saved file carries the time of
                // this save.
                State.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Writing to a ".tmp" sibling and then moving it over the target with overwrite
                // replaces the state file in one step. A failed write leaves the previous file
                // intact.
                string tempPath = _stateFilePath + ".tmp";
                string json = JsonSerializer.Serialize(State, new JsonSerializerOptions
                {
                    WriteIndented = true
                });
                File.WriteAllText(tempPath, json, System.Text.Encoding.UTF8);
                File.Move(tempPath, _stateFilePath, true);
            }
            catch (Exception ex)
            {
                // Failures are logged rather than thrown, and the in-memory State is left as it
                // was.
                Log($"Ошибка сохранения локального кэша: {ex.Message}");
            }
        }

        /// <summary>
        /// Параллельная проверка пинга (время TCP-подключения) к серверам профилей.
        /// - SemaphoreSlim(8): не больше 8 одновременных подключений.
        /// - Две попытки: таймаут 2000 ms на первой, 1400 ms на второй.
        /// - DNS: Dns.GetHostAddressesAsync(host), IPv4 в приоритете.
        /// - NoDelay=true на сокете.
        /// Возвращает число серверов, ответивших успешно.
        /// </summary>
        public async Task<int> PingAllProfilesAsync(string? targetGroup = null)
        {
            // ToList takes a snapshot of the list, but the profile objects are shared, so the
            // probes update the real profiles in place.
            var targets = State.Profiles.ToList();
            if (!string.IsNullOrWhiteSpace(targetGroup))
            {
                // The group filter ignores case. When no profile matches, the method returns 0
                // before IsPinging is ever set.
                targets = targets.Where(p => string.Equals(p.Group, targetGroup, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            if (targets.Count == 0)
            {
                return 0;
            }

            IsPinging = true;
            try
            {
                // The adapter address is looked up once per run and shared by all probes.
                IPAddress? physicalBindIp = DetectPhysicalAdapterIpv4();

                // Every profile probed in this run gets the same LastPingAt, taken before any
                // probe starts.
                long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                var tasks = targets
                    .Select(async profile =>
                    {
                        // The semaphore admits at most 8 probes at once, and the rest wait their
                        // turn.
                        await _pingSemaphore.WaitAsync().ConfigureAwait(false);
                        try
                        {
                            int latency = await MeasureProfileTcpPingMsAsync(profile.Address, profile.Port, physicalBindIp).ConfigureAwait(false);
                            // A failed probe stores -2, which is how callers tell a dead server
                            // from an untested one.
                            profile.PingMs = latency;
                            profile.LastPingAt = nowMs;
                            return latency;
                        }
                        finally
                        {
                            _pingSemaphore.Release();
                        }
                    })
                    .ToArray();

                var results = await Task.WhenAll(tasks).ConfigureAwait(false);
                SaveLocalState();
                // Successes are always at least 1 and failures are -2, so counting positive values
                // counts live servers.
                int successCount = results.Count(r => r > 0);
                Log($"Проверка пинга завершена: живых серверов {successCount} из {targets.Count}.");
                return successCount;
            }
            finally
            {
                IsPinging = false;
            }
        }

        /// <summary>Семафор для контролируемого параллелизма пинг-разведки.</summary>
        private readonly SemaphoreSlim _pingSemaphore = new SemaphoreSlim(8, 8);

        /// <summary>
        /// IPv4-адрес основного физического адаптера или null, если его не удалось определить.
        /// </summary>
        private static IPAddress? DetectPhysicalAdapterIpv4()
        {
            // Uses the second tuple element from XrayProcessManager as the address text. A blank
            // or unparsable value yields null, and the probes then connect without binding.
            string address = XrayProcessManager.GetPrimaryPhysicalInterface().Item2;
            if (string.IsNullOrWhiteSpace(address) || !IPAddress.TryParse(address, out IPAddress? parsedAddr))
            {
                return null;
            }
            return parsedAddr;
        }

        /// <summary>
        /// Время TCP-подключения с двумя попытками. Возвращает ms или -2 при неудаче.
        /// </summary>
        private static async Task<int> MeasureProfileTcpPingMsAsync(string host, int port, IPAddress? physicalBindIp)
        {
            // A blank host or a non-positive port returns -2 without trying to connect.
            if (string.IsNullOrWhiteSpace(host) || port <= 0)
            {
                return -2;
            }

            // int.MaxValue marks that no attempt has succeeded yet.
            int bestMs = int.MaxValue;

            for (int attempt = 0; attempt < 2; attempt++)
            {
                // The first attempt allows 2000 ms and the second 1400 ms. Each budget applies
                // separately to the DNS lookup and to the connect.
                int timeoutMs = attempt == 0 ? 2000 : 1400;
                try
                {
                    IPAddress? resolved = null;
                    // A literal IP skips DNS. A lookup that runs out of time throws, the exception
                    // is caught below, and the loop moves to the next attempt.
                    if (!IPAddress.TryParse(host, out resolved))
                    {
                        using var dnsCts = new CancellationTokenSource(timeoutMs);
                        var dnsAddresses = await Dns.GetHostAddressesAsync(host, dnsCts.Token).ConfigureAwait(false);
                        // Предпочитаем IPv4
                        resolved = dnsAddresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? dnsAddresses.FirstOrDefault();
                    }

                    // A lookup that returned no addresses moves on to the next attempt without
                    // measuring anything.
                    if (resolved == null) continue;

                    using var sock = new Socket(resolved.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                    sock.NoDelay = true;
                    // Binding applies only to IPv4 targets, because the bind address is IPv4, and
                    // gives the probe the physical adapter's address as its source. If binding
                    // fails, the connect proceeds unbound.
                    if (physicalBindIp != null && resolved.AddressFamily == AddressFamily.InterNetwork)
                    {
                        try
                        {
                            sock.Bind(new IPEndPoint(physicalBindIp, 0));
                        }
                        catch { }
                    }

                    using var cts = new CancellationTokenSource(timeoutMs);
                    // The stopwatch covers only the TCP connect, not the DNS lookup.
                    var sw = Stopwatch.StartNew();
                    await sock.ConnectAsync(new IPEndPoint(resolved, port), cts.Token).ConfigureAwait(false);
                    sw.Stop();

                    // Clamped to at least 1 so that a sub-millisecond connect still counts as a
                    // success in PingAllProfilesAsync. Example: an elapsed time of 0 becomes 1.
                    int latency = Math.Max(1, (int)sw.ElapsedMilliseconds);
                    if (latency < bestMs)
                    {
                        bestMs = latency;
                    }
                    // The loop stops after the first success, so the second attempt runs only
                    // after the first has failed.
                    break; // успех - выходим из attempts
                }
                catch
                {
                    // Если первая попытка не сработала, пробуем вторую с коротким timeout.
                    // Если обе не сработали - помечаем как "Bad/Red" через -2.
                    if (bestMs != int.MaxValue)
                    {
                        return bestMs;
                    }
                }
            }

            // Example: the first attempt times out at 2000 ms and the second connects in 37 ms, so
            // the method returns 37. If both attempts fail, it returns -2.
            return bestMs != int.MaxValue ? bestMs : -2;
        }

        /// <summary>
        /// Парсинг и безопасное добавление профилей с избежанием дублирований.
        /// </summary>
        public async Task<ProfileImportOutcome> ImportFromInputOrUrlAsync(
            string rawInput,
            int? activeHttpProxyPort = null,
            string? customGroup = null,
            string? customName = null)
        {
            // Null input is treated as empty and the rest is trimmed, so whitespace alone gives
            // the empty-input outcome.
            string input = (rawInput ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(input))
            {
                return new ProfileImportOutcome(0, 0, string.Empty, null, "Пустая строка импорта.");
            }

            // Если ввод — HTTP-ссылка на подписку (или содержит её) и ссылок vless:// не найдено,
            // загружаем и разбираем подписку.
            bool looksLikeHttpSubscription = VlessUriParser.IsHttpSubscriptionUrl(input);

            // Direct links are parsed first, using the custom group and name and an empty
            // subscription URL.
            var parsedProfiles = VlessUriParser.ParseManyFromAnyText(input, customGroup, customName, string.Empty);

            // The subscription is fetched only when the input looks like a subscription URL and
            // held no direct links. If links were found, they win even when a URL is also present.
            if (looksLikeHttpSubscription && parsedProfiles.Count == 0)
            {
                // Takes the first line that is itself a subscription URL, and falls back to the
                // whole input when no single line qualifies.
                string? urlToFetch = input.Split('\n', '\r')
                                           .Select(l => l.Trim())
                                           .FirstOrDefault(l => VlessUriParser.IsHttpSubscriptionUrl(l))
                                           ?? input;

                // activeHttpProxyPort is passed straight through to the fetch.
                var fetched = await VlessUriParser.FetchRemoteSubscriptionWithMetaAsync(urlToFetch, activeHttpProxyPort);
                if (fetched != null && !string.IsNullOrEmpty(fetched.Value.Content))
                {
                    // The group name comes from ResolveSubscriptionGroupName, given the URL, the
                    // base64 profile title from the response, and customGroup or else customName.
                    string effectiveGroup = VlessUriParser.ResolveSubscriptionGroupName(
                        urlToFetch,
                        fetched.Value.ProfileTitleBase64,
                        customGroup ?? customName);

                    // The subscription URL is passed as the last argument and the name is null, so
                    // profiles keep the names found in the fetched content.
                    var subProfiles = VlessUriParser.ParseManyFromAnyText(
                        fetched.Value.Content,
                        effectiveGroup,
                        null,
                        urlToFetch);

                    if (subProfiles.Count > 0)
                    {
                        int addedCount = UpsertProfilesIntoState(subProfiles);
                        SaveLocalState();
                        // Prefers the first profile with a routable host and a positive port, and
                        // otherwise takes the first profile at all.
                        VlessProfile? first = subProfiles.FirstOrDefault(p => VlessUriParser.IsRoutableServerHost(p.Address) && p.Port > 0)
                                              ?? subProfiles.FirstOrDefault();
                        string msg = $"Подписка «{effectiveGroup}»: импортировано {subProfiles.Count} серверов (новых: {addedCount}).";
                        Log(msg);
                        return new ProfileImportOutcome(addedCount, subProfiles.Count, effectiveGroup, first, msg);
                    }
                }
                // Reached when the fetch returned nothing or empty content, or when the content
                // held no profiles. Zero counts and a null profile tell the caller nothing
                // changed.
                return new ProfileImportOutcome(0, 0, string.Empty, null, "Не удалось загрузить или распознать подписку по https:// ссылке.");
            }

            if (parsedProfiles.Count > 0)
            {
                int addedCount = UpsertProfilesIntoState(parsedProfiles);
                SaveLocalState();
                VlessProfile? first = parsedProfiles
                    .FirstOrDefault(p => VlessUriParser.IsRoutableServerHost(p.Address) && p.Port > 0)
                                    ?? parsedProfiles.FirstOrDefault();
                // The reported group is that of the first parsed profile, even if later profiles
                // carry different groups.
                string groupName = parsedProfiles.First().Group;
                string msg = $"Импортировано VLESS профилей: {parsedProfiles.Count} (новых: {addedCount}).";
                Log(msg);
                return new ProfileImportOutcome(addedCount, parsedProfiles.Count, groupName, first, msg);
            }

            return new ProfileImportOutcome(0, 0, string.Empty, null, "Не найдено корректных ссылок vless:// или https://.");
        }

        /// <summary>
        /// Вспомогательный метод — вносит распознанные профили в локальное состояние без дублирований.
        /// </summary>
        public int UpsertProfilesIntoState(IEnumerable<VlessProfile> parsedProfiles)
        {
            int addedCount = 0;
            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            foreach (var profile in parsedProfiles)
            {
                // A profile matches an existing one with the same Id or a RawUri equal ignoring
                // case. Profiles added earlier in this same loop are matched too, so a duplicate
                // within one batch is counted only once.
                var existing = State.Profiles.FirstOrDefault(p =>
                    p.Id == profile.Id ||
                    string.Equals(p.RawUri, profile.RawUri, StringComparison.OrdinalIgnoreCase));

                if (existing == null)
                {
                    // New profiles get the batch timestamp and are appended at the end of the
                    // list.
                    profile.UpdatedAt = now;
                    State.Profiles.Add(profile);
                    addedCount++;
                }
                else
                {
                    // An existing profile keeps its Id and ping data. Its name is always
                    // overwritten, its group only when it isn't a default profile and the new
                    // group is non-blank, and its subscription URL only when the new one is
                    // non-blank.
                    existing.Name = profile.Name;
                    if (!existing.IsDefault && !string.IsNullOrWhiteSpace(profile.Group))
                    {
                        existing.Group = profile.Group;
                    }
                    if (!string.IsNullOrWhiteSpace(profile.SubscriptionUrl))
                    {
                        existing.SubscriptionUrl = profile.SubscriptionUrl;
                    }
                    existing.UpdatedAt = now;
                }
            }
            // Only new profiles are counted. Example: 5 parsed profiles with 2 matches returns 3.
            return addedCount;
        }

        /// <summary>
        /// Вход через Google: без e-mail — браузерный OAuth с loopback-callback, с e-mail — вход
        /// на сервере, при его недоступности — локальная сессия.
        /// </summary>
        public async Task<bool> SignInWithGoogleAsync(string? manualEmail = null, CancellationToken ct = default)
        {
            string email = (manualEmail ?? string.Empty).Trim();

            // With no e-mail, the browser flow runs and its result is returned as is.
            if (string.IsNullOrWhiteSpace(email))
            {
                // Без e-mail вход только через браузер: адрес не подставляется из имени пользователя ОС
                return await TryBrowserGoogleSignInAsync(ct);
            }

            if (!email.Contains('@'))
            {
                email += "@gmail.com";
            }

            // The display name is the part before the first '@'.
            string displayName = email.Split('@')[0];

            try
            {
                // googleSub is "win_" followed by the uppercase hex of the lowercased e-mail's
                // UTF-8 bytes. Example: "a@b" gives "win_614062".
                var payload = new
                {
                    email = email,
                    name = displayName,
                    googleSub = "win_" + Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(email.ToLowerInvariant())),
                    device = Environment.MachineName
                };

                using var request = new HttpRequestMessage(HttpMethod.Post, GatewayBaseUrl + "/auth/google")
                {
                    Content = new StringContent(JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json")
                };

                using var response = await _http.SendAsync(request, ct);
                if (response.IsSuccessStatusCode)
                {
                    string respRaw = await response.Content.ReadAsStringAsync(ct);
                    var parsed = JsonSerializer.Deserialize<CloudSyncResponseDto>(respRaw);
                    // The stored token is replaced only by a non-blank token. When the reply has
                    // no user, one is built from the e-mail.
                    if (parsed != null && parsed.Ok)
                    {
                        if (!string.IsNullOrWhiteSpace(parsed.Token))
                        {
                            State.Token = parsed.Token;
                        }
                        State.User = parsed.User ?? new CloudUserDto { UserId = "usr_" + displayName, Email = email, DisplayName = displayName };
                        if (parsed.Profiles != null && parsed.Profiles.Count > 0)
                        {
                            // Server profiles are merged before the save, so they reach disk in
                            // the same write.
                            MergeProfilesIntoLocal(parsed.Profiles);
                        }
                        SaveLocalState();
                        Log($"Выполнен вход через Google ({State.User.Email}) на gateway.vpncloud.example.");
                        // SyncNowAsync's result is ignored, so sign-in reports success even when
                        // that sync fails.
                        await SyncNowAsync(ct);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                // Network errors, timeouts, invalid JSON and cancellation of ct all land here. A
                // non-success status or Ok=false skips this log and falls through without a
                // message.
                Log($"Сервер авторизации временно недоступен ({ex.Message}) — активирован локальный профиль Google ({email}).");
            }

            // Локальная сессия без подтверждения сервером
            State.Token = $"ilvpn_local_{Guid.NewGuid():N}";
            State.User = new CloudUserDto
            {
                UserId = "usr_" + displayName,
                Email = email,
                DisplayName = displayName
            };
            SaveLocalState();
            return true;
        }

        /// <summary>
        /// Вход через Google в системном браузере.
        /// Поток OAuth:
        /// 1. Проверяется доступность шлюза (/status); при ошибке вход не начинается.
        /// 2. В браузере открывается /auth/google/start с redirect_uri на loopback и случайным state.
        /// 3. После успешного Google-входа редирект на http://127.0.0.1:{port}/callback?... → этот метод
        ///    парсит query-параметры и сохраняет сессию, если state совпал.
        /// </summary>
        private async Task<bool> TryBrowserGoogleSignInAsync(CancellationToken ct)
        {
            TcpListener? listener = null;
            try
            {
                // Port 0 lets the OS choose a free loopback port, which is read back after Start.
                listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;

                string callbackUrl = $"http://127.0.0.1:{port}/callback";
                // The callback URL is percent-escaped so it can travel as a single query value.
                string redirectUri = Uri.EscapeDataString(callbackUrl);
                // state возвращается шлюзом в callback: запрос без него не принимается
                string state = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
                // The state is 32 hex characters from 16 random bytes and is sent unescaped, since
                // hex needs no escaping.
                string desktopUrl =
                    $"{GatewayBaseUrl}/auth/google/start?redirect_uri={redirectUri}&device={Uri.EscapeDataString(Environment.MachineName)}&state={state}";

                // If the gateway does not answer /status with success, the method returns false
                // before any browser opens. The finally block still stops the listener.
                using var probeReq = new HttpRequestMessage(HttpMethod.Get, GatewayBaseUrl + "/status");
                using var probeResp = await _http.SendAsync(probeReq, ct);
                if (!probeResp.IsSuccessStatusCode)
                {
                    return false;
                }

                // UseShellExecute hands the URL to the system's default handler, which opens it in
                // the browser.
                Process.Start(new ProcessStartInfo
                {
                    FileName = desktopUrl,
                    UseShellExecute = true
                });
                Log("Открыто окно входа Google в браузере (ожидание подтверждения)...");

                // Ждём обратного вызова до 45 секунд
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The 45 s limit, linked to ct, covers accepting the connection, reading it and
                // writing the reply.
                cts.CancelAfter(TimeSpan.FromSeconds(45));

                // Only one connection is accepted, and whatever arrives first is treated as the
                // callback.
                var client = await listener.AcceptTcpClientAsync(cts.Token);
                using (client)
                {
                    using var stream = client.GetStream();
                    var buffer = new byte[4096];
                    // A single read of up to 4096 bytes is taken, so the request line must arrive
                    // in that first chunk.
                    int bytesRead = await stream.ReadAsync(buffer, cts.Token);
                    string request = System.Text.Encoding.UTF8.GetString(buffer, 0, bytesRead);
                    // Example: the line "GET /callback?token=t&state=s HTTP/1.1" gives the target
                    // "/callback?token=t&state=s". A missing target defaults to "/".
                    string statusLine = request.Split('\r', '\n').FirstOrDefault() ?? string.Empty;
                    string requestTarget = statusLine.Split(' ').Skip(1).FirstOrDefault() ?? "/";
                    // The target is rebuilt into an absolute URI only so that its Query part can
                    // be parsed.
                    var uri = new Uri("http://127.0.0.1:" + port + requestTarget);
                    var query = System.Web.HttpUtility.ParseQueryString(uri.Query);

                    string? token = query["token"];
                    string? email = query["email"];
                    string? name = query["name"];

                    // Выводим успешный HTML и закрываем экран, чтобы не висел
                    string responseHtml = "<html><head><meta charset='utf-8'><title>ZaldaTec VPN</title></head>" +
                        "<body style='background:#0B0F17;color:#F1F5F9;font-family:Segoe UI,sans-serif;text-align:center;padding-top:80px;'>" +
                        "<h2 style='color:#10B981;'>Авторизация ZaldaTec VPN успешно выполнена!</h2>" +
                        "<p>Вы можете закрыть эту вкладку и вернуться в приложение ZaldaTec VPN.</p>" +
                        "<script>setTimeout(()=>window.close(),1500);</script>" +
                        "</body></html>";
                    // The same success page is sent before the state check, so the browser shows
                    // it even when the callback is rejected.
                    byte[] bodyBytes = System.Text.Encoding.UTF8.GetBytes(responseHtml);
                    // Content-Length counts the UTF-8 bytes of the body, which exceeds its
                    // character count because the Cyrillic text is multibyte.
                    string headers = $"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {bodyBytes.Length}\r\nConnection: close\r\n\r\n";
                    byte[] headerBytes = System.Text.Encoding.UTF8.GetBytes(headers);
                    await stream.WriteAsync(headerBytes, cts.Token);
                    await stream.WriteAsync(bodyBytes, cts.Token);

                    // The state must match exactly, and either a token or an e-mail must be
                    // present. Any other callback returns false.
                    if (query["state"] == state && (!string.IsNullOrWhiteSpace(token) || !string.IsNullOrWhiteSpace(email)))
                    {
                        // A missing token gets a generated id and a missing e-mail gets a fixed
                        // placeholder. UserId joins the e-mail as received, so a null e-mail gives
                        // "usr_".
                        State.Token = token ?? $"ilvpn_{Guid.NewGuid():N}";
                        State.User = new CloudUserDto
                        {
                            UserId = "usr_" + email,
                            Email = email ?? "user@gmail.com",
                            DisplayName = string.IsNullOrWhiteSpace(name) ? (email?.Split('@')[0] ?? "ZaldaTec User") : name
                        };
                        SaveLocalState();
                        // As in the e-mail path, the sync result does not change the return value.
                        await SyncNowAsync(ct);
                        return true;
                    }
                }
            }
            catch
            {
                // Таймаут, отмена или ошибка сокета
            }
            finally
            {
                // The listener stops on every path, and any error from Stop is ignored.
                try { listener?.Stop(); } catch { }
            }
            return false;
        }

        /// <summary>
        /// Выполнение синхронизации профилей и настроек с облачным шлюзом.
        /// </summary>
        public async Task<bool> SyncNowAsync(CancellationToken ct = default)
        {
            // The save comes first so that local changes reach disk even if the network call
            // fails.
            SaveLocalState();
            try
            {
                foreach (var p in State.Profiles)
                {
                    // Blank RawUri values are filled from the profile fields, because the server
                    // round trip and MergeProfilesIntoLocal rely on RawUri.
                    if (string.IsNullOrWhiteSpace(p.RawUri))
                    {
                        p.RawUri = VlessUriParser.ToUri(p);
                    }
                }

                // The full profile list and settings are sent every time. proxyMode is always
                // false.
                var payload = new
                {
                    device = Environment.MachineName,
                    clientUpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    proxyMode = false,
                    profiles = State.Profiles,
                    settings = State.Settings
                };

                using var req = new HttpRequestMessage(HttpMethod.Post, GatewayBaseUrl + "/sync")
                {
                    Content = new StringContent(
                        JsonSerializer.Serialize(payload),
                        System.Text.Encoding.UTF8,
                        "application/json")
                };

                // The bearer header is added only when a token exists, so a signed-out client
                // syncs anonymously.
                if (!string.IsNullOrWhiteSpace(State.Token))
                {
                    req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + State.Token);
                }

                using var resp = await _http.SendAsync(req, ct);
                // A non-success status is logged and returns false, and the local cache stays as
                // it was.
                if (!resp.IsSuccessStatusCode)
                {
                    Log($"Облачная синхронизация: сервер вернул HTTP {(int)resp.StatusCode} (профили сохранены локально).");
                    return false;
                }

                string respRaw = await resp.Content.ReadAsStringAsync(ct);
                var parsed = JsonSerializer.Deserialize<CloudSyncResponseDto>(respRaw);
                // An Ok=false reply falls through to return false without any log.
                if (parsed != null && parsed.Ok)
                {
                    // Only the user is updated from the reply. The token is never changed by a
                    // sync.
                    if (parsed.User != null)
                    {
                        State.User = parsed.User;
                    }

                    if (parsed.Profiles != null && parsed.Profiles.Count > 0)
                    {
                        MergeProfilesIntoLocal(parsed.Profiles);
                    }

                    SaveLocalState();
                    Log($"Синхронизация с gateway.vpncloud.example завершена: профилей в облаке = {State.Profiles.Count}.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Network errors, timeouts, bad JSON and cancellation are all logged here as the
                // cloud being unavailable.
                Log($"Облако gateway.vpncloud.example недоступно ({ex.Message}) — используется локальный кэш ({State.Profiles.Count} профилей).");
            }
            return false;
        }

        private void MergeProfilesIntoLocal(List<VlessProfile> remoteProfiles)
        {
            foreach (var profile in remoteProfiles)
            {
                // Remote entries without a RawUri are skipped, because each profile is rebuilt by
                // parsing that URI.
                if (string.IsNullOrWhiteSpace(profile.RawUri))
                    continue;

                VlessProfile parsed;
                try
                {
                    // Id, group and subscription URL come from the remote entry when non-blank,
                    // IsDefault always comes from it, and UpdatedAt does when positive. Everything
                    // else comes from the parsed URI.
                    parsed = VlessUriParser.Parse(profile.RawUri, profile.Name);
                    parsed.Id = !string.IsNullOrWhiteSpace(profile.Id) ? profile.Id : parsed.Id;
                    parsed.Group = !string.IsNullOrWhiteSpace(profile.Group) ? profile.Group : parsed.Group;
                    parsed.SubscriptionUrl = !string.IsNullOrWhiteSpace(profile.SubscriptionUrl)
                        ? profile.SubscriptionUrl
                        : parsed.SubscriptionUrl;
                    parsed.IsDefault = profile.IsDefault;
                    parsed.UpdatedAt = profile.UpdatedAt > 0 ? profile.UpdatedAt : parsed.UpdatedAt;
                }
                catch
                {
                    // A URI that fails to parse is skipped silently, and the rest of the list is
                    // still merged.
                    continue;
                }

                // Matching uses the same Id-or-RawUri rule as UpsertProfilesIntoState.
                var existing = State.Profiles.FirstOrDefault(p =>
                    p.Id == parsed.Id || string.Equals(p.RawUri, parsed.RawUri, StringComparison.OrdinalIgnoreCase));

                if (existing == null)
                {
                    State.Profiles.Add(parsed);
                }
                else if (parsed.UpdatedAt > existing.UpdatedAt)
                {
                    // A profile is replaced only when the remote copy is strictly newer, and it
                    // keeps the local ping results. Example: local UpdatedAt 1000 and remote 1200
                    // means replace, while equal values keep the local copy.
                    parsed.PingMs = existing.PingMs;
                    parsed.LastPingAt = existing.LastPingAt;
                    // The replacement goes into the same index, so list order and the selection
                    // stay valid.
                    int idx = State.Profiles.IndexOf(existing);
                    State.Profiles[idx] = parsed;
                }
            }
        }

        /// <summary>
        /// Выход из облачной сессии.
        /// </summary>
        public void SignOut()
        {
            // Only the token and user are cleared. Profiles and settings remain in the local
            // cache.
            State.Token = string.Empty;
            State.User = null;
            SaveLocalState();
            Log("Выход из Google-аккаунта выполнен.");
        }

        private void Log(string msg)
        {
            // Messages are prefixed here, so every subscriber sees the "[CloudSync]" tag.
            OnSyncLog?.Invoke($"[CloudSync] {msg}");
        }
    }
}
