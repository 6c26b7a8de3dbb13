using Agent.Handlers;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;

namespace Agent;

/// <summary>
/// Enruta cada comando del control plane (gateway -> agente) al handler que lo
/// ejecute. Los comandos los define ControlPlane.Core.Commands; el tipo dentro
/// de cada sobre es la prueba de autorización (ADR-007), así que esto es un
/// switch por tipo.
/// </summary>
public sealed class CommandDispatcher(
    GenerateCsrHandler csr,
    DeployCertificateHandler deploy,
    StoreTargetConnectionHandler store,
    ScanEndpointsHandler scan,
    TestTargetConnectionHandler test,
    ReprofilePackageHandler reprofile,
    EnumerateVmsHandler enumerateVms,
    PublishHttpChallengeHandler publishHttpChallenge,
    SetTransportHandler setTransport) : IAgentCommandHandler
{
    /// <summary>
    /// Matching is by the command's runtime type; an unhandled type yields a failed result instead
    /// of throwing, so the caller always gets an AgentCommandResult.
    /// </summary>
    public System.Threading.Tasks.Task<AgentCommandResult> HandleAsync(
        AgentCommand command, System.Threading.CancellationToken ct) =>
        command switch
        {
            GenerateCsrCommand c => csr.HandleAsync(c, ct),
            DeployCertificateCommand d => deploy.HandleAsync(d, ct),
            StoreTargetConnectionCommand s => store.HandleAsync(s, ct),
            ScanEndpointsCommand sc => scan.HandleAsync(sc, ct),
            TestTargetConnectionCommand t => test.HandleAsync(t, ct),
            ReprofilePackageCommand r => reprofile.HandleAsync(r, ct),
            EnumerateVmsCommand e => enumerateVms.HandleAsync(e, ct),
            PublishHttpChallengeCommand p => publishHttpChallenge.HandleAsync(p, ct),
            SetTransportCommand t => setTransport.HandleAsync(t, ct),
            _ => System.Threading.Tasks.Task.FromResult(
                AgentCommandResult.Fail($"Unknown command {command.GetType().Name}")),
        };
}
