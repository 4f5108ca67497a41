// Stand-in for the cloud gateway that ZalveVik signs in to and syncs with; it is not that server.
// A small HttpListener server, state in memory:
//   GET  {base}/status       — {"ok":true}
//   POST {base}/auth/google  — email, name, googleSub, device → ok, token, user, the user's profiles
//   GET  {base}/auth/google/start?redirect_uri=… — the browser sign-in page: a form asking for the
//                              e-mail; its POST signs in as /auth/google does and redirects the browser to
//                              redirect_uri with token, email, name and the app's state
//   POST {base}/sync         — Bearer token; stores the sent profiles (merged by id, the newer updatedAt
//                              wins) and settings → ok, user, merged profiles; unknown token → 401
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web;

namespace CloudGateway;

public sealed class GatewayServer : IDisposable
{
    private sealed class Account
    {
        public required JsonObject User { get; init; }
        public Dictionary<string, JsonObject> Profiles { get; } = new();
        public JsonNode? Settings { get; set; }
    }

    private readonly HttpListener _listener = new();
    private readonly string _basePath;
    private readonly Dictionary<string, Account> _accountsByEmail = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Account> _accountsByToken = new();
    private readonly object _lock = new();

    /// <param name="prefix">For example http://127.0.0.1:8787/api/v1/vpn/</param>
    public GatewayServer(string prefix)
    {
        string normalized = prefix.EndsWith('/') ? prefix : prefix + "/";
        _basePath = new Uri(normalized).AbsolutePath.TrimEnd('/');
        _listener.Prefixes.Add(normalized);
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                try { Handle(ctx); } catch { ctx.Response.Abort(); }
            }
        });
    }

    private void Handle(HttpListenerContext ctx)
    {
        string path = ctx.Request.Url!.AbsolutePath.TrimEnd('/');
        string route = path.StartsWith(_basePath, StringComparison.Ordinal) ? path[_basePath.Length..] : path;
        string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
        if (route == "/auth/google/start")
        {
            BrowserSignIn(ctx, body);
            return;
        }

        (int Status, JsonObject Json) answer = (ctx.Request.HttpMethod, route) switch
        {
            ("GET", "/status") => (200, new JsonObject { ["ok"] = true }),
            ("POST", "/auth/google") => SignIn(JsonNode.Parse(body)!.AsObject()),
            ("POST", "/sync") => Sync(ctx.Request.Headers["Authorization"], JsonNode.Parse(body)!.AsObject()),
            _ => (404, new JsonObject { ["ok"] = false, ["error"] = "not found" })
        };

        byte[] bytes = Encoding.UTF8.GetBytes(answer.Json.ToJsonString());
        ctx.Response.StatusCode = answer.Status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    private void BrowserSignIn(HttpListenerContext ctx, string body)
    {
        string redirectUri = ctx.Request.QueryString["redirect_uri"] ?? string.Empty;
        string email = HttpUtility.ParseQueryString(body)["email"]?.Trim() ?? string.Empty;
        if (ctx.Request.HttpMethod == "POST" && Uri.TryCreate(redirectUri, UriKind.Absolute, out _))
        {
            var (status, reply) = SignIn(new JsonObject { ["email"] = email, ["device"] = ctx.Request.QueryString["device"] });
            if (status == 200)
            {
                ctx.Response.Redirect($"{redirectUri}?token={Uri.EscapeDataString((string)reply["token"]!)}" +
                    $"&email={Uri.EscapeDataString(email)}&name={Uri.EscapeDataString((string)reply["user"]!["displayName"]!)}" +
                    $"&state={Uri.EscapeDataString(ctx.Request.QueryString["state"] ?? string.Empty)}");
                ctx.Response.Close();
                return;
            }
        }

        // The form posts back to this URL, query included
        byte[] page = Encoding.UTF8.GetBytes("<html><head><meta charset='utf-8'><title>Sign in</title></head><body>" +
            "<h3>Cloud gateway stand-in: sign in</h3><form method='post'>" +
            "<input name='email' type='email' placeholder='e-mail' required autofocus> <button>Sign in</button></form></body></html>");
        ctx.Response.ContentType = "text/html; charset=utf-8";
        ctx.Response.ContentLength64 = page.Length;
        ctx.Response.OutputStream.Write(page);
        ctx.Response.Close();
    }

    private (int, JsonObject) SignIn(JsonObject request)
    {
        string email = (string?)request["email"] ?? string.Empty;
        if (!email.Contains('@'))
            return (400, new JsonObject { ["ok"] = false, ["error"] = "email required" });

        lock (_lock)
        {
            if (!_accountsByEmail.TryGetValue(email, out var account))
            {
                account = new Account
                {
                    User = new JsonObject
                    {
                        ["userId"] = "usr_" + ((string?)request["googleSub"] ?? Guid.NewGuid().ToString("N")),
                        ["email"] = email,
                        ["displayName"] = (string?)request["name"] ?? email.Split('@')[0]
                    }
                };
                _accountsByEmail[email] = account;
            }

            string token = "gw_" + Guid.NewGuid().ToString("N");
            _accountsByToken[token] = account;
            return (200, Reply(account, token));
        }
    }

    private (int, JsonObject) Sync(string? authorization, JsonObject request)
    {
        string token = authorization?.StartsWith("Bearer ", StringComparison.Ordinal) == true ? authorization[7..] : string.Empty;
        lock (_lock)
        {
            if (!_accountsByToken.TryGetValue(token, out var account))
                return (401, new JsonObject { ["ok"] = false, ["error"] = "unknown token" });

            foreach (var profile in request["profiles"]?.AsArray().OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
            {
                string id = (string?)profile["id"] ?? string.Empty;
                if (id.Length == 0)
                    continue;
                long updatedAt = (long?)profile["updatedAt"] ?? 0;
                if (!account.Profiles.TryGetValue(id, out var stored) || updatedAt > ((long?)stored["updatedAt"] ?? 0))
                    account.Profiles[id] = (JsonObject)profile.DeepClone();
            }
            if (request["settings"] is JsonNode settings)
                account.Settings = settings.DeepClone();

            return (200, Reply(account, null));
        }
    }

    private static JsonObject Reply(Account account, string? token)
    {
        var reply = new JsonObject
        {
            ["ok"] = true,
            ["user"] = account.User.DeepClone(),
            ["profiles"] = new JsonArray(account.Profiles.Values.Select(p => (JsonNode?)p.DeepClone()).ToArray())
        };
        if (token != null)
            reply["token"] = token;
        return reply;
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}
