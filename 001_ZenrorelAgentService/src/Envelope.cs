// The one wire format between agent and gateway (design.md §8.1): events, commands and command
// results are all envelopes, sent as JSON text messages.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenrorel.Agent.Protocol;

/// <summary>A message between agent and gateway. Commands carry an ECDSA signature over the rest.</summary>
public sealed record Envelope
{
    [JsonPropertyName("id")] public string Id { get; init; } = Guid.NewGuid().ToString();
    [JsonPropertyName("type")] public string Type { get; init; } = "";
    [JsonPropertyName("tenant_id")] public string TenantId { get; init; } = "";
    [JsonPropertyName("device_id")] public string DeviceId { get; init; } = "";
    [JsonPropertyName("nonce")] public string Nonce { get; init; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

    /// <summary>ISO-8601 time after which a command is no longer executed.</summary>
    [JsonPropertyName("expiry"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Expiry { get; init; }

    [JsonPropertyName("payload")] public JsonElement Payload { get; init; }

    /// <summary>Base64 ECDSA P-256 / SHA-256 signature over the UTF-8 JSON of the envelope without it.</summary>
    [JsonPropertyName("signature"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Signature { get; init; }

    public string ToJson() => JsonSerializer.Serialize(this);

    public static Envelope FromJson(string json) =>
        JsonSerializer.Deserialize<Envelope>(json) ?? throw new JsonException("An envelope cannot be null.");
}
