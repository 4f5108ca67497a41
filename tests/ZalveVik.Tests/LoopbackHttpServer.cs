/*
 * Runs a background loop that passes each request to the handler and writes the string it returns
 * as a UTF-8 body with a matching Content-Length. The handler can set the status code and headers
 * first.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace ZalveVik.Tests;

/// <summary>
/// A small HTTP server on a loopback address for the tests; the handler sets status, headers and body.
/// </summary>
public sealed class LoopbackHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public string BaseUrl { get; }

    public LoopbackHttpServer(Func<HttpListenerRequest, HttpListenerResponse, string> handler, string host = "127.0.0.1")
    {
        // Each server gets its own free port, so several servers can run at once.
        int port = FreePort();
        BaseUrl = $"http://{host}:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // Once Dispose stops the listener, GetContextAsync throws and the loop ends; a
                // handler error only drops that one request.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                try
                {
                    byte[] body = Encoding.UTF8.GetBytes(handler(ctx.Request, ctx.Response));
                    ctx.Response.ContentLength64 = body.Length;
                    ctx.Response.OutputStream.Write(body);
                    ctx.Response.Close();
                }
                catch { }
            }
        });
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        try { _listener.Stop(); _listener.Close(); } catch { }
    }
}
