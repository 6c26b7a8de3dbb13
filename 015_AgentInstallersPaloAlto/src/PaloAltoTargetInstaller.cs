using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.PaloAlto;

/// <summary>
/// Installs onto a Palo Alto firewall through the PAN-OS XML API: the binding's site name is the
/// SSL/TLS service profile, the vault connection "paloalto-conn:&lt;site&gt;".
/// </summary>
public sealed class PaloAltoTargetInstaller : ITargetInstaller, IConnectionTester
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private readonly IPanOsClient _panos;
    private readonly ISecretStore _vault;

    public PaloAltoTargetInstaller(IPanOsClient client, ISecretStore vault)
    {
        _panos = client;
        _vault = vault;
    }

    public string TargetType => "PaloAlto";

    private async Task<PaloAltoConnection> ConnAsync(string siteName, CancellationToken ct)
    {
        var raw = await _vault.ResolveAsync("paloalto-conn:" + siteName, ct);
        return JsonSerializer.Deserialize<PaloAltoConnection>(raw, JsonOpts) ?? throw new InvalidOperationException("Conexión Palo Alto inválida en el vault.");
    }

    /// <summary>
    /// The reference keeps the certificate the profile named, "paloalto:&lt;site&gt;|&lt;certificate&gt;";
    /// it stays on the firewall, so rollback can name it again.
    /// </summary>
    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var previous = await _panos.GetProfileCertificateAsync(conn, b.SiteName, ct);
        var thumb = await _panos.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        return new InstallBackup("paloalto:" + b.SiteName + (previous is null ? "" : "|" + previous), thumb);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var keyPem = await _vault.ResolveAsync(material.PrivateKeyLocationRef, ct);
        var pass = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // Throws if the key does not match the certificate, before anything reaches the device.
        using var cert = X509Certificate2.CreateFromPem(material.CertificatePem, keyPem);
        // A new name per deploy leaves the previous keypair in place for rollback.
        var name = b.SiteName + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture);
        await _panos.ImportKeypairAsync(conn, name, cert.Export(X509ContentType.Pfx, pass), pass, ct);
        await _panos.SetProfileCertificateAsync(conn, b.SiteName, name, ct);
    }

    /// <summary>Nothing is served until the candidate config is committed.</summary>
    public async Task ReloadAsync(TargetBinding b, CancellationToken ct) =>
        await _panos.CommitAsync(await ConnAsync(b.SiteName, ct), ct);

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var served = await _panos.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        var ok = served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        return new VerifyResult(ok, served, ok ? null : $"served={served} expected={expected.Sha256Thumbprint}");
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var parts = backup.BackupReference.Split('|');
        // Perfil sin certificado previo: no hay a qué volver; revert manual.
        if (parts.Length != 2) return;
        var conn = await ConnAsync(b.SiteName, ct);
        await _panos.SetProfileCertificateAsync(conn, b.SiteName, parts[1], ct);
        await _panos.CommitAsync(conn, ct);
    }

    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        PaloAltoConnection cfg;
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
            await _panos.TestConnectionAsync(cfg, ct);
            return new ConnectionTestResult(true, "Conexión OK.");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, e.Message);
        }
    }
}
