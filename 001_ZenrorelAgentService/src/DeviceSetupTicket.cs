/*
 * Fetches a device-setup ticket from the gateway over a WebSocket authenticated by a client
 * certificate, and stores it as the file "ticket" in the given directory. It does nothing unless
 * the directory exists and the gateway uses wss, and it skips the fetch while the stored ticket is
 * under 75 seconds old. Expected network, parse, IO and timeout failures leave the previous ticket
 * in place.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Zenrorel.Agent.Service;

[SupportedOSPlatform("windows")]
internal static class DeviceSetupTicket
{
    internal static async Task RefreshAsync(Uri gateway, X509Certificate2 certificate, string directory,
        ILogger logger, CancellationToken stopping)
    {
        if (!Directory.Exists(directory) || gateway.Scheme != Uri.UriSchemeWss) return;
        var target = Path.Combine(directory, "ticket");
        if (File.Exists(target) && DateTime.UtcNow - File.GetLastWriteTimeUtc(target) < TimeSpan.FromSeconds(75))
            return;
        // Keeps the gateway's scheme, host and port, replaces the path, and clears the query and
        // fragment.
        var ticketEndpoint = new UriBuilder(gateway) { Path = "/v1/device-setup", Query = "", Fragment = "" }.Uri;
        var temporary = Path.Combine(directory, "ticket." + Guid.NewGuid().ToString("N"));
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        // Cancels on service stop or after 8 seconds, whichever comes first; both cases surface as
        // OperationCanceledException.
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        try
        {
            using var socket = new ClientWebSocket();
            socket.Options.ClientCertificates.Add(certificate);
            await socket.ConnectAsync(ticketEndpoint, timeout.Token);
            // Only one receive is made; a fragmented or oversized message fails the EndOfMessage
            // check instead of being reassembled.
            var message = new byte[256];
            var result = await socket.ReceiveAsync(message.AsMemory(), timeout.Token);
            if (result.MessageType != WebSocketMessageType.Text || !result.EndOfMessage) return;
            using var body = JsonDocument.Parse(message.AsMemory(0, result.Count));
            if (!body.RootElement.TryGetProperty("ticket", out var value) || value.ValueKind != JsonValueKind.String)
                return;
            var ticket = value.GetString();
            // Accepts exactly 43 characters drawn from letters, digits, '-' and '_'.
            if (ticket is null || ticket.Length != 43 ||
                ticket.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_'))) return;
            // Writing to a unique temporary file and then moving it means a reader sees either the
            // old ticket or the complete new one.
            await File.WriteAllTextAsync(temporary, ticket, timeout.Token);
            File.Move(temporary, target, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or WebSocketException
            or JsonException or OperationCanceledException)
        {
            // Failures during shutdown are not logged, and only the exception type name is
            // recorded.
            if (!stopping.IsCancellationRequested) logger.LogDebug("Device setup ticket not available ({FailureType})", ex.GetType().Name);
        }
        finally
        {
            // Runs on every path; once the move has succeeded the temporary file is already gone.
            try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
