/*
 * Exercises CloudSyncClient against local endpoints. Each test gives the client a new temp state
 * file, so building a second client on the same path shows what was saved. LoopbackHttpServer
 * serves subscription bodies, and StartGateway runs GatewayServer on a loopback port for sign-in
 * and sync. The gateway URL and, in the browser test, PATH are changed for the whole process, so
 * later tests inherit them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using CloudGateway;
using Xunit;
using ZalveVik.Core;

namespace ZalveVik.Tests;

/// <summary>
/// The jobs that run through CloudSyncClient: import, subscriptions, ping, saved state, sign-in and sync.
/// Tests of this class run one after another, since ZALVEVIK_GATEWAY_URL is process-wide.
/// </summary>
public class CloudSyncTests
{
    /// <summary>
    /// The fragments give the profile names NL-1 and DE-1. The links differ in host, port, security
    /// and transport.
    /// </summary>
    private const string LinkA = "vless://11111111-aaaa-4bbb-8ccc-000000000001@nl1.example.net:443?security=tls&sni=nl1.example.net&type=tcp#NL-1";
    private const string LinkB = "vless://11111111-aaaa-4bbb-8ccc-000000000002@de1.example.net:8443?security=none&type=ws&path=%2Fws#DE-1";

    /// <summary>
    /// A new GUID per call keeps tests from sharing a state file. The files are left in the temp
    /// folder.
    /// </summary>
    private static string NewStatePath() => Path.Combine(Path.GetTempPath(), $"zalvevik-state-{Guid.NewGuid():N}.json");

    /// <summary>Starts the gateway stand-in on a loopback port and points the client at it.</summary>
    private static GatewayServer StartGateway()
    {
        int port = LoopbackHttpServer.FreePort();
        var gateway = new GatewayServer($"http://127.0.0.1:{port}/api/v1/vpn/");
        gateway.Start();
        // The variable has no trailing slash while the prefix has one; GatewayServer trims
        // trailing slashes and routes on what follows its base path.
        Environment.SetEnvironmentVariable("ZALVEVIK_GATEWAY_URL", $"http://127.0.0.1:{port}/api/v1/vpn");
        return gateway;
    }

    [Fact]
    public async Task ImportKeyAddsEachLinkOnceAndRejectsEmptyInput()
    {
        string path = NewStatePath();
        var cloud = new CloudSyncClient(path);
        string text = LinkA + "\nне ключ vless://\n" + LinkB;

        var first = await cloud.ImportFromInputOrUrlAsync(text);
        Assert.Equal((2, 2, "NL-1", "Мои серверы"), (first.AddedCount, first.TotalParsed, first.FirstProfile!.Name, first.GroupName));
        // Importing the same text again parses both keys but adds none, so links already stored
        // are not added twice.
        var again = await cloud.ImportFromInputOrUrlAsync(text);
        Assert.Equal((0, 2), (again.AddedCount, again.TotalParsed));
        Assert.Equal("Пустая строка импорта.", (await cloud.ImportFromInputOrUrlAsync("  ")).Message);
        Assert.Equal(0, (await cloud.ImportFromInputOrUrlAsync("просто текст")).TotalParsed);

        // A second client on the same path sees both profiles, so the import was written to disk.
        Assert.Equal(2, new CloudSyncClient(path).State.Profiles.Count);
    }

    [Fact]
    public async Task SubscriptionImportNamesTheGroupAndRefreshUpdatesInPlace()
    {
        // The client is expected to strip the base64: prefix and decode the rest into the group
        // name.
        string title = "base64:" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Моя подписка"));
        using var server = new LoopbackHttpServer((_, resp) =>
        {
            // The handler reads title on each request, so reassigning it below changes what the
            // refresh receives.
            resp.AddHeader("profile-title", title);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(LinkA + "\n" + LinkB));
        });
        string url = server.BaseUrl + "sub/token";
        var cloud = new CloudSyncClient(NewStatePath());

        var imported = await cloud.ImportFromInputOrUrlAsync(url);
        Assert.Equal((2, "Моя подписка"), (imported.AddedCount, imported.GroupName));
        Assert.All(cloud.State.Profiles, p => Assert.Equal(("Моя подписка", url), (p.Group, p.SubscriptionUrl)));

        title = "Updated";
        var refreshed = await cloud.ImportFromInputOrUrlAsync(url);
        // The refresh adds nothing and keeps two profiles, yet renames their group: existing
        // profiles are updated in place.
        Assert.Equal((0, 2), (refreshed.AddedCount, cloud.State.Profiles.Count));
        Assert.All(cloud.State.Profiles, p => Assert.Equal("Updated", p.Group));
    }

    [Fact]
    public async Task PingMeasuresListeningPortsMarksClosedOnesAndKeepsOtherGroups()
    {
        // The listener never accepts, but the OS still completes connects to it, so its port
        // answers a ping.
        var listening = new TcpListener(IPAddress.Loopback, 0);
        listening.Start();
        int openPort = ((IPEndPoint)listening.LocalEndpoint).Port;
        int closedPort = LoopbackHttpServer.FreePort();
        var cloud = new CloudSyncClient(NewStatePath());
        VlessProfile Profile(int port, string group)
        {
            var p = VlessUriParser.Parse($"vless://id@127.0.0.1:{port}?type=tcp#{group}{port}");
            p.Group = group;
            return p;
        }
        var alive = Profile(openPort, "A");
        var dead = Profile(closedPort, "A");
        var other = Profile(openPort, "B");
        // The asserts below read these same objects, so the test expects the state to keep the
        // instances passed in.
        cloud.UpsertProfilesIntoState(new[] { alive, dead, other });

        // The filter "a" picks group A despite the case. Only alive answers, so the result is 1:
        // alive gets a time and timestamp, dead gets -2, and other keeps 0.
        Assert.Equal(1, await cloud.PingAllProfilesAsync("a"));
        Assert.True(alive.PingMs > 0 && alive.LastPingAt > 0);
        Assert.Equal(-2, dead.PingMs);
        Assert.Equal(0, other.PingMs);

        // Without a filter both profiles on the open port count, other included.
        Assert.Equal(2, await cloud.PingAllProfilesAsync());
        Assert.True(other.IsAlive);
        listening.Stop();
    }

    [Fact]
    public void SavedStateMigratesTunOnceAndDropsDuplicatesKeepingTheSelection()
    {
        string path = NewStatePath();
        // In the $$ raw string single braces stay JSON and {{LinkA}} interpolates. keep and copy
        // share LinkA, and copy is selected.
        File.WriteAllText(path, $$"""
            { "selectedProfileId": "copy", "settings": { "enableTunMode": false, "enableSystemProxy": true },
              "profiles": [ { "id": "keep", "rawUri": "{{LinkA}}", "name": "NL-1" }, { "id": "copy", "rawUri": "{{LinkA}}" },
                            { "id": "other", "rawUri": "{{LinkB}}" } ] }
            """);
        // The file says enableTunMode false, yet the check answers true, because the one-time TUN
        // migration is not yet recorded.
        Assert.True(CloudSyncClient.IsSavedTunModeEnabled(path));

        var cloud = new CloudSyncClient(path);
        // Loading applies that migration: TUN on, system proxy off, and TunDefaultV2129Applied
        // set.
        Assert.Equal((true, false, true), (cloud.State.Settings.EnableTunMode, cloud.State.Settings.EnableSystemProxy, cloud.State.Settings.TunDefaultV2129Applied));
        // Of the two LinkA entries the first, keep, survives, and the selection that pointed at
        // the dropped copy moves to it.
        Assert.Equal(new[] { "keep", "other" }, cloud.State.Profiles.Select(p => p.Id));
        Assert.Equal("keep", cloud.State.SelectedProfileId);

        cloud.State.Settings.EnableTunMode = false;
        cloud.SaveLocalState();
        // With the migration flag saved, TUN stays off for both the static check and a fresh load.
        Assert.False(CloudSyncClient.IsSavedTunModeEnabled(path));
        Assert.False(new CloudSyncClient(path).State.Settings.EnableTunMode);
    }

    [Fact]
    public async Task SignInSavesTheSessionAndSyncCarriesProfilesToASecondDevice()
    {
        using var gateway = StartGateway();

        string pathA = NewStatePath();
        var deviceA = new CloudSyncClient(pathA);
        await deviceA.ImportFromInputOrUrlAsync(LinkA);
        // GatewayServer issues tokens as gw_ plus a GUID. With no name sent, it takes the display
        // name from the part before the @, giving tester.
        Assert.True(await deviceA.SignInWithGoogleAsync("tester@example.com"));
        Assert.StartsWith("gw_", deviceA.State.Token);
        var saved = new CloudSyncClient(pathA).State;
        Assert.Equal((deviceA.State.Token, "tester@example.com", "tester"), (saved.Token, saved.User!.Email, saved.User.DisplayName));

        var deviceB = new CloudSyncClient(NewStatePath());
        await deviceB.ImportFromInputOrUrlAsync(LinkB);
        // GatewayServer keys accounts by e-mail, so device B joins device A's account with a token
        // of its own.
        Assert.True(await deviceB.SignInWithGoogleAsync("tester@example.com"));
        // The gateway stores profiles only on /sync. LinkA can therefore reach device B only if
        // device A's sign-in synced too.
        Assert.True(await deviceB.SyncNowAsync());
        Assert.Equal(new[] { LinkA, LinkB }.OrderBy(l => l), deviceB.State.Profiles.Select(p => p.RawUri).OrderBy(l => l));
        // B's copy of LinkA must keep the id device A gave it, since the gateway merges by id.
        Assert.Equal(deviceA.State.Profiles[0].Id, deviceB.State.Profiles.Single(p => p.RawUri == LinkA).Id);

        deviceB.State.Token = "gw_unknown";
        // A token the gateway never issued gets 401 from /sync, which SyncNowAsync must report as
        // false.
        Assert.False(await deviceB.SyncNowAsync());
    }

    [Fact]
    public async Task BrowserSignInTakesOnlyTheCallbackCarryingItsState()
    {
        using var gateway = StartGateway();
        // The system browser is a script that leaves the URL it is given for the test to open
        string bin = Directory.CreateTempSubdirectory().FullName, opened = Path.Combine(bin, "url");
        // The script writes a temp file and renames it, so OpenedUrl never reads a half-written
        // URL.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > {opened}.tmp && mv {opened}.tmp {opened}\n");
        // Unix file modes and a colon-separated PATH tie this test to Unix-like systems.
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        async Task<string> OpenedUrl()
        {
            while (!File.Exists(opened)) await Task.Delay(50);
            string url = File.ReadAllText(opened).Trim();
            // Deleting the file makes the next call wait for the next URL the client opens.
            File.Delete(opened);
            return url;
        }
        using var browser = new HttpClient();
        var cloud = new CloudSyncClient(NewStatePath());

        // An empty e-mail sends the client to browser sign-in, and the task stays pending while
        // the test acts as the browser.
        var forged = cloud.SignInWithGoogleAsync("");
        string callback = HttpUtility.ParseQueryString(new Uri(await OpenedUrl()).Query)["redirect_uri"]!;
        // Calling the callback directly with a made-up token and no state must not sign the client
        // in.
        await browser.GetStringAsync(callback + "?token=gw_forged&email=someone@example.com");
        Assert.False(await forged);
        Assert.Null(cloud.State.User);

        var signIn = cloud.SignInWithGoogleAsync("");
        // The form POST makes the gateway redirect to redirect_uri with token, e-mail, name and
        // the client's state. HttpClient follows it as a GET, so the callback arrives as from a
        // browser.
        await browser.PostAsync(await OpenedUrl(), new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = "browser@example.com" }));
        Assert.True(await signIn);
        Assert.Equal("browser@example.com", cloud.State.User!.Email);
        Assert.StartsWith("gw_", cloud.State.Token);
    }

    [Fact]
    public async Task GatewayDownKeepsALocalSessionAndTheLocalProfiles()
    {
        // Nothing is expected to listen on this port, so every gateway request fails to connect.
        Environment.SetEnvironmentVariable("ZALVEVIK_GATEWAY_URL", $"http://127.0.0.1:{LoopbackHttpServer.FreePort()}/api/v1/vpn");
        var cloud = new CloudSyncClient(NewStatePath());
        await cloud.ImportFromInputOrUrlAsync(LinkA);

        // Without an e-mail only the browser sign-in is tried; with no gateway there is no session
        Assert.False(await cloud.SignInWithGoogleAsync(""));
        Assert.Null(cloud.State.User);
        // With an e-mail but no gateway the client falls back to a local session, whose token
        // carries the ilvpn_local_ prefix.
        Assert.True(await cloud.SignInWithGoogleAsync("offline@example.com"));
        Assert.StartsWith("ilvpn_local_", cloud.State.Token);
        Assert.Equal("offline@example.com", cloud.State.User!.Email);
        // Sync fails with no gateway, and the locally imported profile stays untouched.
        Assert.False(await cloud.SyncNowAsync());
        Assert.Equal(LinkA, cloud.State.Profiles.Single().RawUri);
    }
}
