// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled in only when
// not building on Windows. Data is wrapped with AES-GCM under a key derived from the machine key
// file $WINDOWS_STUB_ROOT/dpapi-machine.key (made on first use) and the entropy, so unwrapping
// needs the same machine and entropy, and tampered data throws CryptographicException.
using Zenrorel.Agent.Service;

namespace System.Security.Cryptography;

internal static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        => CryptoFor(optionalEntropy).Encrypt(userData);

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        => encryptedData.Length < 28
            ? throw new CryptographicException("The data is invalid.")
            : CryptoFor(optionalEntropy).Decrypt(encryptedData);

    private static AesGcmAtRestCrypto CryptoFor(byte[]? entropy)
    {
        var machineKeyFile = Path.Combine(WindowsStub.Root, "dpapi-machine.key");
        if (!File.Exists(machineKeyFile))
        {
            Directory.CreateDirectory(WindowsStub.Root);
            File.WriteAllBytes(machineKeyFile, RandomNumberGenerator.GetBytes(32));
        }
        return new AesGcmAtRestCrypto(HMACSHA256.HashData(File.ReadAllBytes(machineKeyFile), entropy ?? []));
    }
}
