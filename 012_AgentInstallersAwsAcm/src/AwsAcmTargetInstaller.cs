using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.AwsAcm;

/// <summary>
/// Imports into AWS Certificate Manager. Each site keeps one certificate in ACM: its ARN and the
/// vault reference of the key it was imported with live in the vault under
/// "aws-acm-state:&lt;site&gt;", so a renewal re-imports over the same ARN and whatever uses it
/// (load balancers, for example) takes the new certificate unchanged.
/// </summary>
public sealed class AwsAcmTargetInstaller(IAcmClient acm, ISecretStore vault) : ITargetInstaller, IConnectionTester
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public string TargetType => "AWS-ACM";

    private sealed record AcmState(string Arn, string KeyRef);

    /// <summary>What rollback needs: the previous state and the certificate ACM held on its ARN.</summary>
    private sealed record AcmBackup(AcmState? Previous, string? CertificatePem, string? ChainPem);

    private static string StateKey(string site) => "aws-acm-state:" + site;

    private async Task<AwsAcmConnection> ConnAsync(string siteName, CancellationToken ct) =>
        JsonSerializer.Deserialize<AwsAcmConnection>(await vault.ResolveAsync("aws-acm-conn:" + siteName, ct), JsonOpts)
        ?? throw new InvalidOperationException("Conexión AWS ACM inválida en el vault.");

    private async Task<AcmState?> StateAsync(string siteName, CancellationToken ct)
    {
        string raw;
        try { raw = await vault.ResolveAsync(StateKey(siteName), ct); }
        catch (KeyNotFoundException) { return null; }
        // A rolled-back first deployment leaves the entry empty.
        return raw.Length == 0 ? null : JsonSerializer.Deserialize<AcmState>(raw, JsonOpts);
    }

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var state = await StateAsync(b.SiteName, ct);
        string? pem = null, chain = null;
        if (state is not null) (pem, chain) = await acm.GetCertificateAsync(conn, state.Arn, ct);
        var reference = await vault.StoreAsync("aws-acm-backup:" + b.SiteName,
            JsonSerializer.Serialize(new AcmBackup(state, pem, chain)), ct);
        return new InstallBackup(reference, pem is null ? null : Thumbprint(pem));
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var keyPem = await vault.ResolveAsync(material.PrivateKeyLocationRef, ct);
        var state = await StateAsync(b.SiteName, ct);
        var arn = await acm.ImportCertificateAsync(conn, material.CertificatePem, material.ChainPem, keyPem, state?.Arn, ct);
        await vault.PutNamedAsync(StateKey(b.SiteName), JsonSerializer.Serialize(new AcmState(arn, material.PrivateKeyLocationRef)), ct);
    }

    /// <summary>ACM serves an import at once; there is nothing to reload.</summary>
    public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask;

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var served = await acm.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        var ok = served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        return new VerifyResult(ok, served, ok ? null : $"served={served} expected={expected.Sha256Thumbprint}");
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var saved = JsonSerializer.Deserialize<AcmBackup>(await vault.ResolveAsync(backup.BackupReference, ct), JsonOpts)
                    ?? throw new InvalidOperationException("Backup AWS ACM inválido en el vault.");
        if (saved.Previous is { } prev)
        {
            // The previous certificate goes back over the same ARN with the key it had.
            var keyPem = await vault.ResolveAsync(prev.KeyRef, ct);
            await acm.ImportCertificateAsync(conn, saved.CertificatePem!, saved.ChainPem, keyPem, prev.Arn, ct);
            await vault.PutNamedAsync(StateKey(b.SiteName), JsonSerializer.Serialize(prev), ct);
        }
        else if (await StateAsync(b.SiteName, ct) is { } created)
        {
            // First deployment: nothing uses the certificate just imported yet, so it is deleted.
            await acm.DeleteCertificateAsync(conn, created.Arn, ct);
            await vault.PutNamedAsync(StateKey(b.SiteName), "", ct);
        }
    }

    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        AwsAcmConnection conn;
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
            await acm.TestConnectionAsync(conn, ct);
            return new ConnectionTestResult(true, "Conexión OK.");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, e.Message);
        }
    }

    private static string Thumbprint(string pem)
    {
        using var cert = X509Certificate2.CreateFromPem(pem);
        return Convert.ToHexString(SHA256.HashData(cert.RawData));
    }
}
