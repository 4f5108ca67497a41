/*
 * Unit tests for the VLESS link parser and the helpers next to it. They cover parse and ToUri
 * round trips, IPv6 hosts and percent-encoded names, and pulling links out of mixed text or
 * URL-safe base64. They also cover server host filtering, country tags, subscription group names,
 * fetching over HTTP with the profile-title header, and the app catalog. Only the fetch test uses
 * the network, and it stays on loopback through LoopbackHttpServer.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using ZalveVik.Core;

namespace ZalveVik.Tests;

public class ProfileLayerTests
{
    /// <summary>
    /// Has flow, fingerprint, public key, short id and a percent-encoded spider path, so the round
    /// trip covers the reality fields.
    /// </summary>
    private const string RealityLink =
        "vless://0b5a4e2c-1111-4a22-9c33-5d6e7f8a9b0c@nl1.example.net:443?encryption=none&flow=xtls-rprx-vision&security=reality&sni=www.microsoft.com&fp=chrome&pbk=Zq3Xo9kT&sid=6ba85179&spx=%2Fstart&type=tcp&headerType=none#NL%20Amsterdam";
    /// <summary>
    /// Has an encoded comma in alpn and an encoded query in path, which must come back decoded.
    /// </summary>
    private const string WsLink =
        "vless://7f9c2ba4-2222-4b33-8d44-aa55bb66cc77@de.example.org:8443?security=tls&sni=cdn.example.org&alpn=h2%2Chttp%2F1.1&type=ws&path=%2Fws%3Fed%3D2048&host=cdn.example.org#DE-Frankfurt";

    [Fact]
    public void ParseThenToUriKeepsEveryLinkField()
    {
        foreach (var link in new[] { RealityLink, WsLink })
        {
            var first = VlessUriParser.Parse(link);
            var again = VlessUriParser.Parse(VlessUriParser.ToUri(first));
            // Every public property except Id, RawUri and UpdatedAt must survive the round trip,
            // so a new property that ToUri does not write fails here.
            foreach (var prop in typeof(VlessProfile).GetProperties().Where(p => p.Name is not ("Id" or "RawUri" or "UpdatedAt")))
                Assert.Equal(prop.GetValue(first), prop.GetValue(again));
        }

        var reality = VlessUriParser.Parse(RealityLink);
        Assert.Equal(("nl1.example.net", 443, "reality", "Zq3Xo9kT", "/start"), (reality.Address, reality.Port, reality.Security, reality.PublicKey, reality.SpiderX));
        var ws = VlessUriParser.Parse(WsLink);
        Assert.Equal(("ws", "/ws?ed=2048", "h2,http/1.1", "DE-Frankfurt"), (ws.Transport, ws.Path, ws.Alpn, ws.Name));
    }

    [Fact]
    public void ParseReadsIpv6HostAndEncodedNameAndRejectsOtherLinks()
    {
        // The brackets are taken off the IPv6 host, and the fragment, including its encoded '#',
        // is percent-decoded into Name.
        var v6 = VlessUriParser.Parse("vless://id-1@[2001:db8::10]:2053?security=none#%D0%A4%D0%B8%D0%BD%D0%BB%D1%8F%D0%BD%D0%B4%D0%B8%D1%8F%20%231");
        Assert.Equal("2001:db8::10", v6.Address);
        Assert.Equal(2053, v6.Port);
        Assert.Equal("Финляндия #1", v6.Name);
        Assert.Contains("[2001:db8::10]:2053", VlessUriParser.ToUri(v6));
        // With no type in the link, the subtitle shows the bracketed host and port, a tcp
        // transport and the security.
        Assert.Equal("[2001:db8::10]:2053 • tcp • none", v6.DisplaySubtitle);
        // A name passed as the second argument replaces the link's fragment.
        Assert.Equal("Мой", VlessUriParser.Parse("vless://id-1@h.example:1#x", "Мой").Name);

        // Both a non-vless scheme and a link without host and port are rejected with
        // FormatException.
        Assert.Throws<FormatException>(() => VlessUriParser.Parse("vmess://eyJhZGQiOiIxIn0="));
        Assert.Throws<FormatException>(() => VlessUriParser.Parse("vless://no-port-here"));
    }

    [Fact]
    public void ParseManyFindsLinksInMixedTextAndBase64AndSkipsBadOnes()
    {
        string mixed = "Ключи:\n" + RealityLink + "\nсломано: vless://broken\n<p>" + WsLink + "</p>";
        var fromText = VlessUriParser.ParseManyFromAnyText(mixed, "Группа", null, "https://sub.example/x");
        Assert.Equal(new[] { "NL Amsterdam", "DE-Frankfurt" }, fromText.Select(p => p.Name));
        Assert.All(fromText, p => Assert.Equal(("Группа", "https://sub.example/x"), (p.Group, p.SubscriptionUrl)));

        // Uses URL-safe base64 without padding, where '-' and '_' stand for '+' and '/', and both
        // links must still be found.
        string blob = Convert.ToBase64String(Encoding.UTF8.GetBytes(RealityLink + "\n" + WsLink + "\n"))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.Equal(2, VlessUriParser.ParseManyFromAnyText(blob, null, null, null).Count);
        // Text that holds no links gives an empty list.
        Assert.Empty(VlessUriParser.ParseManyFromAnyText("просто текст", null, null, null));
    }

    [Fact]
    public void RoutableHostRejectsSubscriptionInfoLines()
    {
        // Unspecified and loopback IP literals and blank hosts are rejected, while the name
        // "localhost" passes, which the core tests' profile relies on.
        Assert.False(VlessUriParser.IsRoutableServerHost("0.0.0.0"));
        Assert.False(VlessUriParser.IsRoutableServerHost("127.0.0.1"));
        Assert.False(VlessUriParser.IsRoutableServerHost("::"));
        Assert.False(VlessUriParser.IsRoutableServerHost(" "));
        Assert.True(VlessUriParser.IsRoutableServerHost("nl1.example.net"));
        Assert.True(VlessUriParser.IsRoutableServerHost("localhost"));
        Assert.True(VlessUriParser.IsRoutableServerHost("203.0.113.7"));
    }

    [Fact]
    public void CountryFilterMatchesCodeLabelKeywordAndTagsCards()
    {
        var nl = VlessUriParser.Parse(RealityLink);
        var de = VlessUriParser.Parse(WsLink);
        var tr = VlessUriParser.Parse("vless://id@203.0.113.4:443#🇹🇷 Istanbul fast");

        // Matching ignores case and accepts an ISO code, a Russian country name or any part of the
        // name, as "frank" shows.
        Assert.True(VlessUriParser.MatchesCountryFilter(nl, "nl"));
        Assert.True(VlessUriParser.MatchesCountryFilter(de, "Германия"));
        Assert.True(VlessUriParser.MatchesCountryFilter(tr, "турция"));
        Assert.False(VlessUriParser.MatchesCountryFilter(de, "NL"));
        Assert.True(VlessUriParser.MatchesCountryFilter(de, "frank"));
        Assert.False(VlessUriParser.MatchesCountryFilter(nl, "frank"));

        Assert.Equal(("NL", "DE", "TR"), (nl.CountryTag, de.CountryTag, tr.CountryTag));
        Assert.Equal(string.Empty, VlessUriParser.Parse("vless://id@a.example:1#Server").CountryTag);

        // Words that only hold a keyword, label or code, and sizes after a number, are no country
        foreach (var name in new[] { "Россия высшая скорость", "KR Busan", "Servidor de Madrid", "Трафик: 15.2 GB / 100 GB" })
            Assert.Equal(string.Empty, VlessUriParser.Parse("vless://id@a.example:1#" + Uri.EscapeDataString(name)).CountryTag);
        // "GB" after "1000" is read as a size, so the tag comes from the leading "NL" and a GB
        // filter does not match.
        var sized = VlessUriParser.Parse("vless://id@a.example:1#" + Uri.EscapeDataString("NL Amsterdam | 1000GB"));
        Assert.Equal("NL", sized.CountryTag);
        Assert.False(VlessUriParser.MatchesCountryFilter(sized, "GB"));
    }

    [Fact]
    public void GroupNameIsCustomThenBase64TitleThenHost()
    {
        string url = "https://sub.example.com/api/token";
        string title = "base64:" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Мой VPN"));
        // A custom name wins; a "base64:" title is decoded; a plain title is used as it is; and a
        // blank custom name with no title falls back to the URL's host.
        Assert.Equal("Свои", VlessUriParser.ResolveSubscriptionGroupName(url, title, "Свои"));
        Assert.Equal("Мой VPN", VlessUriParser.ResolveSubscriptionGroupName(url, title, null));
        Assert.Equal("Plain", VlessUriParser.ResolveSubscriptionGroupName(url, "Plain", null));
        Assert.Equal("sub.example.com", VlessUriParser.ResolveSubscriptionGroupName(url, null, " "));
    }

    [Fact]
    public async Task FetchSubscriptionReturnsBodyAndTitleOrNullOn404()
    {
        // Any path other than /sub gets a 404.
        using var server = new LoopbackHttpServer((req, resp) =>
        {
            if (req.Url!.AbsolutePath != "/sub")
            {
                resp.StatusCode = 404;
                return "нет";
            }
            resp.AddHeader("profile-title", "base64:VGVzdA==");
            return RealityLink;
        });

        // The profile-title header value is returned raw, prefix included, and is not decoded.
        var fetched = await VlessUriParser.FetchRemoteSubscriptionWithMetaAsync(server.BaseUrl + "sub");
        Assert.NotNull(fetched);
        Assert.Equal(RealityLink, fetched.Value.Content);
        Assert.Equal("base64:VGVzdA==", fetched.Value.ProfileTitleBase64);
        // A 404 gives null rather than an exception.
        Assert.Null(await VlessUriParser.FetchRemoteSubscriptionWithMetaAsync(server.BaseUrl + "missing"));
        // A URL on a later line of the text still counts.
        Assert.True(VlessUriParser.IsHttpSubscriptionUrl("мусор\n" + server.BaseUrl + "sub"));
    }

    [Fact]
    public void AppCatalogListsEachPresetAppOnce()
    {
        var apps = WindowsAppCatalog.DiscoverApps();
        foreach (var exe in new[] { "max.exe", "browser.exe", "saby.exe", "1cv8.exe", "steam.exe" })
            Assert.True(apps.Single(a => a.ExeName == exe).IsRecommended);
        // Executable names must be unique without regard to case.
        Assert.Equal(apps.Count, apps.Select(a => a.ExeName.ToLowerInvariant()).Distinct().Count());
    }
}
