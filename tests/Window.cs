using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace Lorlelio.Tests;

/// <summary>
/// Runs MainWindow as Program does, on its own UI thread, and speaks to it as the page does: the
/// WebView2 stand-in prints the page's loopback address and carries the messages both ways.
/// </summary>
sealed class Window : IDisposable
{
    static readonly BlockingCollection<string> Printed = [];

    // The test command sets LORLELIO_BROWSER empty, so the stand-in opens no browser (net48 can't
    // set a variable empty).
    static Window() => Console.SetOut(new Lines());

    /// <summary>One UI thread for every window, as Mono's Windows Forms wants.</summary>
    static readonly Control Ui = StartUi();

    static Control StartUi()
    {
        var anchor = new TaskCompletionSource<Control>();
        var thread = new Thread(() =>
        {
            var control = new Control();
            control.CreateControl();
            anchor.SetResult(control);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return anchor.Task.Result;
    }

    sealed class Lines : TextWriter
    {
        readonly StringBuilder line = new();
        public override Encoding Encoding => Encoding.UTF8;
        public override void Write(char value)
        {
            lock (line)
            {
                if (value != '\n') { line.Append(value); return; }
                Printed.Add(line.ToString().TrimEnd('\r'));
                line.Clear();
            }
        }
    }

    public readonly string Home = PlayTests.Temp();
    public readonly List<JsonElement> Seen = [];
    readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(40) };
    readonly Queue<JsonElement> pending = new();
    readonly string address;
    MainWindow? form;

    public Window(Action<string>? prepare = null)
    {
        prepare?.Invoke(Home);
        Assert.True(Environment.GetEnvironmentVariable("LORLELIO_BROWSER") == "", "Run the tests with LORLELIO_BROWSER= set empty.");
        Ui.Invoke(new Action(() => { form = new MainWindow(Home); form.Show(); }));
        string line;
        do
        {
            if (!Printed.TryTake(out line!, 60000)) throw new TimeoutException("The window showed no page.");
        } while (!line.StartsWith("WebView2: ", StringComparison.Ordinal));
        address = new Uri(line["WebView2: ".Length..]).GetLeftPart(UriPartial.Authority);
    }

    /// <summary>A string field of a message from the window.</summary>
    public static string Text(JsonElement message, string name) => message.GetProperty(name).GetString()!;

    public static string ClipboardText() => (string)Ui.Invoke(new Func<string>(Clipboard.GetText));

    public string Get(string path) => http.GetStringAsync(address + path).Result;

    public void Post(object command) =>
        http.PostAsync(address + "/.webview/post", new StringContent(JsonSerializer.Serialize(command))).Result.EnsureSuccessStatusCode();

    /// <summary>The next message of that type (and kind), skipping the others.</summary>
    public JsonElement Next(string type, Func<JsonElement, bool>? kind = null, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            if (pending.Count == 0)
            {
                foreach (var message in JsonDocument.Parse(Get("/.webview/poll")).RootElement.EnumerateArray())
                {
                    pending.Enqueue(message.Clone());
                    Seen.Add(message.Clone());
                }
                continue;
            }
            var next = pending.Dequeue();
            if (next.GetProperty("type").GetString() == type && (kind == null || kind(next))) return next;
        }
        throw new TimeoutException("No " + type + " message came: " + string.Join(" ", Seen));
    }

    public void Dispose() => Ui.Invoke(new Action(() => form?.Close()));
}
