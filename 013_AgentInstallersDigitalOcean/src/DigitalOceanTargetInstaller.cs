using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.DigitalOcean;

/// <summary>
/// Uploads the certificate to DigitalOcean and points the HTTPS forwarding rule of the load
/// balancer named by the binding's SiteName at it. The backup reference
/// "digitalocean:&lt;lb id&gt;:&lt;previous certificate id&gt;" is what rollback points back to.
/// </summary>
public sealed class DigitalOceanTargetInstaller(IDigitalOceanClient client, ISecretStore vault) : ITargetInstaller, IConnectionTester
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private const string BackupPrefix = "digitalocean:";

    public string TargetType => "DigitalOcean";

    private async Task<DigitalOceanConnection> ConnAsync(string siteName, CancellationToken ct) =>
        JsonSerializer.Deserialize<DigitalOceanConnection>(await vault.ResolveAsync("digitalocean-conn:" + siteName, ct), JsonOpts)
        ?? throw new InvalidOperationException("Conexión DigitalOcean inválida en el vault.");

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var lb = await client.FindLoadBalancerAsync(conn, b.SiteName, ct);
        // The API gives only a SHA-1 fingerprint of its certificates, so the previous thumbprint
        // is the one served; an endpoint that does not answer yet leaves it null.
        string? served;
        try { served = await client.GetServedThumbprintAsync(b.Hostname, b.Port, ct); }
        catch (Exception e) when (e is IOException or SocketException or AuthenticationException) { served = null; }
        return new InstallBackup(BackupPrefix + lb.Id + ":" + lb.HttpsCertificateId, served);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var keyPem = await vault.ResolveAsync(material.PrivateKeyLocationRef, ct);
        var lb = await client.FindLoadBalancerAsync(conn, b.SiteName, ct);
        // Certificate names are unique per account; the thumbprint keeps each upload apart.
        using var cert = X509Certificate2.CreateFromPem(material.CertificatePem);
        var name = $"clm-{b.SiteName}-{Convert.ToHexStringLower(SHA256.HashData(cert.RawData))[..16]}";
        var id = await client.UploadCertificateAsync(conn, name, material.CertificatePem, material.ChainPem, keyPem, ct);
        await client.SetHttpsCertificateAsync(conn, lb.Id, id, ct);
    }

    /// <summary>The load balancer applies the new rule by itself.</summary>
    public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask;

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var served = await client.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        var ok = served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        return new VerifyResult(ok, served, ok ? null : $"served={served} expected={expected.Sha256Thumbprint}");
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var parts = backup.BackupReference.Split(':');
        if (parts.Length != 3 || parts[0] + ":" != BackupPrefix)
            throw new InvalidOperationException("Referencia de backup DigitalOcean inválida.");
        // A rule that had no certificate before has nothing to point back to.
        if (parts[2].Length == 0) return;
        var conn = await ConnAsync(b.SiteName, ct);
        await client.SetHttpsCertificateAsync(conn, parts[1], parts[2], ct);
    }

    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        DigitalOceanConnection conn;
        try
        {
            conn = await ConnAsync(target.SiteName, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, "No hay conexión configurada para este destino.");
        }

        try
        {
            // Read-only: proves the token and that the load balancer exists.
            await client.FindLoadBalancerAsync(conn, target.SiteName, ct);
            return new ConnectionTestResult(true, "Conexión OK.");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, e.Message);
        }
    }
}
