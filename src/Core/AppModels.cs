/*
 * Defines the JSON shapes for talking to the cloud gateway and for the saved local state:
 * settings, user identity, the auth/sync reply, and a local snapshot that nests the user, profiles
 * and settings. JsonPropertyName pins every key, so renaming a C# property leaves the wire and
 * file format unchanged. System.Text.Json builds each object first and then sets the keys it
 * finds, so the initializer defaults stay in place for absent keys.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ZalveVik.Core;

/// <summary>
/// Auto-heal, TUN mode and sort-by-ping default to true and StreamMode to "Turbo", so a partial or
/// empty settings object keeps those enabled; every other flag starts false.
/// </summary>
public sealed class CloudSettingsDto
{
    [JsonPropertyName("streamMode")] public string StreamMode { get; set; } = "Turbo";
    [JsonPropertyName("autoHealEnabled")] public bool AutoHealEnabled { get; set; } = true;
    [JsonPropertyName("dualPathEnabled")] public bool DualPathEnabled { get; set; }

    [JsonPropertyName("enableSystemProxy")] public bool EnableSystemProxy { get; set; }
    [JsonPropertyName("tunDefaultV2129Applied")] public bool TunDefaultV2129Applied { get; set; }

    [JsonPropertyName("enableTunMode")] public bool EnableTunMode { get; set; } = true;
    [JsonPropertyName("allowLan")] public bool AllowLan { get; set; }
    [JsonPropertyName("bypassRussia")] public bool BypassRussia { get; set; }
    [JsonPropertyName("filterOnlyAlive")] public bool FilterOnlyAlive { get; set; }
    [JsonPropertyName("sortByPing")] public bool SortByPing { get; set; } = true;
    [JsonPropertyName("filterCountryQuery")] public string FilterCountryQuery { get; set; } = "";
    /// <summary>
    /// The lists start empty, not null, so callers can add to them without a null check; an
    /// explicit JSON null still replaces them with null.
    /// </summary>
    [JsonPropertyName("collapsedGroups")] public List<string> CollapsedGroups { get; set; } = new();
    [JsonPropertyName("excludedDomains")] public List<string> ExcludedDomains { get; set; } = new();
    [JsonPropertyName("excludedApps")] public List<string> ExcludedApps { get; set; } = new();
}

public sealed class CloudUserDto
{
    [JsonPropertyName("userId")] public string UserId { get; set; } = string.Empty;
    [JsonPropertyName("email")] public string Email { get; set; } = string.Empty;
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = string.Empty;
}

/// <summary>
/// Answer of the gateway to /auth/google and /sync. Profiles may be absent or empty.
/// </summary>
public sealed class CloudSyncResponseDto
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("token")] public string? Token { get; set; }
    [JsonPropertyName("user")] public CloudUserDto? User { get; set; }
    [JsonPropertyName("profiles")] public List<VlessProfile>? Profiles { get; set; }
}

/// <summary>
/// Unlike the gateway reply, Token and Profiles here are non-nullable with empty defaults, so a
/// fresh state carries no nulls in them.
/// </summary>
public sealed class LocalPersistentState
{
    [JsonPropertyName("token")] public string Token { get; set; } = string.Empty;
    [JsonPropertyName("user")] public CloudUserDto? User { get; set; }
    [JsonPropertyName("selectedProfileId")] public string SelectedProfileId { get; set; } = string.Empty;
    [JsonPropertyName("profiles")] public List<VlessProfile> Profiles { get; set; } = new();
    [JsonPropertyName("settings")] public CloudSettingsDto Settings { get; set; } = new();
    /// <summary>
    /// The initializer stamps construction time in Unix milliseconds; a stored value overwrites it,
    /// so a missing key yields load time rather than save time.
    /// </summary>
    [JsonPropertyName("updatedAt")] public long UpdatedAt { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}

/// <summary>
/// As a positional record it gets value equality over all five components.
/// </summary>
public sealed record ProfileImportOutcome(int AddedCount, int TotalParsed, string GroupName, VlessProfile? FirstProfile, string Message);
