using System.Net;
using System.Net.Sockets;
using System.Text;

// The window, the site and the test listeners share ports and the clipboard: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorlelio.Tests;

/// <summary>
/// A small HTTP listener on 127.0.0.1 for tests: answers each request with the handler's status
/// and body, and records what came in.
/// </summary>
sealed class Loopback : IDisposable
{
    readonly HttpListener listener = new();
    public readonly List<(string Method, string Path, string Body, string? Auth)> Requests = [];
    public string Address { get; }

    public Loopback(Func<string, string, (int Status, byte[] Body)> answer, int port = 0)
    {
        Address = $"http://127.0.0.1:{(port == 0 ? FreePort() : port)}/";
        listener.Prefixes.Add(Address);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch (Exception) { return; }
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                string path = context.Request.Url!.AbsolutePath;
                lock (Requests) Requests.Add((context.Request.HttpMethod, path, body, context.Request.Headers["Authorization"]));
                var (status, data) = answer(path + context.Request.Url.Query, body);
                context.Response.StatusCode = status;
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        });
    }

    public static (int, byte[]) Json(int status, string json) => (status, Encoding.UTF8.GetBytes(json));

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => listener.Close();
}
