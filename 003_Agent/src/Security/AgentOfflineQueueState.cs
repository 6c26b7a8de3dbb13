/*
 * Keeps an agent's offline command queue as one JSON document stored in the secret store under a
 * fixed name, and moves work between that queue, the local command processor and the control-plane
 * hub. AgentOfflineQueueStore loads, checks, changes and rewrites the whole state on each public
 * call, with one semaphore so calls on an instance never interleave a load and a save.
 * AgentOfflineQueueSynchronizer repeatedly checks the clock, runs inbox leases through the command
 * processor, uploads outbox results when connected, then pulls a new batch sized to the free
 * space. Inbox and outbox share one capacity, a lease id may appear only once across both, and the
 * event log keeps the newest 256 entries.
 */
using System.Collections.Generic;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Agent.Security;

/// <summary>
/// Persisted shape of the queue; LoadAsync rejects any Version other than 1, and
/// LastObservedUnixSeconds is the clock high-water mark used for rollback detection.
/// </summary>
internal sealed class AgentOfflineQueueState
{
    public int Version { get; set; } = 1;
    public long LastObservedUnixSeconds { get; set; }
    public List<AgentOfflineInboxItem> Inbox { get; set; } = new();
    public List<AgentOfflineOutboxItem> Outbox { get; set; } = new();
    public List<AgentOfflineQueueEvent> Events { get; set; } = new();
}

/// <summary>
/// A lease accepted from the server and not yet run.
/// </summary>
internal sealed class AgentOfflineInboxItem
{
    public required AgentQueuedCommandLease Lease { get; set; }
    public long ReceivedAtUnixSeconds { get; set; }
}

/// <summary>
/// A signed result waiting to be delivered to the server.
/// </summary>
internal sealed class AgentOfflineOutboxItem
{
    public required AgentQueuedResultSubmission Submission { get; set; }
    public long CompletedAtUnixSeconds { get; set; }
}

/// <summary>
/// One entry of the bounded audit log; LoadAsync requires a positive time and a non-blank code of
/// at most 80 characters.
/// </summary>
internal sealed class AgentOfflineQueueEvent
{
    public long AtUnixSeconds { get; set; }
    public Guid? MessageId { get; set; }
    public required string Code { get; set; }
}

public sealed class AgentOfflineQueueStore
{
    private readonly ISecretStore vault;
    private readonly AgentOfflineQueueClientOptions options;
    private const string StateSecretName = "agent.offline-queue.v1";
    /// <summary>
    /// Every public method takes this gate, and LoadAsync and SaveAsync run only while it is held.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public AgentOfflineQueueStore(ISecretStore vault, AgentOfflineQueueClientOptions options)
    {
        this.vault = vault; this.options = options;
    }

    public async Task<bool> ObserveClockAsync(DateTimeOffset now, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var state = await LoadAsync(ct);
            var epoch = now.ToUnixTimeSeconds();
            // Allows 60 seconds of backward drift and skips the check before the first
            // observation. Example: last 1000, now 930 is below 940 and counts as rollback; now
            // 945 passes.
            if (state.LastObservedUnixSeconds > 0 && epoch < state.LastObservedUnixSeconds - 60)
            {
                AddEvent(state, now, null, "CLOCK_ROLLBACK_DETECTED");
                await SaveAsync(state, ct);
                return false;
            }
            // Stores the new mark only when it is more than 60 seconds ahead, which limits writes.
            // Example: last 1000, now 1050 writes nothing; now 1061 is saved.
            if (epoch > state.LastObservedUnixSeconds + 60)
            {
                state.LastObservedUnixSeconds = epoch;
                await SaveAsync(state, ct);
            }
            return true;
        }
        finally { gate.Release(); }
    }

    public async Task<int> AvailableSlotsAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var state = await LoadAsync(ct);
            return Math.Max(0, options.Capacity - state.Inbox.Count - state.Outbox.Count);
        }
        finally { gate.Release(); }
    }

    public async Task AddInboxAsync(AgentQueuedCommandBatch batch, DateTimeOffset now, CancellationToken ct)
    {
        // The batch is checked before the gate is taken: wrong version or more than 100 commands
        // rejects it whole.
        if (batch.Version != "clm-agent-offline-v1" || batch.Commands.Count > 100)
            throw new AgentMessageProtocolException("AGENT_LOCAL_QUEUE_BATCH_INVALID");
        await gate.WaitAsync(ct);
        try
        {
            var state = await LoadAsync(ct);
            foreach (var lease in batch.Commands)
            {
                // Any invalid lease aborts the call, and because the state is saved only after the
                // loop, no lease from this batch is kept.
                if (lease.LeaseId == Guid.Empty || lease.Command.MessageId == Guid.Empty || lease.QueueExpiresAtUnixSeconds <= 0)
                    throw new AgentMessageProtocolException("AGENT_LOCAL_QUEUE_BATCH_INVALID");
                // At most one match can exist, since LoadAsync rejects states with repeated lease
                // ids.
                var duplicate = state.Inbox.SingleOrDefault(x => x.Lease.LeaseId == lease.LeaseId);
                var result = state.Outbox.SingleOrDefault(x => x.Submission.LeaseId == lease.LeaseId);
                // A redelivered lease with the same message id and signature is skipped; the same
                // lease id carrying different content is a conflict.
                if (duplicate is not null)
                {
                    if (duplicate.Lease.Command.MessageId != lease.Command.MessageId || duplicate.Lease.Command.SignatureBase64 != lease.Command.SignatureBase64)
                        throw new AgentMessageProtocolException("AGENT_LOCAL_QUEUE_LEASE_CONFLICT");
                    continue;
                }
                // A lease whose result is already in the outbox is not queued again, so its
                // command does not run twice.
                if (result is not null) continue;
                // Capacity is checked per lease. If the limit is hit partway through a batch, the
                // throw discards the leases added earlier in this call.
                if (state.Inbox.Count + state.Outbox.Count >= options.Capacity)
                    throw new AgentMessageProtocolException("AGENT_LOCAL_QUEUE_CAPACITY_EXCEEDED");
                state.Inbox.Add(new AgentOfflineInboxItem { Lease = lease, ReceivedAtUnixSeconds = now.ToUnixTimeSeconds() });
                AddEvent(state, now, lease.Command.MessageId, "COMMAND_RECEIVED");
            }
            await SaveAsync(state, ct);
        }
        finally { gate.Release(); }
    }

    public async Task<AgentQueuedCommandLease?> GetNextInboxAsync(DateTimeOffset now, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var state = await LoadAsync(ct);
            // A lease past its queue expiry is dropped unrun: the server refuses its result as stale
            // and delivers the command again under a new lease.
            var expired = state.Inbox.Where(x => x.Lease.QueueExpiresAtUnixSeconds < now.ToUnixTimeSeconds()).ToList();
            foreach (var item in expired)
            {
                state.Inbox.Remove(item);
                AddEvent(state, now, item.Lease.Command.MessageId, "COMMAND_QUEUE_EXPIRED");
            }
            if (expired.Count > 0) await SaveAsync(state, ct);
            // Returns the lowest Sequence without removing it; the lease stays in the inbox until
            // MoveToOutboxAsync, so an interruption while handling it leaves it to run again.
            return state.Inbox.OrderBy(x => x.Lease.Command.Sequence).FirstOrDefault()?.Lease;
        }
        finally { gate.Release(); }
    }

    public async Task MoveToOutboxAsync(Guid leaseId, SignedAgentCommandResult result, DateTimeOffset now, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var state = await LoadAsync(ct);
            var item = state.Inbox.SingleOrDefault(x => x.Lease.LeaseId == leaseId)
                ?? throw new AgentMessageProtocolException("AGENT_LOCAL_QUEUE_ITEM_NOT_FOUND");
            // The result must carry the lease's own message id and sequence before it replaces the
            // lease.
            if (item.Lease.Command.MessageId != result.MessageId || item.Lease.Command.Sequence != result.Sequence)
                throw new AgentMessageProtocolException("AGENT_LOCAL_QUEUE_RESULT_BINDING_INVALID");
            state.Inbox.Remove(item);
            state.Outbox.Add(new AgentOfflineOutboxItem
            {
                Submission = new AgentQueuedResultSubmission("clm-agent-offline-v1", leaseId, result),
                CompletedAtUnixSeconds = now.ToUnixTimeSeconds()
            });
            AddEvent(state, now, result.MessageId, "RESULT_STORED");
            await SaveAsync(state, ct);
        }
        finally { gate.Release(); }
    }

    public async Task<IReadOnlyList<AgentQueuedResultSubmission>> GetOutboxAsync(CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var state = await LoadAsync(ct);
            // Results are returned in the order they were completed.
            return state.Outbox.OrderBy(x => x.CompletedAtUnixSeconds).Select(x => x.Submission).ToArray();
        }
        finally { gate.Release(); }
    }

    public async Task AcknowledgeOutboxAsync(Guid leaseId, string eventCode, DateTimeOffset now, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var state = await LoadAsync(ct);
            var item = state.Outbox.SingleOrDefault(x => x.Submission.LeaseId == leaseId);
            // An unknown lease id is a no-op, so acknowledging twice does nothing more.
            if (item is null) return;
            state.Outbox.Remove(item);
            AddEvent(state, now, item.Submission.Result.MessageId, eventCode);
            await SaveAsync(state, ct);
        }
        finally { gate.Release(); }
    }

    public async Task RecordEventAsync(string code, Guid? messageId, DateTimeOffset now, CancellationToken ct)
    {
        // Applies the same limits LoadAsync enforces on events, so a recorded code cannot make the
        // saved state fail validation on the next load.
        if (string.IsNullOrWhiteSpace(code) || code.Length > 80 || code.Any(c => c is '\n' or '\r'))
            throw new ArgumentException("Local queue event code is invalid.", nameof(code));
        await gate.WaitAsync(ct);
        try
        {
            var state = await LoadAsync(ct);
            AddEvent(state, now, messageId, code);
            await SaveAsync(state, ct);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// A missing secret gives a fresh empty state; other vault failures propagate to the caller.
    /// </summary>
    private async Task<AgentOfflineQueueState> LoadAsync(CancellationToken ct)
    {
        string json;
        try
        {
            json = await vault.ResolveAsync(StateSecretName, ct);
        }
        catch (KeyNotFoundException) { return new AgentOfflineQueueState(); }
        // Refuses to parse more than 32 Mi characters.
        if (json.Length > 32 * 1024 * 1024)
            throw new AgentMessageProtocolException("AGENT_LOCAL_QUEUE_CORRUPT");
        try
        {
            var state = JsonSerializer.Deserialize(json, AgentOfflineQueueJsonContext.Default.AgentOfflineQueueState);
            // Any violation rejects the whole state. The last clause catches a lease id repeated
            // within or across the lists; for example, one id in both inbox and outbox gives 1
            // distinct id against a total of 2.
            if (state is null || state.Version != 1 || state.LastObservedUnixSeconds < 0 ||
                state.Inbox is null || state.Outbox is null || state.Events is null ||
                state.Inbox.Count + state.Outbox.Count > options.Capacity || state.Events.Count > 256 ||
                state.Inbox.Any(x => x is null || x.Lease is null || x.Lease.LeaseId == Guid.Empty || x.Lease.Command is null || x.ReceivedAtUnixSeconds <= 0) ||
                state.Outbox.Any(x => x is null || x.Submission is null || x.Submission.LeaseId == Guid.Empty || x.Submission.Result is null || x.CompletedAtUnixSeconds <= 0) ||
                state.Events.Any(x => x is null || x.AtUnixSeconds <= 0 || string.IsNullOrWhiteSpace(x.Code) || x.Code.Length > 80) ||
                state.Inbox.Select(x => x.Lease.LeaseId).Concat(state.Outbox.Select(x => x.Submission.LeaseId)).Distinct().Count() != state.Inbox.Count + state.Outbox.Count)
                throw new AgentMessageProtocolException("AGENT_LOCAL_QUEUE_CORRUPT");
            return state;
        }
        catch (JsonException) { throw new AgentMessageProtocolException("AGENT_LOCAL_QUEUE_CORRUPT"); }
    }

    private async Task SaveAsync(AgentOfflineQueueState state, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(state, AgentOfflineQueueJsonContext.Default.AgentOfflineQueueState);
        // An oversized state is not written, so the stored copy stays as it was before this call.
        if (json.Length > 32 * 1024 * 1024) throw new AgentMessageProtocolException("AGENT_LOCAL_QUEUE_CAPACITY_EXCEEDED");
        await vault.PutNamedAsync(StateSecretName, json, ct);
    }

    private static void AddEvent(AgentOfflineQueueState state, DateTimeOffset now, Guid? messageId, string code)
    {
        state.Events.Add(new AgentOfflineQueueEvent { AtUnixSeconds = now.ToUnixTimeSeconds(), MessageId = messageId, Code = code });
        // Drops the oldest entries from the front; at 257 events, one is removed.
        if (state.Events.Count > 256) state.Events.RemoveRange(0, state.Events.Count - 256);
    }
}

public sealed class AgentOfflineQueueSynchronizer
{
    private readonly AgentSignedCommandProcessor commands;
    private readonly AgentOfflineQueueStore store;
    private readonly AgentOfflineQueueClientOptions options;
    private readonly ILogger<AgentOfflineQueueSynchronizer>? logger;

    public AgentOfflineQueueSynchronizer(AgentSignedCommandProcessor commands, AgentOfflineQueueStore store, AgentOfflineQueueClientOptions options, ILogger<AgentOfflineQueueSynchronizer>? logger = null)
    {
        this.commands = commands; this.store = store; this.options = options; this.logger = logger;
    }

    /// <summary>
    /// Each failed pass is logged by exception type only, recorded as SYNC_RETRY, and retried after
    /// PollSeconds; cancelling the token ends the loop.
    /// </summary>
    public async Task RunAsync(HubConnection connection, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await SynchronizeOnceAsync(connection, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                logger?.LogWarning("Offline queue synchronization will retry after exception type {ExceptionType}; payloads are redacted.", ex.GetType().FullName);
                // Uses CancellationToken.None so the retry record is not cancelled along with the
                // pass; if storing it fails, the error is logged and the loop goes on.
                try { await store.RecordEventAsync("SYNC_RETRY", null, DateTimeOffset.UtcNow, CancellationToken.None); }
                catch (Exception eventEx) { logger?.LogError("Offline queue could not persist retry event; exception type {ExceptionType}.", eventEx.GetType().FullName); }
            }
            await Task.Delay(TimeSpan.FromSeconds(options.PollSeconds), ct);
        }
    }

    public async Task SynchronizeOnceAsync(HubConnection connection, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // A detected rollback blocks running commands and pulling new ones, but results already
        // stored are still uploaded.
        var clockSafe = await store.ObserveClockAsync(now, ct);
        if (clockSafe)
        while (await store.GetNextInboxAsync(DateTimeOffset.UtcNow, ct) is { } lease)
        {
            var result = await commands.HandleAsync(lease.Command, ct);
            await store.MoveToOutboxAsync(lease.LeaseId, result, DateTimeOffset.UtcNow, ct);
        }

        // While disconnected, the pass ends after local processing.
        if (connection.State != HubConnectionState.Connected) return;
        foreach (var submission in await store.GetOutboxAsync(ct))
        {
            var receipt = await connection.InvokeAsync<AgentQueuedResultReceipt>("SubmitQueuedCommandResult", submission, ct);
            // A stale-lease reply drops the result because the server will redeliver the command.
            // Any other rejection throws, leaving the rest of the outbox for a later pass.
            if (receipt.Accepted) await store.AcknowledgeOutboxAsync(submission.LeaseId, "RESULT_ACKNOWLEDGED", DateTimeOffset.UtcNow, ct);
            else if (receipt.ErrorCode == "AGENT_QUEUE_LEASE_STALE")
                await store.AcknowledgeOutboxAsync(submission.LeaseId, "RESULT_LEASE_STALE_REDELIVERY_REQUIRED", DateTimeOffset.UtcNow, ct);
            else throw new AgentMessageProtocolException(receipt.ErrorCode ?? "AGENT_QUEUE_RESULT_REJECTED");
        }
        if (!clockSafe) return;
        var slots = await store.AvailableSlotsAsync(ct);
        if (slots == 0) return;
        // Asks for no more than the free space. Example: BatchSize 20 with 5 slots free requests
        // 5.
        var batch = await connection.InvokeAsync<AgentQueuedCommandBatch>("PullQueuedCommands", Math.Min(options.BatchSize, slots), ct);
        if (batch.Commands.Count > 0) await store.AddInboxAsync(batch, DateTimeOffset.UtcNow, ct);
    }
}
