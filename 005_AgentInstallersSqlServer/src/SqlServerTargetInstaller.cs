/*
 * Installs a certificate on an external SQL Server instance through ISqlServerCertOps, using the
 * instance's registry key and service name read as JSON from the vault for each site. BackupAsync
 * records the registry thumbprint in a prefixed reference and InstallAsync imports the certificate
 * and writes its thumbprint. ReloadAsync restarts the service, and VerifyAsync probes the served
 * certificate until it matches. RollbackAsync restores the recorded thumbprint and restarts.
 * InstallAsync does not restart, so the new binding takes effect only after ReloadAsync.
 */
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.SqlServer;

// SQL Server Certificate Installer. Bindea el cert al endpoint TLS de una instancia sql_server
// clasificada como external via el registry MSSQL<ver>.<INST>\MSSQLServer\SuperSocketNetLib\Certificate.
// SQL Server no recarga el cert en caliente; requiere restart para aplicar el cambio.
//
// PrivateKeyLocationRef → vault ref a la clave privada PEM (decrypted). PFX-izado en Install.
// SiteName = sufijo de la clave del vault que guarda la conexión local de la instancia SQL.
public sealed class SqlServerTargetInstaller : ITargetInstaller, IConnectionTester
{
    private ISqlServerCertOps _ops;
    private ISecretStore       _vault;
    /// <summary>
    /// Versioned prefix that marks references written by BackupAsync; ReadBackupThumbprint falls
    /// back to PreviousThumbprint for any other reference.
    /// </summary>
    private const string BackupPrefix = "sqlserver-cert-v1:";
    private const int DefaultPort = 1433;
    private static readonly TimeSpan VerifyInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// With a 2 s interval, a 60 s window allows about 30 probes when each probe returns quickly.
    /// </summary>
    private static readonly TimeSpan VerifyWindow = TimeSpan.FromSeconds(60);

    public SqlServerTargetInstaller(ISqlServerCertOps ops, ISecretStore vault)
    {
        _ops = ops;
        _vault = vault;
    }

    public string TargetType => "SqlServer";

    /// <summary>
    /// Loads the site's connection from the vault key "sqlserver-conn:" + siteName; a JSON null
    /// throws InvalidOperationException and malformed JSON throws from the deserializer.
    /// </summary>
    private async Task<SqlServerConnection> ConnAsync(string siteName, CancellationToken ct)
        => JsonSerializer.Deserialize<SqlServerConnection>(await _vault.ResolveAsync("sqlserver-conn:" + siteName, ct), JsonOpts) ?? throw new InvalidOperationException("Conexión SQL Server inválida en el vault.");

    /// <summary>
    /// Zero or negative ports fall back to 1433.
    /// </summary>
    private static int Port(TargetBinding b) => b.Port > 0 ? b.Port : DefaultPort;

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var prev = _ops.ReadCertificateThumbprint(conn.InstanceRegistryKey);
        var ca = await TryServedAsync(b, ct);
        // An empty registry value is stored as "none", giving "sqlserver-cert-v1:none". The second
        // field holds the served SHA-256 thumbprint, or null when the endpoint cannot be reached.
        return new InstallBackup(BackupPrefix + (string.IsNullOrEmpty(prev) ? "none" : prev), ca);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var pfxPassword = await _vault.ResolveAsync(material.PrivateKeyLocationRef, ct);
        // The value resolved from PrivateKeyLocationRef is passed as the private key PEM, and
        // CreateFromPem pairs it with the certificate.
        using var full = X509Certificate2.CreateFromPem(material.CertificatePem, pfxPassword);
        // Exporting to PFX and reimporting with an empty password turns the in-memory key from
        // CreateFromPem into a persisted machine key that the store can keep.
        var pfxBytes = full.Export(X509ContentType.Pfx, "");
        var thumb    = _ops.ImportPfx(pfxBytes, "");

        // The registry gets the SHA-1 store thumbprint in lowercase with no spaces.
        _ops.WriteCertificateThumbprint(conn.InstanceRegistryKey, thumbprintLowerHex: thumb.Replace(" ", "").ToLowerInvariant());

        // best-effort permiso de clave privada — no fallar el install si no se puede.
        _ = _ops.TryGrantPrivateKeyRead(thumb, conn.ServiceName);
    }

    public async Task ReloadAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        // Throws TimeoutException if the service does not reach Stopped or Running within the ops
        // timeout.
        await _ops.RestartServiceAsync(conn.ServiceName, ct);
    }

    // El servicio informa Running antes de servir TLS: se repite la sonda hasta que el certificado
    // coincide o pasa VerifyWindow, y se informa la última respuesta.
    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + VerifyWindow;
        while (true)
        {
            var result = await ProbeAsync(b, expected, ct);
            // Stops when the next attempt would start after the deadline, so the result returned
            // may be a failure. For example, at 59 s elapsed, 59 + 2 > 60 ends the loop.
            if (result.Success || DateTime.UtcNow + VerifyInterval > deadline) return result;
            await Task.Delay(VerifyInterval, ct);
        }
    }

    private async Task<VerifyResult> ProbeAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        try
        {
            var served = await _ops.GetServedThumbprintAsync(b.Hostname, Port(b), ct);
            // The case-insensitive comparison lets the uppercase served digest match an expected
            // value written in any case.
            var ok = served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
            return new VerifyResult(ok, served, ok ? null : $"served={served} expected={expected.Sha256Thumbprint}");
        }
        catch (Exception ex) when (ex is System.IO.IOException or SocketException or System.Security.Authentication.AuthenticationException or TimeoutException or OperationCanceledException)
        {
            // Network, TLS, timeout and cancellation failures become an unsuccessful result so
            // VerifyAsync keeps retrying; cancellation in its Task.Delay still throws.
            return new VerifyResult(false, null, "TLS probe failed (" + ex.GetType().Name + ")");
        }
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        // A "none" backup yields null, which is written as an empty string before the restart.
        var tp = ReadBackupThumbprint(backup);
        _ops.WriteCertificateThumbprint(conn.InstanceRegistryKey, tp ?? "");
        await _ops.RestartServiceAsync(conn.ServiceName, ct);
    }

    // Read-only: valida la configuración local y el extremo TLS, pero no reinicia servicios ni importa certificados.
    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        // Only checks that the vault entry resolves and parses; cancellation propagates, while any
        // other failure reports missing configuration.
        try { await ConnAsync(target.SiteName, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new ConnectionTestResult(false, "No hay configuración local disponible para este destino."); }
        try
        {
            // Same default as Port: non-positive ports become 1433.
            var port = target.Port <= 0 ? DefaultPort : target.Port;
            var served = await _ops.GetServedThumbprintAsync(target.Hostname, port, ct);
            return served is null
                ? new ConnectionTestResult(false, "El endpoint TLS no presentó un certificado.")
                : new ConnectionTestResult(true, "Configuración local y endpoint TLS accesibles; no se ejecutó reinicio.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new ConnectionTestResult(false, "La prueba TLS local falló (" + ex.GetType().Name + ")."); }
    }

    private async Task<string?> TryServedAsync(TargetBinding b, CancellationToken ct)
    {
        // Any failure other than cancellation yields null, so an unreachable endpoint does not
        // fail the backup.
        try { return await _ops.GetServedThumbprintAsync(b.Hostname, Port(b), ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return null; }
    }

    private static string? ReadBackupThumbprint(InstallBackup backup)
    {
        // For example, "sqlserver-cert-v1:ab12" yields "ab12" and "sqlserver-cert-v1:none" yields
        // null.
        if (!backup.BackupReference.StartsWith(BackupPrefix, StringComparison.Ordinal)) return backup.PreviousThumbprint;
        var thumb = backup.BackupReference[BackupPrefix.Length..];
        return string.Equals(thumb, "none", StringComparison.Ordinal) ? null : thumb;
    }

    /// <summary>
    /// Case-insensitive matching lets camelCase JSON property names bind to the record's
    /// constructor parameters.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
}
