using ControlPlane.Core.Security;

namespace Agent.Transport;

/// <summary>
/// El transporte de un episodio: lo que el cliente SignalR necesita para llegar al hub (un proxy,
/// o ninguno si va directo) y lo que se declara al control plane.
/// </summary>
public interface IAgentTransportSession : IAsyncDisposable
{
    /// <summary>Proxy por el que sale la conexión al hub; null para la conexión directa.</summary>
    System.Net.IWebProxy? Proxy { get; }

    AgentTransportDescriptor Descriptor { get; }

    /// <summary>Termina cuando el transporte cae; con fallo si cayó por un error.</summary>
    Task Completion { get; }
}
