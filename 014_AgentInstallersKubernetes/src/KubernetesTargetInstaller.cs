/*
 * Installs the certificate as a kubernetes.io/tls Secret. BackupAsync must run before
 * InstallAsync: it saves the Secret's previous data, or a JSON null when the Secret did not exist,
 * under a vault key per site, and returns that reference with the old leaf's thumbprint.
 * InstallAsync overwrites the Secret with new tls.crt and tls.key data. RollbackAsync reads the
 * saved reference back and either restores that data or deletes the Secret. VerifyAsync and
 * TestAsync only read, from the TLS endpoint and the API server respectively.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.Kubernetes;

/// <summary>
/// Writes the certificate into the kubernetes.io/tls Secret of the connection (tls.crt with the
/// chain after the leaf, tls.key); the ingress or workload that mounts it picks it up. Backup
/// keeps the Secret's previous data in the vault so rollback can put it back.
/// </summary>
public sealed class KubernetesTargetInstaller(IKubernetesClient client, ISecretStore vault) : ITargetInstaller, IConnectionTester
{
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    public string TargetType => "Kubernetes";

    /// <summary>
    /// The connection JSON is read from the vault key "kubernetes-conn:" plus the site. A stored
    /// "null" throws here instead of returning a null connection.
    /// </summary>
    private async Task<KubernetesConnection> ConnAsync(string siteName, CancellationToken ct) =>
        JsonSerializer.Deserialize<KubernetesConnection>(await vault.ResolveAsync("kubernetes-conn:" + siteName, ct), JsonOpts)
        ?? throw new InvalidOperationException("Conexión Kubernetes inválida en el vault.");

    public async Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var data = await client.GetSecretDataAsync(conn, ct);
        // "null" stands for a Secret that did not exist, which rollback deletes again.
        var reference = await vault.StoreAsync("kubernetes-backup:" + b.SiteName, JsonSerializer.Serialize(data), ct);
        string? thumb = null;
        // Without a Secret, or without a tls.crt key, the previous thumbprint stays null.
        if (data is not null && data.TryGetValue("tls.crt", out var crt))
        {
            // Values are base64 of PEM text. CreateFromPem reads the first certificate in it,
            // which is the leaf because InstallAsync writes the leaf first.
            using var cert = X509Certificate2.CreateFromPem(Encoding.UTF8.GetString(Convert.FromBase64String(crt)));
            thumb = Convert.ToHexString(SHA256.HashData(cert.RawData));
        }
        return new InstallBackup(reference, thumb);
    }

    public async Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        var keyPem = await vault.ResolveAsync(material.PrivateKeyLocationRef, ct);
        // The leaf's trailing whitespace is trimmed and one newline is added, so a leaf ending in
        // "\n\n" still gives exactly one line break before the chain. A blank chain leaves the
        // leaf alone.
        var crt = string.IsNullOrWhiteSpace(material.ChainPem)
            ? material.CertificatePem
            : material.CertificatePem.TrimEnd() + "\n" + material.ChainPem;
        // Only tls.crt and tls.key are written, and the PUT replaces the whole data, so any other
        // keys the Secret held are dropped until a rollback.
        await client.PutTlsSecretAsync(conn, new Dictionary<string, string>
        {
            ["tls.crt"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(crt)),
            ["tls.key"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(keyPem)),
        }, ct);
    }

    /// <summary>Whatever mounts the Secret reloads it by itself.</summary>
    public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask;

    public async Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct)
    {
        var served = await client.GetServedThumbprintAsync(b.Hostname, b.Port, ct);
        // A null served thumbprint fails the check, and the failure message then shows an empty
        // "served=" value.
        var ok = served is not null && string.Equals(served, expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase);
        return new VerifyResult(ok, served, ok ? null : $"served={served} expected={expected.Sha256Thumbprint}");
    }

    public async Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct)
    {
        var conn = await ConnAsync(b.SiteName, ct);
        // A backup of a missing Secret was stored as "null", which deserializes to null and takes
        // the delete branch. The resulting delete is itself harmless when the Secret is already
        // gone.
        var previous = JsonSerializer.Deserialize<Dictionary<string, string>?>(await vault.ResolveAsync(backup.BackupReference, ct));
        // The restored data keeps every key it had, not only tls.crt and tls.key, but the Secret
        // is written back as type kubernetes.io/tls.
        if (previous is null) await client.DeleteSecretAsync(conn, ct);
        else await client.PutTlsSecretAsync(conn, previous, ct);
    }

    /// <summary>
    /// Separates an unreadable or absent connection from a failure at the API server. Cancellation
    /// is not caught, so it propagates to the caller.
    /// </summary>
    async Task<ConnectionTestResult> IConnectionTester.TestAsync(ConnectionTestTarget target, CancellationToken ct)
    {
        KubernetesConnection conn;
        try
        {
            conn = await ConnAsync(target.SiteName, ct);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, "No hay conexión configurada para este destino.");
        }

        // GetSecretDataAsync returns null on 404, so a Secret that does not exist yet still
        // passes. Any other error status throws, and its message becomes the result.
        try
        {
            // Read-only: a missing Secret is fine, a refused token is not.
            await client.GetSecretDataAsync(conn, ct);
            return new ConnectionTestResult(true, "Conexión OK.");
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return new ConnectionTestResult(false, e.Message);
        }
    }
}
