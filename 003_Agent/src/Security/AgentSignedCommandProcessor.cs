using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;
using Microsoft.Extensions.Logging;

namespace Agent.Security;

/// <summary>
/// Puerta de los comandos firmados, en vivo y de la cola offline: verifica la firma del control
/// plane, el destinatario y la vigencia, descarta repeticiones con el ledger del vault, ejecuta el
/// comando y firma el resultado con la identidad del agente. Un rechazo vuelve como resultado
/// firmado con su código, así un sobre malo no queda trabado en la cola.
/// </summary>
public sealed class AgentSignedCommandProcessor
{
    private const string LedgerSecretName = "agent.command-ledger.v1";
    private const int MaximumLedgerEntries = 4096;
    private const long ClockSkewSeconds = 300;
    // Static like the other vault locks: one ledger per vault, whatever the episode.
    private static readonly SemaphoreSlim LedgerLock = new(1, 1);

    private readonly IAgentCommandHandler handler;
    private readonly ISecretStore vault;
    private readonly AgentRuntimeSecurityContext runtime;
    private readonly AgentMessageSigningKey signingKey;
    private readonly ILogger<AgentSignedCommandProcessor>? logger;

    public AgentSignedCommandProcessor(IAgentCommandHandler handler, ISecretStore vault, AgentRuntimeSecurityContext runtime,
        AgentMessageSigningKey signingKey, ILogger<AgentSignedCommandProcessor>? logger = null)
    {
        this.handler = handler; this.vault = vault; this.runtime = runtime; this.signingKey = signingKey; this.logger = logger;
    }

    public async Task<SignedAgentCommandResult> HandleAsync(SignedAgentCommandEnvelope envelope, CancellationToken ct)
    {
        // Without a bound receipt there is no key to verify against. That is transient, so it
        // throws and a queued lease stays in the inbox.
        var receipt = runtime.GetRequired();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        AgentCommand command;
        try { command = Validate(envelope, receipt, now); }
        catch (AgentMessageProtocolException ex) { return Reject(envelope, receipt, ex.Code, now); }

        var entry = new AgentCommandLedgerEntry
        {
            MessageId = envelope.MessageId,
            IdempotencyKeyHash = Sha256(envelope.IdempotencyKey),
            PayloadSha256 = Sha256(envelope.PayloadBase64),
            NonceSha256 = Sha256(envelope.NonceBase64),
            Sequence = envelope.Sequence,
            ExpiresAtUnixSeconds = envelope.ExpiresAtUnixSeconds,
        };
        await LedgerLock.WaitAsync(ct);
        try
        {
            var ledger = await LoadAsync(ct);
            // Expired entries can go: the expiry check already refuses their envelopes.
            ledger.Entries.RemoveAll(e => e.ExpiresAtUnixSeconds <= now);
            var known = ledger.Entries.Find(e => e.MessageId == envelope.MessageId);
            if (known is not null)
            {
                if (known.IdempotencyKeyHash != entry.IdempotencyKeyHash || known.PayloadSha256 != entry.PayloadSha256
                    || known.NonceSha256 != entry.NonceSha256 || known.Sequence != entry.Sequence)
                    return Reject(envelope, receipt, "AGENT_COMMAND_REPLAYED", now);
                // The same message again: a completed one gets its stored result, an interrupted
                // one runs again.
                if (known.Completed) return SignStored(envelope, receipt, known);
                entry = known;
            }
            else
            {
                // A new message must move the sequence forward; entries dropped from the ledger
                // stay covered by HighestSequence.
                if (envelope.Sequence <= ledger.HighestSequence) return Reject(envelope, receipt, "AGENT_COMMAND_REPLAYED", now);
                var sameKey = ledger.Entries.Find(e => e.Completed && e.IdempotencyKeyHash == entry.IdempotencyKeyHash);
                if (sameKey is not null && sameKey.PayloadSha256 != entry.PayloadSha256)
                    return Reject(envelope, receipt, "AGENT_COMMAND_IDEMPOTENCY_CONFLICT", now);
                ledger.HighestSequence = envelope.Sequence;
                ledger.Entries.Add(entry);
                if (ledger.Entries.Count > MaximumLedgerEntries)
                    ledger.Entries = ledger.Entries.OrderByDescending(e => e.Sequence).Take(MaximumLedgerEntries).ToList();
                if (sameKey is not null)
                {
                    // The same operation under a new message: it does not run twice.
                    Complete(entry, sameKey.CompletedAtUnixSeconds ?? now, sameKey.ResultPayloadBase64!);
                    await SaveAsync(ledger, ct);
                    return SignStored(envelope, receipt, entry);
                }
                // Recorded before running, so a crash mid-run leaves an entry that a redelivery
                // of the same message runs again.
                await SaveAsync(ledger, ct);
            }

            var result = await RunAsync(command, ct);
            Complete(entry, DateTimeOffset.UtcNow.ToUnixTimeSeconds(), SignedAgentCommandResult.EncodePayload(result));
            await SaveAsync(ledger, ct);
            return SignStored(envelope, receipt, entry);
        }
        finally { LedgerLock.Release(); }
    }

    private static AgentCommand Validate(SignedAgentCommandEnvelope e, AgentRegistrationReceipt receipt, long now)
    {
        if (e.Version != SignedAgentCommandEnvelope.CurrentVersion)
            throw new AgentMessageProtocolException("AGENT_COMMAND_PROTOCOL_UNSUPPORTED");
        if (!e.VerifySignature(receipt.CommandSigningPublicKeySpkiBase64))
            throw new AgentMessageProtocolException("AGENT_COMMAND_SIGNATURE_INVALID");
        if (e.TenantPublicId != receipt.TenantPublicId || e.AgentPublicId != receipt.AgentPublicId)
            throw new AgentMessageProtocolException("AGENT_COMMAND_IDENTITY_MISMATCH");
        // Five minutes of skew are tolerated on the issue time, none on the expiry.
        if (e.ExpiresAtUnixSeconds <= now || e.IssuedAtUnixSeconds > now + ClockSkewSeconds
            || e.ExpiresAtUnixSeconds <= e.IssuedAtUnixSeconds)
            throw new AgentMessageProtocolException("AGENT_COMMAND_EXPIRED");
        return e.ReadCommand();
    }

    private async Task<AgentCommandResult> RunAsync(AgentCommand command, CancellationToken ct)
    {
        try { return await handler.HandleAsync(command, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Only the type is reported, so no secret in an exception message leaves the host.
            logger?.LogError("El comando {Command} falló con {ExceptionType}.", command.GetType().Name, ex.GetType().FullName);
            return AgentCommandResult.Fail("AGENT_COMMAND_HANDLER_FAILED",
                new AgentStepResult(command.GetType().Name, false, $"failure={ex.GetType().Name}"));
        }
    }

    private SignedAgentCommandResult Reject(SignedAgentCommandEnvelope e, AgentRegistrationReceipt receipt, string code, long now)
    {
        logger?.LogWarning("Comando firmado {MessageId} rechazado: {Code}.", e.MessageId, code);
        return SignedAgentCommandResult.Sign(signingKey, receipt.TenantPublicId, receipt.AgentPublicId, e.MessageId, e.Sequence,
            now, SignedAgentCommandResult.EncodePayload(AgentCommandResult.Fail(code)));
    }

    private SignedAgentCommandResult SignStored(SignedAgentCommandEnvelope e, AgentRegistrationReceipt receipt, AgentCommandLedgerEntry entry) =>
        SignedAgentCommandResult.Sign(signingKey, receipt.TenantPublicId, receipt.AgentPublicId, e.MessageId, e.Sequence,
            entry.CompletedAtUnixSeconds!.Value, entry.ResultPayloadBase64!);

    private static void Complete(AgentCommandLedgerEntry entry, long completedAt, string resultPayloadBase64)
    {
        entry.Completed = true;
        entry.CompletedAtUnixSeconds = completedAt;
        entry.ResultPayloadBase64 = resultPayloadBase64;
    }

    private static string Sha256(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    private async Task<AgentCommandLedgerState> LoadAsync(CancellationToken ct)
    {
        string json;
        try { json = await vault.ResolveAsync(LedgerSecretName, ct); }
        catch (KeyNotFoundException) { return new AgentCommandLedgerState(); }
        try
        {
            // A broken ledger is refused rather than reset, since a reset would reopen replays.
            var state = JsonSerializer.Deserialize<AgentCommandLedgerState>(json);
            if (state is null || state.Version != 1 || state.Entries is null || state.Entries.Any(e => e is null))
                throw new AgentMessageProtocolException("AGENT_COMMAND_LEDGER_CORRUPT");
            return state;
        }
        catch (JsonException) { throw new AgentMessageProtocolException("AGENT_COMMAND_LEDGER_CORRUPT"); }
    }

    private Task SaveAsync(AgentCommandLedgerState state, CancellationToken ct) =>
        vault.PutNamedAsync(LedgerSecretName, JsonSerializer.Serialize(state), ct);
}
