// At-rest encrypt/decrypt adapter for the offline event queue.
//
// AES-GCM (authenticated: confidentiality + tamper detection). Wire format of the
// produced blob:
//   nonce(12) ‖ tag(16) ‖ ciphertext
using System.Security.Cryptography;

namespace Zenrorel.Agent.Service;

/// <summary>
/// AES-GCM port of <see cref="IAtRestCrypto"/>. A fresh random 12-byte nonce is generated
/// per <see cref="Encrypt"/>, so no nonce counter needs to be persisted by the caller.
/// Decrypt validates the GCM tag, so tampered or wrong-key blobs throw rather than
/// returning garbage.
/// </summary>
public sealed class AesGcmAtRestCrypto : IAtRestCrypto
{
    /// <summary>
    /// 12 bytes is the standard GCM nonce size and 16 the full tag length. For example, 100 bytes
    /// of plaintext give a 12 + 16 + 100 = 128-byte blob.
    /// </summary>
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly byte[] _key;

    /// <param name="key">A 16, 24 or 32-byte AES key.</param>
    public AesGcmAtRestCrypto(byte[] key)
    {
        if (key.Length != 16 && key.Length != 24 && key.Length != 32)
            throw new ArgumentException("key must be 128/192/256-bit", nameof(key));
        _key = key;
    }

    public byte[] Encrypt(byte[] plaintext)
    {
        // The nonce is random on every call, so the caller persists no counter. A nonce must not
        // repeat under one key, and 96 random bits keep that chance negligible.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSize];
        using var gcm = new AesGcm(_key, TagSize);
        gcm.Encrypt(nonce, plaintext, ciphertext, tag);

        // The nonce, tag, ciphertext order must match the slices in Decrypt.
        var blob = new byte[NonceSize + TagSize + ciphertext.Length];
        var offset = 0;
        nonce.CopyTo(blob.AsSpan(offset, NonceSize)); offset += NonceSize;
        tag.CopyTo(blob.AsSpan(offset, TagSize)); offset += TagSize;
        ciphertext.CopyTo(blob.AsSpan(offset));
        return blob;
    }

    public byte[] Decrypt(byte[] ciphertext)
    {
        // A blob shorter than 28 bytes fails these range slices before any decryption is
        // attempted.
        var nonce = ciphertext[..NonceSize];
        var tag = ciphertext[NonceSize..(NonceSize + TagSize)];
        var body = ciphertext[(NonceSize + TagSize)..];
        var plaintext = new byte[body.Length];
        using var gcm = new AesGcm(_key, TagSize);
        gcm.Decrypt(nonce, body, tag, plaintext); // throws CryptographicException on tamper
        return plaintext;
    }
}
