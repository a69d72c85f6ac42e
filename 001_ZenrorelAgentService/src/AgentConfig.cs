// Agent settings, read once at start from agent.json (snake_case keys) in the default data
// directory. A missing file gives the defaults.
using System.Text.Json;

namespace Zenrorel.Agent.Service;

public sealed class AgentConfig
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public static string DefaultDataDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zenrorel", "Agent");

    /// <summary>Created by the installer, never by the service: the device setup ticket and agent support status.</summary>
    public static string SetupDirectory => Path.Combine(DefaultDataDirectory, "Setup");

    /// <summary>Offline key and queue, isolation state and the quarantine folder.</summary>
    public string DataDirectory { get; init; } = DefaultDataDirectory;

    /// <summary>The gateway's agent endpoint (wss, path /v1/agent).</summary>
    public Uri GatewayUrl { get; init; } = new("wss://gateway.vendor.example/v1/agent");

    /// <summary>The host that stays reachable while the device is isolated.</summary>
    public string GatewayHost => GatewayUrl.Host;

    /// <summary>Base64 SubjectPublicKeyInfo of the gateway's ECDSA P-256 command signing key.</summary>
    public string? CommandSigningKey { get; init; }

    /// <summary>The folder whose new files are scanned as downloads; none when unset.</summary>
    public string? DownloadDirectory { get; init; }

    public List<AllowListEntry> AllowList { get; init; } = [];

    /// <summary>Known bad file hashes, in the "sha256:" form.</summary>
    public HashSet<string> MaliciousHashes { get; init; } = [];

    public HashSet<string> SuspiciousHashes { get; init; } = [];

    /// <summary>Policy: a threat asks for host isolation.</summary>
    public bool IsolateOnThreat { get; init; }

    public static AgentConfig Load(string path) => File.Exists(path)
        ? JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(path), Options) ?? new AgentConfig()
        : new AgentConfig();
}
