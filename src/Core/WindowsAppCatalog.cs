using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ZalveVik.Core;

/// <summary>
/// Приложение в каталоге исключений Split-Tunnel.
/// </summary>
public sealed class WindowsAppEntry
{
    public string DisplayName { get; init; } = string.Empty;
    public string ExeName { get; init; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public string CategoryBadge { get; init; } = string.Empty;
    public string BadgeColorHex { get; init; } = "#94A3B8";
    public bool IsRecommended { get; init; }
    public bool IsRunningNow { get; set; }
}

/// <summary>
/// Каталог приложений для исключений: приложения пресетов (рекомендуемые) и запущенные
/// приложения с окном, по одной записи на имя exe.
/// </summary>
public static class WindowsAppCatalog
{
    private static readonly (string DisplayName, string ExeName, string Category)[] RecommendedApps =
    {
        ("MAX", "max.exe", "Мессенджер • рекомендуется"),
        ("Яндекс Браузер", "browser.exe", "Браузер • рекомендуется"),
        ("Saby", "saby.exe", "Бизнес • рекомендуется"),
        ("1С:Предприятие", "1cv8.exe", "Бизнес • рекомендуется"),
        ("Steam", "steam.exe", "Игры • рекомендуется"),
    };

    public static List<WindowsAppEntry> DiscoverApps()
    {
        var byExe = new Dictionary<string, WindowsAppEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var (displayName, exeName, category) in RecommendedApps)
        {
            byExe[exeName] = new WindowsAppEntry
            {
                DisplayName = displayName,
                ExeName = exeName,
                CategoryBadge = category,
                BadgeColorHex = "#38BDF8",
                IsRecommended = true
            };
        }

        int ownPid = Environment.ProcessId;
        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // Только приложения с главным окном, кроме самого клиента
                if (process.Id == ownPid || process.MainWindowHandle == IntPtr.Zero)
                    continue;

                string exeName = process.ProcessName + ".exe";
                string fullPath = string.Empty;
                try { fullPath = process.MainModule?.FileName ?? string.Empty; } catch { }

                if (byExe.TryGetValue(exeName, out var known))
                {
                    known.IsRunningNow = true;
                    if (string.IsNullOrWhiteSpace(known.FullPath))
                        known.FullPath = fullPath;
                    continue;
                }

                string title = process.MainWindowTitle;
                byExe[exeName] = new WindowsAppEntry
                {
                    DisplayName = string.IsNullOrWhiteSpace(title) ? process.ProcessName : title,
                    ExeName = exeName,
                    FullPath = fullPath,
                    CategoryBadge = "Запущено сейчас",
                    BadgeColorHex = "#34D399",
                    IsRunningNow = true
                };
            }
            catch { }
            finally
            {
                process.Dispose();
            }
        }

        return byExe.Values.ToList();
    }
}
