using System.Text.Json.Serialization;

namespace Agent.Security;

/// <summary>Serialización del estado de la cola offline que se guarda en el vault.</summary>
[JsonSerializable(typeof(AgentOfflineQueueState))]
internal sealed partial class AgentOfflineQueueJsonContext : JsonSerializerContext;
