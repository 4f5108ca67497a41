using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace ZalveVik.Core;

/// <summary>
/// Профиль VLESS-сервера: поля ссылки vless://, группа подписки и результат последнего пинга.
/// Хранится в state.json и синхронизируется со шлюзом; вычисляемые свойства не сохраняются.
/// </summary>
public sealed class VlessProfile
{
    [JsonPropertyName("id")] public string Id { get; set; } = Guid.NewGuid().ToString("N");
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    [JsonPropertyName("group")] public string Group { get; set; } = string.Empty;
    [JsonPropertyName("address")] public string Address { get; set; } = string.Empty;
    [JsonPropertyName("port")] public int Port { get; set; }
    [JsonPropertyName("backupAddress")] public string BackupAddress { get; set; } = string.Empty;
    [JsonPropertyName("sni")] public string Sni { get; set; } = string.Empty;
    [JsonPropertyName("rawUri")] public string RawUri { get; set; } = string.Empty;
    [JsonPropertyName("subscriptionUrl")] public string SubscriptionUrl { get; set; } = string.Empty;
    [JsonPropertyName("isDefault")] public bool IsDefault { get; set; }
    /// <summary>
    /// Unix time in milliseconds of the last change; the newer one wins when clouds merge.
    /// </summary>
    [JsonPropertyName("updatedAt")] public long UpdatedAt { get; set; }
    /// <summary>
    /// 0 = not pinged, above 0 = TCP connect time in ms, below 0 = no answer.
    /// </summary>
    [JsonPropertyName("pingMs")] public int PingMs { get; set; }
    [JsonPropertyName("lastPingAt")] public long LastPingAt { get; set; }

    // Поля ссылки vless:// (query-параметры)
    [JsonPropertyName("userId")] public string UserId { get; set; } = string.Empty;
    [JsonPropertyName("encryption")] public string Encryption { get; set; } = "none";
    [JsonPropertyName("flow")] public string Flow { get; set; } = string.Empty;
    /// <summary>none, tls or reality.</summary>
    [JsonPropertyName("security")] public string Security { get; set; } = "none";
    [JsonPropertyName("fingerprint")] public string Fingerprint { get; set; } = string.Empty;
    [JsonPropertyName("publicKey")] public string PublicKey { get; set; } = string.Empty;
    [JsonPropertyName("shortId")] public string ShortId { get; set; } = string.Empty;
    [JsonPropertyName("spiderX")] public string SpiderX { get; set; } = string.Empty;
    [JsonPropertyName("alpn")] public string Alpn { get; set; } = string.Empty;
    /// <summary>tcp, ws or grpc.</summary>
    [JsonPropertyName("transport")] public string Transport { get; set; } = "tcp";
    [JsonPropertyName("path")] public string Path { get; set; } = string.Empty;
    [JsonPropertyName("host")] public string Host { get; set; } = string.Empty;
    [JsonPropertyName("serviceName")] public string ServiceName { get; set; } = string.Empty;
    [JsonPropertyName("headerType")] public string HeaderType { get; set; } = string.Empty;

    /// <summary>Set by MainWindow for the highlighted card.</summary>
    [JsonIgnore] public bool IsSelected { get; set; }

    [JsonIgnore] public bool IsAlive => PingMs > 0;

    /// <summary>
    /// Country code from the server name (table of VlessUriParser), else empty.
    /// </summary>
    [JsonIgnore]
    public string CountryTag => VlessUriParser.CountryPatterns
        .FirstOrDefault(c => VlessUriParser.MatchesCountryPattern(Name, c))?.Code ?? string.Empty;

    /// <summary>"host:port • transport • security"; an IPv6 host in brackets.</summary>
    [JsonIgnore]
    public string DisplaySubtitle =>
        $"{(Address?.Contains(':') == true ? "[" + Address + "]" : Address)}:{Port} • {(string.IsNullOrWhiteSpace(Transport) ? "tcp" : Transport)} • {(string.IsNullOrWhiteSpace(Security) ? "none" : Security)}";

    [JsonIgnore]
    public string PingBadgeText => PingMs > 0 ? $"{PingMs} мс" : PingMs == 0 ? "—" : "офлайн";

    [JsonIgnore]
    public string PingBadgeColor => PingMs switch
    {
        0 => "#64748B",
        < 0 => "#EF4444",
        <= 150 => "#10B981",
        <= 400 => "#FBBF24",
        _ => "#F59E0B"
    };
}
