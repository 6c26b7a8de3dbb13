/*
 * Windows-side operations for binding a certificate to a SQL Server instance: certificate store
 * import, registry thumbprint read and write, private key permission, service restart and TLS
 * probing.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Agent.Installers.SqlServer;

public interface ISqlServerCertOps
{
    string    ImportPfx(byte[] pfxBytes, string password);
    string?   ReadCertificateThumbprint(string instanceRegistryKey);
    void      WriteCertificateThumbprint(string instanceRegistryKey, string thumbprintLowerHex);
    bool      TryGrantPrivateKeyRead(string storeThumbprint, string serviceName);
    Task      RestartServiceAsync(string serviceName, CancellationToken ct);
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}
