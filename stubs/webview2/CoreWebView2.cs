// Stand-in for the WebView2 browser engine (Microsoft.Web.WebView2.Core) and for the sign-in
// service at https://authenticate.vendor.example, compiled into the tray when not building on
// Windows. Navigate raises NavigationStarting (a Cancel keeps the old address), then shows the page
// and raises NavigationCompleted. The service's /login page has a "Sign in" button that goes to
// /account; its /device-setup page a "Confirm this device" button that posts
// "zenrorel-device-setup-complete" from that address. No script runs.

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2
{
    private const string SignInService = "https://authenticate.vendor.example";
    private readonly WinForms.WebView2 _view;

    internal CoreWebView2(WinForms.WebView2 view) => _view = view;

    public CoreWebView2Settings Settings { get; } = new();
    public string Source { get; private set; } = "about:blank";

    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) => Task.FromResult(Guid.NewGuid().ToString());

    public void Navigate(string uri)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel) return;
        Source = uri;
        _view.ShowPage(uri, PagePath() switch
        {
            "/login" => "Sign in",
            "/device-setup" => "Confirm this device",
            _ => null,
        });
        NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true });
    }

    private string? PagePath() => Source.StartsWith(SignInService + "/", StringComparison.Ordinal) ? new Uri(Source).AbsolutePath : null;

    internal void ClickPageButton()
    {
        if (PagePath() == "/login")
            Navigate(SignInService + "/account");
        else
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs
            {
                Source = Source,
                WebMessageAsJson = "\"zenrorel-device-setup-complete\"",
            });
    }
}

public class CoreWebView2Environment
{
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null)
        => Task.FromResult(new CoreWebView2Environment());
}

public class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
}

public class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    public string Uri { get; internal set; } = "";
    public bool Cancel { get; set; }
}

public class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    public bool IsSuccess { get; internal set; }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public bool Handled { get; set; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    public string Source { get; internal set; } = "";
    public string WebMessageAsJson { get; internal set; } = "";
}
