using ControlPlane.Core.Security;

namespace Agent.Transport;

/// <summary>
/// Conexión mTLS directa al hub: no hay túnel que pueda caer por su cuenta, así que el episodio
/// lo terminan la conexión SignalR o el servicio.
/// </summary>
public sealed class DirectMtlsTransportSession : IAgentTransportSession
{
    private static readonly AgentTransportDescriptor Direct = new(AgentTransportMode.DirectMtls);

    public System.Net.IWebProxy? Proxy => null;

    public AgentTransportDescriptor Descriptor => Direct;

    /// <summary>Never completes: there is no tunnel of its own to drop.</summary>
    public Task Completion { get; } = new TaskCompletionSource().Task;

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
