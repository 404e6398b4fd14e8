// Stands in for Microsoft's WebView2 (Edge) control off Windows and hands the page to Debian's Chromium:
// the control only holds the CoreWebView2 (CoreWebView2.cs) and ends it, browser and listener, when it goes.
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    public Color DefaultBackgroundColor { get; set; } = Color.White;
    /// <summary>Null until EnsureCoreWebView2Async has run.</summary>
    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
    {
        CoreWebView2 ??= new(environment, this);
        return Task.CompletedTask;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) CoreWebView2?.Close();
        base.Dispose(disposing);
    }
}
