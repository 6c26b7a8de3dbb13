using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Security;

namespace Agent.Enrollment;

/// <summary>Inscribe la identidad local ante el gateway con el token de un solo uso.</summary>
public interface IAgentEnrollmentClient
{
    Task<AgentEnrollmentReceipt> EnrollAsync(Uri gatewayUrl, string token, string agentName, X509Certificate2 identity,
        bool trustDevServer, CancellationToken ct);
}

/// <summary>Devuelve el id de agente con el que el gateway autenticó el certificado presentado.</summary>
public interface IAgentHealthClient
{
    Task<Guid> CheckAsync(AgentOptions options, X509Certificate2 identity, CancellationToken ct);
}
