/*
 * Deploys a certificate to one site by reading the site's connection JSON from the secret store,
 * backing up the configured files, writing the certificate, chain and key PEMs, running the reload
 * command, and checking that the TLS endpoint serves the expected SHA-256 thumbprint. All file,
 * process and TLS work goes through IFileReloadOps. BackupAsync must run before InstallAsync,
 * because RollbackAsync restores the ".clmbak" copies it made. The InstallBackup it returns
 * carries the previous thumbprint, which IsRollbackStateRestoredAsync compares against what is on
 * disk. TestAsync checks the configuration and TLS reachability without writing files or
 * reloading.
 */
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.FileReload;

/// <summary>
/// Deploy/rollback/verify/test engine for the file-reload target family, parameterized by the
/// target type it serves. The certificate (and optional chain) is written under the configured
/// paths, optionally sharing one file with the private key; key material is written with
/// restricted permissions so it never leaks through world-readable PEM layout.
///
/// Connection config, keyed vault ref "&lt;targettype&gt;-conn:&lt;site&gt;" -> JSON (FileReloadConnection):
///
/// <code>
/// {
///   "certPath": "/etc/ssl/private/site.crt",
///   "keyPath": "/etc/ssl/private/site.key",
///   "chainPath": null,            // optional; omit/null to inline the chain into certPath
///   "reloadCommand": "systemctl reload nginx"  // executed on reload and rollback
/// }
/// </code>
///
/// The private-key material is resolved from the vault through CertificateMaterial.PrivateKeyLocationRef.
/// </summary>
public sealed class FileReloadTargetInstaller(
    string targetType,
    IFileReloadOps ops,
    ISecretStore vault) : ITargetInstaller, IRollbackStateVerifier, IConnectionTester
{
    private string _targetType = targetType;
    private IFileReloadOps _ops = ops;
    private ISecretStore _vault = vault;
    public string TargetType => _targetType;
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private async Task<FileReloadConnection> ConnAsync(TargetBinding b, CancellationToken ct)
    {
        // Lowercasing makes the key independent of the target type's casing; for example, target
        // type "Nginx" and site "shop" give "nginx-conn:shop".
        var key = _targetType.ToLowerInvariant() + "-conn:" + b.SiteName;
        // JSON that deserializes to null, such as the literal null, is turned into an
        // InvalidOperationException. Property names match case-insensitively through JsonOpts.
        return JsonSerializer.Deserialize<FileReloadConnection>(await _vault.ResolveAsync(key, ct), JsonOpts)
               ?? throw new InvalidOperationException("Conexión FileReload inválida en el vault para '" + key + "'.");
    }

    /// <summary>
    /// This is a lazy iterator, so each enumeration builds a fresh set. Paths are yielded in the
    /// order certificate, key, chain.
    /// </summary>
    private static IEnumerable<string> Paths(FileReloadConnection c)
    {
        // Distinct: a single-file deployment points CertPath and KeyPath at the same path, which
        // would otherwise be backed up/restored a second time.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        if (seen.Add(c.CertPath)) yield return c.CertPath;
        if (seen.Add(c.KeyPath)) yield return c.KeyPath;
        if (c.ChainPath is not null && seen.Add(c.ChainPath)) yield return c.ChainPath;
    }

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        // Read before backing up. With no certificate file this is null, and
        // IsRollbackStateRestoredAsync then expects the file to be absent after rollback.
        var prevThumb = _ops.ReadThumbprint(conn.CertPath);
        _ops.BackupFiles(Paths(conn));
        return new InstallBackup("filereload:" + b.SiteName, prevThumb);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        var keyPem = await _vault.ResolveAsync(material.PrivateKeyLocationRef, ct);
        // In single-file mode the file holds the certificate, then the chain if present, then the
        // key, joined by newlines. The whole file is restricted because it contains the key.
        if (string.Equals(conn.CertPath, conn.KeyPath, StringComparison.Ordinal))
        {
            var parts = new List<string?> { material.CertificatePem };
            if (!string.IsNullOrEmpty(material.ChainPem)) parts.Add(material.ChainPem);
            parts.Add(keyPem);
            _ops.WriteFile(conn.CertPath, string.Join("\n", parts), restrictPermissions: true);
        }
        else
        {
            _ops.WriteFile(conn.KeyPath, keyPem, restrictPermissions: true);
            if (conn.ChainPath is null)
            {
                // Without a chain path, the chain is inlined after the certificate in the same
                // file.
                _ops.WriteFile(conn.CertPath, material.CertificatePem + "\n" + material.ChainPem, restrictPermissions: false);
            }
            else
            {
                _ops.WriteFile(conn.CertPath, material.CertificatePem, restrictPermissions: false);
                // An empty chain leaves any existing chain file on disk untouched.
                if (!string.IsNullOrEmpty(material.ChainPem))
                    _ops.WriteFile(conn.ChainPath, material.ChainPem, restrictPermissions: false);
            }
        }
    }

    public async Task ReloadAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        await _ops.RunReloadAsync(conn.ReloadCommand, ct);
    }

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        try
        {
            var served = await _ops.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
            // The comparison ignores case because the ops return uppercase hex. A null served
            // thumbprint never matches.
            var ok = served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
            return new VerifyResult(ok, served, ok ? null : "served certificate did not match expected thumbprint");
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or System.Security.Authentication.AuthenticationException or TimeoutException or OperationCanceledException)
        {
            // Only the listed exception types, including cancellation, become a failed result; any
            // other exception propagates to the caller.
            return new VerifyResult(false, null, "TLS probe failed (" + ex.GetType().Name + ")");
        }
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        // Paths that had no backup are deleted, which removes files created by the install. The
        // reload then makes the service pick up the restored state.
        _ops.RestoreBackups(Paths(conn));
        await _ops.RunReloadAsync(conn.ReloadCommand, ct);
    }

    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        TargetBinding probe;
        try
        {
            // The binding's first argument is empty because this binding only serves to build the
            // vault key.
            probe = new TargetBinding("", _targetType, target.SiteName, target.Hostname, target.Port);
            // The parsed connection is discarded. Any failure here other than cancellation is
            // reported as missing local configuration.
            await ConnAsync(probe, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return new ConnectionTestResult(false, "No hay configuración local disponible para este destino."); }
        try
        {
            // Cancellation is rethrown; any other probe failure is reported with the exception
            // type's name.
            return await _ops.GetServedThumbprintAsync(target.Hostname, target.Port, ct) is null
                ? new ConnectionTestResult(false, "El endpoint TLS no presentó un certificado.")
                : new ConnectionTestResult(true, "Configuración local y endpoint TLS accesibles; no se ejecutó reload.");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return new ConnectionTestResult(false, "La prueba TLS local falló (" + ex.GetType().Name + ")."); }
    }

    public async Task<bool> IsRollbackStateRestoredAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var conn = await ConnAsync(b, ct);
        // When both thumbprints are null, string.Equals returns true, so a restore that removed
        // the file counts as success.
        return string.Equals(_ops.ReadThumbprint(conn.CertPath), backup.PreviousThumbprint, StringComparison.OrdinalIgnoreCase);
    }
}
