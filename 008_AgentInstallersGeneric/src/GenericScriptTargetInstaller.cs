using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.Generic;

/// <summary>
/// Hands the deployment to an operator-supplied program (vault "generic-conn:&lt;site&gt;",
/// <see cref="GenericScriptConnection"/>). The program is called once per step with
/// CLM_ACTION = install | reload | rollback; on install CLM_CERT_FILE, CLM_KEY_FILE
/// and, when there is a chain, CLM_CHAIN_FILE hold the paths of PEM files. Exit code 0 is
/// success; any other code fails the step. On rollback the program puts back what it replaced.
/// </summary>
public sealed class GenericScriptTargetInstaller(IGenericScriptOps ops, ISecretStore vault) : ITargetInstaller, IConnectionTester
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };
    private static readonly IReadOnlyDictionary<string, string> NoFiles = new Dictionary<string, string>();

    public string TargetType => "Generic";

    private async Task<GenericScriptConnection> ConnAsync(string siteName, CancellationToken ct)
        => JsonSerializer.Deserialize<GenericScriptConnection>(await vault.ResolveAsync("generic-conn:" + siteName, ct), JsonOpts)
           ?? throw new InvalidOperationException("Conexión Generic inválida en el vault.");

    private async Task RunAsync(string siteName, string action, IReadOnlyDictionary<string, string> files, CancellationToken ct)
    {
        var conn = await ConnAsync(siteName, ct);
        var code = await ops.RunAsync(conn.Command, conn.Args ?? [], action, files, ct);
        if (code != 0) throw new InvalidOperationException($"El comando del destino genérico falló en '{action}' (código {code}).");
    }

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        await ConnAsync(b.SiteName, ct);
        // The program keeps its own backup; the agent records what is served so rollback can be checked.
        string? served;
        try { served = await ops.GetServedThumbprintAsync(b.Hostname, b.Port, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { served = null; }
        return new InstallBackup("generic:" + b.SiteName, served);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var files = new Dictionary<string, string>
        {
            ["CLM_CERT_FILE"] = material.CertificatePem,
            ["CLM_KEY_FILE"] = await vault.ResolveAsync(material.PrivateKeyLocationRef, ct),
        };
        if (!string.IsNullOrEmpty(material.ChainPem)) files["CLM_CHAIN_FILE"] = material.ChainPem;
        await RunAsync(b.SiteName, "install", files, ct);
    }

    public Task ReloadAsync(TargetBinding b, CancellationToken ct) => RunAsync(b.SiteName, "reload", NoFiles, ct);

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

    public Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct) => RunAsync(b.SiteName, "rollback", NoFiles, ct);

    // Read-only: the program is never run by a connection test.
    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        try { await ConnAsync(target.SiteName, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new ConnectionTestResult(false, "No hay conexión configurada para este destino."); }
        try
        {
            return await ops.GetServedThumbprintAsync(target.Hostname, target.Port, ct) is null
                ? new ConnectionTestResult(false, "El endpoint TLS no presentó un certificado.")
                : new ConnectionTestResult(true, "Configuración local y endpoint TLS accesibles; no se ejecutó el comando.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { return new ConnectionTestResult(false, "La prueba TLS local falló (" + ex.GetType().Name + ")."); }
    }
}
