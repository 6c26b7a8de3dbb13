namespace ControlPlane.Core.Security;

public enum AgentTransportMode
{
    DirectMtls,
    OrbitRelay,
}

/// <summary>Qué transporte usa el agente en este episodio; viaja en el health-check y en la registración.</summary>
public sealed record AgentTransportDescriptor(AgentTransportMode Mode, string? RelayUrl = null);
