using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.NetScaler;

/// <summary>
/// Installs onto a NetScaler ADC through NITRO. The binding's site name names both the SSL
/// vserver and its sslcertkey; the vault connection is "netscaler-conn:&lt;site&gt;".
/// </summary>
public sealed class NetScalerTargetInstaller : ITargetInstaller, IConnectionTester
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private readonly INetScalerNitroClient _nitro;
    private readonly ISecretStore _vault;

    public NetScalerTargetInstaller(INetScalerNitroClient client, ISecretStore vault)
    {
        _nitro = client;
        _vault = vault;
    }

    public string TargetType => "NetScaler";

    private async Task<NetScalerConnection> ConnAsync(string siteName, CancellationToken ct)
    {
        var raw = await _vault.ResolveAsync("netscaler-conn:" + siteName, ct);
        return JsonSerializer.Deserialize<NetScalerConnection>(raw, JsonOpts) ?? throw new InvalidOperationException("Conexión NetScaler inválida en el vault.");
    }

    /// <summary>
    /// The reference keeps the certkey's files, "netscaler:&lt;site&gt;|&lt;cert&gt;|&lt;key&gt;"; the
    /// files stay on the device, so rollback can point the certkey back at them.
    /// </summary>
    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var previous = await _nitro.GetCertKeyAsync(conn, b.SiteName, ct);
        var thumb = await _nitro.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        var reference = "netscaler:" + b.SiteName + (previous is null ? "" : "|" + previous.Cert + "|" + previous.Key);
        return new InstallBackup(reference, thumb);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var keyPem = await _vault.ResolveAsync(material.PrivateKeyLocationRef, ct);
        // Throws if the key does not match the certificate, before anything reaches the device.
        using (X509Certificate2.CreateFromPem(material.CertificatePem, keyPem)) { }
        // New file names per deploy: NITRO refuses to overwrite a file, and rollback needs the old ones.
        var name = b.SiteName + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture);
        var files = new NetScalerCertKeyFiles(name + ".crt", name + ".key");
        await _nitro.UploadFileAsync(conn, files.Cert, material.CertificatePem, ct);
        await _nitro.UploadFileAsync(conn, files.Key, keyPem, ct);
        if (await _nitro.GetCertKeyAsync(conn, b.SiteName, ct) is null)
            await _nitro.AddAndBindCertKeyAsync(conn, b.SiteName, files, b.SiteName, ct);
        else
            await _nitro.UpdateCertKeyAsync(conn, b.SiteName, files, ct);
    }

    /// <summary>The vserver serves the change at once; saving keeps it across reboots.</summary>
    public async Task ReloadAsync(TargetBinding b, CancellationToken ct) =>
        await _nitro.SaveConfigAsync(await ConnAsync(b.SiteName, ct), ct);

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var served = await _nitro.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        var ok = served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        return new VerifyResult(ok, served, ok ? null : $"served={served} expected={expected.Sha256Thumbprint}");
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var parts = backup.BackupReference.Split('|');
        // Sin certkey previo: el nuevo queda enlazado al vserver; desenlazarlo a mano si hace falta.
        if (parts.Length != 3) return;
        var conn = await ConnAsync(b.SiteName, ct);
        await _nitro.UpdateCertKeyAsync(conn, b.SiteName, new NetScalerCertKeyFiles(parts[1], parts[2]), ct);
        await _nitro.SaveConfigAsync(conn, ct);
    }

    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        NetScalerConnection cfg;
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
            await _nitro.TestConnectionAsync(cfg, ct);
            return new ConnectionTestResult(true, "Conexión OK.");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, e.Message);
        }
    }
}
