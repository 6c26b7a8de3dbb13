/*
 * Deploys a certificate as a PKCS#12 file that a local service reads. Tomcat is one variant,
 * mapping its vault record onto Pkcs12File. The abstract base holds the whole flow: back up,
 * install, reload, verify and roll back. Each step fetches the connection again through ConnAsync,
 * and all file, process and TLS work goes through ITomcatKeystoreOps. Rollback relies on
 * BackupAsync having run before InstallAsync, because the ".clmbak" copy it makes is what
 * RestoreKeystore puts back.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.Tomcat;

/// <summary>
/// Writes certificate, chain and key as the PKCS#12 keystore of vault "tomcat-conn:&lt;site&gt;"
/// (<see cref="TomcatConnection"/>), keeping the previous keystore beside it for rollback, and runs
/// ReloadCommand so Tomcat serves it.
/// </summary>
public sealed class TomcatTargetInstaller(ITomcatKeystoreOps ops, ISecretStore vault) : Pkcs12FileTargetInstaller(ops, vault)
{
    public override string TargetType => "Tomcat";

    /// <summary>
    /// Copies the vault record field for field into Pkcs12File. A null deserialization result
    /// throws instead of producing a file with no path.
    /// </summary>
    protected override async Task<Pkcs12File> ConnAsync(string siteName, CancellationToken ct)
    {
        var conn = JsonSerializer.Deserialize<TomcatConnection>(await Vault.ResolveAsync("tomcat-conn:" + siteName, ct), JsonOpts)
                   ?? throw new InvalidOperationException("Conexión Tomcat inválida en el vault.");
        return new(conn.KeystorePath, conn.KeystorePassword, conn.ReloadCommand);
    }
}

/// <summary>A PKCS#12 file that a service reads, its password and the command that makes the service take it.</summary>
public sealed record Pkcs12File(string File, string Password, string Reload);

/// <summary>Tomcat keystores and Oracle wallets: the same PKCS#12 file deploy, each with its own vault connection.</summary>
public abstract class Pkcs12FileTargetInstaller(ITomcatKeystoreOps ops, ISecretStore vault) : ITargetInstaller, IConnectionTester, IRollbackStateVerifier
{
    /// <summary>
    /// Case-insensitive, so vault JSON may spell property names in camelCase or PascalCase.
    /// </summary>
    protected static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Exposes the primary-constructor vault to subclasses, which resolve their own connection keys
    /// through it.
    /// </summary>
    protected ISecretStore Vault => vault;

    public abstract string TargetType { get; }

    protected abstract Task<Pkcs12File> ConnAsync(string siteName, CancellationToken ct);

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        // Read before the copy is made. It is null when no keystore exists yet, and that null
        // becomes the backup's PreviousThumbprint, which IsRollbackStateRestoredAsync later
        // compares against.
        var prev = ops.ReadThumbprint(conn.File, conn.Password);
        ops.BackupKeystore(conn.File);
        // Only the lowercased type and site, e.g. "tomcat:web01". Rollback never parses it,
        // because it finds the ".clmbak" file from the connection's path.
        return new InstallBackup(TargetType.ToLowerInvariant() + ":" + b.SiteName, prev);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var keyPem = await vault.ResolveAsync(material.PrivateKeyLocationRef, ct);
        // Pairs certificate and key, and throws on a mismatch before the keystore file is touched.
        using var cert = X509Certificate2.CreateFromPem(material.CertificatePem, keyPem);
        var all = new X509Certificate2Collection(cert);
        // Each certificate in the chain PEM is added after the leaf. Only the leaf carries the
        // private key.
        if (!string.IsNullOrEmpty(material.ChainPem)) all.ImportFromPem(material.ChainPem);
        // Protected with the connection password, the same one ReadThumbprint later opens the file
        // with.
        ops.WriteKeystore(conn.File, all.Export(X509ContentType.Pkcs12, conn.Password)!);
    }

    public async Task ReloadAsync(TargetBinding b, CancellationToken ct)
        => await ops.RunReloadAsync((await ConnAsync(b.SiteName, ct)).Reload, ct);

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        try
        {
            var served = await ops.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
            // Case-insensitive, since the probe yields uppercase hex while the expected thumbprint
            // may be lowercase.
            var ok = served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
            return new VerifyResult(ok, served, ok ? null : $"served={served} expected={expected.Sha256Thumbprint}");
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or System.Security.Authentication.AuthenticationException or TimeoutException or OperationCanceledException)
        {
            // Network and handshake failures become a failed result carrying the exception type
            // name, rather than escaping to the caller.
            return new VerifyResult(false, null, "TLS probe failed (" + ex.GetType().Name + ")");
        }
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        // Restores before reloading, so the service reads the previous file. With no backup, the
        // keystore is deleted, which matches the state before a first install.
        ops.RestoreKeystore(conn.File);
        await ops.RunReloadAsync(conn.Reload, ct);
    }

    public async Task<bool> IsRollbackStateRestoredAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        // When there was no keystore before and none now, both sides are null and string.Equals
        // returns true.
        return string.Equals(ops.ReadThumbprint(conn.File, conn.Password), backup.PreviousThumbprint, StringComparison.OrdinalIgnoreCase);
    }

    // Read-only: opens the file with its password and probes TLS; ReloadCommand is never run.
    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        try
        {
            var conn = await ConnAsync(target.SiteName, ct);
            // The result is discarded. A wrong password or unreadable file throws and fails the
            // test, while a missing file returns null and lets the test go on to the TLS probe.
            ops.ReadThumbprint(conn.File, conn.Password);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new ConnectionTestResult(false, "No hay configuración local válida para este destino."); }
        try
        {
            return await ops.GetServedThumbprintAsync(target.Hostname, target.Port, ct) is null
                ? new ConnectionTestResult(false, "El endpoint TLS no presentó un certificado.")
                : new ConnectionTestResult(true, "PKCS#12 y endpoint TLS accesibles; no se ejecutó reload.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new ConnectionTestResult(false, "La prueba TLS local falló (" + ex.GetType().Name + ")."); }
    }
}
