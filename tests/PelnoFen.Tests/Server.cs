using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelnoFen.Tests;

/// <summary>
/// The server's routes as one test needs them: a listener on 127.0.0.1 that PELNOFEN_ORIGIN points
/// the Service at before any Service code runs.
/// </summary>
internal static class Server
{
    internal sealed record Reply(int Status, string Type, byte[] Body);
    static Func<string, string, string, Task<Reply>> route = (_, _, _) => Task.FromResult(Json(404, "{}"));

    [ModuleInitializer]
    internal static void Start()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        var listener = new HttpListener(); listener.Prefixes.Add($"http://127.0.0.1:{port}/"); listener.Start();
        Environment.SetEnvironmentVariable("PELNOFEN_ORIGIN", $"http://127.0.0.1:{port}");
        _ = Task.Run(async () => { while (true) { var context = await listener.GetContextAsync(); _ = Answer(context); } });
    }

    static async Task Answer(HttpListenerContext context)
    {
        string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
        Headers = context.Request.Headers;
        Reply reply;
        try { reply = await route(context.Request.HttpMethod, context.Request.Url.PathAndQuery, body); }
        catch (Exception e) { reply = Json(500, "{\"error\":\"" + e.Message + "\"}"); }
        context.Response.StatusCode = reply.Status; context.Response.ContentType = reply.Type;
        try { await context.Response.OutputStream.WriteAsync(reply.Body); context.Response.Close(); } catch (HttpListenerException) { }
    }

    /// <summary>Answers every request with <paramref name="answer"/>(method, path and query, body).</summary>
    internal static void Routes(Func<string, string, string, Task<Reply>> answer) => route = answer;
    internal static void Routes(Func<string, string, string, Reply> answer) => route = (m, p, b) => Task.FromResult(answer(m, p, b));
    /// <summary>The headers of the last request.</summary>
    internal static System.Collections.Specialized.NameValueCollection Headers;
    internal static Reply Json(int status, string json) => new(status, "application/json", Encoding.UTF8.GetBytes(json));
    internal static Reply Bytes(string type, byte[] body) => new(200, type, body);
}
