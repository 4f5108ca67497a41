namespace ZalveVik.Core;

/// <summary>
/// Read-only snapshot of network health, exit IP, geo-location, latency, and heal statistics.
/// </summary>
public sealed class WatchdogSnapshot
{
    /// <summary>
    /// Indicates whether the network health check passed.
    /// </summary>
    public bool IsHealthy { get; init; }

    /// <summary>
    /// Last measured latency in milliseconds.
    /// </summary>
    public int L7PingMs { get; init; }

    /// <summary>
    /// Exit IP address of the active VPN tunnel.
    /// </summary>
    public string ExitIp { get; init; } = string.Empty;

    /// <summary>
    /// Geographic location of the exit node.
    /// </summary>
    public string ExitLocation { get; init; } = "Не подключено";

    /// <summary>
    /// Current human-readable diagnostic log message.
    /// </summary>
    public string StatusText { get; init; } = "Ожидание проверки...";

    /// <summary>
    /// Total number of auto-heals performed this session.
    /// </summary>
    public int AutoHealCount { get; init; }
}
