// The agent's hosted service: creates its parts once and joins them. Events are queued encrypted
// at rest and replayed to the gateway whenever connected; commands from the gateway are verified
// and executed; new downloads are scanned and threats answered and shown on the tray.
using System.IO.Pipes;
using System.Net.WebSockets;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Zenrorel.Agent.Protocol;

namespace Zenrorel.Agent.Service;

[SupportedOSPlatform("windows")]
public sealed class AgentWorker : BackgroundService
{
    /// <summary>
    /// The tray connects to this pipe name to receive notices.
    /// </summary>
    public const string NoticePipeName = "zenrorel-agent-usernotice";

    private readonly AgentConfig _config;
    private readonly NetworkIsolation _isolation;
    private readonly ILogger<AgentWorker> _logger;
    /// <summary>
    /// Guarded by locking the list itself. AcceptTraysAsync adds connected pipes, Notify drops
    /// broken ones, and ExecuteAsync disposes all of them on exit.
    /// </summary>
    private readonly List<NamedPipeServerStream> _trays = [];
    /// <summary>
    /// _store, _engine and _scanner are assigned at the start of ExecuteAsync, before any loop or
    /// watcher can call Publish or ScanDownload.
    /// </summary>
    private OfflineStore _store = null!;
    private ResponseEngine _engine = null!;
    private DownloadScanner _scanner = null!;
    /// <summary>
    /// Non-null only while a connection is live. Publish reads it from the receive loop and from
    /// download-scan threads.
    /// </summary>
    private ClientWebSocket? _gateway;

    public AgentWorker(AgentConfig config, NetworkIsolation isolation, ILogger<AgentWorker> logger)
    {
        _config = config;
        _isolation = isolation;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The queue file and its key both live in the data directory, so queued events survive
        // restarts.
        _store = new OfflineStore(Path.Combine(_config.DataDirectory, "offline.queue"),
            DpapiAtRestCrypto.LoadOrCreate(Path.Combine(_config.DataDirectory, "offline.key")));
        _engine = new ResponseEngine(_isolation);
        _scanner = new DownloadScanner(new HashReputationScanner(_config.MaliciousHashes, _config.SuspiciousHashes));
        // The certificate is backdated five minutes to tolerate clock skew and lasts a year. It
        // and the key are disposed only after all three loops below have ended.
        using var deviceKey = new ECDsaCng(DeviceKeyStore.CreateNonExportableKey());
        using var certificate = new CertificateRequest("CN=Zenrorel Device", deviceKey, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));
        // One handler, and so one ReplayCache, serves every reconnection, so a command already
        // executed is rejected as a replay even on a later connection.
        var commands = new CommandHandler(new CommandVerifier(_config.CommandSigningKey), new ReplayCache(),
            new IsolationCommandExecutor(_isolation));
        // WatchDownloads may return null; the using statement accepts that and disposes a real
        // watcher when the service stops.
        using var downloads = WatchDownloads();
        try
        {
            // The three loops run concurrently, and WhenAll completes only after every one has
            // ended, normally through cancellation.
            await Task.WhenAll(RefreshTicketAsync(certificate, stoppingToken),
                ConnectAsync(certificate, commands, stoppingToken), AcceptTraysAsync(stoppingToken));
        }
        finally
        {
            // Disposing under the lock keeps Notify from writing to a pipe that is being closed.
            lock (_trays) _trays.ForEach(tray => tray.Dispose());
        }
    }

    private async Task RefreshTicketAsync(X509Certificate2 certificate, CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // The ticket is refreshed every 30 seconds with the same certificate the gateway
            // connection presents.
            await DeviceSetupTicket.RefreshAsync(_config.GatewayUrl, certificate, AgentConfig.SetupDirectory,
                _logger, stoppingToken);
            await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
        }
    }

    /// <summary>The gateway connection: inventory and queued events on connect, then commands until it drops.</summary>
    private async Task ConnectAsync(X509Certificate2 certificate, CommandHandler commands, CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var socket = new ClientWebSocket();
                // The client certificate authenticates the device with the key held in the device
                // key store.
                socket.Options.ClientCertificates.Add(certificate);
                await socket.ConnectAsync(_config.GatewayUrl, stoppingToken);
                _logger.LogInformation("Connected to the gateway {Gateway}", _config.GatewayUrl);
                // _gateway is set before the inventory is published, so that Publish sends it at
                // once and also flushes anything queued while offline.
                _gateway = socket;
                Publish(new Envelope
                {
                    Type = "event.inventory",
                    Payload = JsonSerializer.SerializeToElement(DeviceInventory.Collect()),
                });
                // Frames are collected here until EndOfMessage. A 40 KiB command arrives over
                // three receives of up to 16 KiB each and is decoded only once it is complete.
                using var message = new MemoryStream();
                var buffer = new byte[16 * 1024];
                while (true)
                {
                    var received = await socket.ReceiveAsync(buffer, stoppingToken);
                    if (received.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, received.Count);
                    if (!received.EndOfMessage) continue;
                    // GetBuffer returns the whole backing array, which can be longer than the
                    // data, so the length is passed explicitly. Decoding only whole messages keeps
                    // multi-byte characters that are split across frames intact.
                    var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    // The stream is reset for the next message. Binary messages are assembled but
                    // then discarded.
                    message.SetLength(0);
                    // A command's result goes through Publish, so it is queued and survives a
                    // connection drop.
                    if (received.MessageType == WebSocketMessageType.Text)
                        Publish(commands.Handle(Envelope.FromJson(text)));
                }
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                // Any failure in the receive loop, including one from parsing or handling a
                // command, ends this connection; the exception filter lets cancellation propagate
                // instead.
                _logger.LogWarning("Gateway connection failed: {Reason}", ex.Message);
            }
            finally
            {
                // Cleared before the socket is disposed, so Publish only queues from now on.
                _gateway = null;
            }
            // The 15-second pause also follows a clean Close from the gateway.
            await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken);
        }
    }

    /// <summary>Queues an event encrypted at rest, then sends the queue while the gateway is connected.</summary>
    private void Publish(Envelope envelope)
    {
        // Every event is queued first, even when connected, so sending always happens through the
        // replay of the store.
        _store.Enqueue(envelope);
        // The socket is captured in a local variable so the callback uses a single socket even if
        // _gateway changes meanwhile.
        if (_gateway is not { State: WebSocketState.Open } gateway) return;
        _store.Replay(queued =>
        {
            try
            {
                gateway.SendAsync(Encoding.UTF8.GetBytes(queued.ToJson()), WebSocketMessageType.Text, true,
                    CancellationToken.None).GetAwaiter().GetResult();
                return true;
            }
            catch (Exception ex) when (ex is WebSocketException or InvalidOperationException or ObjectDisposedException)
            {
                // A closed or disposed socket returns false, which leaves the event queued for the
                // next connection.
                return false;
            }
        });
    }

    private FileSystemWatcher? WatchDownloads()
    {
        // Without an existing download directory no watcher runs, and downloads are not scanned.
        if (string.IsNullOrEmpty(_config.DownloadDirectory) || !Directory.Exists(_config.DownloadDirectory)) return null;
        var watcher = new FileSystemWatcher(_config.DownloadDirectory);
        // The work runs on the thread pool, so the one-second wait does not block the watcher's
        // event thread.
        FileSystemEventHandler downloaded = (_, e) => Task.Run(async () =>
        {
            // The browser may still be writing the file and its Zone.Identifier.
            await Task.Delay(TimeSpan.FromSeconds(1));
            ScanDownload(e.FullPath);
        });
        watcher.Created += downloaded;
        // Renamed events are handled too, so a file that takes its final name by rename is scanned
        // as well.
        watcher.Renamed += (sender, e) => downloaded(sender, e);
        watcher.EnableRaisingEvents = true;
        return watcher;
    }

    private void ScanDownload(string path)
    {
        try
        {
            // On Windows the Zone.Identifier stream raises its own events and is skipped here. The
            // file may also have been removed during the delay.
            if (path.EndsWith(":Zone.Identifier", StringComparison.Ordinal) || !File.Exists(path)) return;
            // The source is the HostUrl from the zone data. The allow list can match on it by
            // domain, or on the file hash.
            var decision = _scanner.Handle(path, SourceOf(path), _config.AllowList);
            // Every verdict, including Allowed, is published as a download event before any action
            // is taken.
            Publish(decision.Event);
            if (decision.Verdict == DownloadVerdict.Allowed) return;
            var blocked = decision.Verdict == DownloadVerdict.Blocked;
            if (blocked)
            {
                File.Delete(path);
            }
            else
            {
                var quarantine = Path.Combine(_config.DataDirectory, "quarantine");
                Directory.CreateDirectory(quarantine);
                // A quarantined file replaces any earlier quarantined file with the same name.
                File.Move(path, Path.Combine(quarantine, Path.GetFileName(path)), overwrite: true);
            }
            var category = blocked ? "malicious_download" : "suspicious_download";
            // A blocked file is reported with High confidence and a quarantined one with Medium.
            // Per the tests, High with isolation policy isolates the device, while Medium gives
            // "restrict" with isolation pending approval.
            var response = _engine.Respond(new ResponseEngine.Detection("", "", category,
                blocked ? ResponseEngine.Confidence.High : ResponseEngine.Confidence.Medium, _config.IsolateOnThreat));
            var threat = new Envelope
            {
                Type = "event.threat",
                Payload = JsonSerializer.SerializeToElement(new
                {
                    detected_at = DateTimeOffset.UtcNow.ToString("o"),
                    category,
                    file_hash = decision.Event.Payload.GetProperty("file_hash").GetString(),
                    response = response.ResponseWireValue,
                    isolation_pending_approval = response.IsolationPendingApproval,
                }),
            };
            Publish(threat);
            // The threat event's Id serves as the tray's guidance token.
            Notify(response.ResponseWireValue, threat.Id);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught here, for example a file still locked or
            // already removed.
            _logger.LogWarning("Download {Path} not scanned: {Reason}", path, ex.Message);
        }
    }

    /// <summary>The HostUrl of the file's Zone.Identifier (an alternate data stream; a sibling file off Windows).</summary>
    private static string? SourceOf(string path)
    {
        var zone = path + ":Zone.Identifier";
        // The [8..] slice strips the eight characters of "HostUrl=", so "HostUrl=X" yields "X". A
        // missing stream or line yields null.
        return File.Exists(zone)
            ? File.ReadLines(zone).FirstOrDefault(line => line.StartsWith("HostUrl=", StringComparison.Ordinal))?[8..]
            : null;
    }

    /// <summary>Waits for trays to connect to the notice pipe.</summary>
    private async Task AcceptTraysAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // A new instance is created on each pass, so several trays can connect; the pipe only
            // sends toward the tray.
            var tray = new NamedPipeServerStream(NoticePipeName, PipeDirection.Out,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await tray.WaitForConnectionAsync(stoppingToken);
            }
            catch
            {
                // The instance that never connected is disposed, and the rethrow, usually a
                // cancellation, ends the loop.
                await tray.DisposeAsync();
                throw;
            }
            // Only connected pipes are added, so Notify never writes to one that is still waiting.
            lock (_trays) _trays.Add(tray);
        }
    }

    /// <summary>One JSON line to every connected tray; a tray that has gone is dropped.</summary>
    private void Notify(string response, string guidanceToken)
    {
        // Each notice is one newline-terminated JSON object, e.g.
        // {"response":"isolate","guidance_token":"…"}.
        var line = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { response, guidance_token = guidanceToken }) + "\n");
        lock (_trays)
        {
            // Iterating over a copy lets a broken tray be removed from the list inside the loop.
            foreach (var tray in _trays.ToArray())
            {
                try
                {
                    tray.Write(line);
                    tray.Flush();
                }
                catch (IOException)
                {
                    // An IOException means the tray side has gone, so the pipe is closed and
                    // forgotten.
                    tray.Dispose();
                    _trays.Remove(tray);
                }
            }
        }
    }
}
