// Stand-in for the Zenrorel management gateway, which can't be had here. https on localhost with
// the shipped self-signed certificate for localhost (localhost.crt, localhost.key); client
// certificates are accepted without a chain.
//   /v1/device-setup (WebSocket): sends a fresh device setup ticket and closes.
//   /v1/agent (WebSocket): prints every envelope the agent sends, one JSON line each, and sends
//     each stdin line "TYPE [ARGS-JSON]" to the agent as a command signed with
//     command-signing-key.pem, whose public half is in stubs/agent.json.
//   /v1/agent-support?version=V: whether V is at least --min-version (default 0.0).
// Usage: dotnet run --project stubs/gateway -- [--port 8443] [--min-version 0.0]
using System.Buffers.Text;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Zenrorel.Agent.Protocol;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var port = int.Parse(builder.Configuration["port"] ?? "8443");
var minimumVersion = Version.Parse(builder.Configuration["min-version"] ?? "0.0");
string Shipped(string name) => Path.Combine(AppContext.BaseDirectory, name);
var certificate = X509Certificate2.CreateFromPemFile(Shipped("localhost.crt"), Shipped("localhost.key"));
using var signingKey = ECDsa.Create();
signingKey.ImportFromPem(File.ReadAllText(Shipped("command-signing-key.pem")));
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen => listen.UseHttps(https =>
{
    https.ServerCertificate = certificate;
    https.ClientCertificateMode = ClientCertificateMode.AllowCertificate;
    https.AllowAnyClientCertificate();
})));
var app = builder.Build();
app.UseWebSockets();
WebSocket? agent = null;

app.Map("/v1/device-setup", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest || context.Connection.ClientCertificate is null)
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var ticket = JsonSerializer.SerializeToUtf8Bytes(new { ticket = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32)) });
    await socket.SendAsync(ticket, WebSocketMessageType.Text, true, context.RequestAborted);
    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", context.RequestAborted);
});

app.Map("/v1/agent", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest || context.Connection.ClientCertificate is null)
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    agent = socket;
    var buffer = new byte[64 * 1024];
    using var message = new MemoryStream();
    while (true)
    {
        var received = await socket.ReceiveAsync(buffer, context.RequestAborted);
        if (received.MessageType == WebSocketMessageType.Close) break;
        message.Write(buffer, 0, received.Count);
        if (!received.EndOfMessage) continue;
        Console.WriteLine(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
        message.SetLength(0);
    }
});

app.MapGet("/v1/agent-support", (string version) =>
    new { supported = Version.TryParse(version, out var agentVersion) && agentVersion >= minimumVersion });

_ = Task.Run(async () =>
{
    while (await Console.In.ReadLineAsync() is { } line)
    {
        var parts = line.Trim().Split(' ', 2);
        if (parts[0].Length == 0) continue;
        try
        {
            JsonElement? commandArgs = parts.Length > 1 ? JsonDocument.Parse(parts[1]).RootElement : null;
            var command = new Envelope
            {
                Type = "command",
                Expiry = DateTimeOffset.UtcNow.AddMinutes(5).ToString("o"),
                Payload = JsonSerializer.SerializeToElement(new { command = new { type = parts[0], args = commandArgs } }),
            };
            var signature = signingKey.SignData(Encoding.UTF8.GetBytes(command.ToJson()), HashAlgorithmName.SHA256);
            var signed = (command with { Signature = Convert.ToBase64String(signature) }).ToJson();
            await (agent ?? throw new InvalidOperationException("no agent is connected"))
                .SendAsync(Encoding.UTF8.GetBytes(signed), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or WebSocketException)
        {
            Console.Error.WriteLine($"not sent: {ex.Message}");
        }
    }
});

app.Run();
