using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts.Models;

namespace ControlPlane.Core.Contracts;

/// <summary>
/// Vault local del agente. <see cref="StoreAsync"/> guarda bajo un nombre lógico y devuelve la
/// referencia con la que se resuelve; <see cref="PutNamedAsync"/> escribe (o reemplaza) bajo el
/// nombre exacto. ResolveAsync lanza KeyNotFoundException si no hay entrada.
/// </summary>
public interface ISecretStore
{
    Task<string> StoreAsync(string logicalName, string secretValue, CancellationToken ct);
    Task PutNamedAsync(string name, string value, CancellationToken ct);
    Task<string> ResolveAsync(string secretRef, CancellationToken ct);
}

/// <summary>Backup → install → reload → verify, y rollback con el backup si verify falla.</summary>
public interface ITargetInstaller
{
    string TargetType { get; }
    Task<InstallBackup> BackupAsync(TargetBinding binding, CancellationToken ct);
    Task InstallAsync(TargetBinding binding, CertificateMaterial material, CancellationToken ct);
    Task ReloadAsync(TargetBinding binding, CancellationToken ct);
    Task<VerifyResult> VerifyAsync(TargetBinding binding, ExpectedCertificate expected, CancellationToken ct);
    Task RollbackAsync(TargetBinding binding, InstallBackup backup, CancellationToken ct);
}

/// <summary>Prueba de conexión de solo lectura: no cambia nada en el destino.</summary>
public interface IConnectionTester
{
    string TargetType { get; }
    Task<ConnectionTestResult> TestAsync(ConnectionTestTarget target, CancellationToken ct);
}

/// <summary>Un installer que puede comprobar por sí mismo que el rollback dejó su estado previo.</summary>
public interface IRollbackStateVerifier
{
    Task<bool> IsRollbackStateRestoredAsync(TargetBinding binding, InstallBackup backup, CancellationToken ct);
}

public sealed record ConnectionTestTarget(string SiteName, string Hostname, int Port);

/// <summary><see cref="Supported"/> is false only when no tester exists for the target type.</summary>
public sealed record ConnectionTestResult(bool Success, string Message, bool Supported = true);

public interface IAgentCommandHandler
{
    Task<AgentCommandResult> HandleAsync(AgentCommand command, CancellationToken ct);
}
