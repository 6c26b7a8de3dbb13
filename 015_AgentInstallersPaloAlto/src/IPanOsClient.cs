namespace Agent.Installers.PaloAlto;

/// <summary>Subset of the PAN-OS XML API the Palo Alto installer needs. Fakeable in tests.</summary>
public interface IPanOsClient
{
    /// <summary>The certificate the SSL/TLS service profile names in the candidate config, or null.</summary>
    Task<string?> GetProfileCertificateAsync(PaloAltoConnection conn, string profile, CancellationToken ct);
    /// <summary>Imports a certificate with its key (PKCS#12) as a keypair named <paramref name="name"/>.</summary>
    Task ImportKeypairAsync(PaloAltoConnection conn, string name, byte[] pkcs12, string passphrase, CancellationToken ct);
    Task SetProfileCertificateAsync(PaloAltoConnection conn, string profile, string certificate, CancellationToken ct);
    /// <summary>Commits the candidate config and waits for the commit job to finish.</summary>
    Task CommitAsync(PaloAltoConnection conn, CancellationToken ct);
    /// <summary>Opens TLS to host:port and returns the served cert SHA-256 thumbprint (hex).</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
    /// <summary>Read-only: completes only if the API key is accepted.</summary>
    Task TestConnectionAsync(PaloAltoConnection conn, CancellationToken ct);
}
