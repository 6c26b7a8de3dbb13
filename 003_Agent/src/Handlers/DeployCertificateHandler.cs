/*
 * Deploys certificate material to a target by backing up the current binding, installing and
 * reloading the new certificate, then checking what the endpoint serves. Each phase is recorded as
 * a step. A failed backup stops before anything is touched. A later failure rolls back to the
 * backup and re-checks the pre-install state.
 */
using Agent.Installers;
using ControlPlane.Core.Commands;

namespace Agent.Handlers;

/// <summary>Backup → install+reload → verify; rollback automático si verify falla.</summary>
public sealed class DeployCertificateHandler
{
    private readonly IEnumerable<ControlPlane.Core.Contracts.ITargetInstaller> _installers;
    public DeployCertificateHandler(IEnumerable<ControlPlane.Core.Contracts.ITargetInstaller> installers)
        => _installers = installers;

    /// <summary>
    /// Failures inside installer calls come back as failed results, not exceptions, and the steps
    /// appear in the order they ran.
    /// </summary>
    public async Task<AgentCommandResult> HandleAsync(DeployCertificateCommand cmd, CancellationToken ct)
    {
        // Target types are compared without regard to case, and if several installers share a
        // type, the first one wins.
        var installer = _installers.FirstOrDefault(i =>
            string.Equals(i.TargetType, cmd.Binding.TargetType, StringComparison.OrdinalIgnoreCase));
        if (installer is null)
            return AgentCommandResult.Fail(
                $"destino no soportado por este agente: {cmd.Binding.TargetType}");

        var steps = new List<AgentStepResult>();
        // This is declared outside the first try so that the rollback path can pass the same
        // backup to RollbackAsync.
        ControlPlane.Core.Contracts.Models.InstallBackup backup;
        try
        {
            backup = await installer.BackupAsync(cmd.Binding, ct);
            steps.Add(new AgentStepResult("Backup", true, backup.PreviousThumbprint));
        }
        catch (Exception ex)
        {
            // Failure-safe: sin backup base → no se intenta despliegue (la
            // spec declara siempre un destino recuperable antes de tocarlo).
            steps.Add(new AgentStepResult("Backup", false, $"failure={ex.GetType().Name}"));
            return AgentCommandResult.Fail(
                $"Backup failed ({ex.GetType().Name}); deployment was not attempted.", steps.ToArray());
        }

        try
        {
            // Any exception from here through verification, including cancellation of ct, falls to
            // the catch below and starts a rollback.
            await installer.InstallAsync(cmd.Binding, cmd.Material, ct);
            steps.Add(new AgentStepResult("Install", true));
            await installer.ReloadAsync(cmd.Binding, ct);
            steps.Add(new AgentStepResult("Reload", true));

            // LIVE: re-handshake TLS → el servidor muestra lo que realmente
            // está sirviendo.
            var verify = await installer.VerifyAsync(cmd.Binding, cmd.Expected, ct);
            steps.Add(new AgentStepResult("Verify", verify.Success, verify.Error));
            // A failed verification becomes an exception so it shares the rollback path with
            // install and reload failures.
            if (!verify.Success)
                throw new InvalidOperationException(verify.Error ?? "verify failed");

            return AgentCommandResult.Ok(steps.ToArray()) with { BackupReference = backup.BackupReference };
        }
        catch (Exception ex)
        {
            var rollbackVerified = false;
            var rollbackCompleted = false;
            try
            {
                // CancellationToken.None lets the rollback run even after the request token was
                // cancelled.
                await installer.RollbackAsync(cmd.Binding, backup, CancellationToken.None);
                steps.Add(new AgentStepResult("Rollback", true, $"trigger={ex.GetType().Name}"));
                rollbackCompleted = true;
            }
            catch (Exception rollbackEx)
            {
                // El fallo del install queda registrado; el rollback no confirmado no se presenta activo.
                steps.Add(new AgentStepResult("Rollback", false, $"failure={rollbackEx.GetType().Name}"));
            }

            // Re-verification runs only when the rollback reported success; otherwise
            // RollbackVerified stays false.
            if (rollbackCompleted)
            {
                try
                {
                    // Estado revertido esperado:
                    // - destino sin binding previo → ningún certificado: ServedThumbprint debe ser null.
                    // - binding previo existente → el thumbprint original sigue sirviéndose.
                    // Equivalencia textual vacía siempre, para no exigir huella corporativa.
                    var rolledBack = new ControlPlane.Core.Contracts.Models.ExpectedCertificate(
                        string.Empty, backup.PreviousThumbprint ?? cmd.Expected.Sha256Thumbprint);
                    var reverify = await installer.VerifyAsync(cmd.Binding, rolledBack, CancellationToken.None);
                    // For a target with no earlier binding, success means nothing is served,
                    // whatever reverify.Success says. Otherwise the match against the previous
                    // thumbprint decides.
                    var endpointRestored = backup.PreviousThumbprint is null
                        ? reverify.ServedThumbprint is null
                        : reverify.Success;

                    var stateVerifier = installer as ControlPlane.Core.Contracts.IRollbackStateVerifier;
                    // Without a state verifier, only an earlier binding counts as restored. For
                    // example, a null PreviousThumbprint and a null ServedThumbprint give
                    // endpointRestored true but restoredState false, so the rollback is reported
                    // as unverified.
                    var restoredState = stateVerifier is null
                        ? backup.PreviousThumbprint is not null
                        : await stateVerifier.IsRollbackStateRestoredAsync(cmd.Binding, backup, CancellationToken.None);

                    rollbackVerified = endpointRestored && restoredState;
                    steps.Add(new AgentStepResult("RollbackVerify", rollbackVerified,
                        rollbackVerified ? null : "restored endpoint did not match the pre-install state"));
                }
                catch (Exception vex)
                {
                    // An exception during re-verification is recorded as a failed RollbackVerify
                    // and leaves rollbackVerified false.
                    steps.Add(new AgentStepResult("RollbackVerify", false, $"failure={vex.GetType().Name}"));
                }
            }

            var message = rollbackVerified
                ? $"Deploy failed ({ex.GetType().Name}); rollback verified."
                : $"Deploy failed ({ex.GetType().Name}); rollback was not verified.";
            return AgentCommandResult.Fail(message, steps.ToArray()) with
            {
                BackupReference = backup.BackupReference,
                RollbackVerified = rollbackVerified
            };
        }
    }
}
