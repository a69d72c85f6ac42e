// Stand-in for Windows CNG keys (System.Security.Cryptography.CngKey and ECDsaCng), compiled in only
// when not building on Windows. There is no TPM here: the Microsoft Platform Crypto Provider throws
// CryptographicException. Software keys are P-256 keys kept as files by name in
// $WINDOWS_STUB_ROOT/keys; ECDsaCng signs with them.
namespace System.Security.Cryptography;

public sealed class CngKey : IDisposable
{
    internal ECDsa Key { get; }

    private CngKey(ECDsa key) => Key = key;

    private static string FileOf(string keyName) => Path.Combine(WindowsStub.Root, "keys", keyName);

    public static bool Exists(string keyName, CngProvider provider, CngKeyOpenOptions options) => File.Exists(FileOf(keyName));

    public static CngKey Open(string keyName, CngProvider provider, CngKeyOpenOptions options)
    {
        var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(File.ReadAllBytes(FileOf(keyName)), out _);
        return new CngKey(key);
    }

    public static CngKey Create(CngAlgorithm algorithm, string? keyName, CngKeyCreationParameters creationParameters)
    {
        if (creationParameters.Provider?.Provider == "Microsoft Platform Crypto Provider")
            throw new CryptographicException("The TPM is not available.");
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (keyName is not null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FileOf(keyName))!);
            File.WriteAllBytes(FileOf(keyName), key.ExportPkcs8PrivateKey());
        }
        return new CngKey(key);
    }

    public void Dispose() => Key.Dispose();
}

internal sealed class ECDsaCng : ECDsa
{
    private readonly ECDsa _key;

    public ECDsaCng(CngKey key)
    {
        _key = key.Key;
        KeySizeValue = _key.KeySize;
    }

    public override byte[] SignHash(byte[] hash) => _key.SignHash(hash);

    public override bool VerifyHash(byte[] hash, byte[] signature) => _key.VerifyHash(hash, signature);

    public override ECParameters ExportParameters(bool includePrivateParameters) => _key.ExportParameters(includePrivateParameters);
}
