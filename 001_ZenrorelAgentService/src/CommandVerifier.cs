using System.Security.Cryptography;
using System.Text;

namespace Zenrorel.Agent.Protocol;

/// <summary>
/// Checks that a command comes from the gateway: a SHA-256 ECDSA signature (P-256, base64) over the
/// UTF-8 JSON of the envelope without its signature, under the configured command signing key.
/// </summary>
public sealed class CommandVerifier
{
    private readonly ECDsa? _key;

    /// <param name="publicKey">Base64 SubjectPublicKeyInfo of the gateway's key; without one nothing verifies.</param>
    public CommandVerifier(string? publicKey)
    {
        if (string.IsNullOrEmpty(publicKey)) return;
        _key = ECDsa.Create();
        _key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
    }

    /// <summary>True only for a valid signature; a missing or malformed one is false.</summary>
    public bool Verify(Envelope envelope)
    {
        if (_key is null || envelope.Signature is null) return false;
        try
        {
            var signed = Encoding.UTF8.GetBytes((envelope with { Signature = null }).ToJson());
            return _key.VerifyData(signed, Convert.FromBase64String(envelope.Signature), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or InvalidOperationException)
        {
            return false;
        }
    }
}
