using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.Oracle;

/// <summary>
/// Writes certificate, chain and key as the PKCS#12 wallet "ewallet.p12" in the WalletPath of vault
/// "oracle-conn:&lt;site&gt;" (<see cref="OracleWalletConnection"/>), keeping the previous wallet
/// beside it for rollback, and runs ReloadCommand so the listener serves it.
/// </summary>
public sealed class OracleWalletTargetInstaller(IOracleWalletOps ops, ISecretStore vault) : ITargetInstaller, IConnectionTester, IRollbackStateVerifier
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public string TargetType => "Oracle";

    private async Task<(string File, string Password, string Reload)> ConnAsync(string siteName, CancellationToken ct)
    {
        var conn = JsonSerializer.Deserialize<OracleWalletConnection>(await vault.ResolveAsync("oracle-conn:" + siteName, ct), JsonOpts)
                   ?? throw new InvalidOperationException("Conexión Oracle inválida en el vault.");
        return (Path.Combine(conn.WalletPath, "ewallet.p12"), conn.WalletPassword ?? "", conn.ReloadCommand);
    }

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var w = await ConnAsync(b.SiteName, ct);
        var prev = ops.ReadThumbprint(w.File, w.Password);
        ops.BackupWallet(w.File);
        return new InstallBackup("oracle:" + b.SiteName, prev);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var w = await ConnAsync(b.SiteName, ct);
        var keyPem = await vault.ResolveAsync(material.PrivateKeyLocationRef, ct);
        using var cert = X509Certificate2.CreateFromPem(material.CertificatePem, keyPem);
        var all = new X509Certificate2Collection(cert);
        if (!string.IsNullOrEmpty(material.ChainPem)) all.ImportFromPem(material.ChainPem);
        ops.WriteWallet(w.File, all.Export(X509ContentType.Pkcs12, w.Password)!);
    }

    public async Task ReloadAsync(TargetBinding b, CancellationToken ct)
        => await ops.RunReloadAsync((await ConnAsync(b.SiteName, ct)).Reload, ct);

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
            return new VerifyResult(false, null, "TLS probe failed (" + ex.GetType().Name + ")");
        }
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var w = await ConnAsync(b.SiteName, ct);
        ops.RestoreWallet(w.File);
        await ops.RunReloadAsync(w.Reload, ct);
    }

    public async Task<bool> IsRollbackStateRestoredAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var w = await ConnAsync(b.SiteName, ct);
        return string.Equals(ops.ReadThumbprint(w.File, w.Password), backup.PreviousThumbprint, StringComparison.OrdinalIgnoreCase);
    }

    // Read-only: opens the wallet with its password and probes TLS; ReloadCommand is never run.
    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        try
        {
            var w = await ConnAsync(target.SiteName, ct);
            ops.ReadThumbprint(w.File, w.Password);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new ConnectionTestResult(false, "No hay configuración local válida para este destino."); }
        try
        {
            return await ops.GetServedThumbprintAsync(target.Hostname, target.Port, ct) is null
                ? new ConnectionTestResult(false, "El endpoint TLS no presentó un certificado.")
                : new ConnectionTestResult(true, "Wallet y endpoint TLS accesibles; no se ejecutó reload.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new ConnectionTestResult(false, "La prueba TLS local falló (" + ex.GetType().Name + ")."); }
    }
}
