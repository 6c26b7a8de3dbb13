using Agent.Crypto;
using Agent.Enrollment;
using Agent.Security;
using Agent.Transport;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;
using Microsoft.Extensions.Logging;

namespace Agent;

/// <summary>
/// Servicio largo del host del agente (ADR-002). Abre la conexión saliente mTLS
/// contra el gateway (ADR-005), recibe comandos y devuelve resultados firmados.
/// </summary>
public sealed class AgentWorker(
    AgentOptions opts,
    IAgentCommandHandler handler,
    AgentIdentityStore identityStore,
    AgentCredentialKeyStore credentialKeys,
    AgentRuntimeSecurityContext runtimeSecurity,
    ISecretStore vault,
    AgentRuntimeConfigurationLocation runtimeConfiguration,
    AgentEpisodeEndSignal episodeEndSignal,
    Microsoft.Extensions.Logging.ILoggerFactory loggerFactory) : Microsoft.Extensions.Hosting.BackgroundService
{
    private readonly AgentOptions opts = opts;
    private readonly IAgentCommandHandler handler = handler;
    private readonly AgentIdentityStore identityStore = identityStore;
    private readonly AgentCredentialKeyStore credentialKeys = credentialKeys;
    private readonly AgentRuntimeSecurityContext runtimeSecurity = runtimeSecurity;
    private readonly ISecretStore vault = vault;
    private readonly AgentRuntimeConfigurationLocation runtimeConfiguration = runtimeConfiguration;
    private readonly AgentEpisodeEndSignal episodeEndSignal = episodeEndSignal;
    private readonly Microsoft.Extensions.Logging.ILoggerFactory loggerFactory = loggerFactory;
    private readonly ITransportTrial trial = new TransportTrial(runtimeConfiguration.Path);

    protected override System.Threading.Tasks.Task ExecuteAsync(System.Threading.CancellationToken ct)
    {
        // La guarda de defensa en profundidad del ADR-016 sobre el directorio del vault se
        // pasa antes de abrir ningún episodio.
        VaultFileGuard.CloseAndReport(
            opts.VaultDirectory,
            loggerFactory.CreateLogger(typeof(VaultFileGuard)),
            clock: () => System.DateTimeOffset.UtcNow);

        return new AgentTunnelSupervisor(
            RunEpisodeAsync,
            delay: (span, token) => System.Threading.Tasks.Task.Delay(span, token),
            clock: () => System.DateTimeOffset.UtcNow,
            logger: loggerFactory.CreateLogger<AgentTunnelSupervisor>(),
            trial).RunAsync(ct);
    }

    /// <summary>Un episodio de enlace: armado del fin ordenado -> configuración de runtime ->
    /// identidad -> transporte -> túnel -> espera. Vuelve al supervisor al terminar.</summary>
    private async System.Threading.Tasks.Task<AgentEpisodeOutcome> RunEpisodeAsync(
        System.Threading.CancellationToken ct)
    {
        // The logger is created per episode; it is cheap and keeps the episode self-contained.
        Microsoft.Extensions.Logging.ILogger<AgentWorker> log = loggerFactory.CreateLogger<AgentWorker>();

        // Una señal por episodio: pedir el fin después de que el episodio anterior ya terminó
        // no debe arrastrar al siguiente (ADR-019).
        System.Threading.Tasks.Task episodeAsked = episodeEndSignal.Arm();

        // La topología puede cambiar sin reinstalar (ADR-018 y ADR-020): cada episodio lee
        // la configuración de runtime más reciente y la identidad vigente.
        AgentOptions episodeOptions = AgentRuntimeConfigurationReader.ForEpisode(opts, runtimeConfiguration.Path, log);

        // The identity and the signing key derived from it are disposed when the episode returns,
        // so nothing in this episode may outlive it.
        using var identity = await identityStore.LoadRequiredAsync(ct);
        using var resultSigningKey = AgentMessageSigningKey.FromCertificate(identity);
        AgentSignedCommandProcessor signedCommands = new(
            handler,
            vault,
            runtimeSecurity,
            resultSigningKey,
            loggerFactory.CreateLogger<AgentSignedCommandProcessor>());
        // Null when the offline queue is disabled; AgentConnection receives null in that case.
        AgentOfflineQueueSynchronizer? offlineQueue = episodeOptions.OfflineQueue.Enabled
            ? new AgentOfflineQueueSynchronizer(
                signedCommands,
                new AgentOfflineQueueStore(vault, episodeOptions.OfflineQueue),
                episodeOptions.OfflineQueue,
                loggerFactory.CreateLogger<AgentOfflineQueueSynchronizer>())
            : null;

        // The transport session is opened before the hub so that its proxy and descriptor can be
        // handed to the SignalR client; it is disposed after the connection, in reverse
        // declaration order.
        await using IAgentTransportSession transport =
            await AgentTransportSessionFactory.OpenAsync(episodeOptions, identity, loggerFactory, ct);

        Microsoft.AspNetCore.SignalR.Client.HubConnection hub =
            AgentHubConnectionFactory.Create(episodeOptions.HubUrl, identity, transport.Proxy, true,
                episodeOptions.DevTrustServerCertificate);
        await using AgentConnection agent = new(
            hub,
            episodeOptions.AgentId,
            credentialKeys,
            runtimeSecurity,
            signedCommands,
            transport.Descriptor,
            offlineQueue,
            loggerFactory.CreateLogger<AgentConnection>(),
            vault: vault,
            transportTrial: this.trial);
        await agent.StartAsync(ct);

        // Termina el episodio actual (no el servicio) cuando cae el canal de datos —en
        // cualquier modo— o cuando el control plane publica otro transporte.
        System.Threading.Tasks.Task forever = System.Threading.Tasks.Task.Delay(-1, ct);
        // The infinite delay only completes through cancellation of ct, so service shutdown also
        // ends the wait.
        System.Threading.Tasks.Task first = await System.Threading.Tasks.Task.WhenAny(
            forever, transport.Completion, agent.Completion, agent.TunnelClosed, episodeAsked);
        // A requested end is checked first and returned as a normal outcome, so the supervisor
        // resets the trial window instead of counting a failure.
        if (ReferenceEquals(first, episodeAsked))
        {
            log.LogWarning(
                "El control plane cambió el transporte: se cierra el episodio y se reabre con la configuración nueva.");
            return AgentEpisodeOutcome.ClosedByOrder;
        }

        // A kill-switch close is reported separately; the supervisor only counts it against a
        // trial transport if the episode stayed up long enough.
        if (ReferenceEquals(first, agent.TunnelClosed))
        {
            log.LogWarning("El kill-switch del cliente apagó el túnel: se cierra el transporte y se reintentará.");
            return AgentEpisodeOutcome.ClosedByKillSwitch;
        }

        // Awaiting the finished task rethrows its fault or cancellation, so a crashed transport or
        // connection reaches the supervisor as an exception rather than as Ended.
        await first;
        return AgentEpisodeOutcome.Ended;
    }
}
