// Asks the gateway whether this agent version is still supported, at start and hourly, and
// leaves the answer in the Setup folder for the tray.
using System.Runtime.Versioning;
using System.Text.Json;

namespace Zenrorel.Agent.Service;

[SupportedOSPlatform("windows")]
public sealed class AgentUpdates : BackgroundService
{
    private readonly AgentConfig _config;
    private readonly ILogger<AgentUpdates> _logger;

    public AgentUpdates(AgentConfig config, ILogger<AgentUpdates> logger)
    {
        _config = config;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var http = new HttpClient();
        // The reported version is this service assembly's version, and the `!` assumes the
        // assembly carries one. It is escaped into the query string.
        var version = typeof(AgentUpdates).Assembly.GetName().Version!.ToString();
        var endpoint = new UriBuilder(_config.GatewayUrl)
        {
            Scheme = Uri.UriSchemeHttps,
            Path = "/v1/agent-support",
            Query = "version=" + Uri.EscapeDataString(version),
        }.Uri;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var answer = JsonDocument.Parse(await http.GetStringAsync(endpoint, stoppingToken));
                // A missing "supported" property or a non-boolean value throws, and the catch
                // below handles it. The previously written status file then stays as it was.
                var status = answer.RootElement.GetProperty("supported").GetBoolean() ? "supported" : "unsupported";
                // The Setup folder is never created here; if it is absent, the status is silently
                // not recorded.
                if (Directory.Exists(AgentConfig.SetupDirectory))
                    await File.WriteAllTextAsync(Path.Combine(AgentConfig.SetupDirectory, "agent-support"), status, stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogDebug("Agent support status not available: {Reason}", ex.Message);
            }
            // Task.Delay throws when stopping is requested, which ends the loop.
            await Task.Delay(TimeSpan.FromHours(1), stoppingToken);
        }
    }
}
