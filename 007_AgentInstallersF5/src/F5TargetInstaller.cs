using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.F5;

/// <summary>
/// Installs onto an F5 BIG-IP through iControl REST. The binding's site name is the client-ssl
/// profile, in the partition of the vault connection "f5-conn:&lt;site&gt;".
/// </summary>
public sealed class F5TargetInstaller : ITargetInstaller, IConnectionTester
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private readonly IF5IControlClient _f5;
    private readonly ISecretStore _vault;

    public F5TargetInstaller(IF5IControlClient client, ISecretStore vault)
    {
        _f5 = client;
        _vault = vault;
    }

    public string TargetType => "F5-BIGIP";

    private async Task<F5Connection> ConnAsync(string siteName, CancellationToken ct)
    {
        var raw = await _vault.ResolveAsync("f5-conn:" + siteName, ct);
        return JsonSerializer.Deserialize<F5Connection>(raw, JsonOpts) ?? throw new InvalidOperationException("Conexión F5 inválida en el vault.");
    }

    /// <summary>
    /// The reference keeps the cert/key the profile pointed at, "f5:&lt;site&gt;|&lt;cert&gt;|&lt;key&gt;",
    /// so rollback can point it back; the old objects stay installed on the device.
    /// </summary>
    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var previous = await _f5.GetProfileCertKeyAsync(conn, b.SiteName, ct);
        var thumb = await _f5.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        var reference = "f5:" + b.SiteName + (previous is null ? "" : "|" + previous.Cert + "|" + previous.Key);
        return new InstallBackup(reference, thumb);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var keyPem = await _vault.ResolveAsync(material.PrivateKeyLocationRef, ct);
        // Throws if the key does not match the certificate, before anything reaches the device.
        using (X509Certificate2.CreateFromPem(material.CertificatePem, keyPem)) { }
        // A new name per deploy leaves the previous objects in place for rollback.
        var name = b.SiteName + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture);
        var installed = await _f5.InstallCertKeyAsync(conn, name, material.CertificatePem, keyPem, ct);
        await _f5.SetProfileCertKeyAsync(conn, b.SiteName, installed, ct);
    }

    /// <summary>The profile serves the new pair at once; saving keeps it across reboots.</summary>
    public async Task ReloadAsync(TargetBinding b, CancellationToken ct) =>
        await _f5.SaveConfigAsync(await ConnAsync(b.SiteName, ct), ct);

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var served = await _f5.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        var ok = served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        return new VerifyResult(ok, served, ok ? null : $"served={served} expected={expected.Sha256Thumbprint}");
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var parts = backup.BackupReference.Split('|');
        // Perfil sin cert/key previo: no hay a qué volver; revert manual.
        if (parts.Length != 3) return;
        var conn = await ConnAsync(b.SiteName, ct);
        await _f5.SetProfileCertKeyAsync(conn, b.SiteName, new F5CertKey(parts[1], parts[2]), ct);
        await _f5.SaveConfigAsync(conn, ct);
    }

    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        F5Connection cfg;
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
            await _f5.TestConnectionAsync(cfg, ct);
            return new ConnectionTestResult(true, "Conexión OK.");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, e.Message);
        }
    }
}
