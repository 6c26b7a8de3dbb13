namespace Agent.Installers.NetScaler;

/// <summary>Subset of NITRO the NetScaler installer needs. Fakeable in tests.</summary>
public interface INetScalerNitroClient
{
    /// <summary>The files of the sslcertkey, or null if there is no such certkey.</summary>
    Task<NetScalerCertKeyFiles?> GetCertKeyAsync(NetScalerConnection conn, string certKey, CancellationToken ct);
    /// <summary>Writes a text file into /nsconfig/ssl.</summary>
    Task UploadFileAsync(NetScalerConnection conn, string fileName, string content, CancellationToken ct);
    /// <summary>Adds the sslcertkey and binds it to the SSL vserver.</summary>
    Task AddAndBindCertKeyAsync(NetScalerConnection conn, string certKey, NetScalerCertKeyFiles files, string vserver, CancellationToken ct);
    /// <summary>Points an existing sslcertkey at other files; its bindings serve them at once.</summary>
    Task UpdateCertKeyAsync(NetScalerConnection conn, string certKey, NetScalerCertKeyFiles files, CancellationToken ct);
    Task SaveConfigAsync(NetScalerConnection conn, CancellationToken ct);
    /// <summary>Opens TLS to host:port and returns the served cert SHA-256 thumbprint (hex).</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
    /// <summary>Read-only: completes only if the login works.</summary>
    Task TestConnectionAsync(NetScalerConnection conn, CancellationToken ct);
}
