/*
 * Every call reads the services list from the vault through ServicesAsync, and all Exchange work
 * goes through IExchangePowerShellOps. BackupAsync writes a prefixed reference that
 * PreviousThumbprint parses back for both RollbackAsync and IsRollbackStateRestoredAsync. The
 * served TLS thumbprint recorded at backup is best-effort, while failing to read the enabled
 * certificate stops the backup. For import, the PEM pair is turned into a PFX protected by a
 * one-off random password.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.Exchange;

/// <summary>
/// Imports the certificate with Import-ExchangeCertificate and enables it for the Services of vault
/// "exchange-conn:&lt;site&gt;" (<see cref="ExchangeConnection"/>). Enabling takes effect at once, so
/// there is no reload step. The backup reference keeps the thumbprint enabled before.
/// </summary>
public sealed class ExchangeTargetInstaller(IExchangePowerShellOps ops, ISecretStore vault) : ITargetInstaller, IConnectionTester, IRollbackStateVerifier
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// PreviousThumbprint throws on any reference without this prefix, so a reference written by
    /// another target is refused here.
    /// </summary>
    private const string BackupPrefix = "exchange-cert-v1:";

    public string TargetType => "Exchange";

    /// <summary>
    /// A null document or missing Services throws, but an empty array passes through.
    /// </summary>
    private async Task<string[]> ServicesAsync(string siteName, CancellationToken ct)
        => JsonSerializer.Deserialize<ExchangeConnection>(await vault.ResolveAsync("exchange-conn:" + siteName, ct), JsonOpts)?.Services
           ?? throw new InvalidOperationException("Conexión Exchange inválida en el vault.");

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        // A failure here propagates and aborts the backup, unlike the TLS probe below.
        var prev = await ops.GetEnabledThumbprintAsync(await ServicesAsync(b.SiteName, ct), ct);
        string? served;
        // A failed probe just leaves served null, while cancellation still propagates.
        try { served = await ops.GetServedThumbprintAsync(b.Hostname, b.Port, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { served = null; }
        // For example "exchange-cert-v1:none" when no certificate is enabled for all the services.
        return new InstallBackup(BackupPrefix + (prev ?? "none"), served);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var services = await ServicesAsync(b.SiteName, ct);
        var keyPem = await vault.ResolveAsync(material.PrivateKeyLocationRef, ct);
        using var cert = X509Certificate2.CreateFromPem(material.CertificatePem, keyPem);
        // 16 random bytes give 32 hex characters. The password only protects the PFX on its way
        // into the import script.
        var pass = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // Enable uses the thumbprint Exchange reports after import, not one computed here.
        var thumb = await ops.ImportAsync(cert.Export(X509ContentType.Pfx, pass), pass, ct);
        await ops.EnableAsync(thumb, services, ct);
    }

    public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask;

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        try
        {
            var served = await ops.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
            var ok = served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
            return new VerifyResult(ok, served, ok ? null : $"served={served} expected={expected.Sha256Thumbprint}");
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or System.Security.Authentication.AuthenticationException or TimeoutException or OperationCanceledException)
        {
            // Probe failures become a failed result with the exception type name instead of an
            // exception.
            return new VerifyResult(false, null, "TLS probe failed (" + ex.GetType().Name + ")");
        }
    }

    /// <summary>
    /// Re-enables the previous certificate. Exchange cannot be left without one, so a backup with
    /// no previous certificate cannot be rolled back.
    /// </summary>
    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        // A reference without the prefix throws inside PreviousThumbprint, and "none" yields null,
        // which this turns into an error.
        var prev = PreviousThumbprint(backup) ?? throw new InvalidOperationException("No había certificado Exchange previo al que volver.");
        await ops.EnableAsync(prev, await ServicesAsync(b.SiteName, ct), ct);
    }

    public async Task<bool> IsRollbackStateRestoredAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
        => string.Equals(await ops.GetEnabledThumbprintAsync(await ServicesAsync(b.SiteName, ct), ct), PreviousThumbprint(backup), StringComparison.OrdinalIgnoreCase);

    // Read-only: reads the enabled certificate and probes TLS; nothing is imported or enabled.
    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        string[] services;
        try { services = await ServicesAsync(target.SiteName, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new ConnectionTestResult(false, "No hay conexión configurada para este destino."); }
        try
        {
            // The result is ignored. The call only proves the snap-in loads and the cmdlet runs.
            await ops.GetEnabledThumbprintAsync(services, ct);
            return await ops.GetServedThumbprintAsync(target.Hostname, target.Port, ct) is null
                ? new ConnectionTestResult(false, "El endpoint TLS no presentó un certificado.")
                : new ConnectionTestResult(true, "Exchange y endpoint TLS accesibles; no se cambió nada.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new ConnectionTestResult(false, "La prueba Exchange falló (" + ex.GetType().Name + ")."); }
    }

    private static string? PreviousThumbprint(InstallBackup backup)
    {
        if (!backup.BackupReference.StartsWith(BackupPrefix, StringComparison.Ordinal))
            throw new InvalidOperationException("Referencia de backup Exchange desconocida.");
        // Takes the text after the prefix, e.g. "exchange-cert-v1:ABC" gives "ABC".
        var thumb = backup.BackupReference[BackupPrefix.Length..];
        return thumb == "none" ? null : thumb;
    }
}
