namespace Agent.Installers.Cisco;

/// <summary>Subset of SSH operations the Cisco installer needs. Fakeable in tests.</summary>
public interface ICiscoSshClient
{
    /// <summary>Imports a PKCS#12 (base64) into the trustpoint by pasting it in configure terminal.</summary>
    Task ImportPkcs12Async(CiscoConnection conn, string trustpoint, string pkcs12Base64,
                           string passphrase, CancellationToken ct);
    /// <summary>Opens TLS to host:port and returns the served cert SHA-256 thumbprint (hex).</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
    /// <summary>
    /// Completes only if an SSH login and a simple command both succeed; otherwise it throws.
    /// </summary>
    Task TestConnectionAsync(CiscoConnection conn, CancellationToken ct);
}
