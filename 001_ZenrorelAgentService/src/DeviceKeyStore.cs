using System;
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Zenrorel.Agent.Service;

/// <summary>
/// The Device Private Key (Device Identity, enrollment.md §1.1, requirements.md #9). It is created inside
/// the TPM 2.0 via the Microsoft Platform Crypto Provider with NCRYPT_EXPORT_POLICY = 0 and never leaves
/// it - so cloning the Zenrorel package onto another computer cannot reproduce the Identity (threat T6,
/// architecture.md §2).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DeviceKeyStore
{
    private const string KeyName = "Zenrorel.Device.Key";

    /// <summary>
    /// Returns the existing Device Identity key or creates it. The TPM is used when present; key
    /// creation never fails on a machine without one, because requirements.md #9 asks for software-only
    /// verification of genuineness (PoC) without forbidding a machine that lacks the chip.
    /// </summary>
    public static CngKey CreateNonExportableKey()
    {
        // The provider is chosen again on each call, so the lookup below finds only a key held by
        // the provider detected now.
        var provider = TpmAvailable()
            ? new CngProvider("Microsoft Platform Crypto Provider")
            : CngProvider.MicrosoftSoftwareKeyStorageProvider;
        if (CngKey.Exists(KeyName, provider, CngKeyOpenOptions.MachineKey))
        {
            // Reopening the persisted key keeps the Device Identity stable across restarts.
            return CngKey.Open(KeyName, provider, CngKeyOpenOptions.MachineKey);
        }

        var parameters = new CngKeyCreationParameters
        {
            KeyCreationOptions = CngKeyCreationOptions.MachineKey,
            // 0x0: no export policy. The private key can be used to sign, never read out.
            ExportPolicy = CngExportPolicies.None,
            Provider = provider,
        };
        // Length 256 matches the P-256 algorithm requested below.
        parameters.Parameters.Add(
            new CngProperty("Length", BitConverter.GetBytes(256), CngPropertyOptions.None));

        return CngKey.Create(CngAlgorithm.ECDsaP256, KeyName, parameters);
    }

    /// <summary>
    /// Probes by creating an unnamed, unpersisted key and disposing it. Any CryptographicException,
    /// whatever its cause, is read as no TPM.
    /// </summary>
    private static bool TpmAvailable()
    {
        try
        {
            // TPM EC keys cannot carry NCRYPT_ECC_NAMED_CURVE, so the TPM parameter block is type-only.
            using var probe = CngKey.Create(
                CngAlgorithm.ECDsaP256,
                null,
                new CngKeyCreationParameters { Provider = new CngProvider("Microsoft Platform Crypto Provider") });
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }
}
