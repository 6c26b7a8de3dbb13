using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts;

namespace Security.Tests;

public static class InstallerTestSupport
{
    /// <summary>In-memory ISecretStore: entries by exact name, KeyNotFoundException when absent.</summary>
    public sealed class Vault : ISecretStore
    {
        private readonly ConcurrentDictionary<string, string> _entries = new();
        public Task<string> StoreAsync(string logicalName, string secretValue, CancellationToken ct)
        {
            _entries[logicalName] = secretValue;
            return Task.FromResult(logicalName);
        }
        public Task PutNamedAsync(string name, string value, CancellationToken ct)
        {
            _entries[name] = value;
            return Task.CompletedTask;
        }
        public Task<string> ResolveAsync(string secretRef, CancellationToken ct) =>
            _entries.TryGetValue(secretRef, out var v) ? Task.FromResult(v) : throw new KeyNotFoundException(secretRef);
    }

    /// <summary>A CA when <paramref name="issuer"/> is null, else a TLS server certificate for <paramref name="dns"/> signed by it.</summary>
    public static X509Certificate2 Issue(string dns, X509Certificate2? issuer = null)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest("CN=" + dns, key, HashAlgorithmName.SHA256);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(issuer is null, false, 0, true));
        var from = DateTimeOffset.UtcNow.AddMinutes(-5);
        if (issuer is null) return req.CreateSelfSigned(from, from.AddDays(1));
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(dns);
        req.CertificateExtensions.Add(san.Build());
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var pub = req.Create(issuer, from, from.AddHours(12), RandomNumberGenerator.GetBytes(8));
        return pub.CopyWithPrivateKey(key);
    }

    /// <summary>
    /// Puts <paramref name="ca"/> in the current user's Root store, which .NET's chain builder trusts on
    /// Linux, and waits until chain building sees it: the runtime caches that store, and a reload racing
    /// the add (a TLS handshake in another test) can keep the old copy for seconds.
    /// </summary>
    public static void Trust(X509Certificate2 ca)
    {
        using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser)) { root.Open(OpenFlags.ReadWrite); root.Add(ca); }
        using var chain = new X509Chain { ChainPolicy = { RevocationMode = X509RevocationMode.NoCheck } };
        for (var i = 0; i < 100 && !chain.Build(ca); i++) Thread.Sleep(100);
    }

    public static void Distrust(X509Certificate2 ca)
    {
        using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        root.Open(OpenFlags.ReadWrite);
        root.Remove(ca);
    }

    public static string KeyPem(X509Certificate2 cert) => cert.GetECDsaPrivateKey()!.ExportPkcs8PrivateKeyPem();

    public static string Sha256(X509Certificate2 cert) => Convert.ToHexString(SHA256.HashData(cert.RawData));
}
