namespace Agent.Enrollment;

/// <summary>Ruta absoluta del archivo de configuración de runtime que cargó el host.</summary>
public sealed record AgentRuntimeConfigurationLocation(string Path);
