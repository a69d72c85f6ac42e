using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Zenrorel.Agent.Service;

/// <summary>
/// Builds <see cref="AesGcmAtRestCrypto"/> with its data key kept outside the data it protects.
///
/// Threat T5 (docs/architecture.md §2): keeping the key beside the data makes "restore and the device
/// opens" the normal case when the package is cloned. The key is therefore wrapped by DPAPI at
/// LocalMachine scope - the same scope used for the certificate store - so the database alone is useless
/// anywhere else. The wrapping is bound to this purpose with <see cref="Entropy"/>; it must never be
/// reused for any other secret, because that would correlate ciphertexts across the product.
/// </summary>
[SupportedOSPlatform("windows")]
public static class DpapiAtRestCrypto
{
    /// <summary>
    /// 32 bytes is the key length for AES-256.
    /// </summary>
    private const int KeySize = 32;

    // Fixed, public, and meaningful only as "this ciphertext belongs to the Zenrorel offline store".
    // It adds no secrecy; it binds the ciphertext to this purpose.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Zenrorel.Agent.OfflineStore.v1");

    /// <summary>
    /// Creates the protector, generating the data key on first run.
    ///
    /// <b>Call this once at host start and keep the instance.</b> Every instance loads the same key, each
    /// keeping its own nonce counter - two instances would restart that counter at zero and re-use nonces
    /// under one key, which is what this binding exists to make impossible.
    /// </summary>
    public static AesGcmAtRestCrypto LoadOrCreate(string keyFilePath)
        => new(LoadOrCreateKey(keyFilePath));

    internal static byte[] LoadOrCreateKey(string keyFilePath)
    {
        var directory = Path.GetDirectoryName(keyFilePath);
        // A bare file name has no directory part, and the key file then lands in the working
        // directory.
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // An existing key file is always unwrapped, never regenerated. A failure to unwrap throws
        // rather than replacing the key, since a new key could not open anything encrypted under
        // the old one.
        if (File.Exists(keyFilePath))
        {
            // DPAPI-decrypt() is authenticated: a file planted or truncated on disk is refused here,
            // not handed to AesGcm as a short or hostile key.
            return ProtectedData.Unprotect(File.ReadAllBytes(keyFilePath), Entropy,
                DataProtectionScope.LocalMachine);
        }

        // A fresh key comes from the OS cryptographic RNG, and only its DPAPI-wrapped form is
        // written to disk.
        var key = RandomNumberGenerator.GetBytes(KeySize);
        // Entropy and scope must match the Unprotect call byte for byte, or the file written now
        // can never be unwrapped.
        var wrapped = ProtectedData.Protect(key, Entropy, DataProtectionScope.LocalMachine);
        // Write-then-rename, so a crash mid-write cannot leave a truncated key file behind; the rename is
        // atomic on the same volume.
        var temporary = keyFilePath + ".tmp";
        File.WriteAllBytes(temporary, wrapped);
        File.Move(temporary, keyFilePath, overwrite: true);
        // The unwrapped key is returned directly, so the first run needs no read-back.
        return key;
    }
}
