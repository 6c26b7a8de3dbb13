namespace Agent.Transport;

/// <summary>Cómo terminó un episodio de enlace sin fallar (un fallo llega como excepción).</summary>
public enum AgentEpisodeOutcome
{
    /// <summary>Cayó el canal de datos o el transporte.</summary>
    Ended,

    /// <summary>El control plane publicó otro transporte y pidió cerrar el episodio (ADR-020).</summary>
    ClosedByOrder,

    /// <summary>El kill-switch del cliente (TunnelShutdown) apagó el túnel.</summary>
    ClosedByKillSwitch,
}
