using System.Security.Cryptography;
using ControlPlane.Core.Contracts;

namespace Agent.Crypto;

/// <summary>
/// Fallback fuera de Windows cuando no hay TPM: guarda la clave maestra tal
/// cual y confía en los permisos del archivo.
/// </summary>
public sealed class FileMasterKeyProtector : IMasterKeyProtector
{
    public string ProtectionLevel => "File";

    /// <summary>
    /// Both directions return a copy, so a caller can zero the result without touching its input.
    /// </summary>
    public byte[] Protect(ReadOnlySpan<byte> masterKey) => masterKey.ToArray();

    public byte[] Unprotect(ReadOnlySpan<byte> blob) => blob.ToArray();
}
