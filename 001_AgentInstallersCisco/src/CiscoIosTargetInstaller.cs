/*
 * Installs a certificate on a Cisco IOS device through an ICiscoIosNetconfClient, taking the
 * device connection and the private key from an ISecretStore. The flow matches the ASA installer:
 * connection JSON is read per site, the certificate and key are exported as a PKCS#12 under a
 * random passphrase, and the served TLS thumbprint is used both for the backup and for
 * verification.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.Cisco;

public sealed class CiscoIosTargetInstaller : ITargetInstaller, IConnectionTester
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private readonly ICiscoIosNetconfClient _netconf;
    private readonly ISecretStore _vault;

    public CiscoIosTargetInstaller(ICiscoIosNetconfClient client, ISecretStore vault)
    {
        _netconf = client;
        _vault = vault;
    }

    public string TargetType => "Cisco-IOS";

    /// <summary>
    /// The secret is named "cisco-ios-conn:" plus the site name; a stored JSON null becomes an
    /// InvalidOperationException.
    /// </summary>
    private async Task<CiscoIosConnection> ConnAsync(string siteName, CancellationToken ct)
    {
        var raw = await _vault.ResolveAsync("cisco-ios-conn:" + siteName, ct);
        return JsonSerializer.Deserialize<CiscoIosConnection>(raw, JsonOpts) ?? throw new InvalidOperationException("Conexión Cisco IOS inválida en el vault.");
    }

    /// <summary>
    /// Records the thumbprint served before the install under "cisco-ios:" plus the site name; it
    /// is null when the host presents no certificate.
    /// </summary>
    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var thumb = await _netconf.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        return new InstallBackup("cisco-ios:" + b.SiteName, thumb);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var keyPem = await _vault.ResolveAsync(material.PrivateKeyLocationRef, ct);
        var pass = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // CreateFromPem pairs the certificate with its key, so the PFX export carries the private
        // key; the using disposes it only after the import has been awaited.
        using var cert = X509Certificate2.CreateFromPem(material.CertificatePem, keyPem);
        var pkcs12 = Convert.ToBase64String(cert.Export(X509ContentType.Pfx, pass));
        // The site name doubles as the trustpoint, so a site name containing whitespace makes the
        // client throw ArgumentException.
        await _netconf.ImportPkcs12Async(conn, b.SiteName, pkcs12, pass, ct);
    }

    /// <summary>
    /// Nothing runs here; the returned task is already complete.
    /// </summary>
    public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask;

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var served = await _netconf.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        var ok = served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        return new VerifyResult(ok, served, ok ? null : $"served={served} expected={expected.Sha256Thumbprint}");
    }

    public Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct) =>
    Task.CompletedTask; // ASA/ISE/WLC: sin auto-rollback (ver plan). Revert manual con el cert anterior.

    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        CiscoIosConnection cfg;
        try
        {
            cfg = await ConnAsync(target.SiteName, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, "No hay conexión configurada para este destino.");
        }

        try
        {
            await _netconf.TestConnectionAsync(cfg, ct);
            return new ConnectionTestResult(true, "Conexión OK.");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, e.Message);
        }
    }
}
