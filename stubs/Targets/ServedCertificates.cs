// Stand-in, not a real device. Shared by every device of stubs/Targets: the certificate each
// device serves now, offered on that device's own TLS port ("Serve:<Device>": port), and the
// HTTPS management listener ("Management": Port, CertFile, KeyFile as PEM).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Server.Kestrel.Core;

public sealed class ServedCertificates
{
    private readonly ConcurrentDictionary<string, X509Certificate2> _bound = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>What the device serves now; until a certificate is bound, a self-signed one made here.</summary>
    public X509Certificate2 Current(string device) =>
        _bound.GetOrAdd(device, d => SelfSigned("CN=" + d + " factory default"));

    /// <summary>Serves <paramref name="certificate"/> (with its private key) on the device's port from now on.</summary>
    public void Bind(string device, X509Certificate2 certificate) =>
        // Through PKCS#12 so the key is a persisted one SslStream can use on every platform.
        _bound[device] = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);

    /// <summary>Certificate plus unencrypted PKCS#8 or PKCS#1 key PEM, as devices receive them.</summary>
    public void Bind(string device, string certPem, string keyPem) =>
        Bind(device, X509Certificate2.CreateFromPem(certPem, keyPem));

    public void Listen(KestrelServerOptions kestrel, IConfiguration cfg)
    {
        var mgmt = cfg.GetSection("Management");
        var mgmtCert = X509Certificate2.CreateFromPemFile(mgmt["CertFile"]!, mgmt["KeyFile"]);
        mgmtCert = X509CertificateLoader.LoadPkcs12(mgmtCert.Export(X509ContentType.Pfx), null);
        kestrel.ListenLocalhost(mgmt.GetValue("Port", 8443), o => o.UseHttps(mgmtCert));
        foreach (var device in cfg.GetSection("Serve").GetChildren())
        {
            var name = device.Key;
            kestrel.ListenLocalhost(int.Parse(device.Value!),
                o => o.UseHttps(h => h.ServerCertificateSelector = (_, _) => Current(name)));
        }
    }

    private static X509Certificate2 SelfSigned(string subject)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var req = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
    }
}
