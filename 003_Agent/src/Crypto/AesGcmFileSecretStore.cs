/*
 * Keeps secrets as separate encrypted files in a vault directory, each sealed with AES-GCM under
 * one 32-byte master key stored in the same directory. StoreAsync and PutNamedAsync both go
 * through Protect. Protect loads or creates the master key, encrypts with a fresh nonce and the
 * target file name as associated data, then writes a versioned container through a temp file and a
 * move. ResolveAsync maps a reference back to a file name, and Unprotect reverses those steps.
 * Every file path passes through SafePath, and each operation zeroes its copy of the master key
 * when it finishes.
 */
using System.Security.Cryptography;
using System.Text;
using ControlPlane.Core.Contracts;

namespace Agent.Crypto;

/// <summary>
/// Bóveda cifrada con AES-GCM para sistemas donde el protector local nativo no está disponible.
/// En Windows el archivo maestro hereda la ACL del directorio del vault; en otros SO se restringe a 0600.
/// </summary>
public sealed class AesGcmFileSecretStore : ISecretStore
{
    /// <summary>
    /// StoreAsync returns references made of this prefix plus a 32-hex-digit GUID, and ResolveAsync
    /// treats any string without it as a name for NamedFile.
    /// </summary>
    internal const string RefPrefix = "agent-vault://";
    private const string MasterKeyName = ".master-key";
    /// <summary>
    /// This is the first byte of each container, and Unprotect refuses files whose first byte
    /// differs.
    /// </summary>
    private const byte FormatVersion = 1;
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private readonly string vaultDirectory;
    /// <summary>
    /// This only serializes master-key creation within this instance; other processes are handled
    /// by the CreateNew race in LoadOrCreateMasterKey.
    /// </summary>
    private readonly object keyLock = new();

    public AesGcmFileSecretStore(string vaultDirectory)
    {
        this.vaultDirectory = vaultDirectory;
    }

    public Task<string> StoreAsync(string logicalName, string secretValue, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A fresh GUID per call means each StoreAsync writes a new file instead of replacing an
        // existing entry.
        var fileName = Guid.NewGuid().ToString("N");
        Protect(fileName, secretValue);
        return Task.FromResult(RefPrefix + fileName);
    }

    public Task PutNamedAsync(string name, string value, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Protect(NamedFile(name), value);
        return Task.CompletedTask;
    }

    public Task<string> ResolveAsync(string secretRef, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var fileName = secretRef.StartsWith(RefPrefix, StringComparison.Ordinal)
            ? secretRef[RefPrefix.Length..]
            : NamedFile(secretRef);
        return Task.FromResult(Unprotect(fileName, secretRef));
    }

    /// <summary>
    /// Hashing gives a fixed name of "named-" plus 64 uppercase hex digits, whatever characters the
    /// logical name contains.
    /// </summary>
    internal static string NamedFile(string name) =>
        "named-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)));

    private void Protect(string fileName, string value)
    {
        EnsureVaultDirectory();
        var key = LoadOrCreateMasterKey();
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var plaintext = Encoding.UTF8.GetBytes(value);
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagSize];
        // The file name is bound in as associated data, so a container copied or renamed to
        // another file fails tag verification in Unprotect.
        using (var gcm = new AesGcm(key, TagSize))
            gcm.Encrypt(nonce, plaintext, ciphertext, tag, Encoding.UTF8.GetBytes(fileName));

        // The layout is version byte, 12-byte nonce, 16-byte tag, then ciphertext. GCM ciphertext
        // equals the plaintext length, so a 5-byte secret gives 1+12+16+5 = 34 bytes.
        var container = new byte[1 + NonceSize + TagSize + ciphertext.Length];
        container[0] = FormatVersion;
        nonce.CopyTo(container.AsSpan(1, NonceSize));
        tag.CopyTo(container.AsSpan(1 + NonceSize, TagSize));
        ciphertext.CopyTo(container.AsSpan(1 + NonceSize + TagSize));

        var path = SafePath(fileName);
        // The temp name is dot-prefixed and unique per call, so concurrent writers of one named
        // entry don't collide, and the target is only replaced after the whole container has been
        // written and flushed.
        var tmpPath = SafePath($".{fileName}.{Guid.NewGuid():N}.tmp");
        try
        {
            WriteNewRestrictedFile(tmpPath, container);
            File.Move(tmpPath, path, overwrite: true);
            RestrictFile(path);
        }
        finally
        {
            // The temp file still exists only if the write or the move failed, so this removes the
            // leftover.
            if (File.Exists(tmpPath))
                File.Delete(tmpPath);
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private string Unprotect(string fileName, string label)
    {
        var path = SafePath(fileName);
        if (!File.Exists(path))
            throw new KeyNotFoundException($"Secret '{label}' was not found in the local vault.");

        var container = File.ReadAllBytes(path);
        // The smallest valid container is 29 bytes and holds an empty secret; shorter files or
        // other versions are refused before the key is loaded.
        if (container.Length < 1 + NonceSize + TagSize || container[0] != FormatVersion)
            throw new CryptographicException("The local vault entry has an unsupported or corrupt format.");

        var key = LoadOrCreateMasterKey();
        var nonce = container.AsSpan(1, NonceSize);
        var tag = container.AsSpan(1 + NonceSize, TagSize);
        var ciphertext = container.AsSpan(1 + NonceSize + TagSize);
        var plaintext = new byte[ciphertext.Length];
        try
        {
            using var gcm = new AesGcm(key, TagSize);
            // Decrypt throws a CryptographicException when the tag, nonce, associated data or key
            // don't match, for example after the master key file was replaced.
            gcm.Decrypt(nonce, ciphertext, tag, plaintext, Encoding.UTF8.GetBytes(fileName));
            return Encoding.UTF8.GetString(plaintext);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private byte[] LoadOrCreateMasterKey()
    {
        lock (keyLock)
        {
            EnsureVaultDirectory();
            var path = SafePath(MasterKeyName);
            // The exists check and CreateNew can race with another process. CreateNew throws
            // IOException if the file appeared meanwhile, and the filter swallows that only when
            // the file really exists.
            if (!File.Exists(path))
            {
                var generated = RandomNumberGenerator.GetBytes(KeySize);
                try
                {
                    using var file = OpenNewRestrictedFile(path);
                    file.Write(generated);
                    file.Flush(flushToDisk: true);
                    RestrictFile(path);
                }
                catch (IOException) when (File.Exists(path))
                {
                    // Otro proceso de agente creó la clave entre la comprobación y el CreateNew.
                    // Resolverla; no sobrescribirla (evita invalidar secretos ya cifrados).
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(generated);
                }
            }

            var key = File.ReadAllBytes(path);
            // This rejects a truncated or foreign key file; AesGcm would otherwise also accept 16
            // or 24 bytes as a different key.
            if (key.Length != KeySize)
                throw new CryptographicException("The local vault master key has an invalid length.");
            // The mode is re-applied on every load, so an existing key file whose mode was widened
            // is narrowed to 0600 again.
            RestrictFile(path);
            return key;
        }
    }

    private void EnsureVaultDirectory()
    {
        if (OperatingSystem.IsWindows())
        {
            // On Windows the created or existing directory goes to VaultFileSecurity.Restrict, and
            // files rely on it because RestrictFile does nothing there.
            VaultFileSecurity.Restrict(Directory.CreateDirectory(vaultDirectory));
            return;
        }
        Directory.CreateDirectory(vaultDirectory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The mode passed to CreateDirectory only applies when the directory is created, so this
        // call also narrows an existing directory to 0700.
        File.SetUnixFileMode(vaultDirectory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    internal static void WriteNewRestrictedFile(string path, byte[] contents)
    {
        using var file = OpenNewRestrictedFile(path);
        file.Write(contents);
        file.Flush(flushToDisk: true);
    }

    private static FileStream OpenNewRestrictedFile(string path)
    {
        if (OperatingSystem.IsWindows())
            return new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);

        // Mode 0600 is set at creation, so the new file never has wider permissions, and CreateNew
        // throws IOException if the path already exists.
        return new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
        });
    }

    private static void RestrictFile(string path)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }

    private string SafePath(string fileName)
    {
        var baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(vaultDirectory));
        var full = Path.GetFullPath(Path.Combine(baseDir, fileName));
        // Appending the separator stops a sibling such as /v2/x from matching a vault at /v.
        // Absolute names and ".." segments are resolved first, so they fail here.
        if (full != baseDir && !full.StartsWith(baseDir + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new UnauthorizedAccessException("Secret reference escapes the vault directory.");
        return full;
    }
}
