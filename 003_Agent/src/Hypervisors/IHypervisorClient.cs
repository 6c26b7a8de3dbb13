using ControlPlane.Core.Contracts.Models;

namespace Agent.Hypervisors;

/// <summary>
/// Cliente de hipervisor: enumera las VMs visibles desde el control plane.
/// </summary>
public interface IHypervisorClient
{
    /// <summary>Clave de factory, p. ej. "HyperV" o "Citrix".</summary>
    string TypeCode { get; }

    /// <summary>
    /// Enumera las VMs. Retorna la lista completa o lanza si la conexión/autenticación falla.
    /// </summary>
    Task<IReadOnlyList<DiscoveredVmInfo>> EnumerateAsync(HypervisorConnectionInfo conn, CancellationToken ct);
}

/// <summary>
/// Only the XenAPI client uses the thumbprint, for TLS pinning. The Hyper-V client ignores it.
/// </summary>
public sealed record HypervisorConnectionInfo(string Host, string Username, string Password,
    string? ManagementCertThumbprint = null);
