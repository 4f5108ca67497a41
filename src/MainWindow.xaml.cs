/*
 * Runs the main window of a Windows VPN client and ties the UI to five services: a local relay
 * bridge (_bridge), a core process manager (_xray), a persisted state store (_cloud), a watchdog
 * and a tray icon. Handlers edit _cloud.State and save it. While connected, they apply changes
 * through OnWatchdogHotRestartCoreAsync, which merges overlapping restart requests into one extra
 * pass. A 500 ms DispatcherTimer watches signal files and the core process, samples throughput for
 * the sparkline and refreshes the adapter cards. Log lines from any thread are queued and flushed
 * in batches on the dispatcher, and two flags stop programmatic control changes from re-entering
 * handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZalveVik.Core;

namespace ZalveVik;

public partial class MainWindow : Window
{
    /// <summary>
    /// Length of each throughput history queue, and so the number of sparkline points. At the 500
    /// ms timer interval set in the constructor, 60 samples span 30 seconds of traffic.
    /// </summary>
    private const int SparklineMaxPoints = 60;

    /// <summary>
    /// Local relay that the core dials on ListenPort. It supplies the byte counters, adapter
    /// snapshots and relay endpoint shown in the UI.
    /// </summary>
    private readonly DualPathBridge _bridge = new();
    /// <summary>
    /// Core process manager. The timer polls its IsRunning, and its IsTunActive drives the admin
    /// badge and the bridge's TUN route flag. Its SocksPort and HttpPort are shown in the UI and
    /// handed to the watchdog.
    /// </summary>
    private readonly XrayProcessManager _xray = new();
    /// <summary>
    /// Holds the persisted State: profiles, selected id, settings and user. Every handler that
    /// changes a setting edits State in place and then calls SaveLocalState.
    /// </summary>
    private readonly CloudSyncClient _cloud = new();
    /// <summary>
    /// Assigned in the constructor because it needs _bridge and an instance method as its restart
    /// callback, and field initializers cannot reference instance members.
    /// </summary>
    private readonly TunnelWatchdog _watchdog;
    /// <summary>
    /// Also built in the constructor, since its callbacks use this window and its instance methods.
    /// </summary>
    private readonly SystemTrayManager _tray;
    /// <summary>
    /// Raises TelemetryTimer_Tick on the UI thread every 500 ms. ShutdownAllServices stops it
    /// before disposing anything else.
    /// </summary>
    private readonly DispatcherTimer _telemetryTimer;
    /// <summary>
    /// UI-side list filled from _cloud.State.Profiles. A removal must be done on both lists, as
    /// BtnDeleteProfile_Click and DeleteSubscriptionGroup do, or the next rebuild from state brings
    /// the entry back.
    /// </summary>
    private readonly ObservableCollection<VlessProfile> _profiles = new();
    /// <summary>
    /// Download rate samples in Mbit/s, oldest first. The queue is pre-filled with
    /// SparklineMaxPoints zeros and trimmed back to that length after every enqueue, so the chart
    /// always spans a full window.
    /// </summary>
    private readonly Queue<double> _downloadHistoryMbps = new();
    /// <summary>
    /// Upload counterpart of _downloadHistoryMbps, kept at the same length so both lines share one
    /// x scale.
    /// </summary>
    private readonly Queue<double> _uploadHistoryMbps = new();
    /// <summary>
    /// Log lines waiting to reach the console. It is concurrent because AppendLogSafe is fed by
    /// bridge, core, watchdog and cloud events as well as UI code. AppendLogSafe caps it at 256
    /// entries by dropping the oldest.
    /// </summary>
    private readonly ConcurrentQueue<string> _pendingUiLogs = new();
    /// <summary>
    /// Holds 0 or 1 and is changed only through Interlocked. A value of 1 means a
    /// FlushPendingUiLogs call is already queued on the dispatcher, so further lines only join the
    /// queue.
    /// </summary>
    private int _uiLogFlushScheduled;

    /// <summary>
    /// True from the end of a successful StartVpnSessionAsync until StopVpnSession. Most handlers
    /// apply changes live only while it is set.
    /// </summary>
    private bool _isConnected;
    /// <summary>
    /// False while the constructor pushes saved settings into the controls, so the Checked and
    /// Changed handlers ignore those programmatic changes. StartVpnSessionAsync also clears it
    /// briefly for the same reason.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Set while RunBackgroundPingAsync runs. A second ping request made during that time returns
    /// at once and is not queued.
    /// </summary>
    private bool _isPinging;
    /// <summary>
    /// Set around code that assigns LstProfiles.SelectedItem itself, so
    /// LstProfiles_SelectionChanged does not activate the profile a second time.
    /// </summary>
    private bool _suppressSelectionChanged;
    /// <summary>
    /// Guard for OnWatchdogHotRestartCoreAsync. While it is true, new restart requests only set
    /// _pendingHotRestart, and the timer skips its dead-process check.
    /// </summary>
    private bool _isRestartingCore;
    /// <summary>
    /// Request raised during a running hot restart. The restart loop makes one more pass while it
    /// is set, so any number of requests during one pass collapse into a single extra pass.
    /// </summary>
    private bool _pendingHotRestart;
    /// <summary>
    /// Lets the Closing handler through; without it, closing the window only hides it to the tray.
    /// </summary>
    private bool _isExplicitExit;
    /// <summary>
    /// Counts consecutive timer ticks on which the core was found not running. Reaching 2, about a
    /// second at 500 ms, triggers a hot restart, and any tick that finds the core alive resets the
    /// count.
    /// </summary>
    private int _deadProcessTicks;
    /// <summary>
    /// Start of the current session for the uptime display; StartVpnSessionAsync resets it.
    /// </summary>
    private DateTime _sessionStartedUtc = DateTime.UtcNow;
    /// <summary>
    /// Bridge byte totals from the previous timer sample. The next tick subtracts them from the
    /// current totals to get the bytes moved in between.
    /// </summary>
    private long _prevRxBytes;
    private long _prevTxBytes;
    /// <summary>
    /// Environment.TickCount64 of the previous sample in milliseconds. A value of 0 means there is
    /// no sample yet and suppresses the rate calculation.
    /// </summary>
    private long _prevSampleTick64;
    /// <summary>
    /// Id of the profile the running core was last started or restarted with; empty when
    /// disconnected. ActivateSelectedProfileInternalAsync compares against it to skip a restart for
    /// the profile already in use.
    /// </summary>
    private string _activeConnectedProfileId = string.Empty;
    /// <summary>
    /// Result of the last WindowsAppCatalog scan. RenderAppCatalogCheckboxesUi filters and sorts
    /// this list without rescanning.
    /// </summary>
    private List<WindowsAppEntry> _discoveredApps = new();

    /// <summary>
    /// Builds the services, wires their events and loads saved state into the controls before
    /// _isInitialized is set, so the controls' change handlers stay silent during loading. A
    /// session is started later, in Loaded, and only when --autoconnect is passed.
    /// </summary>
    public MainWindow()
    {
        // Must run first, because everything below reads or writes the named controls created
        // here.
        InitializeComponent();

        // The watchdog gets the same restart routine the UI uses, so its restarts are coalesced
        // with user-triggered ones.
        _watchdog = new TunnelWatchdog(_bridge, OnWatchdogHotRestartCoreAsync);

        // Connect and repair from the tray are queued with Dispatcher.BeginInvoke and reuse the
        // button handlers. Restore and exit are passed as methods.
        _tray = new SystemTrayManager(
            this,
            RestoreFromSystemTray,
            () => Dispatcher.BeginInvoke(() => BtnToggleConnect_Click(this, new RoutedEventArgs())),
            () => Dispatcher.BeginInvoke(() => BtnRepairNetwork_Click(this, new RoutedEventArgs())),
            ExitApplicationCompletely);

        // Bridge log lines go both to the console and to the diagnostic file.
        _bridge.OnBridgeLog += line => AppendLogSafe(line);
        // Each relay IP the bridge resolves is passed on at once to
        // _xray.EnsureAdditionalDirectHostRoute.
        _bridge.OnDynamicRelayIpResolved += ip => _xray.EnsureAdditionalDirectHostRoute(ip);

        // Core process output is shown in the console only; writeToFile false keeps it out of the
        // diagnostic file.
        _xray.OnProcessLog += line => AppendLogSafe(line, writeToFile: false);
        _watchdog.OnWatchdogLog += line => AppendLogSafe(line);
        // OnWatchdogSnapshotUpdated moves each snapshot onto the dispatcher before it touches any
        // control.
        _watchdog.OnSnapshotUpdated += OnWatchdogSnapshotUpdated;

        _cloud.OnSyncLog += line => AppendLogSafe(line);

        // Pre-fills both histories with zeros so the chart starts as a flat line of full width
        // instead of growing from a single point.
        for (var i = 0; i < SparklineMaxPoints; i++)
        {
            _downloadHistoryMbps.Enqueue(0);
            _uploadHistoryMbps.Enqueue(0);
        }

        // Runs while _isInitialized is still false. Setting IsChecked on the radio buttons and
        // checkboxes raises their handlers, and these return early instead of saving and
        // restarting.
        LoadProfilesAndSettingsIntoUi();
        UpdateAdminPrivilegeBadgeUi();

        // Failsafe: восстанавливаем системные параметры сети при запуске
        _xray.RecoverWindowsNetworkStack(fullStackReset: false, runGlobalNetshCommands: false);
        // SystemEvents is static and keeps this handler alive, so the Closed handler removes it
        // again.
        Microsoft.Win32.SystemEvents.PowerModeChanged += OnSystemPowerModeChanged;

        // This 500 ms interval is the sampling period behind the throughput figures, the two-tick
        // dead-core check and the 30-second sparkline window.
        _telemetryTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _telemetryTimer.Tick += TelemetryTimer_Tick;
        _telemetryTimer.Start();

        // Registers ShutdownAllServices with App, so App can stop the services itself.
        App.OnApplicationStopping = () => ShutdownAllServices();
        // The tray is initialized and the app catalog scanned once the window's native handle
        // exists, not earlier in the constructor.
        SourceInitialized += (_, _) =>
        {
            _tray.Initialize();
            RefreshDiscoveredAppsCatalogUi();
        };
        // Unless _isExplicitExit is set, a close request is cancelled and the window goes to the
        // tray, so the session keeps running.
        Closing += (_, e) =>
        {
            if (!_isExplicitExit)
            {
                e.Cancel = true;
                HideToSystemTray();
            }
        };
        // Unsubscribes the static power event and stops all services once the window is gone.
        Closed += (_, _) =>
        {
            Microsoft.Win32.SystemEvents.PowerModeChanged -= OnSystemPowerModeChanged;
            ShutdownAllServices();
        };

        // From here on, the control change handlers save and apply settings.
        _isInitialized = true;
        UpdateChannelCardsUi();
        AppendLogSafe("[System] ZaldaTec VPN v2.12.10 (ИП Иванов И.И. • vendor.example) готов к работе. Режим Wintun L3 включён по умолчанию.");

        // Loaded runs after the first layout, so the sparkline canvas has a real size. An
        // autoconnect failure is only logged, leaving the window usable.
        Loaded += async (_, _) =>
        {
            RenderSparkline();

            var args = Environment.GetCommandLineArgs();
            // An argument equal to --autoconnect, compared ignoring case, starts the session. Both
            // relaunch paths in this class pass it.
            var shouldAutoConnect = args.Any(a => a.Equals("--autoconnect", StringComparison.OrdinalIgnoreCase));

            if (shouldAutoConnect)
            {
                try
                {
                    await StartVpnSessionAsync();
                }
                catch (Exception ex)
                {
                    AppendLogSafe($"[Error] Автоподключение: {ex.Message}");
                }
            }

            // The ping is started without awaiting so the handler returns. RunBackgroundPingAsync
            // catches and logs its own errors.
            _ = RunBackgroundPingAsync();
        };
    }

    /// <summary>
    /// Shows one of three badge states: not elevated; elevated and connected with TUN requested but
    /// not active; or elevated in the normal case. Example: running elevated, connected, TUN
    /// checked but _xray.IsTunActive false gives the fallback badge. It is called after connect,
    /// stop, restarts and option changes, because its inputs change at each of these.
    /// </summary>
    private void UpdateAdminPrivilegeBadgeUi()
    {
        var isAdmin = XrayProcessManager.IsRunningAsAdministrator();
        var isTun = ChkTunMode.IsChecked == true;

        if (isAdmin)
        {
            var isSystemProxy = ChkSystemProxy.IsChecked == true;
            if (_isConnected && isTun && !_xray.IsTunActive)
            {
                TxtAdminModeBadge.Text = "SYSTEM PROXY (TUN FALLBACK)";
                TxtAdminModeBadge.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FBBF24"));
                AdminBadgeBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#271B09"));
                AdminBadgeBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B"));
            }
            else
            {
                TxtAdminModeBadge.Text = isTun
                    ? (isSystemProxy ? "WINTUN L3 + SYSTEM PROXY" : "WINTUN L3 АКТИВЕН")
                    : "ADMIN • SYSTEM PROXY";
                TxtAdminModeBadge.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
                AdminBadgeBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0D2B24"));
                AdminBadgeBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
            }
            // Elevation is already held, so the elevate button is hidden.
            BtnElevateAdmin.Visibility = Visibility.Collapsed;
        }
        else
        {
            TxtAdminModeBadge.Text = "SYSTEM PROXY + SOCKS5/HTTP";
            TxtAdminModeBadge.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38BDF8"));
            AdminBadgeBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#112236"));
            AdminBadgeBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A5F"));
            // Without elevation, the elevate button appears only while the TUN box is checked,
            // since TUN is the mode that needs it.
            BtnElevateAdmin.Visibility = isTun ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Relaunches elevated. Whether a session is live decides whether the new instance is told to
    /// autoconnect.
    /// </summary>
    private void BtnElevateAdmin_Click(object sender, RoutedEventArgs e)
    {
        TryRelaunchAsAdministrator(_isConnected);
    }

    /// <summary>
    /// Has two recovery paths. While connected, it drops the bridge channels, flushes DNS and
    /// hot-restarts the core, keeping the session. While disconnected, it runs the full network
    /// stack reset with global netsh commands and rescans the adapters. The button is disabled for
    /// the duration so repair runs cannot overlap.
    /// </summary>
    private async void BtnRepairNetwork_Click(object sender, RoutedEventArgs e)
    {
        BtnRepairNetwork.IsEnabled = false;
        try
        {
            if (_isConnected)
            {
                AppendLogSafe("[Self-Heal] Перезапуск пула сокетов, маршрутов и ядра VPN без перезагрузки ПК...");
                _bridge.AbortAllChannels();
                XrayProcessManager.FlushDnsCache();
                await OnWatchdogHotRestartCoreAsync();
                // Exit IP re-resolution is started without waiting for it to finish.
                _ = _watchdog.ResolveExitIpThroughTunnelAsync(_xray.HttpPort);
            }
            else
            {
                _xray.RecoverWindowsNetworkStack(fullStackReset: true, runGlobalNetshCommands: true);
                _bridge.RefreshPhysicalAdapters();
                UpdateChannelCardsUi();
            }
        }
        catch (Exception ex)
        {
            AppendLogSafe($"[Self-Heal] Ошибка сброса сети: {ex.Message}");
        }
        finally
        {
            BtnRepairNetwork.IsEnabled = true;
        }
    }

    /// <summary>
    /// On suspend, drops the bridge channels. On resume, it waits, rescans adapters, drops channels
    /// again and flushes DNS. It then hot-restarts the core for a live session, or runs the light
    /// stack recovery when disconnected.
    /// </summary>
    private async void OnSystemPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        if (e.Mode == Microsoft.Win32.PowerModes.Suspend)
        {
            AppendLogSafe("[Power] Переход ПК в спящий режим — сброс неактивных сокетов...");
            _bridge.AbortAllChannels();
        }
        else if (e.Mode == Microsoft.Win32.PowerModes.Resume)
        {
            AppendLogSafe("[Power] Пробуждение ПК из сна — автоматическое восстановление адаптеров и маршрутов...");
            await Task.Delay(1500); // Ждем инициализации сетевых адаптеров после пробуждения
            _bridge.RefreshPhysicalAdapters();
            _bridge.AbortAllChannels();
            XrayProcessManager.FlushDnsCache();
            if (_isConnected)
            {
                await OnWatchdogHotRestartCoreAsync();
                _ = _watchdog.ResolveExitIpThroughTunnelAsync(_xray.HttpPort);
            }
            else
            {
                _xray.RecoverWindowsNetworkStack(fullStackReset: false, runGlobalNetshCommands: false);
            }
        }
    }

    /// <summary>
    /// Returns true only when the elevated process was started, in which case this instance shuts
    /// down. State is saved before the launch; services are stopped as soon as the launch
    /// succeeds, before the new instance gets to connect, so it finds system proxy and TUN free.
    /// If the UAC prompt is declined, Process.Start throws and the method returns false with the
    /// services still running.
    /// </summary>
    private bool TryRelaunchAsAdministrator(bool autoConnect)
    {
        try
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var exePath = Path.Combine(baseDir, "ZalveVik.exe");
            if (!File.Exists(exePath))
            {
                // Falls back to the running process path when ZalveVik.exe is not in the base
                // directory.
                exePath = Environment.ProcessPath ?? exePath;
            }

            _cloud.SaveLocalState();

            // --elevated-for-tun is always passed, and --autoconnect is added when the caller
            // asks. The runas verb works only through the shell, hence UseShellExecute, and it
            // raises the elevation prompt.
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = autoConnect ? "--autoconnect --elevated-for-tun" : "--elevated-for-tun",
                WorkingDirectory = baseDir,
                Verb = "runas",
                UseShellExecute = true
            };

            // A null process counts as failure: nothing is shut down and the method returns false.
            var process = Process.Start(psi);
            if (process != null)
            {
                ShutdownAllServices();
                System.Windows.Application.Current.Shutdown();
                return true;
            }
        }
        catch (Exception ex)
        {
            AppendLogSafe($"[System] Запуск от имени Администратора отменён: {ex.Message}");
        }

        return false;
    }

    private void BtnClearLogs_Click(object sender, RoutedEventArgs e)
    {
        TxtLogConsole.Clear();
    }

    /// <summary>
    /// Rebuilds _profiles from state, chooses the saved selection or else the first profile, and
    /// copies every saved setting into the controls. It runs from the constructor while
    /// _isInitialized is false.
    /// </summary>
    private void LoadProfilesAndSettingsIntoUi()
    {
        _profiles.Clear();
        foreach (var profile in _cloud.State.Profiles)
        {
            _profiles.Add(profile);
        }

        LstProfiles.ItemsSource = _profiles;
        // A saved id that matches no profile falls back to the first profile; with no profiles,
        // nothing is selected.
        var selected = _profiles.FirstOrDefault(p => p.Id == _cloud.State.SelectedProfileId)
                       ?? _profiles.FirstOrDefault();

        if (selected != null)
        {
            foreach (var p in _profiles)
            {
                p.IsSelected = p.Id == selected.Id;
            }

            LstProfiles.SelectedItem = selected;
            // The entry shows the SNI when set, otherwise the address. Example: address a.example
            // with a blank SNI shows a.example in parentheses.
            TxtRouteSummary.Text = $"Вход: {selected.Address}:{selected.Port} ({(string.IsNullOrWhiteSpace(selected.Sni) ? selected.Address : selected.Sni)})  →  Выход VPN: Не подключено";
        }
        else
        {
            TxtRouteSummary.Text = "Вход: не выбран  →  Выход VPN: Не подключено (добавьте ключ vless:// или подписку)";
        }

        var settings = _cloud.State.Settings;
        // Any value other than Eco or Max, including null, selects Turbo, the same default
        // GetSelectedStreamMode uses.
        switch (settings.StreamMode)
        {
            case "Eco":
                RbStreamEco.IsChecked = true;
                break;
            case "Max":
                RbStreamMax.IsChecked = true;
                break;
            default:
                RbStreamTurbo.IsChecked = true;
                break;
        }

        ChkSimultaneousDualLink.IsChecked = settings.DualPathEnabled;
        ChkSystemProxy.IsChecked = settings.EnableSystemProxy;
        ChkTunMode.IsChecked = settings.EnableTunMode;
        ChkAllowLan.IsChecked = settings.AllowLan;
        ChkBypassRussia.IsChecked = settings.BypassRussia;

        ChkFilterOnlyAlive.IsChecked = settings.FilterOnlyAlive;
        ChkSortByPing.IsChecked = settings.SortByPing;
        TxtCountryFilter.Text = settings.FilterCountryQuery ?? string.Empty;
        // Null lists are replaced with empty instances in the state itself, so later code that
        // joins, counts or edits them finds lists.
        settings.ExcludedDomains ??= new List<string>();
        settings.ExcludedApps ??= new List<string>();
        settings.CollapsedGroups ??= new List<string>();
        TxtExcludedDomains.Text = string.Join(", ", settings.ExcludedDomains);
        TxtExcludedApps.Text = string.Join(", ", settings.ExcludedApps);

        // The bridge gets the saved dual-link choice before any session starts.
        _bridge.SimultaneousDualLink = settings.DualPathEnabled;

        RefreshGoogleAccountHeader();
        UpdateEngineSummaryPillsUi();
        UpdateExclusionsQuickBadgeUi();
        RenderSubscriptionGroupsUi();
    }

    /// <summary>
    /// Builds the one-line summary of engine options. Example: Turbo with dual path on, TUN and
    /// system proxy both checked, and two excluded domains plus one app gives the Turbo label, the
    /// dual-path pill, the TUN pill in place of the proxy pill, and an exclusion count of 3, joined
    /// by bullets.
    /// </summary>
    private void UpdateEngineSummaryPillsUi()
    {
        if (TxtEngineSummaryPills == null)
        {
            return;
        }

        var mode = GetSelectedStreamMode();
        // The stream counts in these labels are fixed text and are not read from the enum.
        var streamLabel = mode switch
        {
            StreamConcurrencyMode.Eco => "Eco • 2 потока",
            StreamConcurrencyMode.Max => "Max • 8 потоков",
            _ => "Turbo • 4 потока"
        };

        var pills = new List<string> { streamLabel };
        if (ChkSimultaneousDualLink.IsChecked == true)
        {
            pills.Add("Smart Dual-Path");
        }

        // TUN takes precedence: the proxy pill shows only when TUN is unchecked, even if both
        // boxes are checked.
        if (ChkTunMode.IsChecked == true)
        {
            pills.Add("Wintun L3 TUN");
        }
        else if (ChkSystemProxy.IsChecked == true)
        {
            pills.Add("Системный прокси");
        }

        if (ChkAllowLan.IsChecked == true)
        {
            pills.Add("LAN :10808/:10809");
        }

        if (ChkBypassRussia.IsChecked == true)
        {
            pills.Add("RU Напрямую");
        }

        // Null lists count as zero, so the pill disappears when both lists are empty or missing.
        var exclusionCount = (_cloud.State.Settings.ExcludedDomains?.Count ?? 0) +
                             (_cloud.State.Settings.ExcludedApps?.Count ?? 0);
        if (exclusionCount > 0)
        {
            pills.Add($"Исключений: {exclusionCount}");
        }

        TxtEngineSummaryPills.Text = string.Join("  •  ", pills);
    }

    private void UpdateExclusionsQuickBadgeUi()
    {
        if (TxtExclusionsQuickBtn == null)
        {
            return;
        }

        var domCount = _cloud.State.Settings.ExcludedDomains?.Count ?? 0;
        var appCount = _cloud.State.Settings.ExcludedApps?.Count ?? 0;
        var total = domCount + appCount;
        // Shows the combined count of domain and app exclusions, or the plain label when there are
        // none.
        TxtExclusionsQuickBtn.Text = total > 0 ? $"🛡 Исключения ({total})" : "🛡 Исключения";
    }

    private void BtnOpenSettings_Click(object sender, RoutedEventArgs e)
    {
        RefreshDiscoveredAppsCatalogUi();
        SettingsModalOverlay.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Opens settings and then, at Background priority, scrolls to the exclusions card and focuses
    /// the domains box. Deferring the scroll lets the overlay become visible and lay out first.
    /// </summary>
    private void BtnOpenExclusionsQuick_Click(object sender, RoutedEventArgs e)
    {
        RefreshDiscoveredAppsCatalogUi();
        SettingsModalOverlay.Visibility = Visibility.Visible;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            ExclusionsSettingsCard?.BringIntoView();
            TxtExcludedDomains?.Focus();
        }), DispatcherPriority.Background);
    }

    private void BtnCloseSettings_Click(object sender, RoutedEventArgs e)
    {
        SettingsModalOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Closes only when the click lands on the overlay itself. A click that starts inside the
    /// dialog content has a different OriginalSource and leaves the dialog open.
    /// </summary>
    private void SettingsModalBackdrop_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (ReferenceEquals(e.OriginalSource, SettingsModalOverlay))
        {
            SettingsModalOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Header and button text depend on whether the stored user has a non-empty email. The property
    /// pattern also covers a null user or a null email.
    /// </summary>
    private void RefreshGoogleAccountHeader()
    {
        var user = _cloud.State.User;
        if (user is { Email.Length: > 0 })
        {
            TxtGoogleAccount.Text = $"Google: {user.Email}";
            TxtGoogleEmailInput.Text = user.Email;
            BtnGoogleSignIn.Content = "Сменить";
        }
        else
        {
            TxtGoogleAccount.Text = "Google Sync: Не авторизован";
            BtnGoogleSignIn.Content = "Войти Google";
        }
    }

    /// <summary>
    /// If neither Eco nor Max is checked, the result is Turbo.
    /// </summary>
    private StreamConcurrencyMode GetSelectedStreamMode()
    {
        if (RbStreamEco.IsChecked == true)
        {
            return StreamConcurrencyMode.Eco;
        }

        if (RbStreamMax.IsChecked == true)
        {
            return StreamConcurrencyMode.Max;
        }

        return StreamConcurrencyMode.Turbo;
    }

    /// <summary>
    /// Resolution order is the profile whose id is stored in state, then the list's selected item,
    /// then the first profile; the result is null only when there are no profiles. Start, restart,
    /// copy, delete and snapshot handling all use it, so they act on the same profile.
    /// </summary>
    private VlessProfile? GetActiveProfile()
    {
        if (!string.IsNullOrWhiteSpace(_cloud.State.SelectedProfileId))
        {
            var byState = _profiles.FirstOrDefault(p => p.Id == _cloud.State.SelectedProfileId);
            if (byState != null)
            {
                return byState;
            }
        }

        if (LstProfiles.SelectedItem is VlessProfile fromList)
        {
            return fromList;
        }

        return _profiles.FirstOrDefault();
    }

    /// <summary>
    /// The button is disabled during the awaited start so a double click cannot start twice. Errors
    /// are logged and shown, and the button is always enabled again.
    /// </summary>
    private async void BtnToggleConnect_Click(object sender, RoutedEventArgs e)
    {
        BtnToggleConnect.IsEnabled = false;
        try
        {
            if (!_isConnected)
            {
                await StartVpnSessionAsync();
            }
            else
            {
                StopVpnSession();
            }
        }
        catch (Exception ex)
        {
            AppendLogSafe($"[Error] Ошибка запуска/остановки VPN: {ex.Message}");
            System.Windows.MessageBox.Show(ex.Message, "Ошибка ZaldaTec VPN", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            BtnToggleConnect.IsEnabled = true;
        }
    }

    /// <summary>
    /// Starts a session in this order: check the profile, start the bridge toward the server, start
    /// the core against the bridge's ListenPort, then record telemetry baselines, start the
    /// watchdog and switch the UI to connected. The bridge must run first because the core is
    /// configured with its port and with the host IPs the bridge has cached.
    /// </summary>
    private async Task StartVpnSessionAsync()
    {
        var profile = GetActiveProfile();
        if (profile == null)
        {
            AppendLogSafe("[Profiles] Нет сохранённых профилей — импортируйте ключ VLESS.");
            System.Windows.MessageBox.Show(
                "Нет сохранённых профилей.\n\nИмпортируйте ключ VLESS или добавьте подписку, чтобы подключиться.",
                "ZaldaTec VPN",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // Rejects profiles whose address is not a routable server host or whose port is zero or
        // negative; subscriptions can contain such informational lines.
        if (!VlessUriParser.IsRoutableServerHost(profile.Address) || profile.Port <= 0)
        {
            AppendLogSafe($"[Profiles] Профиль «{profile.Name}» ({profile.Address}:{profile.Port}) является информационной строкой подписки и не подходит для подключения.");
            System.Windows.MessageBox.Show(
                $"Профиль «{profile.Name}» ({profile.Address}:{profile.Port}) не является рабочим VPN-сервером (обычно это информационная строка из подписки).\n\nВыберите конкретный сервер страны из списка и подключитесь снова.",
                "ZaldaTec VPN",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var streamMode = GetSelectedStreamMode();
        var dualLink = ChkSimultaneousDualLink.IsChecked == true;
        var enableSystemProxy = ChkSystemProxy.IsChecked == true;
        var enableTun = ChkTunMode.IsChecked == true;
        var allowLan = ChkAllowLan.IsChecked == true;
        var bypassRu = ChkBypassRussia.IsChecked == true;

        // Cleared before the start and set from _xray.IsTunActive only once the core is up, so the
        // flag becomes true only after the core reports TUN active.
        _bridge.IsTunRouteActive = false;
        _bridge.SimultaneousDualLink = dualLink;
        await _bridge.StartAsync(profile.Address, profile.BackupAddress, profile.Port);

        // The host IPs the bridge resolved while starting are handed to the core as its primary
        // IPs.
        var primaryIps = _bridge.GetCachedHostIps(profile.Address);

        try
        {
            await _xray.StartAsync(
                profile,
                _bridge.ListenPort,
                streamMode,
                enableTun,
                enableSystemProxy,
                allowLan,
                bypassRu,
                _cloud.State.Settings.ExcludedDomains,
                _cloud.State.Settings.ExcludedApps,
                primaryIps);
        }
        catch
        {
            // The core did not start, so the bridge it was to dial is closed again
            _bridge.Stop();
            throw;
        }

        _bridge.IsTunRouteActive = _xray.IsTunActive;
        _activeConnectedProfileId = profile.Id;

        // If neither the system proxy nor a working TUN will carry traffic, the proxy box is
        // checked so the UI shows the fallback. Example: not elevated, TUN checked and proxy
        // unchecked turns the proxy box on. _isInitialized is cleared around the assignment so the
        // box's change handler returns early instead of saving and restarting, and finally
        // restores it.
        if (!enableSystemProxy && !(enableTun && XrayProcessManager.IsRunningAsAdministrator() && _xray.IsTunActive))
        {
            var wasInitialized = _isInitialized;
            _isInitialized = false;
            try
            {
                ChkSystemProxy.IsChecked = true;
            }
            finally
            {
                _isInitialized = wasInitialized;
            }
        }

        // Telemetry baselines start from the bridge's current totals, so the first tick measures
        // only traffic after connecting.
        _sessionStartedUtc = DateTime.UtcNow;
        _prevRxBytes = _bridge.TotalRxBytes;
        _prevTxBytes = _bridge.TotalTxBytes;
        _prevSampleTick64 = Environment.TickCount64;
        // A new session starts with no dead ticks counted against the core process.
        _deadProcessTicks = 0;
        _isConnected = true;

        // The port is passed as a delegate, so the watchdog reads the current _xray.HttpPort each
        // time instead of a value copied now.
        _watchdog.Start(() => _xray.HttpPort);

        TxtConnectButton.Text = "ОТКЛЮЧИТЬ VPN";
        BtnToggleConnect.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444"));
        BtnToggleConnect.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F87171"));
        BtnToggleConnect.Foreground = Brushes.White;
        IconConnectShield.Fill = Brushes.White;

        StatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
        StatusBadgeBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0D2B24"));
        StatusBadgeBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
        TxtConnectionStatus.Text = $"ПОДКЛЮЧЕНО • {profile.Name} ({(int)streamMode}x Multi-Stream)";

        TxtExitIpHeader.Text = "ВЫХОДНОЙ IP В VPN";
        TxtExitIpKpi.Text = "Определение IP...";
        TxtExitIpKpi.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38BDF8"));
        ExitIpBadgeBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E3A5F"));

        TxtRouteSummary.Text = $"Вход: {_bridge.ActiveRelayEndpoint} ({profile.Sni})  →  Выход VPN: определение IP через туннель...";
        TxtLocalPortsInfo.Text = $"Локальные шлюзы: Bridge 127.0.0.1:{_bridge.ListenPort} • SOCKS5 :{_xray.SocksPort} • HTTP :{_xray.HttpPort}";

        UpdateAdminPrivilegeBadgeUi();
        // The exit IP is empty for now; OnWatchdogSnapshotUpdated fills it in once the watchdog
        // knows it.
        _tray.UpdateStatus(true, profile.Name, string.Empty);
    }

    /// <summary>
    /// Tears down in reverse dependency order. The watchdog goes first so it cannot restart the
    /// core while it is being stopped, then the core, then the bridge the core was dialing. The UI
    /// then returns to its disconnected look.
    /// </summary>
    private void StopVpnSession()
    {
        _activeConnectedProfileId = string.Empty;
        _watchdog.Stop();
        _bridge.IsTunRouteActive = false;
        _xray.Stop();
        _bridge.Stop();
        _isConnected = false;

        _tray.UpdateStatus(false, string.Empty, string.Empty);

        TxtConnectButton.Text = "ПОДКЛЮЧИТЬ VPN";
        BtnToggleConnect.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
        BtnToggleConnect.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#34D399"));
        BtnToggleConnect.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#04130D"));
        IconConnectShield.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#04130D"));

        StatusDot.Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"));
        StatusBadgeBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#152036"));
        StatusBadgeBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#243554"));
        TxtConnectionStatus.Text = "ОТКЛЮЧЕНО • Готов к запуску";

        TxtExitIpHeader.Text = "ВЫХОДНОЙ IP В VPN";
        TxtExitIpKpi.Text = "Не подключено";
        TxtExitIpKpi.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"));
        ExitIpBadgeBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E2D4A"));

        // The route line falls back to the active profile's entry point, showing where the next
        // connection will go.
        var active = GetActiveProfile();
        TxtRouteSummary.Text = active == null
            ? "Вход: —  →  Выход VPN: Не подключено"
            : $"Вход: {active.Address}:{active.Port} ({active.Sni})  →  Выход VPN: Не подключено (IP появится после старта)";

        TxtL7Ping.Text = "— мс";
        TxtDownloadSpeed.Text = "0.0 KB/s";
        TxtUploadSpeed.Text = "0.0 KB/s";

        AppendLogSafe("[System] Туннель ZaldaTec VPN остановлен.");
        UpdateAdminPrivilegeBadgeUi();
    }

    /// <summary>
    /// Restarts only the core, retargeting the bridge, while keeping the session. A call made
    /// during a restart sets _pendingHotRestart and returns, and the running call loops once more.
    /// Example: the watchdog and a profile switch both ask during one pass; that pass finishes and
    /// exactly one more runs with the profile and options current at that moment.
    /// </summary>
    private async Task OnWatchdogHotRestartCoreAsync()
    {
        if (!_isConnected)
        {
            return;
        }

        if (_isRestartingCore)
        {
            _pendingHotRestart = true;
            return;
        }

        _isRestartingCore = true;
        try
        {
            do
            {
                _pendingHotRestart = false;
                // UI state is read through Dispatcher.Invoke so the pass can read controls
                // whichever thread it runs on; on the UI thread, Invoke runs the delegate
                // directly.
                var profile = Dispatcher.Invoke(GetActiveProfile);
                // Disconnecting, or losing every profile, during a pass ends the loop; finally
                // still clears _isRestartingCore.
                if (profile == null || !_isConnected)
                {
                    return;
                }

                // The host is resolved again on every pass, so the bridge and the core are given
                // freshly resolved IPs.
                var resolvedIps = await _bridge.ResolveAndPrimeHostAsync(profile.Address);
                // The TUN route flag stays off while the core restarts and is set again from
                // _xray.IsTunActive afterwards.
                _bridge.IsTunRouteActive = false;
                _bridge.UpdateTargetRelay(profile.Address, profile.BackupAddress, profile.Port, resolvedIps);

                var mode = Dispatcher.Invoke(GetSelectedStreamMode);
                var enableTun = Dispatcher.Invoke(() => ChkTunMode.IsChecked == true);
                var enableSystemProxy = Dispatcher.Invoke(() => ChkSystemProxy.IsChecked == true);
                var allowLan = Dispatcher.Invoke(() => ChkAllowLan.IsChecked == true);
                var bypassRu = Dispatcher.Invoke(() => ChkBypassRussia.IsChecked == true);
                // The exclusion lists are copied, so later edits to the settings do not alter the
                // lists handed to the core.
                var excludedDomains = _cloud.State.Settings.ExcludedDomains?.ToList() ?? new List<string>();
                var excludedApps = _cloud.State.Settings.ExcludedApps?.ToList() ?? new List<string>();

                // Unlike the start path, the core here receives the proxy checkbox value directly
                // as forceSystemProxy.
                await _xray.RestartCoreOnlyAsync(
                    profile,
                    _bridge.ListenPort,
                    mode,
                    enableTun,
                    allowLan,
                    bypassRu,
                    excludedDomains,
                    excludedApps,
                    forceSystemProxy: enableSystemProxy,
                    primaryHostIps: resolvedIps);

                _bridge.IsTunRouteActive = _xray.IsTunActive;
                _activeConnectedProfileId = profile.Id;

                // Queued rather than invoked, so the badge update does not hold up the restart
                // loop.
                Dispatcher.BeginInvoke(UpdateAdminPrivilegeBadgeUi);
            }
            while (_pendingHotRestart && _isConnected);
        }
        finally
        {
            // Always cleared, including after an exception or an early return, so later requests
            // are not left only setting the pending flag.
            _isRestartingCore = false;
        }
    }

    /// <summary>
    /// Applies a watchdog snapshot on the UI thread. Snapshots arriving after disconnect are
    /// ignored, so a late one cannot overwrite the disconnected UI.
    /// </summary>
    private void OnWatchdogSnapshotUpdated(WatchdogSnapshot snap)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (!_isConnected)
            {
                return;
            }

            // A ping of zero or less is shown as a timeout.
            TxtL7Ping.Text = snap.L7PingMs > 0 ? $"{snap.L7PingMs} мс" : "таймаут";
            TxtL7Ping.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(snap.IsHealthy ? "#10B981" : "#F59E0B"));

            var profile = GetActiveProfile();
            if (profile == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(snap.ExitIp))
            {
                TxtExitIpKpi.Text = snap.ExitIp;
                TxtExitIpKpi.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
                ExitIpBadgeBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981"));
                TxtExitIpHeader.Text = string.IsNullOrWhiteSpace(snap.ExitLocation)
                    ? "ВЫХОДНОЙ IP В VPN"
                    : "VPN IP • " + snap.ExitLocation.ToUpperInvariant();
                // The header is capped at 28 characters. The prefix takes 9, so location names of
                // up to 19 characters show in full and longer ones are cut off without an
                // ellipsis.
                if (TxtExitIpHeader.Text.Length > 28)
                {
                    TxtExitIpHeader.Text = TxtExitIpHeader.Text[..28];
                }

                TxtRouteSummary.Text = $"Вход: {_bridge.ActiveRelayEndpoint} ({profile.Sni})  →  Выход VPN: {snap.ExitIp} ({snap.ExitLocation})";
                // The tray is given the exit IP only once it is known.
                _tray.UpdateStatus(true, profile.Name, snap.ExitIp);
            }
            else
            {
                TxtExitIpKpi.Text = "Определение IP...";
                TxtExitIpKpi.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38BDF8"));
                TxtRouteSummary.Text = $"Вход: {_bridge.ActiveRelayEndpoint} ({profile.Sni})  →  Выход VPN: {snap.ExitLocation}";
            }

            TxtWatchdogLiveState.Text = "Watchdog: " + snap.StatusText;
            // The next timer tick overwrites this with a heal count that also includes the
            // bridge's SmartFlushCount.
            TxtHandoversHeal.Text = $"{_bridge.HandoverCount} / {snap.AutoHealCount}";
        });
    }

    /// <summary>
    /// Copies the known exit IP to the clipboard and then, if connected, asks the watchdog to
    /// resolve it again through the tunnel.
    /// </summary>
    private async void ExitIpBadgeBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var snap = _watchdog.GetSnapshot();
        if (!string.IsNullOrWhiteSpace(snap.ExitIp))
        {
            try
            {
                System.Windows.Clipboard.SetText(snap.ExitIp);
                AppendLogSafe($"[VPN IP] Выходной IP {snap.ExitIp} ({snap.ExitLocation}) скопирован в буфер обмена.");
            }
            catch
            {
                // Буфер обмена может быть занят другим приложением.
            }
        }

        if (_isConnected)
        {
            await _watchdog.ResolveExitIpThroughTunnelAsync(_xray.HttpPort);
        }
    }

    /// <summary>
    /// Each tick first handles the relaunch and reload signal files, then the dead-core check, then
    /// throughput sampling, history, sparkline and adapter cards. A signal file that leads to
    /// shutdown ends the tick early.
    /// </summary>
    private void TelemetryTimer_Tick(object? sender, EventArgs e)
    {
        // Проверка сигнала на перезапуск приложения
        var appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalveVik");
        var relaunchFlag = Path.Combine(appDataDir, "relaunch.signal");
        // Another process asks for a restart by creating relaunch.signal in LocalAppData\ZalveVik.
        // The file is deleted first so the new instance does not see it and loop. Services are
        // shut down as soon as the new process has started, before it gets to connect, so proxy
        // and TUN are released in time. If it cannot be started, this instance keeps running.
        if (File.Exists(relaunchFlag))
        {
            try { File.Delete(relaunchFlag); } catch { }
            
            try
            {
                var exePath = Environment.ProcessPath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ZalveVik.exe");
                
                // The TUN choice comes from CloudSyncClient.IsSavedTunModeEnabled, not from the
                // checkbox.
                bool isTunSaved = CloudSyncClient.IsSavedTunModeEnabled();
                bool isAdmin = XrayProcessManager.IsRunningAsAdministrator();
                
                // Если сохранён режим TUN L3, а прав Администратора нет, перезапускаемся через runas
                // с флагом --elevated-for-tun.
                bool useRunAs = isTunSaved && !isAdmin;
                // The new instance always gets --autoconnect. runas is used only when TUN is saved
                // and this process is not elevated, and it needs UseShellExecute.
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = isTunSaved ? "--autoconnect --elevated-for-tun" : "--autoconnect",
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    UseShellExecute = useRunAs
                };
                if (useRunAs)
                {
                    psi.Verb = "runas";
                }
                Process.Start(psi);
                ShutdownAllServices();
            }
            catch (Exception ex)
            {
                AppendLogSafe($"[System] Перезапуск приложения не выполнен: {ex.Message}");
                return;
            }
            System.Windows.Application.Current.Shutdown();
            return;
        }

        // reload.signal means stop and exit without starting a new instance. The file is deleted
        // first, and a failed delete is ignored.
        var reloadFlag = Path.Combine(appDataDir, "reload.signal");
        if (File.Exists(reloadFlag))
        {
            try { File.Delete(reloadFlag); } catch { }
            ShutdownAllServices();
            System.Windows.Application.Current.Shutdown();
            return;
        }

        // Skipped during a hot restart, when the core is expected to be down for a moment.
        if (_isConnected && !_isRestartingCore)
        {
            if (!_xray.IsRunning)
            {
                _deadProcessTicks++;
                // Two consecutive dead ticks are needed, so one sample that finds the process gone
                // does not trigger a restart on its own.
                if (_deadProcessTicks >= 2)
                {
                    _deadProcessTicks = 0;
                    AppendLogSafe("[Watchdog] Обнаружено завершение xraycore.exe — автоматический перезапуск ядра...");
                    // Not awaited. While _isRestartingCore is set, later ticks skip this check
                    // until the restart ends.
                    _ = OnWatchdogHotRestartCoreAsync();
                }
            }
            else
            {
                _deadProcessTicks = 0;
            }
        }

        var nowTick = Environment.TickCount64;
        var rx = _bridge.TotalRxBytes;
        var tx = _bridge.TotalTxBytes;

        var downMbps = 0.0;
        var upMbps = 0.0;

        // Rates are computed only when connected, after a previous sample, and when time has moved
        // forward. Otherwise both stay 0, and a zero point is still added to the chart.
        if (_isConnected && _prevSampleTick64 > 0 && nowTick > _prevSampleTick64)
        {
            var deltaSec = (nowTick - _prevSampleTick64) / 1000.0;
            // Negative differences are clamped to 0, so a counter that falls back never yields a
            // negative rate.
            var dRx = Math.Max(0, rx - _prevRxBytes);
            var dTx = Math.Max(0, tx - _prevTxBytes);

            // Converts bytes to megabits per second. Example: 625,000 bytes received over 0.5 s
            // gives 625000 × 8 / (0.5 × 1,000,000) = 10 Mbit/s.
            downMbps = (dRx * 8.0) / (deltaSec * 1_000_000.0);
            upMbps = (dTx * 8.0) / (deltaSec * 1_000_000.0);

            var elapsed = DateTime.UtcNow - _sessionStartedUtc;
            // The custom format shows the TimeSpan's hours component with minutes and seconds.
            TxtUptime.Text = elapsed.ToString(@"hh\:mm\:ss");
        }

        // Baselines are updated on every tick, connected or not, so each rate covers only the
        // interval since the previous tick.
        _prevRxBytes = rx;
        _prevTxBytes = tx;
        _prevSampleTick64 = nowTick;

        TxtDownloadSpeed.Text = FormatSpeed(downMbps);
        TxtUploadSpeed.Text = FormatSpeed(upMbps);
        TxtTotalTraffic.Text = $"Сессия: ↓ {FormatBytes(rx)}  •  ↑ {FormatBytes(tx)}";

        // The heal figure is the watchdog's auto-heal count plus the bridge's smart flush count.
        var healEvents = _watchdog.GetSnapshot().AutoHealCount + _bridge.SmartFlushCount;
        TxtHandoversHeal.Text = $"{_bridge.HandoverCount} / {healEvents}";

        // Appends the newest sample and drops the oldest, so each queue stays at
        // SparklineMaxPoints.
        _downloadHistoryMbps.Enqueue(downMbps);
        while (_downloadHistoryMbps.Count > SparklineMaxPoints)
        {
            _downloadHistoryMbps.Dequeue();
        }

        _uploadHistoryMbps.Enqueue(upMbps);
        while (_uploadHistoryMbps.Count > SparklineMaxPoints)
        {
            _uploadHistoryMbps.Dequeue();
        }

        RenderSparkline();
        UpdateChannelCardsUi();
    }

    /// <summary>
    /// Fills the two adapter cards from the bridge's snapshot pair; an offline card shows a waiting
    /// message instead of metrics. It runs on every timer tick, at startup, after a manual pool
    /// reset and after a disconnected repair.
    /// </summary>
    private void UpdateChannelCardsUi()
    {
        var (wifi, cell) = _bridge.GetSnapshots();

        TxtWifiAdapterName.Text = wifi.AdapterName;
        TxtWifiIp.Text = "IP: " + wifi.LocalIp;
        TxtWifiStatusBadge.Text = wifi.IsOnline ? "АКТИВЕН" : "ОФЛАЙН";
        TxtWifiStatusBadge.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(wifi.IsOnline ? "#10B981" : "#64748B"));
        WifiStatusBadgeBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(wifi.IsOnline ? "#0D2B24" : "#0A101D"));
        WifiStatusBadgeBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(wifi.IsOnline ? "#10B981" : "#1E2D4A"));

        WifiCardBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(wifi.IsOnline ? "#1E3A5F" : "#1E2D4A"));

        // An RTT of zero or less is shown as a dash. Loss uses format 0.#, so 2.24 shows as 2.2
        // and 3.0 as 3.
        TxtWifiMetrics.Text = wifi.IsOnline
            ? $"Вес: {wifi.WeightPercent}% ({FormatSpeed(wifi.SpeedMbps)})  •  Пинг L4: {(wifi.RttMs > 0 ? wifi.RttMs + " мс" : "—")}  •  Потери: {wifi.LossPercent:0.#}%"
            : "Канал в резерве — ожидание радиомодуля Wi-Fi";

        TxtWifiTrafficAndPool.Text = $"Сокеты: {wifi.ActiveSockets} акт. / {wifi.PreWarmedSockets} в пуле  •  ↓ {FormatBytes(wifi.RxBytes)} / ↑ {FormatBytes(wifi.TxBytes)}";

        TxtSecondaryAdapterName.Text = cell.AdapterName;
        TxtSecondaryIp.Text = "IP: " + cell.LocalIp;
        TxtSecondaryStatusBadge.Text = cell.IsOnline ? "АКТИВЕН" : "ОЖИДАНИЕ";
        TxtSecondaryStatusBadge.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(cell.IsOnline ? "#10B981" : "#64748B"));
        SecondaryStatusBadgeBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(cell.IsOnline ? "#0D2B24" : "#0A101D"));
        SecondaryStatusBadgeBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(cell.IsOnline ? "#10B981" : "#1E2D4A"));

        SecondaryCardBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(cell.IsOnline ? "#2B2450" : "#1E2D4A"));

        TxtSecondaryMetrics.Text = cell.IsOnline
            ? $"Вес: {cell.WeightPercent}% ({FormatSpeed(cell.SpeedMbps)})  •  Пинг L4: {(cell.RttMs > 0 ? cell.RttMs + " мс" : "—")}  •  Потери: {cell.LossPercent:0.#}%"
            : "Подключите Ethernet или USB-модем / хотспот телефона";

        TxtSecondaryTrafficAndPool.Text = $"Сокеты: {cell.ActiveSockets} акт. / {cell.PreWarmedSockets} в пуле  •  ↓ {FormatBytes(cell.RxBytes)} / ↑ {FormatBytes(cell.TxBytes)}";
    }

    /// <summary>
    /// Redraws the grid lines and both series for the current canvas size. The y scale is shared:
    /// the larger peak of the two histories times 1.18, but at least 1 Mbit/s. Example: a 10 Mbit/s
    /// peak gives a scale of 11.8, so the peak reaches about 85% of the drawable height. An idle
    /// history of zeros keeps the scale at 1, and the lines lie flat at the bottom.
    /// </summary>
    private void RenderSparkline()
    {
        var width = SpeedSparklineCanvas.ActualWidth;
        var height = SpeedSparklineCanvas.ActualHeight;
        // Skips drawing until the canvas has a usable size; Loaded and SizeChanged call it again.
        if (width <= 10 || height <= 10)
        {
            return;
        }

        // Grid lines sit at 25% and 58% of the height and 2 px above the bottom. They are
        // repositioned on every render so they follow resizes.
        GridLineTop.X1 = 0;
        GridLineTop.X2 = width;
        GridLineTop.Y1 = height * 0.25;
        GridLineTop.Y2 = height * 0.25;

        GridLineMid.X1 = 0;
        GridLineMid.X2 = width;
        GridLineMid.Y1 = height * 0.58;
        GridLineMid.Y2 = height * 0.58;

        GridLineBot.X1 = 0;
        GridLineBot.X2 = width;
        GridLineBot.Y1 = height - 2;
        GridLineBot.Y2 = height - 2;

        var downValues = _downloadHistoryMbps.ToArray();
        var upValues = _uploadHistoryMbps.ToArray();

        var maxVal = Math.Max(
            downValues.DefaultIfEmpty(0).Max(),
            upValues.DefaultIfEmpty(0).Max());

        var chartMax = Math.Max(1.0, maxVal * 1.18);
        // The peak label shows the true maximum, not the padded scale.
        TxtPeakSpeed.Text = "Пик: " + FormatSpeed(maxVal);

        var downPoints = BuildPointCollection(downValues, width, height, chartMax);
        var upPoints = BuildPointCollection(upValues, width, height, chartMax);

        SparklineDownloadLine.Points = downPoints;
        SparklineUploadLine.Points = upPoints;

        SparklineDownloadFill.Points = BuildAreaPolygonPoints(downPoints, width, height);
        SparklineUploadFill.Points = BuildAreaPolygonPoints(upPoints, width, height);
    }

    /// <summary>
    /// Maps samples to points spread evenly across the width, leaving 20 px free at the top and 3
    /// px at the bottom. Values are divided by maxVal and clamped to 0–1. Example: height 100,
    /// maxVal 11.8 and a 5.9 sample give an effective height of 77, a normalized value of 0.5, and
    /// y = 100 − 3 − 38.5 = 58.5.
    /// </summary>
    private static PointCollection BuildPointCollection(double[] values, double width, double height, double maxVal)
    {
        var pts = new PointCollection(values.Length);
        if (values.Length == 0)
        {
            return pts;
        }

        var paddingTop = 20.0;
        var paddingBot = 3.0;
        // Keeps at least 10 px of plot height even on short canvases.
        var effectiveHeight = Math.Max(10, height - paddingTop - paddingBot);
        // With one value the divisor is 1, so the single point sits at x = 0. With 60 values on a
        // 295 px canvas, the step is 5 px.
        var stepX = width / Math.Max(1, values.Length - 1);

        for (var i = 0; i < values.Length; i++)
        {
            var x = i * stepX;
            var normalized = Math.Clamp(values[i] / maxVal, 0, 1);
            var y = height - paddingBot - (normalized * effectiveHeight);
            pts.Add(new Point(x, y));
        }

        return pts;
    }

    /// <summary>
    /// Turns a line into a fill polygon by adding the bottom-left and bottom-right corners around
    /// it; empty input gives an empty polygon.
    /// </summary>
    private static PointCollection BuildAreaPolygonPoints(PointCollection linePts, double width, double height)
    {
        var area = new PointCollection(linePts.Count + 2);
        if (linePts.Count == 0)
        {
            return area;
        }

        area.Add(new Point(0, height));
        foreach (var p in linePts)
        {
            area.Add(p);
        }

        area.Add(new Point(width, height));
        return area;
    }

    private void SpeedSparklineCanvas_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        RenderSparkline();
    }

    /// <summary>
    /// Saves the mode by its enum name, which LoadProfilesAndSettingsIntoUi matches back as Eco,
    /// Max or otherwise Turbo. If connected, it also restarts the core. Ignored while saved
    /// settings are being loaded.
    /// </summary>
    private async void StreamMode_Checked(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized)
        {
            return;
        }

        var mode = GetSelectedStreamMode();
        _cloud.State.Settings.StreamMode = mode.ToString();
        _cloud.SaveLocalState();
        UpdateEngineSummaryPillsUi();

        if (_isConnected)
        {
            var profile = GetActiveProfile();
            if (profile == null)
            {
                return;
            }

            // The status shows the numeric value of the mode enum, updated before the restart
            // finishes.
            TxtConnectionStatus.Text = $"ПОДКЛЮЧЕНО • {profile.Name} ({(int)mode}x Multi-Stream)";
            await OnWatchdogHotRestartCoreAsync();
        }
    }

    /// <summary>
    /// Ignored while saved settings are being loaded; otherwise applies every engine option at
    /// once.
    /// </summary>
    private async void EngineOption_Changed(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized)
        {
            return;
        }

        await ApplyEngineOptionsChangedInternalAsync();
    }

    /// <summary>
    /// Saves the TUN choice at once and, when TUN is turned on without elevation, offers a
    /// relaunch. If the relaunch starts, this instance is shutting down and applies nothing more.
    /// If the user declines or the prompt is refused, the options are still applied and TUN stays
    /// checked without elevation.
    /// </summary>
    private async void ChkTunMode_Changed(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized)
        {
            return;
        }

        var isTunEnabled = ChkTunMode.IsChecked == true;
        _cloud.State.Settings.EnableTunMode = isTunEnabled;
        _cloud.SaveLocalState();

        if (isTunEnabled && !XrayProcessManager.IsRunningAsAdministrator())
        {
            var result = System.Windows.MessageBox.Show(
                "Режим Wintun (TUN) перехватывает весь L3-трафик ПК и требует прав Администратора.\n\n" +
                "Перезапустить ZaldaTec VPN от имени Администратора прямо сейчас?\n" +
                "(При следующих запусках в режиме TUN права Администратора будут запрашиваться автоматически).",
                "Wintun L3 TUN — Права Администратора",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            // The relaunch is attempted only after Yes; the live session decides whether the new
            // instance autoconnects.
            if (result == MessageBoxResult.Yes && TryRelaunchAsAdministrator(_isConnected))
            {
                return;
            }
        }

        await ApplyEngineOptionsChangedInternalAsync();
    }

    /// <summary>
    /// Copies every engine checkbox into settings, saves, and refreshes the badge and pills. When
    /// connected, it also sets the Windows system proxy and then hot-restarts the core.
    /// </summary>
    private async Task ApplyEngineOptionsChangedInternalAsync()
    {
        _bridge.SimultaneousDualLink = ChkSimultaneousDualLink.IsChecked == true;
        _cloud.State.Settings.DualPathEnabled = _bridge.SimultaneousDualLink;

        _cloud.State.Settings.EnableSystemProxy = ChkSystemProxy.IsChecked == true;
        _cloud.State.Settings.EnableTunMode = ChkTunMode.IsChecked == true;
        _cloud.State.Settings.AllowLan = ChkAllowLan.IsChecked == true;
        _cloud.State.Settings.BypassRussia = ChkBypassRussia.IsChecked == true;
        _cloud.SaveLocalState();
        UpdateAdminPrivilegeBadgeUi();

        UpdateEngineSummaryPillsUi();

        if (_isConnected)
        {
            // TUN counts only when it is chosen and the process is elevated.
            var enableTun = _cloud.State.Settings.EnableTunMode
                            && XrayProcessManager.IsRunningAsAdministrator();
            // The proxy is forced whenever TUN cannot carry traffic. Example: not elevated with
            // TUN on and proxy off gives enableTun false and postRestartForceProxy true; elevated
            // with TUN on and proxy off gives false.
            var postRestartForceProxy = _cloud.State.Settings.EnableSystemProxy || !enableTun;

            var profile = GetActiveProfile();
            if (profile != null)
            {
                // The proxy settings are applied before the restart, with assumeTunAlreadyActive
                // false.
                _xray.ApplyWindowsSystemProxy(
                    postRestartForceProxy,
                    _xray.HttpPort,
                    profile.Address,
                    profile.BackupAddress,
                    profile.Sni,
                    _cloud.State.Settings.ExcludedDomains,
                    _cloud.State.Settings.ExcludedApps,
                    assumeTunAlreadyActive: false);
            }

            await OnWatchdogHotRestartCoreAsync();
        }
    }

    /// <summary>
    /// After the manual pool reset, the cards show the new counts at once instead of waiting for
    /// the next tick.
    /// </summary>
    private void BtnForceResetPool_Click(object sender, RoutedEventArgs e)
    {
        _bridge.ForceResetPool("Ручной сброс пула сокетов пользователем");
        UpdateChannelCardsUi();
    }

    /// <summary>
    /// An empty clipboard shows a notice, and clipboard read errors are shown as warnings.
    /// </summary>
    private async void BtnImportClipboard_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!System.Windows.Clipboard.ContainsText())
            {
                System.Windows.MessageBox.Show(
                    "Буфер обмена пуст.",
                    "Импорт VLESS / HTTPS",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            var raw = System.Windows.Clipboard.GetText();
            await ImportProfilesFromRawTextAsync(raw);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "Ошибка чтения буфера обмена: " + ex.Message,
                "Импорт VLESS / HTTPS",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// The input is cleared only when something was imported, so a failed entry stays editable.
    /// </summary>
    private async void BtnAddVlessUri_Click(object sender, RoutedEventArgs e)
    {
        var raw = TxtVlessUriInput.Text.Trim();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return;
        }

        BtnAddVlessUri.IsEnabled = false;
        try
        {
            var imported = await ImportProfilesFromRawTextAsync(raw);
            if (imported)
            {
                TxtVlessUriInput.Clear();
            }
        }
        finally
        {
            BtnAddVlessUri.IsEnabled = true;
        }
    }

    /// <summary>
    /// Passes the text to the cloud import and reports the result, returning false only when
    /// nothing was parsed. On success it expands the imported group, rebuilds the list from state,
    /// may activate the first imported profile, and pings that group in the background.
    /// </summary>
    private async Task<bool> ImportProfilesFromRawTextAsync(string raw)
    {
        // When connected, the core's HTTP port is handed to the import; otherwise null.
        var expectedPort = _isConnected ? _xray.HttpPort : (int?)null;
        var outcome = await _cloud.ImportFromInputOrUrlAsync(raw, expectedPort);

        var newCount = outcome.AddedCount;
        var total = outcome.TotalParsed;
        var groupName = outcome.GroupName;

        if (total == 0)
        {
            System.Windows.MessageBox.Show(
                "Не удалось распознать ссылку VLESS или загрузить подписку по https://.\n" +
                "Поддерживаются ссылки vless://, https:// (подписки и прямые конфиги) и Base64.",
                "Импорт профиля",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        // A non-empty group name is removed from the collapsed list, ignoring case, so the new
        // servers are visible.
        if (!string.IsNullOrWhiteSpace(groupName))
        {
            _cloud.State.Settings.CollapsedGroups?.RemoveAll(g =>
                string.Equals(g, groupName, StringComparison.OrdinalIgnoreCase));
            _cloud.SaveLocalState();
        }

        RefreshProfilesListFromCloudState();

        AppendLogSafe($"[Profiles] Импортировано профилей в «{groupName}»: +{newCount} новых (всего в подписке: {total}, всего в клиенте: {_profiles.Count}).");

        // Auto-select the first imported profile
        if (outcome.FirstProfile != null)
        {
            // Only for small imports (up to 3 profiles) or while disconnected
            if (total <= 3 || !_isConnected)
            {
                // Matched by id or by the raw URI, ignoring case.
                var selectedProfile = _profiles.FirstOrDefault(p => 
                    p.Id == outcome.FirstProfile.Id || 
                    string.Equals(p.RawUri, outcome.FirstProfile.RawUri, StringComparison.OrdinalIgnoreCase));
                if (selectedProfile != null)
                {
                    await ActivateSelectedProfileInternalAsync(selectedProfile);
                }
            }
        }

        // Only the imported group is pinged. If a ping is already running, this call returns
        // without pinging.
        _ = RunBackgroundPingAsync(groupName);
        return true;
    }

    /// <summary>
    /// Ignores selection changes raised before initialization, while code is setting the selection
    /// itself, or when nothing is selected.
    /// </summary>
    private async void LstProfiles_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_isInitialized || _suppressSelectionChanged || LstProfiles.SelectedItem is not VlessProfile selected)
        {
            return;
        }

        await ActivateSelectedProfileInternalAsync(selected);
    }

    /// <summary>
    /// Makes a profile the selected one everywhere: IsSelected flags, the list's SelectedItem, the
    /// saved SelectedProfileId and the group cards. When connected and the profile differs from the
    /// one the core runs with, it resets the exit IP, hot-restarts the core and re-resolves the
    /// exit IP. A non-routable profile is selected but the session is not switched to it.
    /// </summary>
    private async Task ActivateSelectedProfileInternalAsync(VlessProfile selected)
    {
        foreach (var p in _profiles)
        {
            p.IsSelected = p.Id == selected.Id;
        }

        if (!ReferenceEquals(LstProfiles.SelectedItem, selected))
        {
            // Suppressed so setting SelectedItem here does not come back through
            // LstProfiles_SelectionChanged.
            _suppressSelectionChanged = true;
            try
            {
                LstProfiles.SelectedItem = selected;
            }
            finally
            {
                _suppressSelectionChanged = false;
            }
        }

        _cloud.State.SelectedProfileId = selected.Id;
        _cloud.SaveLocalState();

        // Re-rendered so the selected card gets its highlight, which BuildServerCardBorder fixes
        // when a card is built.
        RenderSubscriptionGroupsUi();

        var snap = _watchdog.GetSnapshot();
        var exitText = _isConnected && !string.IsNullOrWhiteSpace(snap.ExitIp)
            ? $"{snap.ExitIp} ({snap.ExitLocation})"
            : _isConnected ? "определение IP через туннель..." : "Не подключено (IP появится после старта)";
        TxtRouteSummary.Text = $"Вход: {selected.Address}:{selected.Port} ({selected.Sni})  →  Выход VPN: {exitText}";

        if (_isConnected)
        {
            // Skips the restart when this is the profile the core already runs. During a restart
            // the check is bypassed, so the call below can register a pending pass.
            if (string.Equals(_activeConnectedProfileId, selected.Id, StringComparison.Ordinal) && !_isRestartingCore)
            {
                return;
            }

            // A non-routable entry stays selected in the UI, but the running session is not
            // switched to it.
            if (!VlessUriParser.IsRoutableServerHost(selected.Address) || selected.Port <= 0)
            {
                AppendLogSafe($"[Profiles] Профиль «{selected.Name}» ({selected.Address}:{selected.Port}) не является рабочим сервером — переключение пропущено.");
                return;
            }

            var mode = GetSelectedStreamMode();
            // The exit IP is cleared before the restart, so the old server's IP is not shown for
            // the new one.
            _watchdog.ResetExitIp();
            TxtConnectionStatus.Text = $"ПОДКЛЮЧЕНО • {selected.Name} ({(int)mode}x Multi-Stream)";
            TxtExitIpKpi.Text = "Определение IP...";
            TxtExitIpKpi.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38BDF8"));
            TxtRouteSummary.Text = $"Вход: {selected.Address}:{selected.Port} ({selected.Sni})  →  Выход VPN: определение IP через туннель...";

            await OnWatchdogHotRestartCoreAsync();
            UpdateAdminPrivilegeBadgeUi();
            _ = _watchdog.ResolveExitIpThroughTunnelAsync(_xray.HttpPort);
            AppendLogSafe($"[Profiles] Активный профиль переключён на «{selected.Name}» ({selected.Group}).");
        }
    }

    /// <summary>
    /// Copies the active profile as a URI that VlessUriParser.ToUri builds from its fields.
    /// </summary>
    private void BtnCopyProfileUri_Click(object sender, RoutedEventArgs e)
    {
        var profile = GetActiveProfile();
        if (profile == null)
        {
            System.Windows.MessageBox.Show("Нет профиля для копирования. Импортируйте ключ VLESS.", "ZaldaTec VPN", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        System.Windows.Clipboard.SetText(VlessUriParser.ToUri(profile));
        AppendLogSafe($"[Profiles] Ссылка профиля «{profile.Name}» скопирована в буфер обмена.");
    }

    /// <summary>
    /// Deletes the active profile from both lists and selects the first one remaining. Assigning
    /// LstProfiles.SelectedItem is not suppressed, so a remaining profile goes through
    /// LstProfiles_SelectionChanged and, if connected, can switch the running session to it. With
    /// no profiles left, the saved id becomes empty.
    /// </summary>
    private void BtnDeleteProfile_Click(object sender, RoutedEventArgs e)
    {
        var selected = GetActiveProfile();
        if (selected == null)
        {
            System.Windows.MessageBox.Show("Нет профилей для удаления.", "ZaldaTec VPN", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _profiles.Remove(selected);
        _cloud.State.Profiles.RemoveAll(p => p.Id == selected.Id);

        var next = _profiles.FirstOrDefault();
        _cloud.State.SelectedProfileId = next?.Id ?? string.Empty;
        _cloud.SaveLocalState();

        LstProfiles.SelectedItem = next;
        RenderSubscriptionGroupsUi();

        AppendLogSafe($"[Profiles] Профиль «{selected.Name}» удалён.");
    }

    /// <summary>
    /// Signs in with the typed email. On success, the profile list and account header are rebuilt
    /// from state; otherwise the UI is left as it was.
    /// </summary>
    private async void BtnGoogleSignIn_Click(object sender, RoutedEventArgs e)
    {
        BtnGoogleSignIn.IsEnabled = false;
        try
        {
            var email = TxtGoogleEmailInput.Text.Trim();
            var success = await _cloud.SignInWithGoogleAsync(email);
            if (success)
            {
                RefreshProfilesListFromCloudState();
                RefreshGoogleAccountHeader();
            }
        }
        finally
        {
            BtnGoogleSignIn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Syncs, then rebuilds the list and header from state; finally re-enables the button in every
    /// case.
    /// </summary>
    private async void BtnCloudSync_Click(object sender, RoutedEventArgs e)
    {
        BtnCloudSync.IsEnabled = false;
        try
        {
            await _cloud.SyncNowAsync();
            RefreshProfilesListFromCloudState();
            RefreshGoogleAccountHeader();
        }
        finally
        {
            BtnCloudSync.IsEnabled = true;
        }
    }

    /// <summary>
    /// Rebuilds _profiles from state, keeping the saved selection or falling back to the first
    /// profile. Selection events are suppressed for the whole rebuild, so clearing and refilling
    /// the collection never activates a profile or restarts the core.
    /// </summary>
    private void RefreshProfilesListFromCloudState()
    {
        _suppressSelectionChanged = true;
        try
        {
            var currentId = _cloud.State.SelectedProfileId;
            _profiles.Clear();
            foreach (var profile in _cloud.State.Profiles)
            {
                _profiles.Add(profile);
            }

            var selected = _profiles.FirstOrDefault(p => p.Id == currentId) ?? _profiles.FirstOrDefault();
            if (selected != null)
            {
                foreach (var p in _profiles)
                {
                    p.IsSelected = p.Id == selected.Id;
                }

                LstProfiles.SelectedItem = selected;
            }
        }
        finally
        {
            _suppressSelectionChanged = false;
        }

        RenderSubscriptionGroupsUi();
    }

    private async void BtnPingAll_Click(object sender, RoutedEventArgs e)
    {
        await RunBackgroundPingAsync();
    }

    /// <summary>
    /// Pings all profiles or one group through the cloud client, then copies PingMs and LastPingAt
    /// back onto _profiles by id and re-renders. Only one run happens at a time, and a call made
    /// meanwhile returns at once. Errors are logged, and the button is restored in finally.
    /// </summary>
    private async Task RunBackgroundPingAsync(string? targetGroup = null)
    {
        if (_isPinging)
        {
            return;
        }

        _isPinging = true;
        // The button state is changed through Dispatcher.Invoke, which runs the delegate inline
        // when already on the UI thread.
        await Dispatcher.Invoke(async () =>
        {
            if (BtnPingAll != null) BtnPingAll.IsEnabled = false;
            if (TxtPingAllBtn != null) TxtPingAllBtn.Text = "⏳ Пинг...";
        });

        try
        {
            var aliveCount = await _cloud.PingAllProfilesAsync(targetGroup);
            var total = string.IsNullOrWhiteSpace(targetGroup)
                ? _cloud.State.Profiles.Count
                : _cloud.State.Profiles.Count(p => string.Equals(p.Group, targetGroup, StringComparison.OrdinalIgnoreCase));

            await Dispatcher.Invoke(async () =>
            {
                foreach (var p in _profiles)
                {
                    // Each value is looked up by id in state and copied onto the list entry with
                    // that id.
                    var saved = _cloud.State.Profiles.FirstOrDefault(sp => sp.Id == p.Id);
                    if (saved != null)
                    {
                        p.PingMs = saved.PingMs;
                        p.LastPingAt = saved.LastPingAt;
                    }
                }

                RenderSubscriptionGroupsUi();
            });

            AppendLogSafe($"[Ping] Проверка серверов завершена: доступно {aliveCount} из {total}.");
        }
        catch (Exception ex)
        {
            AppendLogSafe($"[Ping] Ошибка проверки пинга: {ex.Message}");
        }
        finally
        {
            _isPinging = false;
            await Dispatcher.Invoke(async () =>
            {
                if (BtnPingAll != null) BtnPingAll.IsEnabled = true;
                if (TxtPingAllBtn != null) TxtPingAllBtn.Text = "⚡ Пропинговать";
            });
        }
    }

    /// <summary>
    /// Saves the alive-only and sort-by-ping filters and re-renders.
    /// </summary>
    private void FilterCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized)
        {
            return;
        }

        _cloud.State.Settings.FilterOnlyAlive = ChkFilterOnlyAlive.IsChecked == true;
        _cloud.State.Settings.SortByPing = ChkSortByPing.IsChecked == true;
        _cloud.SaveLocalState();
        RenderSubscriptionGroupsUi();
    }

    /// <summary>
    /// Every keystroke saves the trimmed query and re-renders the groups.
    /// </summary>
    private void TxtCountryFilter_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (!_isInitialized)
        {
            return;
        }

        _cloud.State.Settings.FilterCountryQuery = TxtCountryFilter.Text.Trim();
        _cloud.SaveLocalState();
        RenderSubscriptionGroupsUi();
    }

    private void BtnClearCountryFilter_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the text raises TextChanged, which saves and re-renders.
        TxtCountryFilter.Text = string.Empty;
    }

    /// <summary>
    /// Country chips toggle. Clicking the chip whose Tag equals the current filter, ignoring case,
    /// clears the filter; any other chip replaces it. In both cases TextChanged does the saving.
    /// </summary>
    private void BtnQuickCountryChip_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button btn || btn.Tag is not string country)
        {
            return;
        }

        var current = TxtCountryFilter.Text.Trim();
        if (string.Equals(current, country, StringComparison.OrdinalIgnoreCase))
        {
            TxtCountryFilter.Text = string.Empty;
        }
        else
        {
            TxtCountryFilter.Text = country;
        }
    }

    /// <summary>
    /// Collapses every group by storing all normalized group names, deduplicated ignoring case.
    /// </summary>
    private void BtnCollapseAllGroups_Click(object sender, RoutedEventArgs e)
    {
        var groups = _profiles
            .Select(p => NormalizeGroupName(p.Group))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        _cloud.State.Settings.CollapsedGroups = groups;
        _cloud.SaveLocalState();
        RenderSubscriptionGroupsUi();
    }

    private void BtnExpandAllGroups_Click(object sender, RoutedEventArgs e)
    {
        _cloud.State.Settings.CollapsedGroups = new List<string>();
        _cloud.SaveLocalState();
        RenderSubscriptionGroupsUi();
    }

    /// <summary>
    /// Blank or missing group names map to the default group, and other names are trimmed.
    /// Grouping, collapsing and deletion all use this, so their keys match.
    /// </summary>
    private static string NormalizeGroupName(string? group)
    {
        return string.IsNullOrWhiteSpace(group) ? "Мои серверы" : group.Trim();
    }

    /// <summary>
    /// Parses both exclusion boxes into settings, refreshes the summary and badge, and applies the
    /// exclusions live when connected.
    /// </summary>
    private async void BtnApplyExclusions_Click(object sender, RoutedEventArgs e)
    {
        SaveExclusionsFromInputs();
        UpdateEngineSummaryPillsUi();
        UpdateExclusionsQuickBadgeUi();

        await ApplyExclusionsIfConnectedAsync("применены на лету");
    }

    /// <summary>
    /// When connected, reapplies the system proxy with the current exclusions, hot-restarts the
    /// core and logs the counts; otherwise it only logs that they were saved. actionLabel changes
    /// only the log text.
    /// </summary>
    private async Task ApplyExclusionsIfConnectedAsync(string actionLabel)
    {
        var domCount = _cloud.State.Settings.ExcludedDomains?.Count ?? 0;
        var appCount = _cloud.State.Settings.ExcludedApps?.Count ?? 0;

        if (_isConnected)
        {
            var tunActive = ChkTunMode.IsChecked == true && XrayProcessManager.IsRunningAsAdministrator() && _xray.IsTunActive;
            // The proxy is used unless TUN is checked, the process is elevated and the core
            // reports TUN active. Example: TUN checked but the core running without TUN gives
            // true.
            var isSystemProxy = (ChkSystemProxy.IsChecked == true) || !tunActive;

            var profile = GetActiveProfile();
            if (profile != null)
            {
                _xray.ApplyWindowsSystemProxy(
                    isSystemProxy,
                    _xray.HttpPort,
                    profile.Address,
                    profile.BackupAddress,
                    profile.Sni,
                    _cloud.State.Settings.ExcludedDomains,
                    _cloud.State.Settings.ExcludedApps,
                    assumeTunAlreadyActive: false);
            }

            await OnWatchdogHotRestartCoreAsync();
            AppendLogSafe($"[Split-Tunnel] Исключения {actionLabel} (доменов: {domCount}, приложений: {appCount}).");
        }
        else
        {
            AppendLogSafe($"[Split-Tunnel] Исключения сохранены (доменов: {domCount}, приложений: {appCount}).");
        }
    }

    /// <summary>
    /// Normalizes both boxes and saves them. Domains are split on commas, semicolons and
    /// whitespace, lowercased and deduplicated. Apps are split only on commas, semicolons and line
    /// breaks, so names with spaces survive, and they keep their case. Example: domains "A.ru; b.ru
    /// a.ru" become "a.ru, b.ru". Empty boxes give empty lists.
    /// </summary>
    private void SaveExclusionsFromInputs()
    {
        var domainSeparators = new[] { ',', ';', '\r', '\n', ' ', '\t' };
        var domains = (TxtExcludedDomains.Text ?? string.Empty)
            .Split(domainSeparators, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim().ToLowerInvariant())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var appSeparators = new[] { ',', ';', '\r', '\n' };
        var apps = (TxtExcludedApps.Text ?? string.Empty)
            .Split(appSeparators, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        _cloud.State.Settings.ExcludedDomains = domains;
        _cloud.State.Settings.ExcludedApps = apps;

        // The normalized lists are written back, so the boxes show exactly what was saved.
        TxtExcludedDomains.Text = string.Join(", ", domains);
        TxtExcludedApps.Text = string.Join(", ", apps);
        _cloud.SaveLocalState();
    }

    /// <summary>
    /// Adds the preset domains not already in the box, ignoring case and keeping the existing
    /// order, then saves, refreshes and applies without awaiting.
    /// </summary>
    private void AppendExcludedDomainPresets(params string[] items)
    {
        var existingSeparators = new[] { ',', ';', '\r', '\n', ' ', '\t' };
        var currentItems = (TxtExcludedDomains.Text ?? string.Empty)
            .Split(existingSeparators, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim().ToLowerInvariant())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList();

        foreach (var item in items)
        {
            if (!currentItems.Contains(item, StringComparer.OrdinalIgnoreCase))
            {
                currentItems.Add(item);
            }
        }

        TxtExcludedDomains.Text = string.Join(", ", currentItems);
        SaveExclusionsFromInputs();
        UpdateEngineSummaryPillsUi();
        UpdateExclusionsQuickBadgeUi();
        _ = ApplyExclusionsIfConnectedAsync("обновлены из пресета и применены");
    }

    /// <summary>
    /// A fixed domain list added through AppendExcludedDomainPresets, so entries already present
    /// are not duplicated.
    /// </summary>
    private void BtnPresetRuBanks_Click(object sender, RoutedEventArgs e)
    {
        AppendExcludedDomainPresets(
            // Госуслуги и Государственные порталы
            "gosuslugi.ru",
            "nalog.ru",
            "mos.ru",
            "emias.info",

            // Банки и Финансы
            "sberbank.ru",
            "online.sberbank.ru",
            "tbank.ru",
            "tinkoff.ru",
            "vtb.ru",
            "alfabank.ru",
            "gazprombank.ru",
            "raiffeisen.ru",
            "nspk.ru");
    }

    /// <summary>
    /// Another fixed domain list, added in the same way.
    /// </summary>
    private void BtnPresetRuServices_Click(object sender, RoutedEventArgs e)
    {
        AppendExcludedDomainPresets(
            // Поиск / Порталы
            "yandex.ru",
            "ya.ru",
            "yastatic.net",
            "vk.com",
            "vkvideo.ru",
            "mail.ru",

            // Маркетплейсы
            "ozon.ru",
            "wb.ru",
            "wildberries.ru",
            "avito.ru",

            // Медиа / Карты
            "kinopoisk.ru",
            "rutube.ru",
            "2gis.ru");
    }

    /// <summary>
    /// These entries start with a dot and are stored unchanged, like any other domain.
    /// </summary>
    private void BtnPresetRuTlds_Click(object sender, RoutedEventArgs e)
    {
        AppendExcludedDomainPresets(
            ".ru",
            ".su",
            ".xn--p1ai"
   );
    }

    /// <summary>
    /// Empties the domain box. SaveExclusionsFromInputs then stores an empty list, and the change
    /// is applied when connected.
    /// </summary>
    private void BtnClearExcludedDomains_Click(object sender, RoutedEventArgs e)
    {
        TxtExcludedDomains.Text = string.Empty;
        SaveExclusionsFromInputs();
        UpdateEngineSummaryPillsUi();
        UpdateExclusionsQuickBadgeUi();
        _ = ApplyExclusionsIfConnectedAsync("очищены (домены) и применены");
    }

    /// <summary>
    /// Adds the chosen executables by file name only: the folder part is dropped, and names already
    /// listed are skipped, ignoring case.
    /// </summary>
    private void BtnBrowseExcludedApp_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Выберите приложение Windows (.exe) для исключения из фильтрации",
            Filter = "Приложения Windows (*.exe)|*.exe|Все файлы (*.*)|*.*",
            Multiselect = true
        };

        if (dialog.ShowDialog(this) == true)
        {
            var existingSeparators = new[] { ',', ';', '\r', '\n' };
            var currentItems = (TxtExcludedApps.Text ?? string.Empty)
                .Split(existingSeparators, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList();

            foreach (var path in dialog.FileNames)
            {
                var name = System.IO.Path.GetFileName(path);
                if (!string.IsNullOrWhiteSpace(name) && !currentItems.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    currentItems.Add(name);
                }
            }

            TxtExcludedApps.Text = string.Join(", ", currentItems);
            SaveExclusionsFromInputs();
            UpdateEngineSummaryPillsUi();
            UpdateExclusionsQuickBadgeUi();
            _ = ApplyExclusionsIfConnectedAsync("обновлены (приложение) и применены");
        }
    }

    /// <summary>
    /// Clears the app exclusions and redraws the catalog, so no card stays checked.
    /// </summary>
    private void BtnClearExcludedApps_Click(object sender, RoutedEventArgs e)
    {
        TxtExcludedApps.Text = string.Empty;
        SaveExclusionsFromInputs();
        UpdateEngineSummaryPillsUi();
        UpdateExclusionsQuickBadgeUi();
        RenderAppCatalogCheckboxesUi();
        _ = ApplyExclusionsIfConnectedAsync("очищены (приложения) и применены");
    }

    /// <summary>
    /// Merges preset apps into the app box. When domains are given, AppendExcludedDomainPresets
    /// does the saving, and because SaveExclusionsFromInputs reads both boxes, the new apps are
    /// saved in the same step. Otherwise the apps are saved here. The catalog is redrawn last so
    /// the new checks show.
    /// </summary>
    private void AddExcludedAppsAndDomainsPreset(string[] appsToAdd, string[] domainsToAdd)
    {
        var existingSeparators = new[] { ',', ';', '\r', '\n' };
        var currentItems = (TxtExcludedApps.Text ?? string.Empty)
            .Split(existingSeparators, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList();

        foreach (var item in appsToAdd)
        {
            if (!currentItems.Contains(item, StringComparer.OrdinalIgnoreCase))
            {
                currentItems.Add(item);
            }
        }

        TxtExcludedApps.Text = string.Join(", ", currentItems);

        if (domainsToAdd.Length > 0)
        {
            AppendExcludedDomainPresets(domainsToAdd);
        }
        else
        {
            SaveExclusionsFromInputs();
            UpdateEngineSummaryPillsUi();
            UpdateExclusionsQuickBadgeUi();
            _ = ApplyExclusionsIfConnectedAsync("обновлены из пресета и применены");
        }

        RenderAppCatalogCheckboxesUi();
    }

    /// <summary>
    /// Each preset button here passes fixed lists of executables and domains; an empty domain list
    /// saves only the apps.
    /// </summary>
    private void BtnPresetAppMax_Click(object sender, RoutedEventArgs e)
    {
        AddExcludedAppsAndDomainsPreset(
            new[] { "max.exe", "max-service.exe" },
            new[] { "oneme.ru", "api2.oneme.ru", "max.ru", "web.max.ru", "okcdn.ru", "calls.okcdn.ru", "mycdn.me" });
    }

    private void BtnPresetAppYandex_Click(object sender, RoutedEventArgs e)
    {
        AddExcludedAppsAndDomainsPreset(
            new[] { "browser.exe" },
            new[] { "yandex.ru", "ya.ru", "yastatic.net", "kinopoisk.ru" });
    }

    private void BtnPresetAppSaby1C_Click(object sender, RoutedEventArgs e)
    {
        AddExcludedAppsAndDomainsPreset(
            new[] { "saby.exe", "1cv8.exe" },
            new[] { "saby.ru", "sbis.ru", "tensor.ru", "1c.ru", "nalog.ru", "gosuslugi.ru" });
    }

    private void BtnPresetAppSteam_Click(object sender, RoutedEventArgs e)
    {
        AddExcludedAppsAndDomainsPreset(
            new[] { "steam.exe" },
            Array.Empty<string>());
    }

    private void BtnRefreshAppCatalog_Click(object sender, RoutedEventArgs e)
    {
        RefreshDiscoveredAppsCatalogUi();
    }

    private void TxtAppCatalogSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_isInitialized)
        {
            return;
        }

        RenderAppCatalogCheckboxesUi();
    }

    /// <summary>
    /// Rescans installed apps and redraws the catalog. Errors are swallowed, and if the scan itself
    /// throws, the previous list stays.
    /// </summary>
    private void RefreshDiscoveredAppsCatalogUi()
    {
        try
        {
            _discoveredApps = WindowsAppCatalog.DiscoverApps();
            RenderAppCatalogCheckboxesUi();
        }
        catch
        {
            // Ignore catalog scanning errors
        }
    }

    /// <summary>
    /// Rebuilds the catalog cards from _discoveredApps. The app box is parsed into a set of file
    /// names, so an entry stored as a full path also marks its card as checked. Cards matching the
    /// search in name, exe or category are ordered checked first, then recommended, then running
    /// now, then by name.
    /// </summary>
    private void RenderAppCatalogCheckboxesUi()
    {
        if (AppCatalogItemsPanel == null)
        {
            return;
        }

        AppCatalogItemsPanel.Children.Clear();

        var selectedSet = new HashSet<string>(
            (TxtExcludedApps?.Text ?? string.Empty)
                .Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => System.IO.Path.GetFileName(s.Trim()))
                .Where(s => !string.IsNullOrWhiteSpace(s)),
            StringComparer.OrdinalIgnoreCase);

        var q = (TxtAppCatalogSearch?.Text ?? string.Empty).Trim().ToLowerInvariant();

        foreach (var app in _discoveredApps
            .Where(a => string.IsNullOrEmpty(q)
                        || a.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || a.ExeName.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || a.CategoryBadge.Contains(q, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(a => selectedSet.Contains(a.ExeName))
            .ThenByDescending(a => a.IsRecommended)
            .ThenByDescending(a => a.IsRunningNow)
            .ThenBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList())
        {
            var isChecked = selectedSet.Contains(app.ExeName);

            var cardBorder = new Border
            {
                Width = 248,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isChecked ? "#0F2925" : "#0D1526")),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isChecked ? "#10B981" : (app.IsRecommended ? "#2A4365" : "#1E2D4A"))),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 6, 6),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = !string.IsNullOrWhiteSpace(app.FullPath)
                    ? $"{app.DisplayName} ({app.ExeName})\nПуть: {app.FullPath}\n{app.CategoryBadge}"
                    : $"{app.DisplayName} ({app.ExeName})\n{app.CategoryBadge}"
            };

            var rowGrid = new Grid();
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var checkBox = new CheckBox
            {
                IsChecked = isChecked,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 7, 0),
                IsHitTestVisible = false // Clicking the whole card triggers the toggle
            };
            Grid.SetColumn(checkBox, 0);
            rowGrid.Children.Add(checkBox);

            var textStack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center
            };

            textStack.Children.Add(new TextBlock
            {
                Text = $"{app.DisplayName} ({app.ExeName})",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isChecked ? "#34D399" : "#F8FAFC")),
                TextTrimming = TextTrimming.CharacterEllipsis
            });

            textStack.Children.Add(new TextBlock
            {
                Text = app.CategoryBadge,
                FontSize = 9.5,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(app.BadgeColorHex)),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 1, 0, 0)
            });

            Grid.SetColumn(textStack, 1);
            rowGrid.Children.Add(textStack);

            cardBorder.Child = rowGrid;

            // Copied into a local so each card's handler toggles its own app.
            var targetExe = app.ExeName;
            cardBorder.MouseLeftButtonUp += (_, _) =>
            {
                ToggleExcludedAppByName(targetExe);
            };

            AppCatalogItemsPanel.Children.Add(cardBorder);
        }
    }

    /// <summary>
    /// Toggles one executable in the app box. Existing entries are matched by file name, so an
    /// entry stored as a full path counts as the same app and is removed; removing leaves every
    /// other entry in place. It then saves, refreshes, redraws the catalog and applies without
    /// awaiting.
    /// </summary>
    private void ToggleExcludedAppByName(string exeName)
    {
        var currentItems = (TxtExcludedApps.Text ?? string.Empty)
            .Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .ToList();

        var existing = currentItems.FirstOrDefault(x => string.Equals(System.IO.Path.GetFileName(x), exeName, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            currentItems.Remove(existing);
        }
        else
        {
            currentItems.Add(exeName);
            
            // Если это клиент MAX, автоматом добавляем и фоновый процесс-узел max-service.exe
            if (string.Equals(exeName, "max.exe", StringComparison.OrdinalIgnoreCase) && 
                !currentItems.Contains("max-service.exe", StringComparer.OrdinalIgnoreCase))
            {
                currentItems.Add("max-service.exe");
            }
        }

        TxtExcludedApps.Text = string.Join(", ", currentItems);
        SaveExclusionsFromInputs();
        UpdateEngineSummaryPillsUi();
        UpdateExclusionsQuickBadgeUi();
        RenderAppCatalogCheckboxesUi();
        _ = ApplyExclusionsIfConnectedAsync("обновлены (каталог приложений) и применены");
    }

    private void BtnMinimizeToTray_Click(object sender, RoutedEventArgs e)
    {
        HideToSystemTray();
    }

    /// <summary>
    /// Hides the window and drops it from the taskbar; the session and timer keep running.
    /// </summary>
    private void HideToSystemTray()
    {
        Hide();
        ShowInTaskbar = false;
        _tray.ShowMinimizedToTrayNotification(_isConnected);
        AppendLogSafe("[Tray] Окно свёрнуто в системный трей Windows. Нажмите на иконку в трее для возврата.");
    }

    /// <summary>
    /// Brings the window back to the taskbar, shows it, restores it if minimized and activates it.
    /// Setting Topmost on and then off raises it above other windows without leaving it on top.
    /// </summary>
    private void RestoreFromSystemTray()
    {
        ShowInTaskbar = true;
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private void BtnExitApplicationCompletely_Click(object sender, RoutedEventArgs e)
    {
        ExitApplicationCompletely();
    }

    /// <summary>
    /// _isExplicitExit is set before the shutdown, so the Closing handler does not cancel the close
    /// and hide the window.
    /// </summary>
    private void ExitApplicationCompletely()
    {
        _isExplicitExit = true;
        ShutdownAllServices();
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Opens the link through the shell's default handler; failures are ignored.
    /// </summary>
    private void TxtDeveloperWebsite_MouseLeftButtonUp(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://vendor.example",
                UseShellExecute = true
            });
        }
        catch
        {
            // Ignore
        }
    }

    /// <summary>
    /// Rebuilds the server list as one card per group. Groups come from NormalizeGroupName and are
    /// ordered with one fixed core group first, the default group second and the rest
    /// alphabetically. Each group is filtered, optionally sorted by ping, and given a header with
    /// counts and action buttons; a collapsed group shows only its header. If nothing was added, a
    /// placeholder tells whether there are no profiles or just no matches.
    /// </summary>
    private void RenderSubscriptionGroupsUi()
    {
        if (ProfilesGroupsPanel == null)
        {
            return;
        }

        ProfilesGroupsPanel.Children.Clear();

        var showAliveOnly = ChkFilterOnlyAlive?.IsChecked == true;
        var sortByPing = ChkSortByPing?.IsChecked == true;
        var countryQuery = TxtCountryFilter?.Text?.Trim() ?? string.Empty;
        // Collapsed names are compared ignoring case, like the group keys.
        var collapsedGroups = new HashSet<string>(
            _cloud.State.Settings.CollapsedGroups ?? new List<string>(),
            StringComparer.OrdinalIgnoreCase);

        var totalCount = _profiles.Count;
        var aliveCount = _profiles.Count(p => p.IsAlive);
        if (TxtAliveSummary != null)
        {
            // Example: 12 profiles with 3 alive show the alive count as 3 of 12 once any PingMs is
            // non-zero; otherwise only the total is shown.
            var hasPings = _profiles.Any(p => p.PingMs != 0);
            TxtAliveSummary.Text = hasPings
                ? $"Живых: {aliveCount} / {totalCount}"
                : $"Серверов: {totalCount}";
            TxtAliveSummary.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(aliveCount > 0 ? "#34D399" : "#38BDF8"));
        }

        var groups = _profiles
            .GroupBy(p => NormalizeGroupName(p.Group), StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => string.Equals(g.Key, "ZaldaTec Core", StringComparison.OrdinalIgnoreCase) ? 0
                : string.Equals(g.Key, "Мои серверы", StringComparison.OrdinalIgnoreCase) ? 1
                : 2)
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var renderedProfileCount = 0;
        foreach (var group in groups)
        {
            var groupKey = group.Key;
            var allProfiles = group.ToList();
            var aliveInGroup = allProfiles.Count(p => p.IsAlive);

            IEnumerable<VlessProfile> filtered = allProfiles;
            if (showAliveOnly)
            {
                filtered = filtered.Where(p => p.IsAlive);
            }

            if (!string.IsNullOrWhiteSpace(countryQuery))
            {
                filtered = filtered.Where(p => VlessUriParser.MatchesCountryFilter(p, countryQuery));
            }

            if (sortByPing)
            {
                // Orders positive pings ascending, then PingMs 0, then negative values, with names
                // breaking ties. Example: 120, 0, −1 and 45 sort as 45, 120, 0, −1.
                filtered = filtered
                    .OrderBy(p => p.PingMs > 0 ? 0 : p.PingMs == 0 ? 1 : 2)
                    .ThenBy(p => p.PingMs > 0 ? p.PingMs : int.MaxValue)
                    .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase);
            }

            var toRender = filtered.ToList();
            renderedProfileCount += toRender.Count;

            // A group left empty by the alive or country filter is skipped entirely.
            if (toRender.Count == 0 && (!string.IsNullOrWhiteSpace(countryQuery) || showAliveOnly))
            {
                continue;
            }

            // The refresh button appears only if some profile in the group has a subscription URL
            // starting with http; the first such URL is used.
            var subscriptionUrl = allProfiles.Select(p => p.SubscriptionUrl).FirstOrDefault(u => !string.IsNullOrWhiteSpace(u) && u.StartsWith("http", StringComparison.OrdinalIgnoreCase));
            var hasServers = allProfiles.Any();

            var collapsed = collapsedGroups.Contains(groupKey);
            var triangle = collapsed ? "▶" : "▼";

            var card = new StackPanel
            {
                Margin = new Thickness(0, 0, 0, 8)
            };

            // Header
            var header = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#121D33")),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#243554")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 0, 0, collapsed ? 0 : 5),
                Cursor = System.Windows.Input.Cursors.Hand
            };

            var headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var nameStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            nameStack.Children.Add(new TextBlock
            {
                Text = triangle,
                FontSize = 10,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38BDF8")),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 7, 0)
            });
            nameStack.Children.Add(new TextBlock
            {
                Text = groupKey,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F8FAFC")),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 175
            });

            var statsBadge = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0A101D")),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E2D4A")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(7, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // A filtered group shows shown/total, an unfiltered one its total. The alive count
            // always covers the whole group.
            var statsText = toRender.Count != allProfiles.Count
                ? $"{toRender.Count}/{allProfiles.Count} • 🟢 {aliveInGroup}"
                : $"{allProfiles.Count} серв. • 🟢 {aliveInGroup}";
            statsBadge.Child = new TextBlock
            {
                Text = statsText,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8"))
            };
            nameStack.Children.Add(statsBadge);

            Grid.SetColumn(nameStack, 0);
            headerGrid.Children.Add(nameStack);

            var actionsStack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            if (!string.IsNullOrWhiteSpace(subscriptionUrl))
            {
                var updateBtn = new Button
                {
                    Style = (Style)FindResource("ModernButtonStyle"),
                    Content = "↻",
                    Padding = new Thickness(6, 1, 6, 1),
                    FontSize = 10.5,
                    Margin = new Thickness(4, 0, 0, 0),
                    ToolTip = $"Обновить подписку «{groupKey}» по URL"
                };
                var capturedUrl = subscriptionUrl;
                updateBtn.Click += async (_, args) =>
                {
                    args.Handled = true;
                    await ImportProfilesFromRawTextAsync(capturedUrl);
                };
                actionsStack.Children.Add(updateBtn);
            }

            var pingBtn = new Button
            {
                Style = (Style)FindResource("ModernButtonStyle"),
                Content = "⚡",
                Padding = new Thickness(6, 1, 6, 1),
                FontSize = 10.5,
                Margin = new Thickness(4, 0, 0, 0),
                ToolTip = $"Пропинговать серверы подписки «{groupKey}»"
            };
            var capturedGroup = groupKey;
            pingBtn.Click += async (_, args) =>
            {
                args.Handled = true;
                await RunBackgroundPingAsync(capturedGroup);
            };
            actionsStack.Children.Add(pingBtn);

            if (hasServers)
            {
                var delBtn = new Button
                {
                    Style = (Style)FindResource("ModernButtonStyle"),
                    Content = "🗑",
                    Padding = new Thickness(6, 1, 6, 1),
                    FontSize = 10.5,
                    Margin = new Thickness(4, 0, 0, 0),
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3B1219")),
                    BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#7F1D1D")),
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FCA5A5")),
                    ToolTip = $"Удалить подписку «{groupKey}»"
                };
                delBtn.Click += (_, args) =>
                {
                    args.Handled = true;
                    DeleteSubscriptionGroup(capturedGroup);
                };
                actionsStack.Children.Add(delBtn);
            }

            Grid.SetColumn(actionsStack, 1);
            headerGrid.Children.Add(actionsStack);

            header.Child = headerGrid;
            header.MouseLeftButtonUp += (_, args) =>
            {
                // A click that a child button has already handled does not toggle the group.
                if (args.Handled) return;
                ToggleGroupCollapsedState(capturedGroup);
            };

            card.Children.Add(header);

            if (!collapsed)
            {
                foreach (var profile in toRender)
                {
                    card.Children.Add(BuildServerCardBorder(profile));
                }
            }

            ProfilesGroupsPanel.Children.Add(card);
        }

        if (ProfilesGroupsPanel.Children.Count == 0)
        {
            var empty = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#090E19")),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E2D4A")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 18, 14, 18),
                Margin = new Thickness(0, 4, 0, 0),
                Child = new TextBlock
                {
                    Text = _profiles.Count == 0
                        ? "Нет добавленных профилей VLESS.\nВставьте ссылку vless:// или URL подписки https:// в поле выше либо нажмите «Из буфера»."
                        : "Нет серверов, подходящих под текущий фильтр.\nОтключите «Только живые», нажмите «⚡ Пропинговать» или очистите фильтр по стране.",
                    FontSize = 11.5,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8")),
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                }
            };
            ProfilesGroupsPanel.Children.Add(empty);
        }
    }

    /// <summary>
    /// Builds one server card. The selected look is fixed when the card is built, from
    /// SelectedProfileId, so a card's highlight changes only when the list is re-rendered. Hover
    /// colours apply only to unselected cards, and a click activates the profile.
    /// </summary>
    private System.Windows.UIElement BuildServerCardBorder(VlessProfile profile)
    {
        var isSelected = profile.Id == _cloud.State.SelectedProfileId;

        var cardBorder = new Border
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isSelected ? "#0E2324" : "#0A101D")),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isSelected ? "#10B981" : "#1E2D4A")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(11, 8, 11, 8),
            Margin = new Thickness(0, 0, 0, 5),
            Cursor = System.Windows.Input.Cursors.Hand
        };

        var rowGrid = new Grid();
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var selectionBar = new Border
        {
            Width = 4,
            CornerRadius = new CornerRadius(2),
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isSelected ? "#10B981" : "#334155")),
            Margin = new Thickness(0, 2, 10, 2)
        };
        Grid.SetColumn(selectionBar, 0);
        rowGrid.Children.Add(selectionBar);

        var textStack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };

        // Line 1: CountryTag + Name + Active Tag
        var line1 = new WrapPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        
        if (!string.IsNullOrWhiteSpace(profile.CountryTag))
        {
            var tagBadge = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#152036")),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#243554")),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 1, 5, 1),
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            tagBadge.Child = new TextBlock
            {
                Text = profile.CountryTag,
                FontSize = 9.5,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38BDF8"))
            };
            line1.Children.Add(tagBadge);
        }

        line1.Children.Add(new TextBlock
        {
            Text = profile.Name,
            FontWeight = FontWeights.Bold,
            FontSize = 13,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(isSelected ? "#34D399" : "#F8FAFC")),
            VerticalAlignment = VerticalAlignment.Center
        });

        if (isSelected)
        {
            var activeBadge = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981")),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 1, 5, 1),
                Margin = new Thickness(7, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            activeBadge.Child = new TextBlock
            {
                Text = "АКТИВЕН",
                FontSize = 9,
                FontWeight = FontWeights.ExtraBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#04130D"))
            };
            line1.Children.Add(activeBadge);
        }

        textStack.Children.Add(line1);

        // Line 2: Host, Port • Protocol • TLS
        textStack.Children.Add(new TextBlock
        {
            Text = profile.DisplaySubtitle,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 10.5,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#94A3B8")),
            Margin = new Thickness(0, 2, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        Grid.SetColumn(textStack, 1);
        rowGrid.Children.Add(textStack);

        var pingColor = (Color)ColorConverter.ConvertFromString(profile.PingBadgeColor);
        // The background uses the ping colour at alpha 28 of 255, about 11% opacity, while the
        // border and text use the full colour.
        var pingBadge = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(28, pingColor.R, pingColor.G, pingColor.B)),
            BorderBrush = new SolidColorBrush(pingColor),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(7, 3, 7, 3),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        pingBadge.Child = new TextBlock
        {
            Text = profile.PingBadgeText,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 10.5,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(pingColor)
        };
        Grid.SetColumn(pingBadge, 2);
        rowGrid.Children.Add(pingBadge);

        cardBorder.Child = rowGrid;

        cardBorder.MouseEnter += (_, _) =>
        {
            if (!isSelected)
            {
                cardBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#121D33"));
                cardBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2D446E"));
            }
        };
        cardBorder.MouseLeave += (_, _) =>
        {
            if (!isSelected)
            {
                cardBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0A101D"));
                cardBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E2D4A"));
            }
        };
        cardBorder.MouseLeftButtonUp += async (_, _) =>
        {
            await ActivateSelectedProfileInternalAsync(profile);
        };

        return cardBorder;
    }

    /// <summary>
    /// Adds or removes a group key in the saved collapsed list, matching ignoring case, then saves
    /// and redraws.
    /// </summary>
    private void ToggleGroupCollapsedState(string groupKey)
    {
        _cloud.State.Settings.CollapsedGroups ??= new List<string>();
        var list = _cloud.State.Settings.CollapsedGroups;
        var existing = list.FirstOrDefault(g => string.Equals(g, groupKey, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            list.Remove(existing);
        }
        else
        {
            list.Add(groupKey);
        }

        _cloud.SaveLocalState();
        RenderSubscriptionGroupsUi();
    }

    /// <summary>
    /// Deletes every profile of one normalized group from both _profiles and state, after
    /// confirmation. If the selected profile was among them, the first remaining profile becomes
    /// selected. Setting LstProfiles.SelectedItem is not suppressed, so a connected session may
    /// switch to that profile through LstProfiles_SelectionChanged.
    /// </summary>
    private void DeleteSubscriptionGroup(string groupKey)
    {
        var groupProfiles = _profiles
            .Where(p => string.Equals(NormalizeGroupName(p.Group), groupKey, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // An unknown or empty group gets no prompt and no change.
        if (groupProfiles.Count == 0)
        {
            return;
        }

        var confirm = System.Windows.MessageBox.Show(
            $"Удалить подписку «{groupKey}» ({groupProfiles.Count} серв.)?",
            "Удаление подписки",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        foreach (var profile in groupProfiles)
        {
            _profiles.Remove(profile);
            _cloud.State.Profiles.RemoveAll(p => p.Id == profile.Id);
        }

        var activeRemains = _profiles.Any(p => p.Id == _cloud.State.SelectedProfileId);
        if (!activeRemains)
        {
            var fallback = _profiles.FirstOrDefault();
            _cloud.State.SelectedProfileId = fallback?.Id ?? string.Empty;
            LstProfiles.SelectedItem = fallback;
        }

        _cloud.SaveLocalState();
        RenderSubscriptionGroupsUi();

        AppendLogSafe($"[Profiles] Подписка «{groupKey}» ({groupProfiles.Count} серв.) удалена.");
    }

    /// <summary>
    /// Logs to the diagnostic file as well as the console.
    /// </summary>
    private void AppendLogSafe(string line)
    {
        AppendLogSafe(line, writeToFile: true);
    }

    /// <summary>
    /// Entry point for every log line and callable from any thread. Blank lines are dropped, the
    /// line may go to the diagnostic file, and a time-stamped copy joins the queue. At most one
    /// flush is scheduled at a time.
    /// </summary>
    private void AppendLogSafe(string line, bool writeToFile)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        if (writeToFile)
        {
            XrayProcessManager.AppendDiagnosticLogLine(line);
        }

        var payload = $"[{DateTime.Now:HH:mm:ss}] {line}";
        _pendingUiLogs.Enqueue(payload);
        // Keeps the queue at 256 lines by discarding the oldest, so a burst of lines cannot grow
        // it without bound.
        while (_pendingUiLogs.Count > 256)
        {
            _pendingUiLogs.TryDequeue(out _);
        }

        // Only the caller that flips the flag from 0 to 1 queues a flush; every other caller
        // relies on that flush.
        if (Interlocked.CompareExchange(ref _uiLogFlushScheduled, 1, 0) == 0)
        {
            try
            {
                _ = Dispatcher.BeginInvoke(new Action(FlushPendingUiLogs), DispatcherPriority.Background);
            }
            catch
            {
                // If queueing fails, the flag is reset so a later line can try again instead of
                // flushing never happening.
                Interlocked.Exchange(ref _uiLogFlushScheduled, 0);
            }
        }
    }

    /// <summary>
    /// Moves up to 128 queued lines per dispatcher pass into the console and the latest-line label.
    /// The flag is reset first, so lines queued during the flush schedule their own pass. Leftover
    /// lines are handled by queueing itself again at Background priority, which lets input and
    /// rendering run between batches.
    /// </summary>
    private void FlushPendingUiLogs()
    {
        Interlocked.Exchange(ref _uiLogFlushScheduled, 0);
        if (_pendingUiLogs.IsEmpty)
        {
            return;
        }

        var batch = new StringBuilder();
        string? latest = null;
        var dequeued = 0;
        while (dequeued < 128 && _pendingUiLogs.TryDequeue(out var item))
        {
            latest = item;
            batch.AppendLine(item);
            dequeued++;
        }

        if (latest != null && TxtLatestLogLine != null)
        {
            TxtLatestLogLine.Text = latest;
        }

        if (batch.Length > 0 && TxtLogConsole != null)
        {
            // Above 14,000 characters, the console keeps only its last 8,000 before appending.
            // Example: a 15,000-character log drops its first 7,000.
            if (TxtLogConsole.Text.Length > 14000)
            {
                TxtLogConsole.Text = TxtLogConsole.Text[^8000..];
            }

            TxtLogConsole.AppendText(batch.ToString());
            TxtLogConsole.ScrollToEnd();
        }

        if (!_pendingUiLogs.IsEmpty && Interlocked.CompareExchange(ref _uiLogFlushScheduled, 1, 0) == 0)
        {
            try
            {
                _ = Dispatcher.BeginInvoke(new Action(FlushPendingUiLogs), DispatcherPriority.Background);
            }
            catch
            {
                Interlocked.Exchange(ref _uiLogFlushScheduled, 0);
            }
        }
    }

    /// <summary>
    /// Stops the timer, then disposes the tray, watchdog, core manager and bridge, each in its own
    /// try so one failure does not skip the rest. It is reached from Closed, App shutdown, explicit
    /// exit and both relaunch paths, so it may run more than once.
    /// </summary>
    private void ShutdownAllServices()
    {
        try
        {
            _telemetryTimer.Stop();
        }
        catch
        {
            // Ignore
        }

        try
        {
            _tray.Dispose();
        }
        catch
        {
            // Ignore
        }

        try
        {
            _watchdog.Dispose();
        }
        catch
        {
            // Ignore
        }

        try
        {
            _xray.Dispose();
        }
        catch
        {
            // Ignore
        }

        try
        {
            _bridge.Dispose();
        }
        catch
        {
            // Ignore
        }
    }

    /// <summary>
    /// Input is in Mbit/s. Below 0.8 it is shown in kilobytes per second, with 1 Mbit/s equal to
    /// 125 KB/s, so 0.5 gives 62.5 КБ/с. From 0.8 up it is shown in Mbit/s with two decimals.
    /// </summary>
    private static string FormatSpeed(double mbps)
    {
        if (mbps < 0.8)
        {
            var kbps = mbps * 125.0;
            return $"{kbps:0.0} КБ/с";
        }

        return $"{mbps:0.00} Мбит/с";
    }

    /// <summary>
    /// Uses binary units, with 1 KB as 1024 bytes. Example: 1536 gives 1.5 КБ and 5,242,880 gives
    /// 5.00 МБ; values under 1024 show as whole bytes.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        const long kb = 1024;
        const long mb = kb * 1024;
        const long gb = mb * 1024;

        if (bytes < kb)
        {
            return $"{bytes} Б";
        }

        if (bytes < mb)
        {
            return $"{bytes / (double)kb:0.0} КБ";
        }

        if (bytes < gb)
        {
            return $"{bytes / (double)mb:0.00} МБ";
        }

        return $"{bytes / (double)gb:0.00} ГБ";
    }
}
