namespace Agent.Installers.F5;

/// <summary>Subset of iControl REST the F5 installer needs. Fakeable in tests.</summary>
public interface IF5IControlClient
{
    /// <summary>The cert/key the client-ssl profile serves now, or null if it names none.</summary>
    Task<F5CertKey?> GetProfileCertKeyAsync(F5Connection conn, string profile, CancellationToken ct);
    /// <summary>Uploads both PEM files and installs them in the partition as "name.crt" and "name.key".</summary>
    Task<F5CertKey> InstallCertKeyAsync(F5Connection conn, string name, string certPem, string keyPem, CancellationToken ct);
    Task SetProfileCertKeyAsync(F5Connection conn, string profile, F5CertKey certKey, CancellationToken ct);
    /// <summary>Saves the running configuration, so the change survives a reboot.</summary>
    Task SaveConfigAsync(F5Connection conn, CancellationToken ct);
    /// <summary>Opens TLS to host:port and returns the served cert SHA-256 thumbprint (hex).</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
    /// <summary>Read-only: completes only if the login works and the partition exists.</summary>
    Task TestConnectionAsync(F5Connection conn, CancellationToken ct);
}
