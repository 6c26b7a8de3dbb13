/*
 * Decrypts a target-connection credential envelope and saves the cleartext to the secret store.
 * StoreAsync checks the envelope's metadata against the agent's identity and the clock, then
 * bounds and decodes its base64 fields. Under a lock, it rejects a key-id/nonce pair already
 * recorded and has AgentCredentialKeyStore unwrap the AES content key. It then decrypts with
 * AES-GCM, checks the JSON shape for the credential type, and writes the credential followed by a
 * replay marker. Buffers holding key material and plaintext are zeroed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Security;

public sealed class AgentCredentialEnvelopeProcessor
{
    /// <summary>
    /// Static, so every processor instance in the process shares it; the replay lookup and the
    /// marker write happen under it, so two concurrent stores of the same nonce cannot both pass
    /// the check.
    /// </summary>
    private static readonly SemaphoreSlim StoreLock = new(1, 1);
    private const int GcmTagSize = 16;
    /// <summary>
    /// 65536 bytes, counting the 16-byte GCM tag that ends the ciphertext.
    /// </summary>
    private const int MaximumCiphertextBytes = 64 * 1024;

    private readonly ISecretStore vault;
    private readonly AgentCredentialKeyStore keys;
    private readonly AgentRuntimeSecurityContext runtime;

    public AgentCredentialEnvelopeProcessor(ISecretStore vault, AgentCredentialKeyStore keys, AgentRuntimeSecurityContext runtime)
    {
        this.vault = vault;
        this.keys = keys;
        this.runtime = runtime;
    }

    public async Task StoreAsync(StoreTargetConnectionCommand command, CancellationToken ct)
    {
        var envelope = command.Envelope ?? throw new CredentialEnvelopeException("ENVELOPE_REQUIRED");
        var identity = runtime.GetRequired();
        ValidateMetadata(command.VaultKey, envelope, identity, DateTimeOffset.UtcNow);

        // Limits on base64 text length, checked before decoding so oversized input is rejected
        // without allocating. For example, 87400 characters decode to at most 65550 bytes, just
        // above the decoded ciphertext cap checked below.
        const int maxWrappedKey = 700, maxCiphertext = 87400, maxIv = 24, maxNonce = 48;
        if (envelope.NonceBase64.Length > maxNonce
            || envelope.IvBase64.Length > maxIv
            || envelope.WrappedKeyBase64.Length > maxWrappedKey
            || envelope.CiphertextBase64.Length > maxCiphertext)
            throw new CredentialEnvelopeException("ENVELOPE_SIZE_INVALID");

        byte[] nonce;
        byte[] wrapped;
        byte[] iv;
        byte[] cipherWithTag;
        try
        {
            nonce = Convert.FromBase64String(envelope.NonceBase64);
            wrapped = Convert.FromBase64String(envelope.WrappedKeyBase64);
            iv = Convert.FromBase64String(envelope.IvBase64);
            cipherWithTag = Convert.FromBase64String(envelope.CiphertextBase64);
        }
        catch (FormatException)
        {
            throw new CredentialEnvelopeException("ENVELOPE_ENCODING_INVALID");
        }

        // Decoded bounds: nonce 16 to 32 bytes, IV exactly 12 bytes (the AES-GCM nonce size),
        // wrapped key 256 to 512 bytes, and ciphertext longer than the tag but at most 64 KiB.
        if (nonce.Length < GcmTagSize || nonce.Length > 32 || iv.Length != AesGcm.NonceByteSizes.MaxSize
            || wrapped.Length is < 256 or > 512 // The RSA key is pinned to 3072 bits.
            || cipherWithTag.Length is <= GcmTagSize or > MaximumCiphertextBytes)
            throw new CredentialEnvelopeException("ENVELOPE_SIZE_INVALID");

        // The marker name is the lowercase hex SHA-256 of "keyId:nonceText", so the same nonce
        // under a different key id is a separate marker.
        var replayKey = $"credential-envelope.replay.v1:{Convert.ToHexString(
            SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{envelope.KeyId}:{envelope.NonceBase64}"))
        ).ToLowerInvariant()}";
        // Decoding happened before this wait, so a malformed envelope never takes the lock.
        await StoreLock.WaitAsync(ct);
        try
        {
            try
            {
                // Finding the marker means the envelope was already stored; only
                // KeyNotFoundException counts as unseen, and any other failure of the lookup
                // propagates.
                await vault.ResolveAsync(replayKey, ct);
                throw new CredentialEnvelopeException("ENVELOPE_REPLAYED");
            }
            catch (KeyNotFoundException) { }

            // The key store takes its own separate lock, so waiting on it while StoreLock is held
            // cannot deadlock on the same semaphore.
            var aesKey = await keys.UnwrapKeyAsync(envelope.KeyId, wrapped, ct);
            var clear = new byte[cipherWithTag.Length - GcmTagSize];
            try
            {
                // A256GCM needs a 32-byte key; any other unwrapped length is rejected before
                // AesGcm is built.
                if (aesKey.Length != 32) throw new CredentialEnvelopeException("ENVELOPE_CONTENT_KEY_INVALID");
                using var aes = new AesGcm(aesKey, GcmTagSize);
                // The last 16 bytes are the tag. The additional data is built from the envelope,
                // so a change to any field it covers makes the tag check fail.
                aes.Decrypt(iv, cipherWithTag.AsSpan(0, cipherWithTag.Length - GcmTagSize), cipherWithTag.AsSpan(cipherWithTag.Length - GcmTagSize), clear,
                    AgentCredentialEnvelopeProtocol.BuildAdditionalAuthenticatedData(envelope));
                ValidateCredentialJson(envelope.CredentialType, clear);
                // The credential is written first and the marker second; the marker's value is the
                // envelope's expiry in Unix seconds.
                await vault.PutNamedAsync(command.VaultKey, System.Text.Encoding.UTF8.GetString(clear), ct);
                await vault.PutNamedAsync(replayKey, envelope.ExpiresAtUnixSeconds.ToString(), ct);
            }
            catch (AuthenticationTagMismatchException)
            {
                throw new CredentialEnvelopeException("ENVELOPE_AUTHENTICATION_FAILED");
            }
            finally
            {
                // Runs on both success and failure, so the content key and plaintext do not
                // outlive the call.
                CryptographicOperations.ZeroMemory(aesKey);
                CryptographicOperations.ZeroMemory(clear);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(nonce);
            CryptographicOperations.ZeroMemory(wrapped);
            CryptographicOperations.ZeroMemory(iv);
            CryptographicOperations.ZeroMemory(cipherWithTag);
            // Released in the same finally that wipes the decoded buffers, so every exit after the
            // wait frees the lock.
            StoreLock.Release();
        }
    }

    /// <summary>
    /// Takes the current time as a parameter. Expiry must be in the future, issue time no more than
    /// 30 s ahead or 180 s behind, and lifetime 1 to 180 s. With t=1000, issued 990 and expiring
    /// 1100 passes, while issued 1040 fails as being more than 30 s ahead.
    /// </summary>
    internal static void ValidateMetadata(string vaultKey, AgentCredentialEnvelope e, AgentRegistrationReceipt identity, DateTimeOffset now)
    {
        if (e.Version != "1" || e.Algorithm != "RSA-OAEP-256+A256GCM")
            throw new CredentialEnvelopeException("ENVELOPE_PROTOCOL_UNSUPPORTED");
        if (e.TenantPublicId != identity.TenantPublicId || e.AgentPublicId != identity.AgentPublicId)
            throw new CredentialEnvelopeException("ENVELOPE_IDENTITY_MISMATCH");
        // A 64-character key id matches the lowercase hex SHA-256 ids the key store produces. The
        // vault key must equal the envelope's own and be 3 to 220 characters long.
        if (e.TargetPublicId == Guid.Empty || e.KeyId.Length != 64 || e.VaultKey != vaultKey || vaultKey.Length is < 3 or > 220)
            throw new CredentialEnvelopeException("ENVELOPE_BINDING_INVALID");
        if (e.Purpose is not ("target-connection:create" or "target-connection:update"))
            throw new CredentialEnvelopeException("ENVELOPE_PURPOSE_INVALID");
        var t = now.ToUnixTimeSeconds();
        if (e.ExpiresAtUnixSeconds <= t || e.IssuedAtUnixSeconds > t + 30 || e.IssuedAtUnixSeconds < t - 180
            || e.ExpiresAtUnixSeconds - e.IssuedAtUnixSeconds <= 0 || e.ExpiresAtUnixSeconds - e.IssuedAtUnixSeconds > 180)
            throw new CredentialEnvelopeException("ENVELOPE_EXPIRED");
        if (!HasExpectedVaultPrefix(e.CredentialType, vaultKey)) throw new CredentialEnvelopeException("ENVELOPE_VAULT_KEY_INVALID");
    }

    /// <summary>
    /// Maps each credential type to its required vault-key prefix, and any unknown type fails.
    /// Cisco-ASA needs "cisco-conn:", and "cisco-ios-conn:…" does not start with that, so the two
    /// Cisco types cannot share keys.
    /// </summary>
    private static bool HasExpectedVaultPrefix(string type, string key) => type switch
    {
        "Apache" => key.StartsWith("apache-conn:", StringComparison.Ordinal),
        "Nginx" => key.StartsWith("nginx-conn:", StringComparison.Ordinal),
        "HAProxy" => key.StartsWith("haproxy-conn:", StringComparison.Ordinal),
        "F5-BIGIP" => key.StartsWith("f5-conn:", StringComparison.Ordinal),
        "Generic" => key.StartsWith("generic-conn:", StringComparison.Ordinal),
        "NetScaler" => key.StartsWith("netscaler-conn:", StringComparison.Ordinal),
        "Cisco-ASA" => key.StartsWith("cisco-conn:", StringComparison.Ordinal),
        "Cisco-IOS" => key.StartsWith("cisco-ios-conn:", StringComparison.Ordinal),
        "Tomcat" => key.StartsWith("tomcat-conn:", StringComparison.Ordinal),
        "Hypervisor" => key.StartsWith("hypervisor-conn:", StringComparison.Ordinal),
        "SqlServer" => key.StartsWith("sqlserver-conn:", StringComparison.Ordinal),
        "Exchange" => key.StartsWith("exchange-conn:", StringComparison.Ordinal),
        "AWS-ACM" => key.StartsWith("aws-acm-conn:", StringComparison.Ordinal),
        "DigitalOcean" => key.StartsWith("digitalocean-conn:", StringComparison.Ordinal),
        "PaloAlto" => key.StartsWith("paloalto-conn:", StringComparison.Ordinal),
        "Kubernetes" => key.StartsWith("kubernetes-conn:", StringComparison.Ordinal),
        "Oracle" => key.StartsWith("oracle-conn:", StringComparison.Ordinal),
        _ => false
    };

    /// <summary>
    /// Requires a JSON object whose required fields for the type are non-blank strings. Generic
    /// also needs an Args array, which may be empty, and Exchange needs a non-empty Services array.
    /// Parse errors become CREDENTIAL_SCHEMA_INVALID, and the code exceptions thrown inside the try
    /// pass through the JsonException catch unchanged.
    /// </summary>
    private static void ValidateCredentialJson(string type, byte[] utf8)
    {
        try
        {
            using var doc = JsonDocument.Parse(utf8);
            var root = doc.RootElement;
            static bool S(JsonElement e, string name) => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(p.GetString());
            if (root.ValueKind != JsonValueKind.Object) throw new CredentialEnvelopeException("CREDENTIAL_SCHEMA_INVALID");
            var ok = type switch
            {
                "Apache" or "Nginx" or "HAProxy" => S(root, "CertPath") && S(root, "KeyPath") && S(root, "ReloadCommand"),
                "F5-BIGIP" => S(root, "Host") && S(root, "Username") && S(root, "Password") && S(root, "Partition"),
                "Generic" => S(root, "Command") && root.TryGetProperty("Args", out var a) && a.ValueKind == JsonValueKind.Array,
                "NetScaler" or "Cisco-IOS" or "Cisco-ASA" => S(root, "Host") && S(root, "Username") && S(root, "Password"),
                "Tomcat" => S(root, "KeystorePath") && S(root, "KeystorePassword") && S(root, "ReloadCommand"),
                "Hypervisor" => S(root, "Host") && S(root, "Username") && S(root, "Password"),
                "SqlServer" => S(root, "InstanceRegistryKey") && S(root, "ServiceName"),
                "Exchange" => root.TryGetProperty("Services", out var s) && s.ValueKind == JsonValueKind.Array && s.GetArrayLength() > 0,
                "AWS-ACM" => S(root, "Region") && S(root, "AccessKeyId") && S(root, "SecretAccessKey"),
                "DigitalOcean" => S(root, "ApiToken"),
                "PaloAlto" => S(root, "Host") && S(root, "ApiKey"),
                "Kubernetes" => S(root, "ApiServerUrl") && S(root, "Namespace") && S(root, "SecretName") && S(root, "Token"),
                "Oracle" => S(root, "WalletPath") && S(root, "ReloadCommand"),
                _ => false
            };
            if (!ok) throw new CredentialEnvelopeException("CREDENTIAL_SCHEMA_INVALID");
        }
        catch (JsonException) { throw new CredentialEnvelopeException("CREDENTIAL_SCHEMA_INVALID"); }
    }
}
