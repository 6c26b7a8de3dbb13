/*
 * Keeps one RSA-3072 key pair as JSON under SecretName in the secret store, creating it on first
 * use. The public half is published as a descriptor, and the private half unwraps AES content
 * keys. Only GetDescriptorAsync rotates a key near expiry, while UnwrapKeyAsync reuses whatever is
 * stored. PurgeAsync replaces the pair outright. A static lock serializes every read-create-write
 * of the stored key.
 */
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;
using System.Security.Cryptography;
using System.Text.Json;

namespace Agent.Security;

public sealed class AgentCredentialKeyStore
{
    public const string SecretName = "agent.credential-encryption.v1";
    private static readonly SemaphoreSlim KeyLock = new(1, 1);

    private readonly ISecretStore secrets;

    public AgentCredentialKeyStore(ISecretStore secrets) => this.secrets = secrets;

    public async Task<AgentCredentialKeyDescriptor> GetDescriptorAsync(CancellationToken ct)
    {
        var key = await LoadOrCreateAsync(rotateNearExpiry: true, ct);
        return Describe(key);
    }

    public async Task<byte[]> UnwrapKeyAsync(string keyId, byte[] wrappedKey, CancellationToken ct)
    {
        var key = await LoadOrCreateAsync(rotateNearExpiry: false, ct);
        var now = DateTimeOffset.UtcNow;
        // Allows five minutes of clock skew on the start time, though keys made here are already
        // backdated five minutes.
        if (key.NotBeforeUtc > now.AddMinutes(5) || key.ExpiresAtUtc <= now) throw new CredentialEnvelopeException("ENVELOPE_KEY_EXPIRED");
        // Only one key is stored, so an envelope wrapped to a key that has since been rotated or
        // purged fails here.
        if (!string.Equals(key.KeyId, keyId, StringComparison.Ordinal)) throw new CredentialEnvelopeException("ENVELOPE_KEY_MISMATCH");
        byte[] pkcs8;
        try { pkcs8 = Convert.FromBase64String(key.PrivateKeyPkcs8Base64); }
        catch (FormatException) { throw new CryptographicException("The local credential key is corrupt."); }
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportPkcs8PrivateKey(pkcs8, out _);
            // OAEP with SHA-256 matches the advertised algorithm. The caller owns the returned
            // content key and zeroes it.
            return rsa.Decrypt(wrappedKey, RSAEncryptionPadding.OaepSHA256);
        }
        finally { CryptographicOperations.ZeroMemory(pkcs8); }
    }

    /// <summary>
    /// Generates and saves a fresh pair whatever is stored now, so envelopes wrapped to the old
    /// public key can no longer be unwrapped.
    /// </summary>
    public async Task PurgeAsync(CancellationToken ct)
    {
        await KeyLock.WaitAsync(ct);
        try
        {
            using var rsa = RSA.Create(3072);
            var privateKey = rsa.ExportPkcs8PrivateKey(); var publicKey = rsa.ExportSubjectPublicKeyInfo();
            try
            {
                var now = DateTimeOffset.UtcNow;
                // Lowercase hex SHA-256 of the SPKI bytes, 64 characters long, which is the key id
                // length the envelope processor requires.
                var id = Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant();
                var stored = new StoredKey(id, now.AddMinutes(-5), now.AddDays(90), Convert.ToBase64String(privateKey), Convert.ToBase64String(publicKey));
                await secrets.PutNamedAsync(SecretName, JsonSerializer.Serialize(stored), ct);
            }
            finally { CryptographicOperations.ZeroMemory(privateKey); CryptographicOperations.ZeroMemory(publicKey); }
        }
        finally { KeyLock.Release(); }
    }

    private async Task<StoredKey> LoadOrCreateAsync(bool rotateNearExpiry, CancellationToken ct)
    {
        await KeyLock.WaitAsync(ct);
        try
        {
            StoredKey? stored = null;
            try { stored = JsonSerializer.Deserialize<StoredKey>(await secrets.ResolveAsync(SecretName, ct)); }
            catch (KeyNotFoundException) { }
            catch (JsonException ex) { throw new CryptographicException("The local credential key is corrupt.", ex); }
            var now = DateTimeOffset.UtcNow;
            // Keeps the stored key unless rotation was asked for and it expires within a day. For
            // example, a key expiring in 20 hours is replaced by GetDescriptorAsync but still used
            // by UnwrapKeyAsync.
            if (stored is not null && !(rotateNearExpiry && stored.ExpiresAtUtc <= now.AddDays(1))) return stored;

            // The public key is reported; the private key stays in the local secret store.
            using var rsa = RSA.Create(3072);
            var privateKey = rsa.ExportPkcs8PrivateKey(); var publicKey = rsa.ExportSubjectPublicKeyInfo();
            try
            {
                var id = Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant();
                // Valid for 90 days from now, with the start backdated five minutes.
                stored = new(id, now.AddMinutes(-5), now.AddDays(90), Convert.ToBase64String(privateKey), Convert.ToBase64String(publicKey));
                await secrets.PutNamedAsync(SecretName, JsonSerializer.Serialize(stored), ct);
                return stored;
            }
            finally { CryptographicOperations.ZeroMemory(privateKey); CryptographicOperations.ZeroMemory(publicKey); }
        }
        finally { KeyLock.Release(); }
    }

    private static AgentCredentialKeyDescriptor Describe(StoredKey key) => new(
        "1", key.KeyId, "RSA-OAEP-256+A256GCM",
        key.PublicKeySpkiBase64, key.NotBeforeUtc, key.ExpiresAtUtc);

    /// <summary>
    /// Serialized as the secret's value; the private key sits in it as base64 PKCS#8.
    /// </summary>
    private sealed record StoredKey(string KeyId, DateTimeOffset NotBeforeUtc, DateTimeOffset ExpiresAtUtc, string PrivateKeyPkcs8Base64, string PublicKeySpkiBase64);
}
