namespace Agent.Installers.DigitalOcean;

/// <summary>Las llamadas a la API v2 de DigitalOcean que usa el installer. Fakeable in tests.</summary>
public interface IDigitalOceanClient
{
    /// <summary>The load balancer with this name; throws when the account has none.</summary>
    Task<DigitalOceanLoadBalancer> FindLoadBalancerAsync(DigitalOceanConnection conn, string name, CancellationToken ct);
    /// <summary>Uploads a custom certificate; returns its id.</summary>
    Task<string> UploadCertificateAsync(DigitalOceanConnection conn, string name, string certificatePem, string? chainPem,
                                        string privateKeyPem, CancellationToken ct);
    /// <summary>Points the load balancer's HTTPS forwarding rule at the certificate.</summary>
    Task SetHttpsCertificateAsync(DigitalOceanConnection conn, string loadBalancerId, string certificateId, CancellationToken ct);
    /// <summary>Opens TLS to host:port and returns the served cert SHA-256 thumbprint (hex).</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}
