using ControlPlane.Core.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts;

namespace Agent.Security;

/// <summary>
/// Owns the Agent's durable mTLS identity in the secret store.
/// </summary>
public sealed class AgentIdentityStore
{
    /// <summary>Fixed secret-store entry for the Agent identity.</summary>
    public const string SecretName = "agent.identity.v1";
    private const string PayloadVersion = "v1";
    /// <summary>
    /// Static, so the lock is shared by every instance in the process, not only this one.
    /// </summary>
    private static readonly SemaphoreSlim IdentityLock = new(1, 1);
    private readonly ISecretStore secretStore;
    public AgentIdentityStore(ISecretStore secrets) => secretStore = secrets;

    /// <summary>Returns the durable identity, creating one on first startup.</summary>
    /// <param name="ct">Cancellation token that stops secret-store I/O.</param>
    public async Task<X509Certificate2> GetOrCreateAsync(CancellationToken ct)
    {
        // Concurrent workers may regain authentication together. Serialize private-key
        // generation in-process so only one identity is created and stored at a time.
        await IdentityLock.WaitAsync(ct);
        try
        {
            try
            {
                return Load(await secretStore.ResolveAsync(SecretName, ct));
            }
            catch (KeyNotFoundException)
            {
                // Only a missing entry creates a new identity; a corrupt or expired stored entry
                // throws instead of being silently replaced.
                return await CreateAndStoreAsync(ct);
            }
        }
        finally
        {
            IdentityLock.Release();
        }
    }


    /// <summary>Loads an already-enrolled identity without creating a candidate replacement.</summary>
    /// <param name="ct">Cancellation token that stops secret-store I/O.</param>
    /// <exception cref="InvalidOperationException">No usable enrolled identity exists.</exception>
    public async Task<X509Certificate2> LoadRequiredAsync(CancellationToken ct)
    {
        // No lock is taken here because this path never writes to the secret store.
        try
        {
            // Service startup must fail instead of registering a freshly generated identity that
            // looks unrelated to a newly signed enrollment certificate.
            return Load(await secretStore.ResolveAsync(SecretName, ct));
        }
        catch (KeyNotFoundException kex)
        {
            throw new InvalidOperationException("Agent identity is missing from the local vault. Run the enrollment command first.", kex);
        }
    }

    private async Task<X509Certificate2> CreateAndStoreAsync(CancellationToken ct)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var generated = new CertificateRequest(
            new X500DistinguishedName("CN=CLM Agent Identity"), key, HashAlgorithmName.SHA256);
        generated.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        generated.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        generated.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.2") }, true)); // TLS client authentication
        generated.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(generated.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        // Backdating by five minutes lets peers with slightly slow clocks accept the certificate;
        // it stays valid for 365 days from creation.
        using var created = generated.CreateSelfSigned(now.AddMinutes(-5), now.AddDays(365));
        // 32 random bytes encode to a 44-character Base64 password, generated fresh for each
        // identity and stored beside the PFX it protects.
        var protection = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var pfx = created.Export(X509ContentType.Pfx, protection);
        try
        {
            var payload = string.Join('.', PayloadVersion, protection, Convert.ToBase64String(pfx));
            await secretStore.PutNamedAsync(SecretName, payload, ct);
            // The returned certificate is reloaded from the stored payload, so its validity checks
            // match what later startups will see.
            return Load(payload);
        }
        finally { CryptographicOperations.ZeroMemory(pfx); }
    }

    /// <summary>
    /// Windows cannot use an ephemeral key set for the private key, so it falls back to the default
    /// key set there.
    /// </summary>
    private static X509KeyStorageFlags StorageFlags =>
        OperatingSystem.IsWindows() ? X509KeyStorageFlags.DefaultKeySet : X509KeyStorageFlags.EphemeralKeySet;

    private static X509Certificate2 Load(string payload)
    {
        // The payload is "version.password.base64pfx"; splitting into at most three parts keeps
        // any later dots in the last field, and the random password is Base64 so it never contains
        // a dot.
        var parts = payload.Split('.', 3);
        if (parts.Length != 3 || !string.Equals(parts[0], PayloadVersion, StringComparison.Ordinal))
        {
            throw new CryptographicException("The local agent identity has an unsupported format.");
        }

        byte[] pfx;
        try { pfx = Convert.FromBase64String(parts[2]); }
        catch (FormatException ex)
        {
            throw new CryptographicException("The local agent identity is corrupt.", ex);
        }
        try
        {
            // Non-Windows hosts load the private key ephemerally; Windows uses the default key set.
            var cert = X509CertificateLoader.LoadPkcs12(pfx, parts[1], StorageFlags);
            // A certificate without a private key cannot authenticate the client, so it is
            // disposed and rejected along with any the policy refuses.
            if (!cert.HasPrivateKey || !AgentIdentityCertificatePolicy.IsUsable(cert, DateTimeOffset.UtcNow))
            { cert.Dispose(); throw new CryptographicException("The local agent identity is invalid or expired."); }
            return cert;
        }
        finally { CryptographicOperations.ZeroMemory(pfx); }
    }
}
