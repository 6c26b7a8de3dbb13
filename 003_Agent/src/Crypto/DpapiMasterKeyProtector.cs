/*
 * Wraps and unwraps a master key with Windows DPAPI in machine scope, adding entropy that must
 * match on both calls; other platforms get PlatformNotSupportedException.
 */
using System.Security.Cryptography;
using ControlPlane.Core.Contracts;

namespace Agent.Crypto;

public sealed class DpapiMasterKeyProtector : IMasterKeyProtector
{
    /// <summary>
    /// These bytes are used when the constructor gets null. Blobs protected under them only
    /// unprotect with the same bytes, so changing them locks out existing keys.
    /// </summary>
    private static readonly byte[] DefaultEntropy = "CLM Platform · Orbit vault · master key v2"u8.ToArray();
    private readonly byte[] _entropy;

    public DpapiMasterKeyProtector(byte[]? entropy = null)
    {
        _entropy = entropy ?? DefaultEntropy;
    }

    public string ProtectionLevel => "Os";

    public byte[] Protect(ReadOnlySpan<byte> masterKey)
    {
        RequireWindows();
        return ProtectedData.Protect(masterKey.ToArray(), _entropy, DataProtectionScope.LocalMachine);
    }

    public byte[] Unprotect(ReadOnlySpan<byte> blob)
    {
        RequireWindows();
        return ProtectedData.Unprotect(blob.ToArray(), _entropy, DataProtectionScope.LocalMachine);
    }

    private static void RequireWindows()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("El protector DPAPI sólo existe en Windows.");
    }
}
