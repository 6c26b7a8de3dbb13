using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Crypto;

/// <summary>
/// El vault del agente: una llave maestra aleatoria, sellada por el <see cref="IMasterKeyProtector"/>
/// recibido (File, Os o Tpm), cifra cada entrada con AES-GCM con las convenciones de
/// <see cref="AesGcmFileSecretStore"/> (referencias, nombres hasheados, escritura temporal y move).
/// Cada llave maestra es una generación: rotar pasa todas las entradas a una nueva; el borrado
/// criptográfico abre una nueva sin re-cifrar y las viejas quedan ilegibles; re-sellar conserva la
/// llave y cambia su custodio. Toda operación queda en el <see cref="VaultAuditLog"/> del vault.
/// </summary>
public sealed class OrbitVault : ISecretStore
{
    /// <summary>Generation, custodian and sealed master key (plus the previous key while a rotation is unfinished).</summary>
    public const string HeaderFileName = "vault.header.v1.json";

    /// <summary>A reseal's target and the key sealed for it, written before the header changes.</summary>
    public const string ResealFileName = "vault.reseal.v1.json";

    private const byte FormatVersion = 1;
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    // Version byte and big-endian generation, bound into the tag; then nonce, tag and ciphertext.
    private const int BoundSize = 1 + sizeof(long);
    private const int PrefixSize = BoundSize + NonceSize + TagSize;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly string directory;
    private readonly VaultAuditLog audit;
    private readonly Action<Exception>? onUnreadableKey;
    private readonly object gate = new();
    // Opened master keys by sealed blob: the custodian (possibly a TPM round trip) is asked once
    // per key, and a header changed by another process simply names another blob.
    private readonly Dictionary<string, byte[]> openedKeys = new(StringComparer.Ordinal);
    private IMasterKeyProtector protector;

    /// <param name="onUnreadableKey">Told when the custodian cannot open the sealed master key, before the failure is rethrown.</param>
    public OrbitVault(string vaultDirectory, IMasterKeyProtector protector, Action<Exception>? onUnreadableKey = null)
    {
        directory = Path.GetFullPath(vaultDirectory);
        this.protector = protector;
        this.onUnreadableKey = onUnreadableKey;
        audit = new VaultAuditLog(directory, () => DateTimeOffset.UtcNow);
    }

    /// <summary>The custodian the vault is sealed with; before its first write, the one it will be sealed with.</summary>
    public string ProtectionLevel => ReadHeader(directory)?.Protection ?? protector.ProtectionLevel;

    public static string? ReadSealedProtectionLevel(string vaultDirectory) => ReadHeader(vaultDirectory)?.Protection;

    /// <summary>The custodian an interrupted reseal was moving to, or null.</summary>
    public static string? ReadResealTarget(string vaultDirectory) =>
        ReadJson<PendingReseal>(Path.Combine(vaultDirectory, ResealFileName))?.Target;

    /// <summary>Generation and audit head, read without opening the master key; null for a vault never written.</summary>
    public AgentVaultAnchorDescriptor? ReadAnchor()
    {
        if (ReadHeader(directory) is not { } header) return null;
        var head = audit.ReadHead();
        return new AgentVaultAnchorDescriptor(header.Generation, head.Sequence, head.Hash);
    }

    public void VerifyAudit() => audit.Verify();

    public VaultAuditHead ReadAuditHead() => audit.ReadHead();

    public Task<string> StoreAsync(string logicalName, string secretValue, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var fileName = Guid.NewGuid().ToString("N");
        return Task.FromResult(Audited("store", logicalName, () =>
        {
            Write(fileName, secretValue);
            return AesGcmFileSecretStore.RefPrefix + fileName;
        }));
    }

    public Task PutNamedAsync(string name, string value, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Audited("put", name, () => Write(AesGcmFileSecretStore.NamedFile(name), value));
        return Task.CompletedTask;
    }

    public Task<string> ResolveAsync(string secretRef, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(Audited("resolve", secretRef, () => Read(FileFor(secretRef), secretRef)));
    }

    /// <summary>A new master key with every entry re-encrypted under it: the secrets survive.</summary>
    /// <returns>The new generation.</returns>
    public Task<long> RotateMasterKeyAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // The header keeps the previous key until every entry has moved, so a crash half-way leaves
        // both generations readable and the next rotate finishes the move first.
        return Task.FromResult(Audited("rotate", string.Empty,
            () => FinishRotation(NewGeneration(FinishRotation(Current()), keepPrevious: true)).Generation));
    }

    /// <summary>A new master key WITHOUT re-encrypting: every existing entry becomes unreadable.</summary>
    /// <returns>The new generation.</returns>
    public Task<long> CryptoEraseAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(Audited("erase", string.Empty,
            () => NewGeneration(Current(), keepPrevious: false).Generation));
    }

    /// <summary>
    /// The same master key, sealed by <paramref name="target"/>. The target and its blob are written
    /// first, so a crash before the header changes reopens with the target and completes there.
    /// </summary>
    /// <returns>The new custodian's protection level.</returns>
    public Task<string> ResealAsync(IMasterKeyProtector target, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        return Task.FromResult(Audited("reseal", target.ProtectionLevel, () =>
        {
            var header = FinishRotation(Current());
            var key = Open(header.SealedKey);
            var pending = new PendingReseal(target.ProtectionLevel, Convert.ToBase64String(target.Protect(key)));
            WriteJson(ResealFileName, pending);
            protector = target;
            openedKeys[pending.SealedKey] = key;
            CompleteReseal(header, pending);
            return target.ProtectionLevel;
        }));
    }

    /// <summary>The header as it stands, creating generation 1 for a new vault and finishing an interrupted reseal.</summary>
    private VaultHeader Current()
    {
        var header = ReadHeader(directory);
        if (header is null)
        {
            Directory.CreateDirectory(directory);
            VaultFileSecurity.Restrict(new DirectoryInfo(directory));
            header = NewGeneration(null, keepPrevious: false);
            audit.Append("create", string.Empty, "ok");
            return header;
        }

        if (ReadJson<PendingReseal>(Path.Combine(directory, ResealFileName)) is { } pending
            && pending.Target == protector.ProtectionLevel)
        {
            // Opening first proves the recorded blob before the header's own is replaced.
            Open(pending.SealedKey);
            header = CompleteReseal(header, pending);
            audit.Append("reseal", pending.Target, "recovered");
        }

        if (header.Protection != protector.ProtectionLevel)
            throw new CryptographicException(
                $"El vault está sellado con '{header.Protection}' y se abrió con '{protector.ProtectionLevel}': ese custodio no abre su llave maestra.");
        return header;
    }

    private VaultHeader CompleteReseal(VaultHeader header, PendingReseal pending)
    {
        var resealed = header with { Protection = pending.Target, SealedKey = pending.SealedKey };
        WriteJson(HeaderFileName, resealed);
        File.Delete(Path.Combine(directory, ResealFileName));
        return resealed;
    }

    private VaultHeader NewGeneration(VaultHeader? header, bool keepPrevious)
    {
        var key = RandomNumberGenerator.GetBytes(KeySize);
        var next = new VaultHeader(
            (header?.Generation ?? 0) + 1,
            protector.ProtectionLevel,
            Convert.ToBase64String(protector.Protect(key)),
            keepPrevious && header is not null ? new PreviousKey(header.Generation, header.SealedKey) : null);
        WriteJson(HeaderFileName, next);
        // Erasing drops the old keys from memory too, not only from disk.
        if (!keepPrevious) Forget(openedKeys.Keys.ToArray());
        openedKeys[next.SealedKey] = key;
        return next;
    }

    /// <summary>Re-encrypts the entries still under the previous key, then drops that key from the header.</summary>
    private VaultHeader FinishRotation(VaultHeader header)
    {
        if (header.Previous is not { } previous) return header;
        var oldKey = Open(previous.SealedKey);
        var newKey = Open(header.SealedKey);
        foreach (var path in Directory.GetFiles(directory))
        {
            var fileName = Path.GetFileName(path);
            if (!fileName.StartsWith("named-", StringComparison.Ordinal) && !Guid.TryParseExact(fileName, "N", out _)) continue;
            var container = File.ReadAllBytes(path);
            if (GenerationOf(container) != previous.Generation) continue;
            var plaintext = Decrypt(fileName, container, oldKey);
            try { WriteEntry(fileName, plaintext, header.Generation, newKey); }
            finally { CryptographicOperations.ZeroMemory(plaintext); }
        }

        var rotated = header with { Previous = null };
        WriteJson(HeaderFileName, rotated);
        Forget(previous.SealedKey);
        return rotated;
    }

    private void Write(string fileName, string value)
    {
        var header = Current();
        var plaintext = Encoding.UTF8.GetBytes(value);
        try { WriteEntry(fileName, plaintext, header.Generation, Open(header.SealedKey)); }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }

    private string Read(string fileName, string label)
    {
        var path = Path.Combine(directory, fileName);
        if (!File.Exists(path))
            throw new KeyNotFoundException($"Secret '{label}' was not found in the local vault.");
        var container = File.ReadAllBytes(path);
        var generation = GenerationOf(container);
        var header = Current();
        var sealedKey = generation == header.Generation ? header.SealedKey
            : generation == header.Previous?.Generation ? header.Previous.SealedKey
            : null;
        // The key of an erased generation is gone: its entries are as absent as a missing one.
        if (sealedKey is null)
            throw new KeyNotFoundException($"Secret '{label}' pertenece a la generación {generation}, borrada criptográficamente.");
        var plaintext = Decrypt(fileName, container, Open(sealedKey));
        try { return Encoding.UTF8.GetString(plaintext); }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }

    private static string FileFor(string secretRef)
    {
        if (!secretRef.StartsWith(AesGcmFileSecretStore.RefPrefix, StringComparison.Ordinal))
            return AesGcmFileSecretStore.NamedFile(secretRef);
        // Only the GUIDs StoreAsync hands out name files here, so no reference can reach outside the vault.
        var fileName = secretRef[AesGcmFileSecretStore.RefPrefix.Length..];
        return Guid.TryParseExact(fileName, "N", out _)
            ? fileName
            : throw new KeyNotFoundException($"Secret '{secretRef}' was not found in the local vault.");
    }

    private void WriteEntry(string fileName, byte[] plaintext, long generation, byte[] key)
    {
        var container = new byte[PrefixSize + plaintext.Length];
        container[0] = FormatVersion;
        BinaryPrimitives.WriteInt64BigEndian(container.AsSpan(1), generation);
        var nonce = container.AsSpan(BoundSize, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using (var gcm = new AesGcm(key, TagSize))
            gcm.Encrypt(nonce, plaintext, container.AsSpan(PrefixSize), container.AsSpan(BoundSize + NonceSize, TagSize),
                AssociatedData(fileName, container));
        WriteAtomically(Path.Combine(directory, fileName), container);
    }

    private static byte[] Decrypt(string fileName, byte[] container, byte[] key)
    {
        var plaintext = new byte[container.Length - PrefixSize];
        using var gcm = new AesGcm(key, TagSize);
        gcm.Decrypt(container.AsSpan(BoundSize, NonceSize), container.AsSpan(PrefixSize),
            container.AsSpan(BoundSize + NonceSize, TagSize), plaintext, AssociatedData(fileName, container));
        return plaintext;
    }

    /// <summary>The file name and the generation are both authenticated: an entry renamed or relabelled fails to decrypt.</summary>
    private static byte[] AssociatedData(string fileName, byte[] container) =>
        [.. Encoding.UTF8.GetBytes(fileName), .. container[..BoundSize]];

    private static long GenerationOf(byte[] container) =>
        container.Length >= PrefixSize && container[0] == FormatVersion
            ? BinaryPrimitives.ReadInt64BigEndian(container.AsSpan(1))
            : throw new CryptographicException("The local vault entry has an unsupported or corrupt format.");

    private byte[] Open(string sealedKey)
    {
        if (openedKeys.TryGetValue(sealedKey, out var key)) return key;
        try
        {
            key = protector.Unprotect(Convert.FromBase64String(sealedKey));
            if (key.Length != KeySize)
                throw new CryptographicException("The local vault master key has an invalid length.");
        }
        catch (Exception exception)
        {
            onUnreadableKey?.Invoke(exception);
            throw;
        }
        return openedKeys[sealedKey] = key;
    }

    private void Forget(params string[] sealedKeys)
    {
        foreach (var sealedKey in sealedKeys)
            if (openedKeys.Remove(sealedKey, out var key))
                CryptographicOperations.ZeroMemory(key);
    }

    /// <summary>Runs one operation under the vault's lock and appends its outcome to the audit chain, failed or not.</summary>
    private T Audited<T>(string operation, string keyName, Func<T> action)
    {
        lock (gate)
        {
            var outcome = "error";
            try
            {
                var result = action();
                outcome = "ok";
                return result;
            }
            catch (KeyNotFoundException)
            {
                outcome = "not-found";
                throw;
            }
            finally
            {
                audit.Append(operation, keyName, outcome);
            }
        }
    }

    private void Audited(string operation, string keyName, Action action) =>
        Audited(operation, keyName, () => { action(); return true; });

    private void WriteJson<T>(string fileName, T value) =>
        WriteAtomically(Path.Combine(directory, fileName), JsonSerializer.SerializeToUtf8Bytes(value, Json));

    /// <summary>Readers see the old file or the complete new one, never a partial write.</summary>
    internal static void WriteAtomically(string path, byte[] contents)
    {
        var tmpPath = Path.Combine(Path.GetDirectoryName(path)!, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            AesGcmFileSecretStore.WriteNewRestrictedFile(tmpPath, contents);
            File.Move(tmpPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(tmpPath))
                File.Delete(tmpPath);
        }
    }

    private static VaultHeader? ReadHeader(string vaultDirectory) =>
        ReadJson<VaultHeader>(Path.Combine(Path.GetFullPath(vaultDirectory), HeaderFileName)) is { } header
            ? header.Generation >= 1 && header.Protection is not null && header.SealedKey is not null
                ? header
                : throw new CryptographicException("La cabecera del vault está incompleta.")
            : null;

    private static T? ReadJson<T>(string path) where T : class
    {
        if (!File.Exists(path)) return null;
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Json);
        }
        catch (JsonException exception)
        {
            throw new CryptographicException($"El archivo del vault '{Path.GetFileName(path)}' es ilegible.", exception);
        }
    }

    private sealed record VaultHeader(long Generation, string Protection, string SealedKey, PreviousKey? Previous);

    private sealed record PreviousKey(long Generation, string SealedKey);

    private sealed record PendingReseal(string Target, string SealedKey);
}
