/*
 * Decides at startup whether to relaunch the app with administrator rights, then stops other
 * running copies before normal WPF startup continues. If saved TUN mode is on and the process is
 * not elevated, it restarts itself through the runas verb with --elevated-for-tun appended, then
 * shuts down. Passing --no-auto-elevate skips this. After that it runs the shared
 * OnApplicationStopping callback on exit and logs unhandled UI exceptions to a file instead of
 * crashing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using ZalveVik.Core;

namespace ZalveVik;

public partial class App : Application
{
    /// <summary>
    /// Invoked from both OnExit and ProcessExit, so on a normal shutdown it can run twice.
    /// Exceptions it throws are swallowed.
    /// </summary>
    public static Action? OnApplicationStopping { get; set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        var noElevate = e.Args.Any(a => a.Equals("--no-auto-elevate", StringComparison.OrdinalIgnoreCase));
        if (!XrayProcessManager.IsRunningAsAdministrator() &&
            !noElevate &&
            CloudSyncClient.IsSavedTunModeEnabled(null))
        {
            try
            {
                var exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "ZalveVik.exe");
                // Arguments containing a space are requoted, so ["-m", "a b"] becomes -m "a b" for
                // the relaunched process.
                var args = string.Join(" ", e.Args.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a));
                var elevatedArgs = string.IsNullOrWhiteSpace(args) ? "--elevated-for-tun" : args + " --elevated-for-tun";
                using var proc = Process.Start(new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = elevatedArgs,
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = AppContext.BaseDirectory
                });

                // This instance shuts down only when a new process was actually returned. If the
                // elevation prompt is refused, Process.Start throws, the catch swallows it, and
                // this instance keeps running unelevated.
                if (proc != null)
                {
                    Shutdown();
                    return;
                }
            }
            catch { }
        }

        // Previous quick-relaunch attempts can leave multiple UI/xray processes alive.
        // Keep one ZalveVik process only.
        KillOtherAppInstances();

        base.OnStartup(e);

        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { OnApplicationStopping?.Invoke(); } catch { } };
        DispatcherUnhandledException += (_, args) =>
        {
            // Marking the exception handled keeps the application running after it is logged.
            args.Handled = true;
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalveVik");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "ui_error.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {args.Exception}\r\n");
            }
            catch { }
        };
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try { OnApplicationStopping?.Invoke(); } catch { }
        base.OnExit(e);
    }

    private static void KillOtherAppInstances()
    {
        try
        {
            int current = Environment.ProcessId;
            foreach (var process in Process.GetProcessesByName("ZalveVik"))
            {
                try
                {
                    if (process.Id == current) continue;
                    // Kill(true) ends the other instance's whole process tree, and the wait is
                    // capped at 1.5 seconds per process.
                    process.Kill(true);
                    process.WaitForExit(1500);
                }
                catch { }
                finally
                {
                    process.Dispose();
                }
            }
            XrayProcessManager.KillOrphanedOwnXrayProcesses();
        }
        catch { }
    }
}
