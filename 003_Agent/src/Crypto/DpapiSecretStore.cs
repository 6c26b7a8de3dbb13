using System.Security.Cryptography;
using System.Text;
using ControlPlane.Core.Contracts;

namespace Agent.Crypto;

/// <summary>
/// Vault del agente cifrado con DPAPI en ámbito de máquina: cada secreto es un
/// archivo protegido que no se descifra en otra máquina. Solo Windows.
/// </summary>
public sealed class DpapiSecretStore : ISecretStore
{
    private const string RefPrefix = "agent-vault://";
    private readonly string vaultDirectory;

    public DpapiSecretStore(string vaultDirectory)
    {
        this.vaultDirectory = vaultDirectory;
    }

    public Task<string> StoreAsync(string logicalName, string secretValue, CancellationToken ct)
    {
        // Unlike the AES-GCM store, this does not check the cancellation token.
        VaultFileSecurity.Restrict(Directory.CreateDirectory(vaultDirectory));
        var fileName = Guid.NewGuid().ToString("N");
        Protect(fileName, secretValue);
        return Task.FromResult(RefPrefix + fileName);
    }

    /// <summary>
    /// Escritura por nombre estable (sobrescribe): da una referencia predecible
    /// en config, no un GUID de secreto.
    /// </summary>
    public Task PutNamedAsync(string name, string value, CancellationToken ct)
    {
        VaultFileSecurity.Restrict(Directory.CreateDirectory(vaultDirectory));
        Protect(NamedFile(name), value);
        return Task.CompletedTask;
    }

    public Task<string> ResolveAsync(string secretRef, CancellationToken ct)
    {
        // Same reference rules as the AES-GCM store: prefixed references are file names, other
        // strings are hashed stable names.
        var fileName = secretRef.StartsWith(RefPrefix, StringComparison.Ordinal)
            ? secretRef[RefPrefix.Length..]
            : NamedFile(secretRef);
        return Task.FromResult(Unprotect(fileName, secretRef));
    }

    private static string NamedFile(string name) =>
        "named-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)));

    private void Protect(string fileName, string value)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("DPAPI agent vault is only available on Windows.");
        var plaintext = Encoding.UTF8.GetBytes(value);
        // No entropy is passed here, unlike DpapiMasterKeyProtector, so these blobs open with
        // plain machine-scope DPAPI; the vault directory's DACL keeps other accounts from the files.
        var protectedBytes = ProtectedData.Protect(plaintext, null, DataProtectionScope.LocalMachine);
        var path = SafePath(fileName);
        // The temp file shares the vault directory so the move stays on one volume and replaces
        // the target in a single step.
        var tmpPath = SafePath($".{fileName}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var file = new FileStream(tmpPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                file.Write(protectedBytes);
                file.Flush(flushToDisk: true);
            }
            File.Move(tmpPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(tmpPath))
                File.Delete(tmpPath);
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    private string Unprotect(string fileName, string label)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("DPAPI agent vault is only available on Windows.");
        var path = SafePath(fileName);
        if (!File.Exists(path))
            throw new KeyNotFoundException($"Secret '{label}' no encontrado en el vault.");
        var protectedBytes = File.ReadAllBytes(path);
        // The plaintext array is not zeroed after decoding here, unlike in Protect.
        var plaintext = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.LocalMachine);
        return Encoding.UTF8.GetString(plaintext);
    }

    private string SafePath(string fileName)
    {
        var baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(vaultDirectory));
        var full = Path.GetFullPath(Path.Combine(baseDir, fileName));
        if (full != baseDir && !full.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new UnauthorizedAccessException("Secret reference escapes the vault directory.");
        return full;
    }
}
