// Stand-in for the Microsoft Edge WebView2 control (Microsoft.Web.WebView2.WinForms), compiled into
// the tray when not building on Windows, where the real control crashes Mono. It shows the address
// of the page and the one button the sign-in service's page has (see CoreWebView2.cs).
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private readonly Label _address = new() { Dock = DockStyle.Top, Height = 40, Padding = new Padding(18, 8, 18, 8) };
    private readonly Button _action = new() { AutoSize = true, ForeColor = Color.Black, Location = new Point(18, 60), Visible = false };

    public WebView2()
    {
        Controls.Add(_action);
        Controls.Add(_address);
        _action.Click += (_, _) => CoreWebView2.ClickPageButton();
    }

    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        CoreWebView2 ??= new CoreWebView2(this);
        return Task.CompletedTask;
    }

    internal void ShowPage(string address, string? button)
    {
        _address.Text = address;
        _action.Text = button ?? "";
        _action.Visible = button is not null;
    }
}
