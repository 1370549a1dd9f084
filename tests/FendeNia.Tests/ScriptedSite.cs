/*
 * Runs a local HTTP endpoint whose background loop records each request's path, form fields and
 * Authorization header, then answers with the current Reply.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;

namespace FendeNia.Tests;

/// <summary>
/// Stands in for the site in the tests: an HttpListener on 127.0.0.1 and a free port that records
/// each request and answers with Reply, the JSON that the test gives.
/// </summary>
public sealed class ScriptedSite : IDisposable
{
    public record Request(string PathAndQuery, Dictionary<string, string> Form, string Authorization);

    private readonly HttpListener _listener = new();
    public readonly List<Request> Requests = new();
    public string Reply = "{}";
    public string Url { get; }

    public ScriptedSite()
    {
        // Binding port 0 lets the OS pick a free port; the probe stops so the HttpListener can
        // bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/api/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The loop runs in the background; the constructor does not wait for it.
        _ = Serve();
    }

    /// <summary>
    /// Throws if no request has arrived yet.
    /// </summary>
    public Request Last => Requests[^1];

    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext ctx;
            // Once Dispose closes the listener, GetContextAsync throws and the loop ends.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var form = HttpUtility.ParseQueryString(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync());
            Requests.Add(new(ctx.Request.Url!.PathAndQuery, form.AllKeys.ToDictionary(k => k!, k => form[k]!), ctx.Request.Headers["Authorization"]));
            // Reply is read per request, so a test may change it between calls.
            var body = Encoding.UTF8.GetBytes(Reply);
            ctx.Response.ContentType = "application/json; charset=utf-8";
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
