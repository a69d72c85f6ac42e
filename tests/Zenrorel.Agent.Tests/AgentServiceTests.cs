/*
 * Tests the agent service's parts through their public calls: signed command handling with replay
 * and expiry checks, the encrypted offline queue, download verdicts, the response engine with
 * persisted network isolation, and config loading. A recording network filter stands in for the
 * real one, and every test works in its own temporary directory, so the persisted state of one
 * test does not reach another.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Zenrorel.Agent.Protocol;
using Zenrorel.Agent.Service;

namespace Zenrorel.Agent.Tests;

internal sealed class RecordingFilter : INetworkFilter
{
    /// <summary>
    /// When Fails is set, Isolate throws before recording, so a failed isolation leaves no
    /// "isolate" entry in Calls.
    /// </summary>
    public bool Fails { get; init; }
    public List<string> Calls { get; } = [];

    public void Isolate()
    {
        if (Fails) throw new InvalidOperationException("netsh failed");
        Calls.Add("isolate");
    }

    public void Release() => Calls.Add("release");
}

public class CommandHandlerTests
{
    /// <summary>
    /// The public half of this key is given to CommandVerifier as base64 SubjectPublicKeyInfo.
    /// </summary>
    private readonly ECDsa _gatewayKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly NetworkIsolation _isolation = new(new RecordingFilter(),
        new FileIsolationStatePersistence(Path.Combine(Directory.CreateTempSubdirectory().FullName, "isolation")));
    private readonly CommandHandler _handler;

    public CommandHandlerTests() => _handler = new CommandHandler(
        new CommandVerifier(Convert.ToBase64String(_gatewayKey.ExportSubjectPublicKeyInfo())),
        new ReplayCache(), new IsolationCommandExecutor(_isolation));

    private Envelope Command(string type, TimeSpan expiresIn)
    {
        var command = new Envelope
        {
            Type = "command",
            Expiry = DateTimeOffset.UtcNow.Add(expiresIn).ToString("o"),
            Payload = JsonSerializer.SerializeToElement(new { command = new { type } }),
        };
        // The signature covers the envelope's JSON with no signature set; the signature is
        // attached afterwards.
        var signature = _gatewayKey.SignData(Encoding.UTF8.GetBytes(command.ToJson()), HashAlgorithmName.SHA256);
        // Sent and received as JSON, as over the gateway connection.
        return Envelope.FromJson((command with { Signature = Convert.ToBase64String(signature) }).ToJson());
    }

    private static string Field(Envelope result, string name) => result.Payload.GetProperty(name).GetString()!;

    [Fact]
    public void ExecutesASignedCommandOnce()
    {
        var isolate = Command("isolate", TimeSpan.FromMinutes(5));

        var result = _handler.Handle(isolate);
        Assert.Equal(("command_result", "success", isolate.Id), (result.Type, Field(result, "result"), Field(result, "command_id")));
        Assert.True(_isolation.IsIsolated);

        // Handling the very same envelope a second time is rejected as replayed_nonce and is not
        // executed again.
        var replayed = _handler.Handle(isolate);
        Assert.Equal(("rejected", "replayed_nonce"), (Field(replayed, "result"), Field(replayed, "detail")));
    }

    [Fact]
    public void RejectsAlteredExpiredAndUnknownCommands()
    {
        // Changing Type after signing invalidates the signature.
        var altered = Command("isolate", TimeSpan.FromMinutes(5)) with { Type = "command.forged" };
        Assert.Equal("bad_signature", Field(_handler.Handle(altered), "detail"));
        // A signature that is not base64 is also reported as bad_signature rather than throwing.
        Assert.Equal("bad_signature", Field(_handler.Handle(altered with { Signature = "not base64" }), "detail"));
        Assert.False(_isolation.IsIsolated);

        // A command that expired a minute ago is reported as expired/past_expiry and leaves the
        // device unisolated.
        var expired = _handler.Handle(Command("isolate", TimeSpan.FromMinutes(-1)));
        Assert.Equal(("expired", "past_expiry"), (Field(expired, "result"), Field(expired, "detail")));
        Assert.False(_isolation.IsIsolated);

        // A correctly signed command of an unknown type reaches the executor and fails with a
        // message naming the type.
        var unknown = _handler.Handle(Command("reboot", TimeSpan.FromMinutes(5)));
        Assert.Equal(("failure", "Unsupported command: reboot"), (Field(unknown, "result"), Field(unknown, "detail")));
    }
}

public class OfflineStoreTests
{
    private readonly string _path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "offline.queue");
    /// <summary>
    /// A random 32-byte AES-GCM key lets the queue be tested without the platform key store.
    /// </summary>
    private readonly AesGcmAtRestCrypto _crypto = new(RandomNumberGenerator.GetBytes(32));

    private static Envelope Event(string type) => new() { Type = type, Payload = JsonSerializer.SerializeToElement(new { }) };

    [Fact]
    public void ReplayDropsTheAckedAndKeepsTheFailed()
    {
        var store = new OfflineStore(_path, _crypto);
        store.Enqueue(Event("event.inventory"));
        store.Enqueue(Event("event.threat"));
        // The plaintext type name is absent from the file, which shows the queue is stored
        // encrypted.
        Assert.DoesNotContain("event.inventory", File.ReadAllText(_path));

        // Only the inventory event is acknowledged, so Replay returns 1. A new store on the same
        // file then finds just the failed threat event.
        Assert.Equal(1, store.Replay(e => e.Type == "event.inventory"));
        var sent = new List<string>();
        Assert.Equal(1, new OfflineStore(_path, _crypto).Replay(e => { sent.Add(e.Type); return true; }));
        Assert.Equal(["event.threat"], sent);
    }

    [Fact]
    public void ATamperedQueueThrows()
    {
        var store = new OfflineStore(_path, _crypto);
        store.Enqueue(Event("event.inventory"));
        var blob = File.ReadAllBytes(_path);
        // Flipping one bit of the stored data makes authentication fail when the queue is read.
        blob[^1] ^= 1;
        File.WriteAllBytes(_path, blob);

        Assert.ThrowsAny<CryptographicException>(() => store.Replay(_ => true));
    }
}

public class DownloadScannerTests
{
    /// <summary>
    /// "trusted" is in the malicious set yet is allowed by its file_hash entry, and "bad" is
    /// allowed when it comes from an allow-listed domain, so allow-list entries take precedence
    /// over reputation.
    /// </summary>
    [Theory]
    [InlineData("bad", null, DownloadVerdict.Blocked)]
    [InlineData("odd", null, DownloadVerdict.Quarantined)]
    [InlineData("new", null, DownloadVerdict.Allowed)]
    [InlineData("bad", "https://downloads.vendor.example/tool.exe", DownloadVerdict.Allowed)]
    [InlineData("trusted", null, DownloadVerdict.Allowed)]
    public void HandleJudgesByReputationAndAllowList(string content, string? source, DownloadVerdict expected)
    {
        // Hashes take the form "sha256:" followed by lowercase hex, matching the value placed in
        // the event's file_hash.
        string HashOf(string text) => "sha256:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "download.exe");
        File.WriteAllText(file, content);
        var scanner = new DownloadScanner(new HashReputationScanner(
            new HashSet<string> { HashOf("bad"), HashOf("trusted") }, new HashSet<string> { HashOf("odd") }));
        AllowListEntry[] allowList = [new("domain", "downloads.vendor.example"), new("file_hash", HashOf("trusted"))];

        var decision = scanner.Handle(file, source, allowList);

        Assert.Equal(expected, decision.Verdict);
        Assert.Equal("event.download", decision.Event.Type);
        // The event's verdict is the enum name in lowercase, e.g. Quarantined becomes
        // "quarantined".
        Assert.Equal(expected.ToString().ToLowerInvariant(), decision.Event.Payload.GetProperty("verdict").GetString());
        Assert.Equal(HashOf(content), decision.Event.Payload.GetProperty("file_hash").GetString());
    }
}

public class NetworkIsolationTests
{
    private readonly string _state = Path.Combine(Directory.CreateTempSubdirectory().FullName, "isolation");

    /// <summary>
    /// Every call builds a new NetworkIsolation over the same state file, and the policy always
    /// asks for isolation.
    /// </summary>
    private ResponseEngine.ResponseDecision Respond(INetworkFilter filter, ResponseEngine.Confidence confidence) =>
        new ResponseEngine(new NetworkIsolation(filter, new FileIsolationStatePersistence(_state)))
            .Respond(new("", "", "malicious_download", confidence, PolicyWantsIsolation: true));

    [Fact]
    public void ResponseEngineIsolatesOnlyForHighConfidence()
    {
        var filter = new RecordingFilter();
        var low = Respond(filter, ResponseEngine.Confidence.Low);
        var medium = Respond(filter, ResponseEngine.Confidence.Medium);
        Assert.Equal(("warn", false), (low.ResponseWireValue, low.IsolationPendingApproval));
        Assert.Equal(("restrict", true), (medium.ResponseWireValue, medium.IsolationPendingApproval));
        // Low and Medium confidence never touch the filter; Medium only marks isolation as pending
        // approval.
        Assert.Empty(filter.Calls);

        var high = Respond(filter, ResponseEngine.Confidence.High);
        Assert.Equal(("isolate", false), (high.ResponseWireValue, high.IsolationPendingApproval));
        Assert.Equal(["isolate"], filter.Calls);
    }

    [Fact]
    public void AFailingFilterLeavesIsolationPending()
    {
        var high = Respond(new RecordingFilter { Fails = true }, ResponseEngine.Confidence.High);
        // When the filter throws, High confidence falls back to "restrict" with approval pending.
        Assert.Equal(("restrict", true), (high.ResponseWireValue, high.IsolationPendingApproval));
        // No state file is written, so the state is persisted only after the filter has succeeded.
        Assert.False(File.Exists(_state));
    }

    [Fact]
    public void APersistedIsolationIsAppliedAgainAtStartAndReleased()
    {
        new NetworkIsolation(new RecordingFilter(), new FileIsolationStatePersistence(_state)).Isolate();
        // A new instance over the persisted state reapplies isolation at construction; when the
        // filter fails, it reports not isolated.
        Assert.False(new NetworkIsolation(new RecordingFilter { Fails = true }, new FileIsolationStatePersistence(_state)).IsIsolated);

        var filter = new RecordingFilter();
        var restarted = new NetworkIsolation(filter, new FileIsolationStatePersistence(_state));
        Assert.True(restarted.IsIsolated);
        // The reapplication made exactly one filter call.
        Assert.Equal(["isolate"], filter.Calls);

        restarted.Release();
        // Release clears the persisted state, so the next instance starts unisolated.
        Assert.False(new NetworkIsolation(new RecordingFilter(), new FileIsolationStatePersistence(_state)).IsIsolated);
    }
}

public class AgentConfigTests
{
    [Fact]
    public void LoadReadsSnakeCaseSettingsOrGivesDefaults()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "agent.json");
        // The file does not exist yet, so Load returns the defaults.
        Assert.Equal(AgentConfig.DefaultDataDirectory, AgentConfig.Load(file).DataDirectory);
        Assert.False(AgentConfig.Load(file).IsolateOnThreat);

        File.WriteAllText(file, """
            {"data_directory": "/data", "gateway_url": "wss://gw.example:8443/v1/agent", "isolate_on_threat": true,
             "malicious_hashes": ["sha256:aa"], "allow_list": [{"kind": "domain", "value": "a.example"}]}
            """);
        var config = AgentConfig.Load(file);

        // GatewayHost is the host part of gateway_url, without its scheme, port or path.
        Assert.Equal(("/data", "gw.example", true), (config.DataDirectory, config.GatewayHost, config.IsolateOnThreat));
        Assert.Contains("sha256:aa", config.MaliciousHashes);
        Assert.Equal(new AllowListEntry("domain", "a.example"), Assert.Single(config.AllowList));
    }
}
