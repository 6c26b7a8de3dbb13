using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Agent.Crypto;

/// <summary>
/// Seals the master key with an RSA key that lives in this host's TPM through the CNG
/// "Microsoft Platform Crypto Provider": the private half never leaves the chip, so the blob opens
/// only on this machine. Windows only; elsewhere every call throws PlatformNotSupportedException.
/// </summary>
public sealed class WindowsCngTpmProtector : IMasterKeyProtector
{
    /// <summary>The TPM key's name in the provider; reusing it is what lets a later run open the blob.</summary>
    public const string KeyName = "clm-agent.vault-master-key";
    private const string PlatformProvider = "Microsoft Platform Crypto Provider";
    private const string NotWindows = "El protector TPM de CNG sólo existe en Windows.";
    private readonly bool serverFirmwareOnly;

    /// <param name="serverFirmwareOnly">
    /// true: only the platform (firmware) TPM provider, with a machine-scope key — the one the service
    /// account reaches; false: a key of the account that runs the process.
    /// </param>
    public WindowsCngTpmProtector(bool serverFirmwareOnly)
    {
        this.serverFirmwareOnly = serverFirmwareOnly;
    }

    public string ProtectionLevel => "Tpm";

    /// <summary>
    /// Proves sealing works on THIS host with a round trip and returns the protector, or null when
    /// there is no usable TPM (or this is not Windows).
    /// </summary>
    public static WindowsCngTpmProtector? TryCreate(bool serverFirmwareOnly)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var protector = new WindowsCngTpmProtector(serverFirmwareOnly);
        var sample = RandomNumberGenerator.GetBytes(32);
        try
        {
            return CryptographicOperations.FixedTimeEquals(protector.Unprotect(protector.Protect(sample)), sample)
                ? protector
                : null;
        }
        catch (Exception exception) when (exception is CryptographicException or PlatformNotSupportedException)
        {
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(sample);
        }
    }

    public byte[] Protect(ReadOnlySpan<byte> masterKey)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(NotWindows);
        using var rsa = OpenKey(create: true);
        return rsa.Encrypt(masterKey.ToArray(), RSAEncryptionPadding.OaepSHA256);
    }

    public byte[] Unprotect(ReadOnlySpan<byte> blob)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException(NotWindows);
        using var rsa = OpenKey(create: false);
        return rsa.Decrypt(blob.ToArray(), RSAEncryptionPadding.OaepSHA256);
    }

    [SupportedOSPlatform("windows")]
    private RSACng OpenKey(bool create)
    {
        var provider = new CngProvider(PlatformProvider);
        var scope = serverFirmwareOnly ? CngKeyOpenOptions.MachineKey : CngKeyOpenOptions.None;
        if (CngKey.Exists(KeyName, provider, scope))
        {
            using var existing = CngKey.Open(KeyName, provider, scope);
            return new RSACng(existing);
        }

        // Opening never creates: a missing TPM key means the blob it sealed can no longer be opened.
        if (!create)
            throw new CryptographicException("La llave del TPM que sellaba la llave maestra del vault ya no existe en este host.");

        using var created = CngKey.Create(CngAlgorithm.Rsa, KeyName, new CngKeyCreationParameters
        {
            Provider = provider,
            KeyCreationOptions = serverFirmwareOnly ? CngKeyCreationOptions.MachineKey : CngKeyCreationOptions.None,
            ExportPolicy = CngExportPolicies.None,
            Parameters = { new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None) },
        });
        return new RSACng(created);
    }
}
