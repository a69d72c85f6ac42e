/*
 * Runs a single-instance tray icon per session and draws its menu. It polls a status file every
 * ten seconds to flag an unsupported agent. It can open a full-screen setup window. A background
 * loop reads JSON notices, one per line, from a local named pipe and shows each as a balloon tip.
 * Main stores the icon, the menu items and the file paths in static fields before the timer, the
 * idle handler or the listener run, because those callbacks read them. The setup window runs a
 * fixed sequence: welcome, then sign-in inside an embedded WebView2 limited to one https host,
 * then device confirmation using a ticket file written elsewhere.
 */
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.Win32;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Zenrorel.Agent.Tray;

[SupportedOSPlatform("windows")]
public static class Program {
    public const string NoticePipeName = "zenrorel-agent-usernotice";

    [STAThread]
    public static void Main(String[] args) {
        // The mutex is per session and owned from creation, so a second launch in the same session
        // sees owner false and exits at once.
        using var singleInstance = new Mutex(true, @"Local\Zenrorel.Agent.Tray", out var owner);
        if (!owner) return;
        ApplicationConfiguration.Initialize();
        // The null-forgiving operator assumes the icon is embedded; if it is missing, the Icon
        // constructor below fails.
        using var logoStream = typeof(Program).Assembly.GetManifestResourceStream("Zenrorel.Tray.Icon")!;
        using var logo = new Icon(logoStream);
        using var notifyIcon = new NotifyIcon { Icon = logo, Visible = true, Text = "Zenrorel Protection" };
        // refreshSupport reads this static copy to update the tooltip and show balloons.
        Program.notifyIcon = notifyIcon;
        var menu = new ContextMenuStrip();
        supportLabel = new ToolStripMenuItem("Zenrorel Protection") { Enabled = false };
        menu.Items.Add(supportLabel);
        var settings = new ToolStripMenuItem("Settings");
        // A marker file under the user's local app data records that reminders are deferred:
        // present means off, absent means on.
        preferences = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenrorel", "Setup", "defer-reminders");
        // The initial check state is derived from the marker, so the saved choice carries over
        // across restarts.
        remind = new ToolStripMenuItem("Show unfinished setup at Windows sign-in") { CheckOnClick = true, Checked = !File.Exists(preferences) };
        remind.CheckedChanged += (_, _) => {
            try {
                // The folder may not exist on first use, and WriteAllText would fail without it;
                // File.Delete on an absent file does not throw.
                Directory.CreateDirectory(Path.GetDirectoryName(preferences)!);
                if (remind.Checked) File.Delete(preferences);
                else File.WriteAllText(preferences, "");
            } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
                MessageBox.Show("Windows could not save this preference.", "Zenrorel");
            }
        };
        settings.DropDownItems.Add(remind);
        // UseShellExecute hands the address to the default browser instead of trying to run it as
        // an executable.
        settings.DropDownItems.Add("Account settings", null, (_, _) => System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo("https://portal.vendor.example/settings") { UseShellExecute = true }));
        settings.DropDownItems.Add("Check for an installer update", null, (_, _) => System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo("https://portal.vendor.example/downloads/windows/latest") { UseShellExecute = true }));
        menu.Items.Add(settings);
        menu.Items.Add("Exit tray", null, (_, _) => Application.Exit());
        notifyIcon.ContextMenuStrip = menu;
        notifyIcon.MouseClick += (_, click) => {
            // Right-click already opens ContextMenuStrip, so left-click shows the same menu at the
            // pointer.
            if (click.Button == MouseButtons.Left) menu.Show(Cursor.Position);
        };
        var ticketDirectory = DeviceSetupWindow.TicketDirectory;
        // This status file sits in the machine-wide setup folder, so every user's tray reads the
        // same value.
        statusPath = Path.Combine(ticketDirectory, "agent-support");
        using var updateTimer = new System.Windows.Forms.Timer { Interval = 10000 };
        // Calling once before the first tick means the label is correct right away, not ten
        // seconds later.
        refreshSupport();
        updateTimer.Tick += (_, _) => refreshSupport();
        updateTimer.Start();
        var openSetup = args.Contains("--setup");
        if (openSetup || Directory.Exists(ticketDirectory)) {
            // Index 1 puts the entry directly under the disabled title item.
            menu.Items.Insert(1, new ToolStripMenuItem("Sign in to Zenrorel", null, (_, _) => openSetupWindow()));
            // Read as openSetup || (remind.Checked && !IsComplete). Deferring to Application.Idle
            // opens the window only once the message loop is running.
            if (openSetup || remind.Checked && !DeviceSetupWindow.IsComplete) Application.Idle += openSetupWhenReady;
        }

        // The environment variable, when set, overrides the built-in base address passed to
        // WarningUi.
        var aware = Environment.GetEnvironmentVariable("ZENROREL_AWARE_URL") ?? "https://aware.vendor.example";
        sink = new BalloonSink(notifyIcon);
        warningUi = new WarningUi(aware);
        cts = new CancellationTokenSource();
        // Application.Run blocks until exit, so this using disposes the source only after the loop
        // and the exit handler have finished.
        using var token = cts; // dispose the source once the message loop ends
        // Cancelling makes ListenAsync return from its pending connect or read.
        Application.ApplicationExit += (_, _) => token.Cancel();
        // Discarding the task lets Main go on into Application.Run; faults inside the listener are
        // handled by its own loop.
        _ = ListenAsync(warningUi, sink, token.Token);
        Application.Run();
    }

    /// <summary>
    /// Keeps one pipe connection at a time. When the server closes the pipe, ReadLineAsync returns
    /// null, the pipe is disposed, and the outer loop connects again.
    /// </summary>
    static async Task ListenAsync(WarningUi ui, IWarningSink sink, CancellationToken ct) {
        while (!ct.IsCancellationRequested) {
            try {
                using var pipe = new NamedPipeClientStream(
                    ".", NoticePipeName, PipeDirection.In, PipeOptions.Asynchronous);
                await pipe.ConnectAsync(ct);
                using var reader = new StreamReader(pipe);
                string? line;
                while ((line = await reader.ReadLineAsync(ct)) is not null) {
                    Render(ui, sink, line);
                }
            } catch (OperationCanceledException) {
                return;
            } catch {
                // Any other failure, including one thrown from Render, drops the connection and
                // waits about three seconds before reconnecting.
                await Task.Delay(TimeSpan.FromSeconds(3), ct).ContinueWith(_ => { }, ct);
            }
        }
    }

    /// <summary>
    /// A line holding JSON null yields a null notice and is skipped. A missing response defaults to
    /// "warn", and a missing token defaults to an empty string.
    /// </summary>
    static void Render(WarningUi ui, IWarningSink sink, string json) {
        try {
            var notice = JsonSerializer.Deserialize<Notice>(json);
            if (notice is null) return;
            var view = ui.Compose(notice.response ?? "warn", notice.guidance_token ?? "");
            sink.ShowBalloon(view);
        } catch (JsonException) {
            // Ignore a malformed line and keep the listener alive.
        }
    }

    /// <summary>
    /// The lowercase parameter names match the JSON keys exactly, so notices must use these
    /// spellings.
    /// </summary>
    sealed record Notice(string? response, string? guidance_token);

    [SupportedOSPlatform("windows")]
    sealed class BalloonSink : IWarningSink {
        private readonly NotifyIcon _icon;
        public BalloonSink(NotifyIcon icon) => _icon = icon;

        public void ShowBalloon(WarningUi.WarningView view) {
            _icon.BalloonTipTitle = view.Title;
            // The guidance address goes on its own line beneath the body text.
            _icon.BalloonTipText = view.Body + "\n" + view.GuidanceUrl;
            _icon.ShowBalloonTip(10_000);
        }
    }

    static void openSetupWindow() {
        // The static flag ensures that the menu entry and the startup idle handler together open
        // at most one window.
        if (DeviceSetupWindow.IsOpen) return;
        new DeviceSetupWindow().Show();
    }

    static void openSetupWhenReady(object? sender, EventArgs eventArgs) {
        // The handler unsubscribes before doing anything else, so it fires on the first idle only
        // rather than on every idle.
        Application.Idle -= openSetupWhenReady;
        openSetupWindow();
    }

    /// <summary>
    /// Runs on the UI thread from the timer, so it can touch the menu item and icon directly.
    /// </summary>
    static void refreshSupport() {
        bool unsupported;
        try {
            // The file must contain exactly "unsupported", with no trimming; a trailing newline
            // counts as supported.
            unsupported = File.Exists(statusPath) && File.ReadAllText(statusPath) == "unsupported";
        } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
            // A read error keeps the previous label and state, so the next tick retries.
            return;
        }
        var label = unsupported ? "Unsupported agent version · update required" : "Zenrorel Protection";
        supportLabel!.Text = label;
        notifyIcon!.Text = label;
        // The balloon fires only on a change from supported to unsupported, not on every tick
        // while the state stays unsupported.
        if (unsupported && !previouslyUnsupported) {
            notifyIcon.BalloonTipTitle = "Zenrorel update required";
            notifyIcon.BalloonTipText = "This agent version cannot connect to Zenrorel management.";
            notifyIcon.ShowBalloonTip(10_000);
        }
        // Remembering the last state lets the balloon fire again if support is lost a second time.
        previouslyUnsupported = unsupported;
    }

    static string? preferences;
    static ToolStripMenuItem? remind;
    static string? statusPath;
    static ToolStripMenuItem? supportLabel;
    static NotifyIcon? notifyIcon;
    static bool previouslyUnsupported;
    static CancellationTokenSource? cts;
    static WarningUi? warningUi;
    static BalloonSink? sink;
}

// Setup runs in an embedded window that only shows the https identity origin
// and never navigates elsewhere.
[SupportedOSPlatform("windows")]
internal sealed class DeviceSetupWindow : Form {
    /// <summary>
    /// This machine-wide folder is written outside the tray. Its existence turns on the sign-in
    /// menu entry, and OpenConfirmationAsync reads the ticket from it.
    /// </summary>
    internal static string TicketDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Zenrorel", "Agent", "Setup");
    /// <summary>
    /// This per-user folder holds the completion marker and the WebView2 profile.
    /// </summary>
    private static string LocalFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Zenrorel", "Setup");
    private static string CompletionFile => Path.Combine(LocalFolder, "setup-complete");
    /// <summary>
    /// The marker's presence alone counts as complete; its timestamp content is never read.
    /// </summary>
    internal static bool IsComplete => File.Exists(CompletionFile);
    /// <summary>
    /// The constructor sets this flag and FormClosed clears it.
    /// </summary>
    internal static bool IsOpen { get; private set; }
    private const string Origin = "https://authenticate.vendor.example";
    private readonly WebView2 _browser = new() { Dock = DockStyle.Fill };
    private readonly Label _status = new() { AutoSize = true, Text = "Opening secure sign-in…" };
    private readonly Button _retry = new() { AutoSize = true, Text = "Retry device setup", Visible = false };
    /// <summary>
    /// FormClosed cancels this source, which ends ticket polling when the window closes.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// This guard stops overlapping polls when Retry and a navigation to the account page start one
    /// at the same time.
    /// </summary>
    private bool _loadingTicket;
    private readonly Icon _logo;
    private readonly Button _begin = new() { AutoSize = true, Text = "Continue to sign in", ForeColor = Color.Black };
    private readonly TableLayoutPanel _welcome = new() { Dock = DockStyle.Fill };

    internal DeviceSetupWindow() {
        IsOpen = true;
        Text = "Zenrorel device setup";
        using var logoStream = typeof(DeviceSetupWindow).Assembly.GetManifestResourceStream("Zenrorel.Tray.Icon")!;
        _logo = new Icon(logoStream);
        Icon = _logo;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // Borderless bounds equal to the screen under the pointer cover that whole monitor.
        Bounds = Screen.FromPoint(Cursor.Position).Bounds;
        // KeyPreview lets Escape reach the form's KeyDown even while a child control has focus.
        KeyPreview = true;
        BackColor = Color.FromArgb(11, 16, 32);
        ForeColor = Color.White;

        var banner = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 66, Padding = new Padding(18), WrapContents = false };
        banner.Controls.Add(_status);
        banner.Controls.Add(_retry);
        var dismiss = new Button { AutoSize = true, Text = "Set up later", ForeColor = Color.Black };
        dismiss.Click += (_, _) => Close();
        banner.Controls.Add(dismiss);
        _retry.ForeColor = Color.Black;
        _retry.Click += async (_, _) => { await OpenConfirmationAsync(); };
        Controls.Add(_browser);
        Controls.Add(_welcome);
        // Docking works from the last-added control backwards, so adding the banner last gives it
        // the top strip before the fill controls take the rest.
        Controls.Add(banner);
        _browser.Visible = false;
        _status.Text = "Step 1 of 3  ·  Welcome";
        // Two 50% tracks around an auto-size track, in both directions, center the panel placed at
        // cell (1,1).
        _welcome.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _welcome.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _welcome.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _welcome.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        _welcome.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _welcome.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        var panel = new FlowLayoutPanel { Width = 540, AutoSize = true, FlowDirection = FlowDirection.TopDown,
            WrapContents = false, Padding = new Padding(24), BackColor = Color.FromArgb(20, 27, 46) };
        var brandImage = _logo.ToBitmap();
        panel.Controls.Add(new PictureBox { Width = 48, Height = 48, Image = brandImage,
            SizeMode = PictureBoxSizeMode.Zoom });
        panel.Controls.Add(new Label { Text = "Welcome to Zenrorel", AutoSize = true,
            Font = new Font(Font.FontFamily, 27, FontStyle.Bold) });
        panel.Controls.Add(new Label { Text = "Connect this Windows device to your organisation. Zenrorel reports device health and installed software to your organisation’s administrators.",
            AutoSize = true, MaximumSize = new Size(470, 0), Margin = new Padding(3, 10, 3, 16) });
        panel.Controls.Add(new Label { Text = "Next: Sign in with your Zenrorel customer account, then confirm that this device belongs to your organisation.",
            AutoSize = true, MaximumSize = new Size(470, 0), Margin = new Padding(3, 2, 3, 16) });
        panel.Controls.Add(_begin);
        _welcome.Controls.Add(panel, 1, 1);
        _begin.Click += async (_, _) => {
            // The window stops being topmost so it no longer stays above every other window once
            // sign-in begins.
            TopMost = false;
            _welcome.Visible = false;
            _browser.Visible = true;
            _status.Text = "Step 2 of 3  ·  Sign in";
            await StartAsync();
        };
        Shown += (_, _) => { TopMost = true; Activate(); _begin.Focus(); };
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        // All teardown is tied to closing, including disposing the cancellation source after
        // cancelling it and clearing the static open flag.
        FormClosed += (_, _) => { _closing.Cancel(); _closing.Dispose(); brandImage.Dispose(); _logo.Dispose(); IsOpen = false; };
    }

    private async Task StartAsync() {
        try {
            // A null browser folder uses the installed runtime, and the user data folder keeps the
            // sign-in profile under the per-user setup folder.
            var environment = await CoreWebView2Environment.CreateAsync(
                null,
                Path.Combine(LocalFolder, "Browser"));
            // The user can close the window during either await, so each one is followed by a
            // disposal check before touching controls.
            if (IsDisposed) return;
            await _browser.EnsureCoreWebView2Async(environment);
            if (IsDisposed) return;
            var web = _browser.CoreWebView2;
            web.Settings.AreDevToolsEnabled = false;
            web.Settings.AreDefaultContextMenusEnabled = false;
            web.Settings.IsStatusBarEnabled = false;
            await web.AddScriptToExecuteOnDocumentCreatedAsync(@"document.addEventListener('DOMContentLoaded', () => {
  const style = document.createElement('style');
  style.textContent = 'body{min-height:0!important;box-sizing:border-box}';
  document.head.append(style);
});");
            // Pop-ups are suppressed instead of opening in a separate window that these handlers
            // would not cover.
            web.NewWindowRequested += (_, e) => e.Handled = true;
            // Any navigation, including redirects, to an address outside the identity origin is
            // cancelled.
            web.NavigationStarting += (_, e) => e.Cancel = !IsIdentityUrl(e.Uri);
            web.WebMessageReceived += (_, e) => {
                // The message is accepted only from the device-setup page on that origin, and only
                // as that exact JSON string.
                if (!IsIdentityUrl(e.Source, "/device-setup") ||
                    e.WebMessageAsJson != "\"zenrorel-device-setup-complete\"")
                    return;
                try {
                    Directory.CreateDirectory(LocalFolder);
                    // The round-trip "O" format writes an ISO 8601 UTC timestamp.
                    File.WriteAllText(CompletionFile, DateTimeOffset.UtcNow.ToString("O"));
                    Close();
                } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                    // If the marker could not be saved, the window stays open so the user sees
                    // this message.
                    _status.Text = "Sign-in was confirmed. Windows could not save setup completion.";
                }
            };
            web.NavigationCompleted += async (_, e) => {
                if (!e.IsSuccess || IsDisposed) return;
                // Reaching the account page means sign-in succeeded, so the ticket polling starts.
                if (IsIdentityUrl(web.Source, "/account")) await OpenConfirmationAsync();
            };
            _status.Text = "Step 2 of 3  ·  Sign in";
            web.Navigate(Origin + "/login");
        } catch (Exception) {
            // A failure after the user closed the window needs no message.
            if (!IsDisposed) _status.Text = "The built-in sign-in window is unavailable. Check the Microsoft Edge WebView2 Runtime.";
        }
    }

    private async Task OpenConfirmationAsync() {
        if (_loadingTicket || IsDisposed) return;
        _loadingTicket = true;
        _retry.Visible = false;
        _status.Text = "Waiting for this device to enrol…";
        try {
            var token = _closing.Token;
            var ticketPath = Path.Combine(TicketDirectory, "ticket");
            // Fifteen attempts, each followed by a two-second delay, give about thirty seconds of
            // waiting before it gives up.
            for (int attempt = 0; attempt < 15; attempt++) {
                try {
                    // A ticket last written more than two minutes ago counts as stale and is
                    // ignored, as if it were absent.
                    if (File.Exists(ticketPath) &&
                        DateTime.UtcNow - File.GetLastWriteTimeUtc(ticketPath) < TimeSpan.FromMinutes(2)) {
                        var ticket = (await File.ReadAllTextAsync(ticketPath, token)).Trim();
                        // After trimming, the ticket must be exactly 43 characters from the
                        // URL-safe base64 alphabet; anything else keeps the polling going.
                        if (System.Text.RegularExpressions.Regex.IsMatch(ticket, "\\A[A-Za-z0-9_-]{43}\\z")) {
                            _status.Text = "Step 3 of 3  ·  Confirm this device";
                            // The ticket travels in the fragment, which the browser does not send
                            // in the HTTP request.
                            _browser.CoreWebView2.Navigate(Origin + "/device-setup#" + ticket);
                            _retry.Visible = true;
                            return;
                        }
                    }
                } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
                    // The ticket could not be read yet; try again after the delay.
                }
                // This delay observes the closing token, so closing the window stops the wait at
                // once.
                await Task.Delay(TimeSpan.FromSeconds(2), token);
            }
            _status.Text = "Waiting for device enrolment. If you installed without a token, ask your organisation administrator for one.";
            _retry.Visible = true;
        } catch (OperationCanceledException) {
            // The user closed the window while waiting.
        } finally {
            // Clearing the guard in finally lets Retry start a new poll after success, timeout or
            // cancellation.
            _loadingTicket = false;
        }
    }

    /// <summary>
    /// The address must parse as absolute, with https, the exact identity host and port 443. The
    /// path check compares AbsolutePath, which leaves out the query and fragment, so the
    /// device-setup page with a ticket fragment still matches "/device-setup".
    /// </summary>
    private static bool IsIdentityUrl(string address, string? path = null) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri) &&
        uri.Scheme == "https" && uri.Host == "authenticate.vendor.example" && uri.Port == 443 &&
        (path is null || uri.AbsolutePath == path);
}
