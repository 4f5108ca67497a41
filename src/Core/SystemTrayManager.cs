/*
 * Puts a notification-area icon for a WPF window through Shell_NotifyIconW and routes clicks on it
 * back into the application. Initialize must run first. It gets the window handle, hooks its
 * message loop, loads the icon handle, builds the WPF context menu and adds the icon. UpdateStatus
 * and ShowMinimizedToTrayNotification do nothing until that add succeeds. Every tray call builds a
 * fresh NOTIFYICONDATAW with the same handle and id 1, so all of them address one icon. Clicks
 * arrive in WndProc as a private message and are passed on through the constructor's callbacks,
 * and Dispose removes the hook and the icon and frees the icon handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace ZalveVik.Core;

/// <summary>
/// Native Win32 System Tray integration using Shell_NotifyIcon.
/// Provides tray icon, minimize-to-tray notification, and custom dark-blue context menu.
/// </summary>
public sealed class SystemTrayManager : IDisposable
{
    /// <summary>
    /// The window whose handle owns the tray icon and whose dispatcher runs menu changes and click
    /// callbacks.
    /// </summary>
    private readonly Window _window;
    /// <summary>
    /// Supplied by the owner and invoked on the UI thread, from menu item clicks or queued from
    /// WndProc.
    /// </summary>
    private readonly Action _onRestoreWindow;
    private readonly Action _onToggleConnect;
    private readonly Action _onRepairNetwork;
    private readonly Action _onExitApplication;

    private HwndSource? _hwndSource;
    /// <summary>
    /// True only once NIM_ADD has succeeded; it gates every later tray call and decides whether
    /// Dispose must delete the icon.
    /// </summary>
    private bool _added;
    private bool _disposed;
    /// <summary>
    /// Limits the balloon to the first successful entry into ShowMinimizedToTrayNotification per
    /// instance.
    /// </summary>
    private bool _balloonShownOnce = false;
    /// <summary>
    /// Icon handle owned by this instance and released with DestroyIcon in Dispose; stays zero when
    /// no icon could be loaded.
    /// </summary>
    private IntPtr _hIcon = IntPtr.Zero;

    private const int WmUser = 0x0400;
    /// <summary>
    /// Private message id (0x0400 + 2000 = 3024) that the shell sends to the window for mouse
    /// activity on the icon; WndProc matches on it.
    /// </summary>
    private const int WmTrayCallback = WmUser + 2000;
    private const int WmLButtonUp = 0x0202;
    private const int WmLButtonDblClk = 0x0203;
    private const int WmRButtonUp = 0x0205;
    private const int WmContextMenu = 0x007B;

    /// <summary>
    /// Commands passed as the first argument of Shell_NotifyIconW to add, change or remove the
    /// icon.
    /// </summary>
    private const uint NimAdd = 0x00000000;
    private const uint NimModify = 0x00000001;
    private const uint NimDelete = 0x00000002;

    /// <summary>
    /// NIF flags tell the shell which struct fields to read; NiifInfo selects the information style
    /// for balloons.
    /// </summary>
    private const uint NifMessage = 0x01;
    private const uint NifIcon = 0x02;
    private const uint NifTip = 0x04;
    private const uint NifInfo = 0x10;
    private const uint NiifInfo = 0x01;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Shell_NotifyIconW(uint dwMessage, ref NOTIFYICONDATAW lpData);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr ExtractAssociatedIconW(IntPtr hInst, string lpIconPath, ref ushort lpiIcon);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Field order and fixed string sizes must follow the native NOTIFYICONDATAW layout, since
    /// cbSize is computed from this struct; szTip holds at most 127 characters plus the terminator.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATAW
    {
        public uint cbSize;
        public IntPtr hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        public uint uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    private ContextMenu? _contextMenu;
    private MenuItem? _miStatusHeader;
    private MenuItem? _miToggleVpn;

    public SystemTrayManager(Window window, Action onRestoreWindow, Action onToggleConnect, Action onRepairNetwork, Action onExitApplication)
    {
        _window = window;
        _onRestoreWindow = onRestoreWindow;
        _onToggleConnect = onToggleConnect;
        _onRepairNetwork = onRepairNetwork;
        _onExitApplication = onExitApplication;
    }

    /// <summary>
    /// Initializes window hook, extracts tray icon, and registers native tray entry.
    /// </summary>
    public void Initialize()
    {
        if (_added || _disposed)
        {
            return;
        }

        var interopHelper = new WindowInteropHelper(_window);
        // EnsureHandle creates the native window if it does not exist yet, so the icon can be
        // registered before the window is shown.
        var hwnd = interopHelper.EnsureHandle();

        _hwndSource = HwndSource.FromHwnd(hwnd);
        // The hook lets WndProc see the tray callback message among the window's normal messages.
        _hwndSource?.AddHook(WndProc);

        _hIcon = LoadTrayIconHandle();

        BuildContextMenu();

        var ver = typeof(SystemTrayManager).Assembly.GetName().Version;
        var verStr = ver != null ? $"v{ver.Major}.{ver.Minor}.{ver.Build}" : "v2.12.10";

        var nid = CreateNotifyData(hwnd, $"ZaldaTec VPN {verStr} — Готов к работе");

        // If the shell refuses the add, _added stays false and the status and balloon methods
        // return at once.
        _added = Shell_NotifyIconW(NimAdd, ref nid);
    }

    /// <summary>
    /// Mutates tray tooltip and context menu to show real-time VPN connection state and exit IP.
    /// </summary>
    public void UpdateStatus(bool isConnected, string profileName, string exitIp)
    {
        if (!_added || _disposed || _hwndSource == null)
        {
            return;
        }

        // An empty or placeholder exit IP adds nothing; otherwise the tooltip gets a second line
        // holding the IP.
        var ip = string.IsNullOrWhiteSpace(exitIp) || exitIp == "Не подключено" ? string.Empty : $"\nIP: {exitIp}";
        var tooltipText = isConnected
            ? $"ZaldaTec VPN • ПОДКЛЮЧЕНО ({profileName}){ip}"
            : "ZaldaTec VPN • Отключено (нажмите для открытия)";

        // Cut to 120 characters so the text fits the 128-character szTip buffer with its
        // terminator; a long profile name can push the IP line past the cut.
        if (tooltipText.Length > 120)
        {
            tooltipText = tooltipText[..120];
        }

        // A modify with the same id replaces the tooltip; icon and callback message are sent again
        // because the flags include them.
        var nidUpdate = CreateNotifyData(_hwndSource.Handle, tooltipText);
        Shell_NotifyIconW(NimModify, ref nidUpdate);

        // Menu items belong to the UI thread, so their headers are changed through the window's
        // dispatcher, which lets this method be called from another thread; the tray call above
        // runs on the caller's thread.
        _window.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_miStatusHeader != null)
            {
                _miStatusHeader.Header = isConnected
                    ? $"🟢 ПОДКЛЮЧЕНО • {profileName}"
                    : "⚪ ОТКЛЮЧЕНО • ZaldaTec VPN";
            }

            if (_miToggleVpn != null)
            {
                _miToggleVpn.Header = isConnected ? "⏹ Отключить VPN" : "⚡ Подключить VPN";
            }
        }));
    }

    /// <summary>
    /// Shows native tray balloon notification when window is hidden/minimized.
    /// </summary>
    public void ShowMinimizedToTrayNotification(bool isConnected)
    {
        if (!_added || _disposed || _hwndSource == null || _balloonShownOnce)
        {
            return;
        }

        // Set before the shell call, so a failed balloon is not tried again.
        _balloonShownOnce = true;

        var nidBalloon = CreateNotifyData(_hwndSource.Handle, isConnected ? "ZaldaTec VPN • Работает в фоновом режиме" : "ZaldaTec VPN • Свёрнут в системный трей");
        // Adding NifInfo makes the shell show szInfoTitle and szInfo as a balloon along with the
        // usual tooltip update.
        nidBalloon.uFlags |= NifInfo;
        nidBalloon.szInfoTitle = "ZaldaTec VPN в системном трее";
        nidBalloon.szInfo = isConnected
            ? "VPN-туннель продолжает работать в фоне. Нажмите на иконку в трее, чтобы открыть окно."
            : "Приложение свёрнуто в трей. Нажмите на иконку в трее для быстрого запуска VPN.";
        nidBalloon.dwInfoFlags = NiifInfo;

        Shell_NotifyIconW(NimModify, ref nidBalloon);
    }

    private NOTIFYICONDATAW CreateNotifyData(IntPtr hwnd, string tooltip)
    {
        // Each call sets uID 1 on the given handle, so add, modify and delete all target the same
        // icon; cbSize tells the shell which struct size is passed.
        return new NOTIFYICONDATAW
        {
            cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATAW>(),
            hWnd = hwnd,
            uID = 1,
            uFlags = NifMessage | NifIcon | NifTip,
            uCallbackMessage = WmTrayCallback,
            hIcon = _hIcon,
            szTip = tooltip ?? "ZaldaTec VPN",
            szInfo = string.Empty,
            szInfoTitle = string.Empty
        };
    }

    private static IntPtr LoadTrayIconHandle()
    {
        try
        {
            // Prefers icon.ico beside the application and otherwise uses the icon associated with
            // the running executable.
            var iconPath = System.IO.Path.Combine(AppContext.BaseDirectory, "icon.ico");
            if (!System.IO.File.Exists(iconPath))
            {
                iconPath = Environment.ProcessPath ?? string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(iconPath) && System.IO.File.Exists(iconPath))
            {
                ushort index = 0;
                // Index 0 asks for the first icon; the returned handle is freed later by Dispose.
                var extractedIcon = ExtractAssociatedIconW(IntPtr.Zero, iconPath, ref index);
                if (extractedIcon != IntPtr.Zero)
                {
                    return extractedIcon;
                }
            }
        }
        catch
        {
            // Falls back below.
        }

        // Any failure, including an exception, yields zero, and CreateNotifyData then sends that
        // zero as hIcon.
        return IntPtr.Zero;
    }

    private void BuildContextMenu()
    {
        // MousePoint placement opens the menu at the cursor, near the tray icon that was clicked.
        _contextMenu = new ContextMenu
        {
            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0E1525")!),
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F8FAFC")!),
            BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#283C63")!),
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(4),
            Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint
        };

        // Disabled item used only as a status label; UpdateStatus rewrites its header.
        _miStatusHeader = new MenuItem
        {
            Header = "⚪ ОТКЛЮЧЕНО • ZaldaTec VPN",
            IsEnabled = false,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#38BDF8")!)
        };

        var miOpen = new MenuItem
        {
            Header = "🖥 Развернуть окно ZaldaTec VPN",
            FontWeight = FontWeights.SemiBold
        };
        miOpen.Click += (_, _) => _onRestoreWindow();

        _miToggleVpn = new MenuItem
        {
            Header = "⚡ Подключить VPN",
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981")!)
        };
        _miToggleVpn.Click += (_, _) => _onToggleConnect();

        var miRepair = new MenuItem
        {
            Header = "🛠 Сброс сети / Перезапуск пула"
        };
        miRepair.Click += (_, _) => _onRepairNetwork();

        var miExit = new MenuItem
        {
            Header = "✕ Полный выход (отключить VPN)",
            Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FCA5A5")!)
        };
        miExit.Click += (_, _) => _onExitApplication();

        _contextMenu.Items.Add(_miStatusHeader);
        _contextMenu.Items.Add(new Separator());
        _contextMenu.Items.Add(miOpen);
        _contextMenu.Items.Add(_miToggleVpn);
        _contextMenu.Items.Add(miRepair);
        _contextMenu.Items.Add(new Separator());
        _contextMenu.Items.Add(miExit);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmTrayCallback)
        {
            // For this callback the low 16 bits of lParam carry the mouse message that happened
            // over the icon.
            var callbackMsg = (int)(lParam.ToInt64() & 0xFFFF);
            if (callbackMsg == WmLButtonUp || callbackMsg == WmLButtonDblClk)
            {
                handled = true;
                // Queued rather than run inline so the native message handler returns quickly.
                _window.Dispatcher.BeginInvoke(_onRestoreWindow);
            }
            else if (callbackMsg == WmRButtonUp || callbackMsg == WmContextMenu)
            {
                handled = true;
                _window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_contextMenu != null)
                    {
                        if (_hwndSource != null)
                        {
                            // Bringing the window to the foreground first is the usual Win32 step
                            // for a popup opened from the tray, so it closes when the user clicks
                            // elsewhere.
                            SetForegroundWindow(_hwndSource.Handle);
                        }
                        _contextMenu.IsOpen = true;
                    }
                }));
            }
        }

        // Messages not marked handled continue into WPF's own processing.
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Marked first so a second Dispose, or status calls during shutdown, return at once.
        _disposed = true;

        // The window outlives the manager, so the message hook added in Initialize is removed
        try { _hwndSource?.RemoveHook(WndProc); } catch { }

        try
        {
            if (_added && _hwndSource != null)
            {
                // Deletion is matched by handle and id 1, the same pair used when adding, so the
                // tooltip text does not matter here.
                var nid = CreateNotifyData(_hwndSource.Handle, string.Empty);
                Shell_NotifyIconW(NimDelete, ref nid);
                _added = false;
            }
        }
        catch
        {
            // Swallow tray removal errors during shutdown
        }

        try
        {
            if (_hIcon != IntPtr.Zero)
            {
                // Freed only after the icon has been removed from the tray, so the shell no longer
                // uses the handle.
                DestroyIcon(_hIcon);
                _hIcon = IntPtr.Zero;
            }
        }
        catch
        {
            // Swallow icon destroy errors
        }
    }
}
