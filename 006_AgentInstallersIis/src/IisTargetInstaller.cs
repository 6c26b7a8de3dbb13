using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.Iis;

/// <summary>
/// Imports the certificate into LocalMachine\My and binds it to the https binding of the IIS site
/// named by the binding's SiteName; there is no vault connection. IIS serves the new binding at
/// once, so there is no reload step. The backup reference keeps the previous store thumbprint.
/// </summary>
public sealed class IisTargetInstaller(IIisSiteManager sites, ISecretStore vault) : ITargetInstaller, IConnectionTester, IRollbackStateVerifier
{
    private const string BackupPrefix = "iis-binding-v1:";

    public string TargetType => "IIS";

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var prev = await sites.GetBoundThumbprintAsync(b.SiteName, ct);
        // A failed probe leaves the served thumbprint null, so a site that is down can still be deployed.
        string? served;
        try { served = await sites.GetServedThumbprintAsync(b.Hostname, b.Port, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { served = null; }
        return new InstallBackup(BackupPrefix + (prev ?? "none"), served);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var keyPem = await vault.ResolveAsync(material.PrivateKeyLocationRef, ct);
        using var cert = X509Certificate2.CreateFromPem(material.CertificatePem, keyPem);
        // The PFX exists only in memory between export and import, under a one-off password.
        var pass = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var thumb = sites.ImportPfx(cert.Export(X509ContentType.Pfx, pass), pass);
        await sites.BindAsync(b.SiteName, thumb, ct);
    }

    public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask;

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        try
        {
            var served = await sites.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
            var ok = served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
            return new VerifyResult(ok, served, ok ? null : $"served={served} expected={expected.Sha256Thumbprint}");
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or System.Security.Authentication.AuthenticationException or TimeoutException or OperationCanceledException)
        {
            return new VerifyResult(false, null, "TLS probe failed (" + ex.GetType().Name + ")");
        }
    }

    /// <summary>Rebinds the previous certificate, or removes the binding's certificate when there was none.</summary>
    public Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
        => sites.BindAsync(b.SiteName, PreviousStoreThumbprint(backup), ct);

    public async Task<bool> IsRollbackStateRestoredAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
        => string.Equals(await sites.GetBoundThumbprintAsync(b.SiteName, ct), PreviousStoreThumbprint(backup), StringComparison.OrdinalIgnoreCase);

    // Read-only: looks the site up and probes TLS; nothing is imported or bound.
    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        try
        {
            if (!await sites.SiteExistsAsync(target.SiteName, ct))
                return new ConnectionTestResult(false, "El sitio IIS indicado no existe en este servidor.");
            return await sites.GetServedThumbprintAsync(target.Hostname, target.Port, ct) is null
                ? new ConnectionTestResult(false, "El endpoint TLS no presentó un certificado.")
                : new ConnectionTestResult(true, "Sitio IIS y endpoint TLS accesibles; no se cambió nada.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new ConnectionTestResult(false, "La prueba IIS falló (" + ex.GetType().Name + ")."); }
    }

    private static string? PreviousStoreThumbprint(InstallBackup backup)
    {
        if (!backup.BackupReference.StartsWith(BackupPrefix, StringComparison.Ordinal))
            throw new InvalidOperationException("Referencia de backup IIS desconocida.");
        var thumb = backup.BackupReference[BackupPrefix.Length..];
        return thumb == "none" ? null : thumb;
    }
}
