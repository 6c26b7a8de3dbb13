namespace Agent.Installers.Cisco;

/// <summary>Subset of NETCONF operations used to install a certificate on Cisco IOS.</summary>
public interface ICiscoIosNetconfClient
{
    /// <summary>
    /// Trustpoint and passphrase must contain no whitespace or control characters.
    /// </summary>
    Task ImportPkcs12Async(CiscoIosConnection conn, string trustpoint, string pkcs12Base64,
                           string passphrase, CancellationToken ct);
    /// <summary>
    /// Returns the upper-case hex SHA-256 of the served certificate, or null if none is served.
    /// </summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
    Task TestConnectionAsync(CiscoIosConnection conn, CancellationToken ct);
}
