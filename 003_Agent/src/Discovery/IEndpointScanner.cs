using ControlPlane.Core.Contracts.Models;

namespace Agent.Discovery;

/// <summary>Lee el certificado que sirve un endpoint TLS. Nunca lanza: un fallo vuelve como
/// <see cref="DiscoveredCertInfo"/> con Success=false y el motivo en Error.</summary>
public interface IEndpointScanner
{
    Task<DiscoveredCertInfo> ScanAsync(string host, int port, CancellationToken ct);
}
