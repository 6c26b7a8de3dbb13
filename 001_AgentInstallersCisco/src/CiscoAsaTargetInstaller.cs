/*
 * Installs a certificate and key on a Cisco ASA through an ICiscoSshClient, taking the connection
 * settings and the private key from an ISecretStore. InstallAsync rebuilds the certificate with
 * its key, exports it as a PKCS#12 under a one-off passphrase, and passes the site name as the
 * trustpoint. BackupAsync and VerifyAsync both read the thumbprint the host serves over TLS, while
 * reload and rollback do nothing.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.Cisco;

public sealed class CiscoAsaTargetInstaller : ITargetInstaller, IConnectionTester
{
    /// <summary>
    /// Case-insensitive matching lets the stored JSON use any casing for the CiscoConnection
    /// property names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private readonly ICiscoSshClient _ssh;
    private readonly ISecretStore _vault;

    public CiscoAsaTargetInstaller(ICiscoSshClient client, ISecretStore vault)
    {
        _ssh = client;
        _vault = vault;
    }

    public string TargetType => "Cisco-ASA";

    /// <summary>
    /// Looks up the secret named "cisco-conn:" plus the site name; a stored JSON null deserializes
    /// to null and becomes an InvalidOperationException.
    /// </summary>
    private async Task<CiscoConnection> ConnAsync(string siteName, CancellationToken ct)
    {
        var raw = await _vault.ResolveAsync("cisco-conn:" + siteName, ct);
        return JsonSerializer.Deserialize<CiscoConnection>(raw, JsonOpts) ?? throw new InvalidOperationException("Conexión Cisco inválida en el vault.");
    }

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var thumb = await _ssh.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        return new InstallBackup("cisco:" + b.SiteName, thumb);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var keyPem = await _vault.ResolveAsync(material.PrivateKeyLocationRef, ct);
        // 16 random bytes give a 32-character hex passphrase with no whitespace, so the client's
        // CLI token check accepts it.
        var pass = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        using var cert = X509Certificate2.CreateFromPem(material.CertificatePem, keyPem);
        var pkcs12 = Convert.ToBase64String(cert.Export(X509ContentType.Pfx, pass));
        await _ssh.ImportPkcs12Async(conn, b.SiteName, pkcs12, pass, ct);
    }

    public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask;

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var served = await _ssh.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        // Case is ignored, so a lower-case expected thumbprint still matches the upper-case hex
        // from the client; no served certificate counts as a mismatch.
        var ok = served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        return new VerifyResult(ok, served, ok ? null : $"served={served} expected={expected.Sha256Thumbprint}");
    }

    public Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct) =>
    Task.CompletedTask; // ASA/ISE/WLC: sin auto-rollback (ver plan). Revert manual con el cert anterior.

    /// <summary>
    /// Failures while reading the connection and while contacting the device become failed results
    /// with different messages, and the filters let cancellation propagate.
    /// </summary>
    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        CiscoConnection cfg;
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
            await _ssh.TestConnectionAsync(cfg, ct);
            return new ConnectionTestResult(true, "Conexión OK.");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, e.Message);
        }
    }
}
