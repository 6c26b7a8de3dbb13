namespace Agent.Installers.Kubernetes;

/// <summary>Las llamadas al API server que usa el installer, sobre el Secret de la conexión. Fakeable in tests.</summary>
public interface IKubernetesClient
{
    /// <summary>The Secret's data (key to base64 value), or null when it does not exist.</summary>
    Task<Dictionary<string, string>?> GetSecretDataAsync(KubernetesConnection conn, CancellationToken ct);
    /// <summary>Creates or replaces the Secret as type kubernetes.io/tls with this data.</summary>
    Task PutTlsSecretAsync(KubernetesConnection conn, IReadOnlyDictionary<string, string> data, CancellationToken ct);
    Task DeleteSecretAsync(KubernetesConnection conn, CancellationToken ct);
    /// <summary>Opens TLS to host:port and returns the served cert SHA-256 thumbprint (hex).</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}
