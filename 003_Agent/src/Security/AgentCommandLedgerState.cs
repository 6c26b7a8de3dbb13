/*
 * Plain serializable state for a command ledger: a format version, a highest sequence number, and
 * entries keyed by message id that keep hashes of the idempotency key, payload and nonce, an
 * expiry, and completion details with an optional base64 result.
 */
namespace Agent.Security;

internal sealed class AgentCommandLedgerState
{
    public int Version { get; set; } = 1;
    public long HighestSequence { get; set; }
    public List<AgentCommandLedgerEntry> Entries { get; set; } = new();
}

internal sealed class AgentCommandLedgerEntry
{
    public Guid MessageId { get; set; }
    public string IdempotencyKeyHash { get; set; } = string.Empty;
    public string PayloadSha256 { get; set; } = string.Empty;
    public string NonceSha256 { get; set; } = string.Empty;
    public long Sequence { get; set; }
    public long ExpiresAtUnixSeconds { get; set; }
    public bool Completed { get; set; }
    public long? CompletedAtUnixSeconds { get; set; }
    public string? ResultPayloadBase64 { get; set; }
}
