namespace Agent.Installers.AwsAcm;

/// <summary>Las llamadas a ACM que usa el installer. Fakeable in tests.</summary>
public interface IAcmClient
{
    /// <summary>ImportCertificate; with <paramref name="certificateArn"/> it re-imports over that ARN. Returns the ARN.</summary>
    Task<string> ImportCertificateAsync(AwsAcmConnection conn, string certificatePem, string? chainPem,
                                        string privateKeyPem, string? certificateArn, CancellationToken ct);
    /// <summary>GetCertificate: the PEM of the certificate and of its chain (null when there is none).</summary>
    Task<(string CertificatePem, string? ChainPem)> GetCertificateAsync(AwsAcmConnection conn, string certificateArn, CancellationToken ct);
    Task DeleteCertificateAsync(AwsAcmConnection conn, string certificateArn, CancellationToken ct);
    /// <summary>A read-only signed call (ListCertificates); throws when ACM refuses the credentials.</summary>
    Task TestConnectionAsync(AwsAcmConnection conn, CancellationToken ct);
    /// <summary>Opens TLS to host:port and returns the served cert SHA-256 thumbprint (hex).</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}
