// Stands in for Microsoft's WebView2 (Edge) core off Windows and hands the page to Debian's Chromium
// (LORLELIO_BROWSER, default chromium; empty: open none, only print the address). The page is served on a
// free 127.0.0.1 port, each request answered by the WebResourceRequested handler under its virtual address
// (loopback /X is https://lorlelio.local/X); every HTML reply gets a script giving window.chrome.webview,
// whose postMessage comes back as POST /.webview/post and whose listeners long-poll GET /.webview/poll.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2Environment
{
    internal readonly string folder;
    CoreWebView2Environment(string folder) => this.folder = folder;
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, object? options = null) =>
        Task.FromResult(new CoreWebView2Environment(userDataFolder ?? Application.ExecutablePath + ".WebView2"));
    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers) => new(content, statusCode, reasonPhrase, headers);
}

public class CoreWebView2
{
    const string Origin = "https://lorlelio.local", Script = "<script>(()=>{const l=[];window.chrome=window.chrome||{};chrome.webview={" +
        "postMessage(o){fetch('/.webview/post',{method:'POST',body:JSON.stringify(o)})}," +
        "addEventListener(t,f){if(t=='message')l.push(f)},removeEventListener(t,f){const i=l.indexOf(f);if(i>=0)l.splice(i,1)}};" +
        "(async()=>{for(;;)try{for(const m of await (await fetch('/.webview/poll')).json())for(const f of l.slice())try{f({data:m})}catch(e){console.error(e)}}" +
        "catch(e){await new Promise(r=>setTimeout(r,1000))}})()})()</script>";
    readonly CoreWebView2Environment environment;
    readonly Control control;
    readonly SynchronizationContext ui = SynchronizationContext.Current ?? new();
    readonly HttpListener listener = new();
    readonly string loopback;
    readonly List<string> queue = new();
    TaskCompletionSource<bool> arrived = new();
    string page = "";
    Process? browser;
    bool closed;

    internal CoreWebView2(CoreWebView2Environment environment, Control control)
    {
        this.environment = environment; this.control = control;
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
        loopback = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        listener.Prefixes.Add(loopback + "/"); listener.Start();
        Task.Run(async () => { try { for (;;) { var context = await listener.GetContextAsync(); _ = Task.Run(() => ServeAsync(context)); } } catch (Exception) { } });
    }

    public CoreWebView2Settings Settings { get; } = new();
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    // Never raised: Chromium itself handles new windows and permission prompts.
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested { add { } remove { } }
    public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested { add { } remove { } }

    /// <summary>Every request reaches WebResourceRequested, whatever the filters.</summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) { }

    public void Navigate(string uri)
    {
        var e = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, e);
        if (e.Cancel) return;
        page = uri;
        string url = loopback + new Uri(uri).PathAndQuery, command = Environment.GetEnvironmentVariable("LORLELIO_BROWSER") ?? "chromium";
        Console.Out.WriteLine("WebView2: " + url);
        if (command.Length == 0) return;
        browser = new() { EnableRaisingEvents = true, StartInfo = new(command, $"\"--app={url}\" \"--user-data-dir={environment.folder}\" --no-first-run --disable-background-networking --disable-component-update --disable-sync" + (Environment.UserName == "root" ? " --no-sandbox" : "")) { UseShellExecute = false } };
        browser.Exited += (_, _) => { try { ui.Post(_ => { if (!closed) control.FindForm()?.Close(); }, null); } catch (Exception) { } };
        browser.Start();
    }

    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        lock (queue) { queue.Add(webMessageAsJson); arrived.TrySetResult(true); }
    }

    async Task ServeAsync(HttpListenerContext context)
    {
        var request = context.Request; var response = context.Response;
        try
        {
            byte[] body = new byte[0];
            if (request.Url.AbsolutePath == "/.webview/post")
            {
                string json = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                ui.Post(_ => WebMessageReceived?.Invoke(this, new(page, json)), null);
                response.StatusCode = 204;
            }
            else if (request.Url.AbsolutePath == "/.webview/poll")
            {
                Task wait;
                lock (queue) wait = queue.Count > 0 ? Task.CompletedTask : (arrived = new(TaskCreationOptions.RunContinuationsAsynchronously)).Task;
                await Task.WhenAny(wait, Task.Delay(20000));
                lock (queue) { body = Encoding.UTF8.GetBytes("[" + string.Join(",", queue) + "]"); queue.Clear(); }
                response.ContentType = "application/json";
            }
            else
            {
                var e = new CoreWebView2WebResourceRequestedEventArgs(new(Origin + request.RawUrl, request.HttpMethod));
                ui.Send(_ => WebResourceRequested?.Invoke(this, e), null);
                if (e.Response is not { } answer) response.StatusCode = 404;
                else
                {
                    response.StatusCode = answer.StatusCode; response.StatusDescription = answer.ReasonPhrase;
                    foreach (var line in answer.headers.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)) response.Headers.Add(line);
                    using (var content = answer.Content) { var buffer = new MemoryStream(); content?.CopyTo(buffer); body = buffer.ToArray(); }
                    if (response.Headers["Content-Type"]?.StartsWith("text/html", StringComparison.OrdinalIgnoreCase) == true)
                    {
                        string html = Encoding.UTF8.GetString(body);
                        body = Encoding.UTF8.GetBytes(html.Insert(Math.Max(0, html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase)), Script));
                    }
                }
            }
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
        catch (Exception) { response.Abort(); }
    }

    /// <summary>Stops the listener and kills the browser with every process under it.</summary>
    internal void Close()
    {
        closed = true;
        listener.Close();
        if (browser == null || browser.HasExited) return;
        var parents = new Dictionary<int, int>();
        foreach (var dir in Directory.GetDirectories("/proc"))
            if (int.TryParse(Path.GetFileName(dir), out int id))
                try { string stat = File.ReadAllText(dir + "/stat"); parents[id] = int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]); } catch (Exception) { }
        var tree = new List<int> { browser.Id };
        for (int i = 0; i < tree.Count; i++) tree.AddRange(parents.Where(p => p.Value == tree[i]).Select(p => p.Key));
        foreach (int id in tree) try { Process.GetProcessById(id).Kill(); } catch (Exception) { }
    }
}

public class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; }
    public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    public bool AreDevToolsEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
    public bool IsZoomControlEnabled { get; set; }
    public bool IsPinchZoomEnabled { get; set; }
    public bool IsNonClientRegionSupportEnabled { get; set; }
    public bool AreHostObjectsAllowed { get; set; }
    public bool IsPasswordAutosaveEnabled { get; set; }
    public bool IsGeneralAutofillEnabled { get; set; }
}

public class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
}

public class CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson) : EventArgs
{
    public string Source { get; } = source;
    public string WebMessageAsJson { get; } = webMessageAsJson;
}

public class CoreWebView2WebResourceRequest(string uri, string method)
{
    public string Uri { get; } = uri;
    public string Method { get; } = method;
}

public class CoreWebView2WebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
{
    public Stream? Content { get; } = content;
    public int StatusCode { get; } = statusCode;
    public string ReasonPhrase { get; } = reasonPhrase;
    internal readonly string headers = headers;
}

public class CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; } = request;
    public CoreWebView2WebResourceResponse? Response { get; set; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
public enum CoreWebView2PermissionState { Default, Allow, Deny }
public enum CoreWebView2WebResourceContext { All }
