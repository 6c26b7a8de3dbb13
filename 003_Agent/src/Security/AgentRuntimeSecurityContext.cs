/*
 * Holds the receipt from agent registration so other code can read the bound identity, with every
 * read and write of that one field taken under a lock.
 */
using ControlPlane.Core.Security;

namespace Agent.Security;

/// <summary>
/// Thread-safe process context holding the agent's registration receipt.
/// </summary>
public sealed class AgentRuntimeSecurityContext
{
    private readonly object gate = new();
    private AgentRegistrationReceipt? receipt;

    public void Update(AgentRegistrationReceipt value)
    {
        // Rejects an empty agent or tenant id before storing, so GetRequired never returns such a
        // receipt.
        if (value.AgentPublicId == Guid.Empty || value.TenantPublicId == Guid.Empty)
            throw new InvalidOperationException("The control plane returned an incomplete agent identity.");
        lock (gate) receipt = value;
    }

    public AgentRegistrationReceipt GetRequired()
    {
        // Throws until Update has succeeded, and again after Clear.
        lock (gate) return receipt ?? throw new CredentialEnvelopeException("AGENT_IDENTITY_NOT_BOUND");
    }

    public bool IsBound { get { lock (gate) return receipt is not null; } }

    public void Clear() { lock (gate) receipt = null; }
}
