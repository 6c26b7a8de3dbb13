namespace ControlPlane.Core.Security;

/// <summary>
/// Un comando firmado entregado para la cola offline. La lease vence en el servidor
/// (QueueExpiresAtUnixSeconds); pasado ese punto el resultado llega como lease vencida.
/// </summary>
public sealed record AgentQueuedCommandLease(Guid LeaseId, long QueueExpiresAtUnixSeconds, SignedAgentCommandEnvelope Command);

/// <summary>Lo que devuelve PullQueuedCommands; Version es "clm-agent-offline-v1".</summary>
public sealed record AgentQueuedCommandBatch(string Version, IReadOnlyList<AgentQueuedCommandLease> Commands);

public sealed record AgentQueuedResultSubmission(string Version, Guid LeaseId, SignedAgentCommandResult Result);

/// <summary>
/// Rechazado con "AGENT_QUEUE_LEASE_STALE" cuando la lease ya no vale y el comando se volverá a
/// entregar bajo otra.
/// </summary>
public sealed record AgentQueuedResultReceipt(bool Accepted, string? ErrorCode = null);
