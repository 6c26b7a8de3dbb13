/*
 * Connects the agent to the control-plane hub over SignalR and keeps it registered. StartAsync
 * first attaches the handlers for signed commands, tunnel shutdown and reconnection, then starts
 * the connection and registers. After that it launches a periodic re-registration loop and, when
 * configured, the offline queue sync. All background work shares one cancellation source, so
 * DisposeAsync can cancel it, await each task and only then dispose the connection. A tunnel
 * shutdown purges session keys once and completes TunnelClosed, and a committed transport trial
 * triggers one extra registration.
 */
using System.Security.Cryptography;
using Agent.Security;
using Agent.Transport;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent;

/// <summary>
/// Orquesta la conexión del agente con el hub: registra al agente, atiende los comandos
/// firmados y el apagado del túnel, y sincroniza la cola offline.
/// </summary>
public sealed partial class AgentConnection : IAsyncDisposable
{
    private readonly HubConnection connection;
    private readonly string agentId;
    private readonly AgentCredentialKeyStore? keyStore;
    private readonly AgentRuntimeSecurityContext? runtime;
    private readonly AgentSignedCommandProcessor signedCommands;
    private readonly AgentOfflineQueueSynchronizer? offlineQueue;
    private readonly AgentTransportDescriptor transportDescriptor;
    private readonly AgentHostProfileDescriptor hostProfile;
    private readonly ITransportTrial? transportTrial;
    private readonly AgentCredentialKeyDescriptor registrationOnlyDescriptor;
    private readonly Microsoft.Extensions.Logging.ILogger? logger;
    private readonly TimeSpan reprobeInterval;
    private readonly SemaphoreSlim registerGate = new(1, 1);
    private readonly CancellationTokenSource synchronizationCancellation = new();
    private readonly TaskCompletionSource tunnelClosed =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private Task? synchronizationTask;
    private Task? keepRegisteredTask;
    private Task? announcementTask;
    private int sessionOpen;

    public AgentConnection(HubConnection connection,
        string agentId,
        AgentCredentialKeyStore keyStore,
        AgentRuntimeSecurityContext runtime,
        AgentSignedCommandProcessor signedCommands,
        AgentTransportDescriptor transportDescriptor,
        AgentOfflineQueueSynchronizer? offlineQueue = null,
        Microsoft.Extensions.Logging.ILogger? logger = null,
        TimeSpan? reprobeInterval = null,
        AgentHostProfileDescriptor? hostProfile = null,
        ISecretStore? vault = null,
        ITransportTrial? transportTrial = null)
    {
        // Both arguments would set the trial-pending field: the built profile carries it already,
        // and Describe fills it from transportTrial?.IsPending.
        if (hostProfile is not null && transportTrial is not null)
        {
            throw new ArgumentException(
                "Un perfil de host ya armado y un transporte a prueba deciden los dos el mismo campo. Pasá uno: el perfil si querés fijarlo entero, o el trial para que lo declare el agente.",
                nameof(transportTrial));
        }

        // Without a supplied profile the host is described here, and a null trial yields a null
        // pending flag.
        this.hostProfile = hostProfile ?? AgentHostProfile.Describe(vault, transportTrial?.IsPending);
        this.transportTrial = transportTrial;
        this.connection = connection;
        this.agentId = agentId;
        this.keyStore = keyStore;
        this.runtime = runtime;
        this.signedCommands = signedCommands;
        this.offlineQueue = offlineQueue;
        this.transportDescriptor = transportDescriptor;
        this.logger = logger;
        this.reprobeInterval = reprobeInterval ?? TimeSpan.FromSeconds(15);
        // One throwaway key descriptor is generated per instance, at construction time.
        this.registrationOnlyDescriptor = CreateRegistrationOnlyDescriptor();
    }

    public async Task StartAsync(CancellationToken ct)
    {
        // Handlers are attached before connection.StartAsync so that hub messages arriving right
        // after start find them. Signed commands get CancellationToken.None, so this class never
        // cancels a running command.
        connection.On<SignedAgentCommandEnvelope, SignedAgentCommandResult>(
            "ExecuteSignedCommand",
            cmd => signedCommands.HandleAsync(cmd, CancellationToken.None));
        connection.On(
            "TunnelShutdown",
            () => OnTunnelClosedAsync(synchronizationCancellation.Token));
        // Every successful reconnect registers again, without cancellation.
        connection.Reconnected += _ => RegisterAsync(CancellationToken.None);

        await connection.StartAsync(ct);
        if (transportTrial is not null)
        {
            transportTrial.Committed += OnTransportTrialCommitted;
        }
        await RegisterAsync(ct);
        // The loop task is stored rather than awaited; DisposeAsync awaits it, so its exceptions
        // surface there.
        keepRegisteredTask = KeepRegisteredAsync(synchronizationCancellation.Token);

        if (offlineQueue is not null)
        {
            synchronizationTask = offlineQueue.RunAsync(connection, synchronizationCancellation.Token);
        }
    }

    /// <summary>
    /// Without an offline queue this becomes an infinite delay that ends, as cancelled, only when
    /// DisposeAsync cancels the shared source.
    /// </summary>
    public Task Completion => synchronizationTask ?? Task.Delay(Timeout.Infinite, synchronizationCancellation.Token);

    /// <summary>
    /// Cae cuando el control plane cortó el túnel por orden del operador (TunnelShutdown).
    /// </summary>
    public Task TunnelClosed => tunnelClosed.Task;

    private async Task KeepRegisteredAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(reprobeInterval, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            // While disconnected the cycle is skipped, so with the default 15 s interval
            // registration is next attempted at most 15 s after the connection returns.
            if (connection.State != HubConnectionState.Connected)
            {
                continue;
            }

            // Re-registration happens only when a runtime context exists and is not bound.
            // Failures are logged and retried on the next cycle, but cancellation ends the loop.
            var needsRegistration = runtime is not null && !runtime.IsBound;
            if (needsRegistration)
            {
                try
                {
                    await RegisterAsync(ct); // mismo camino que tras una reconexión
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    logger?.LogDebug(ex, "Reintento de registro del Satellite falló; se reintenta en el próximo ciclo.");
                }
            }
        }
    }

    private void OnTransportTrialCommitted()
    {
        // Committed may fire on another thread, so the task is published with Volatile.Write and
        // read back with Volatile.Read in DisposeAsync. A later commit replaces the stored task.
        Volatile.Write(ref announcementTask, AnnounceTransportTrialAsync());
    }

    private async Task AnnounceTransportTrialAsync()
    {
        try
        {
            await RegisterAsync(synchronizationCancellation.Token);
            logger?.LogInformation("El transporte a prueba quedó confirmado: se re-registra por la conexión viva para que el control plane pueda retirar el relay.");
        }
        catch (OperationCanceledException) when (synchronizationCancellation.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // A failed announcement is not retried here; only the next regular registration
            // carries the state.
            logger?.LogWarning(ex, "No se pudo anunciar la confirmación del transporte a prueba; el control plane se enterará en la registración siguiente.");
        }
    }

    // Descriptor efímero para el anuncio sin store: la llave privada se descarta al
    // instante y solo viaja la pública, válida por una hora.
    private static AgentCredentialKeyDescriptor CreateRegistrationOnlyDescriptor()
    {
        // The using disposes the private key on return, so only the SubjectPublicKeyInfo bytes
        // leave this method.
        using var registrationKey = RSA.Create(2048);
        byte[] publicKey = registrationKey.ExportSubjectPublicKeyInfo();
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // The key id is the lowercase hex SHA-256 of the public key. Validity runs from one minute
        // before creation to one hour after it, so a key created at 10:00 is valid from 09:59 to
        // 11:00.
        return new AgentCredentialKeyDescriptor(
            "1",
            Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant(),
            "RSA-OAEP-256+A256GCM",
            Convert.ToBase64String(publicKey),
            now.AddMinutes(-1),
            now.AddHours(1));
    }

    private async Task OnTunnelClosedAsync(CancellationToken ct)
    {
        // Only the call that finds sessionOpen nonzero proceeds, so repeated TunnelShutdown
        // messages purge keys at most once.
        if (Interlocked.Exchange(ref sessionOpen, 0) == 0)
        {
            return;
        }

        try
        {
            if (keyStore is not null) await keyStore.PurgeAsync(ct);
            runtime?.Clear();
            logger?.LogWarning("El túnel del Satellite fue apagado por el kill-switch del cliente: se destruyeron las llaves RSA dinámicas de sesión y quedó incomunicado hasta reencenderlo.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger?.LogError(ex, "Fallo al destruir las llaves de sesión tras el apagado del túnel.");
        }
        finally
        {
            // TunnelClosed completes even when purging fails, and TrySetResult tolerates being
            // called again.
            tunnelClosed.TrySetResult();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (transportTrial is not null)
        {
            // Unsubscribing before the cancel stops new announcements from starting after shutdown
            // begins.
            transportTrial.Committed -= OnTransportTrialCommitted;
        }
        synchronizationCancellation.Cancel();
        // Cancellation caused by dispose is swallowed. Any other exception propagates and skips
        // the remaining disposal steps.
        foreach (var task in new[] { synchronizationTask, keepRegisteredTask, Volatile.Read(ref announcementTask) })
        {
            if (task is null) continue;
            try { await task; }
            catch (OperationCanceledException) when (synchronizationCancellation.IsCancellationRequested) { }
        }
        // The connection, gate and token source are disposed only after the tasks that use them
        // have finished.
        await connection.DisposeAsync();
        registerGate.Dispose();
        synchronizationCancellation.Dispose();
    }
}
