using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ZalveVik.Core;

/// <summary>
/// Разбор ссылок vless://, Base64-подписок и фильтр серверов по странам.
/// </summary>
public static class VlessUriParser
{
    private static readonly Regex VlessLinkRegex = new(@"vless://[^\s""'<>]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly ConcurrentDictionary<CountryPattern, Regex> CountryWordRegexes = new();

    /// <summary>
    /// Страны быстрых фильтров (чипы NL DE FI US GB TR KZ).
    /// </summary>
    internal static readonly CountryPattern[] CountryPatterns =
    {
        new("NL", "Нидерланды", "🇳🇱", new[] { "netherlands", "holland", "amsterdam", "нидерланды", "голландия", "амстердам" }, new[] { "NL", "NLD" }),
        new("DE", "Германия", "🇩🇪", new[] { "germany", "deutschland", "frankfurt", "berlin", "германия", "франкфурт", "берлин" }, new[] { "DE", "DEU", "GER" }),
        new("FI", "Финляндия", "🇫🇮", new[] { "finland", "helsinki", "финляндия", "хельсинки" }, new[] { "FI", "FIN" }),
        new("US", "США", "🇺🇸", new[] { "united states", "usa", "america", "new york", "сша", "америка", "нью-йорк" }, new[] { "US", "USA" }),
        new("GB", "Великобритания", "🇬🇧", new[] { "united kingdom", "britain", "england", "london", "великобритания", "англия", "лондон" }, new[] { "GB", "UK", "GBR" }),
        new("TR", "Турция", "🇹🇷", new[] { "turkey", "turkiye", "türkiye", "istanbul", "турция", "стамбул" }, new[] { "TR", "TUR" }),
        new("KZ", "Казахстан", "🇰🇿", new[] { "kazakhstan", "almaty", "astana", "казахстан", "алматы", "астана" }, new[] { "KZ", "KAZ" }),
    };

    /// <summary>
    /// Одна ссылка vless://. Имя — аргумент name, иначе фрагмент (#...), иначе host:port.
    /// Бросает FormatException, если это не ссылка VLESS.
    /// </summary>
    public static VlessProfile Parse(string uri, string? name = null)
    {
        string raw = (uri ?? string.Empty).Trim();
        if (!raw.StartsWith("vless://", StringComparison.OrdinalIgnoreCase))
            throw new FormatException("Ссылка не начинается с vless://");

        string rest = raw["vless://".Length..];
        string fragment = string.Empty;
        int hashIdx = rest.IndexOf('#');
        if (hashIdx >= 0)
        {
            fragment = rest[(hashIdx + 1)..];
            rest = rest[..hashIdx];
        }

        string query = string.Empty;
        int qIdx = rest.IndexOf('?');
        if (qIdx >= 0)
        {
            query = rest[(qIdx + 1)..];
            rest = rest[..qIdx];
        }
        rest = rest.TrimEnd('/');

        int atIdx = rest.LastIndexOf('@');
        if (atIdx <= 0)
            throw new FormatException("В ссылке vless:// нет идентификатора пользователя");
        string userId = Uri.UnescapeDataString(rest[..atIdx]);
        string hostPort = rest[(atIdx + 1)..];

        string host;
        string portText;
        if (hostPort.StartsWith('['))
        {
            int close = hostPort.IndexOf(']');
            if (close < 0)
                throw new FormatException("Неверный IPv6-адрес в ссылке vless://");
            host = hostPort[1..close];
            portText = hostPort[(close + 1)..].TrimStart(':');
        }
        else
        {
            int colon = hostPort.LastIndexOf(':');
            if (colon < 0)
                throw new FormatException("В ссылке vless:// нет порта");
            host = hostPort[..colon];
            portText = hostPort[(colon + 1)..];
        }

        if (string.IsNullOrWhiteSpace(host) || !int.TryParse(portText, out int port) || port < 0 || port > 65535)
            throw new FormatException("Неверный адрес или порт в ссылке vless://");

        var q = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            string key = eq < 0 ? pair : pair[..eq];
            string val = eq < 0 ? string.Empty : pair[(eq + 1)..];
            q[Uri.UnescapeDataString(key)] = Uri.UnescapeDataString(val.Replace('+', ' '));
        }
        string Get(string key, string fallback = "") => q.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : fallback;

        string decodedFragment = Uri.UnescapeDataString(fragment).Trim();
        return new VlessProfile
        {
            Name = !string.IsNullOrWhiteSpace(name) ? name.Trim()
                : !string.IsNullOrWhiteSpace(decodedFragment) ? decodedFragment
                : $"{host}:{port}",
            Address = host,
            Port = port,
            UserId = userId,
            Encryption = Get("encryption", "none"),
            Flow = Get("flow"),
            Security = Get("security", "none"),
            Sni = Get("sni"),
            Fingerprint = Get("fp"),
            PublicKey = Get("pbk"),
            ShortId = Get("sid"),
            SpiderX = Get("spx"),
            Alpn = Get("alpn"),
            Transport = Get("type", "tcp"),
            Path = Get("path"),
            Host = Get("host"),
            ServiceName = Get("serviceName"),
            HeaderType = Get("headerType"),
            RawUri = raw,
            UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// Ссылка vless:// из полей профиля.
    /// </summary>
    public static string ToUri(VlessProfile profile)
    {
        var sb = new StringBuilder("vless://");
        sb.Append(Uri.EscapeDataString(profile.UserId ?? string.Empty)).Append('@');
        string host = profile.Address ?? string.Empty;
        sb.Append(host.Contains(':') ? "[" + host + "]" : host).Append(':').Append(profile.Port);

        var pairs = new List<string>();
        void Add(string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                pairs.Add(key + "=" + Uri.EscapeDataString(value));
        }
        Add("encryption", string.IsNullOrWhiteSpace(profile.Encryption) ? "none" : profile.Encryption);
        Add("flow", profile.Flow);
        Add("security", profile.Security);
        Add("sni", profile.Sni);
        Add("fp", profile.Fingerprint);
        Add("pbk", profile.PublicKey);
        Add("sid", profile.ShortId);
        Add("spx", profile.SpiderX);
        Add("alpn", profile.Alpn);
        Add("type", profile.Transport);
        Add("path", profile.Path);
        Add("host", profile.Host);
        Add("serviceName", profile.ServiceName);
        Add("headerType", profile.HeaderType);

        sb.Append('?').Append(string.Join("&", pairs));
        if (!string.IsNullOrWhiteSpace(profile.Name))
            sb.Append('#').Append(Uri.EscapeDataString(profile.Name));
        return sb.ToString();
    }

    /// <summary>
    /// Все корректные ссылки vless:// из текста, а если их нет — из его Base64-раскодировки.
    /// Битые ссылки пропускаются.
    /// </summary>
    public static List<VlessProfile> ParseManyFromAnyText(string text, string? group, string? name, string? subscriptionUrl)
    {
        string source = text ?? string.Empty;
        var matches = VlessLinkRegex.Matches(source);
        if (matches.Count == 0)
        {
            string? decoded = TryDecodeBase64(source);
            if (decoded != null)
                matches = VlessLinkRegex.Matches(decoded);
        }

        var result = new List<VlessProfile>();
        foreach (Match m in matches)
        {
            try
            {
                var profile = Parse(m.Value, name);
                profile.Group = string.IsNullOrWhiteSpace(group) ? "Мои серверы" : group.Trim();
                profile.SubscriptionUrl = subscriptionUrl ?? string.Empty;
                result.Add(profile);
            }
            catch
            {
                // битая ссылка — пропускаем
            }
        }
        return result;
    }

    /// <summary>
    /// Base64 (стандартный или URL-safe, padding необязателен) в текст UTF-8; null, если не Base64.
    /// </summary>
    private static string? TryDecodeBase64(string text)
    {
        string compact = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray())
            .Replace('-', '+')
            .Replace('_', '/')
            .TrimEnd('=');
        if (compact.Length == 0)
            return null;
        compact = compact.PadRight(compact.Length + (4 - compact.Length % 4) % 4, '=');
        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(compact));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Абсолютный http/https URL (или строка ввода, которая им является).
    /// </summary>
    public static bool IsHttpSubscriptionUrl(string? s)
    {
        return (s ?? string.Empty)
            .Split('\n', '\r')
            .Select(l => l.Trim())
            .Any(l => Uri.TryCreate(l, UriKind.Absolute, out var u)
                      && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps));
    }

    /// <summary>
    /// Загрузка подписки (через локальный HTTP-прокси 127.0.0.1:proxyPort, если задан).
    /// Возвращает тело и сырой заголовок profile-title либо null при ошибке.
    /// </summary>
    public static async Task<(string Content, string? ProfileTitleBase64)?> FetchRemoteSubscriptionWithMetaAsync(string url, int? proxyPort = null)
    {
        try
        {
            using var handler = new SocketsHttpHandler
            {
                UseProxy = proxyPort.HasValue,
                Proxy = proxyPort.HasValue ? new WebProxy($"http://127.0.0.1:{proxyPort.Value}") : null,
                ConnectTimeout = TimeSpan.FromSeconds(8)
            };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "ZalveVik-Windows/2.12");

            using var resp = await client.GetAsync(url.Trim()).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return null;

            string content = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            string? title = resp.Headers.TryGetValues("profile-title", out var values)
                ? values.FirstOrDefault()
                : resp.Content.Headers.TryGetValues("profile-title", out var contentValues) ? contentValues.FirstOrDefault() : null;
            return (content, title);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Имя группы подписки: пользовательское, иначе profile-title (префикс base64: раскодируется),
    /// иначе хост URL.
    /// </summary>
    public static string ResolveSubscriptionGroupName(string url, string? profileTitle, string? custom)
    {
        if (!string.IsNullOrWhiteSpace(custom))
            return custom.Trim();

        string title = (profileTitle ?? string.Empty).Trim();
        if (title.StartsWith("base64:", StringComparison.OrdinalIgnoreCase))
            title = TryDecodeBase64(title["base64:".Length..])?.Trim() ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(title))
            return title;

        return Uri.TryCreate((url ?? string.Empty).Trim(), UriKind.Absolute, out var u) ? u.Host : "Подписка";
    }

    /// <summary>
    /// false для пустого хоста, 0.0.0.0 / :: и loopback-адресов (информационные строки подписок).
    /// </summary>
    public static bool IsRoutableServerHost(string? host)
    {
        string h = (host ?? string.Empty).Trim().Trim('[', ']');
        if (string.IsNullOrWhiteSpace(h))
            return false;
        if (!IPAddress.TryParse(h, out var ip))
            return true;
        return !ip.Equals(IPAddress.Any) && !ip.Equals(IPAddress.IPv6Any) && !IPAddress.IsLoopback(ip);
    }

    /// <summary>
    /// Фильтр по стране: запрос как код, русская подпись, ключевое слово или флаг из таблицы,
    /// иначе простая подстрока имени или адреса.
    /// </summary>
    public static bool MatchesCountryFilter(VlessProfile profile, string query)
    {
        string q = (query ?? string.Empty).Trim();
        if (q.Length == 0)
            return true;

        var country = CountryPatterns.FirstOrDefault(c =>
            c.Code.Equals(q, StringComparison.OrdinalIgnoreCase)
            || c.LabelRu.Equals(q, StringComparison.OrdinalIgnoreCase)
            || c.FlagEmoji == q
            || c.TokenCodes.Any(t => t.Equals(q, StringComparison.OrdinalIgnoreCase))
            || c.Keywords.Any(k => k.Equals(q, StringComparison.OrdinalIgnoreCase)));
        if (country != null)
            return MatchesCountryPattern(profile.Name, country) || MatchesCountryPattern(profile.Address?.ToUpperInvariant(), country);

        return (profile.Name ?? string.Empty).Contains(q, StringComparison.OrdinalIgnoreCase)
               || (profile.Address ?? string.Empty).Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Текст относится к стране: флаг, подпись или ключевое слово целым словом, либо код заглавными
    /// как отдельный токен, но не после числа («100 GB», «1000GB» — объём, а не страна).
    /// </summary>
    internal static bool MatchesCountryPattern(string? text, CountryPattern country)
    {
        string t = text ?? string.Empty;
        if (t.Length == 0)
            return false;
        if (t.Contains(country.FlagEmoji, StringComparison.Ordinal))
            return true;

        var regex = CountryWordRegexes.GetOrAdd(country, c => new Regex(
            $@"(?<!\p{{L}})(?:{string.Join("|", c.Keywords.Prepend(c.LabelRu).Select(Regex.Escape))})(?!\p{{L}})"
            + $@"|(?-i:(?<!\p{{L}})(?<!\p{{Nd}}\s*)(?:{string.Join("|", c.TokenCodes.Select(Regex.Escape))})(?!\p{{L}}))",
            RegexOptions.IgnoreCase | RegexOptions.Compiled));
        return regex.IsMatch(t);
    }
}
