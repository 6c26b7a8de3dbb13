using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts;

namespace Security.Tests;

public static class InstallerTestSupport
{
    /// <summary>In-memory ISecretStore: entries by exact name, KeyNotFoundException when absent.</summary>
    public sealed class Vault : ConcurrentDictionary<string, string>, ISecretStore
    {
        public Task<string> StoreAsync(string logicalName, string secretValue, CancellationToken ct)
        {
            this[logicalName] = secretValue;
            return Task.FromResult(logicalName);
        }
        public Task PutNamedAsync(string name, string value, CancellationToken ct)
        {
            this[name] = value;
            return Task.CompletedTask;
        }
        public Task<string> ResolveAsync(string secretRef, CancellationToken ct) =>
            TryGetValue(secretRef, out var v) ? Task.FromResult(v) : throw new KeyNotFoundException(secretRef);
    }

    /// <summary>
    /// A loopback TLS port serving <see cref="Served"/>; given files and a reload log, it serves what the
    /// files held at the last reload, as nginx does.
    /// </summary>
    public sealed class TlsEndpoint : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly CancellationTokenSource _stop = new();
        public X509Certificate2? Served;
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public TlsEndpoint(string? certPath = null, string? keyPath = null, string? reloadLog = null)
        {
            _listener.Start();
            _ = ServeAsync(certPath, keyPath, reloadLog);
        }

        public void Serve(string pem, string keyPem) => Served = X509Certificate2.CreateFromPem(pem, keyPem);

        private async Task ServeAsync(string? certPath, string? keyPath, string? reloadLog)
        {
            var loadedAt = -1;
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    using var tcp = await _listener.AcceptTcpClientAsync(_stop.Token);
                    var reloads = reloadLog is null ? loadedAt : File.Exists(reloadLog) ? File.ReadAllLines(reloadLog).Length : 0;
                    if (reloads != loadedAt) (Served, loadedAt) = (X509Certificate2.CreateFromPemFile(certPath!, keyPath), reloads);
                    await using var ssl = new SslStream(tcp.GetStream());
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = Served }, _stop.Token);
                }
                catch (Exception) { } // a client that rejects the certificate, or the stop
            }
        }

        public void Dispose()
        {
            _stop.Cancel();
            _listener.Stop();
        }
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
    /// A CA the platform trusts for this run: it enters the current user's Root store before any test
    /// builds a chain (.NET caches that store) and leaves it when the process exits.
    /// </summary>
    public static readonly X509Certificate2 TrustedCa = Issue("Test CA " + Guid.NewGuid());

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void TrustCa()
    {
        using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser)) { root.Open(OpenFlags.ReadWrite); root.Add(TrustedCa); }
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            root.Open(OpenFlags.ReadWrite);
            root.Remove(TrustedCa);
        };
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }

    public static string KeyPem(X509Certificate2 cert) => cert.GetECDsaPrivateKey()!.ExportPkcs8PrivateKeyPem();

    public static string Sha256(X509Certificate2 cert) => Convert.ToHexString(SHA256.HashData(cert.RawData));
}
