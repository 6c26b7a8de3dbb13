// Stand-in for the control-plane gateway, not the real one: the hub the agent calls, the enrolled
// agents (kept in agents.json so a restart keeps them), their registrations, the per-agent command
// sequence and the offline queue. Everything on the wire is ControlPlane.Core's own types and code.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Security;
using Microsoft.AspNetCore.SignalR;

namespace ControlPlane.Gateway;

public sealed record GatewayOptions(string StateDirectory, string? Token, AgentRelayTarget? Relay, string Packages);

public sealed class EnrolledAgent
{
    public Guid AgentId { get; set; }
    public string Name { get; set; } = "";
    public string Thumbprint { get; set; } = "";
    public string CertificateBase64 { get; set; } = "";
    public long LastSequence { get; set; }
    public DateTimeOffset EnrolledAt { get; set; }
    public DateTimeOffset? RegisteredAt { get; set; }
    public AgentCredentialKeyDescriptor? CredentialKey { get; set; }
    public AgentHostProfileDescriptor? HostProfile { get; set; }
    public AgentTransportDescriptor? Transport { get; set; }
}

public sealed class GatewayState
{
    public Guid TenantPublicId { get; set; } = Guid.NewGuid();
    public List<string> UsedTokenHashes { get; set; } = [];
    public List<EnrolledAgent> Agents { get; set; } = [];
}

public sealed class QueuedCommand(Guid agentId, SignedAgentCommandEnvelope command)
{
    public Guid AgentId { get; } = agentId;
    public SignedAgentCommandEnvelope Command { get; } = command;
    public Guid LeaseId { get; set; } = Guid.NewGuid();
    public long LeaseExpiresAtUnixSeconds { get; set; }
    public AgentCommandResult? Result { get; set; }
}

public sealed class Gateway
{
    public static readonly TimeSpan LiveLifetime = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan QueuedLifetime = TimeSpan.FromHours(1);
    private const long LeaseSeconds = 600;
    private readonly object gate = new();
    private readonly GatewayOptions options;
    private readonly ILogger<Gateway> log;
    private readonly string statePath;
    private readonly GatewayState state;
    private readonly ConcurrentDictionary<Guid, string> bound = new();
    private readonly List<QueuedCommand> queue = [];

    public Gateway(GatewayOptions options, ILogger<Gateway> log)
    {
        this.options = options;
        this.log = log;
        statePath = Path.Combine(options.StateDirectory, "agents.json");
        state = File.Exists(statePath) ? JsonSerializer.Deserialize<GatewayState>(File.ReadAllText(statePath))! : new();
        Save();
    }

    /// <summary>Signs the commands; its public half goes out in every registration receipt.</summary>
    public AgentMessageSigningKey SigningKey { get; } = AgentMessageSigningKey.Create();

    public Guid TenantPublicId => state.TenantPublicId;

    /// <summary>A copy, so the caller can serialize it while the hub goes on.</summary>
    public List<EnrolledAgent> Agents
    {
        get { lock (gate) return JsonSerializer.Deserialize<List<EnrolledAgent>>(JsonSerializer.Serialize(state.Agents))!; }
    }

    public AgentEnrollmentReceipt Enroll(string token, string agentName, X509Certificate2 certificate)
    {
        lock (gate)
        {
            var tokenHash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(token ?? "")));
            if (options.Token is null || token != options.Token || state.UsedTokenHashes.Contains(tokenHash))
                throw new HubException("ENROLLMENT_TOKEN_INVALID");
            if (!AgentIdentityCertificatePolicy.IsUsable(certificate, DateTimeOffset.UtcNow))
                throw new HubException("AGENT_CERTIFICATE_INVALID");
            var thumbprint = Thumbprint(certificate);
            state.UsedTokenHashes.Add(tokenHash);
            state.Agents.RemoveAll(a => a.Thumbprint == thumbprint);
            var agent = new EnrolledAgent
            {
                AgentId = Guid.NewGuid(), Name = agentName, Thumbprint = thumbprint,
                CertificateBase64 = Convert.ToBase64String(certificate.RawData), EnrolledAt = DateTimeOffset.UtcNow,
            };
            state.Agents.Add(agent);
            Save();
            log.LogInformation("Enrolled agent {AgentId} '{Name}', certificate SHA-256 {Thumbprint}, relay {Relay}.",
                agent.AgentId, agentName, thumbprint, options.Relay?.RelayUrl ?? "none");
            return new AgentEnrollmentReceipt(agent.AgentId, options.Relay!);
        }
    }

    public Guid Health(X509Certificate2 certificate, AgentTransportDescriptor transport)
    {
        var agent = Enrolled(certificate);
        log.LogInformation("Health check of agent {AgentId} over {Mode}.", agent.AgentId, transport.Mode);
        return agent.AgentId;
    }

    public AgentRegistrationReceipt Register(string connectionId, X509Certificate2 certificate, string agentId,
        AgentCredentialKeyDescriptor credentialKey, AgentHostProfileDescriptor hostProfile, AgentTransportDescriptor transport)
    {
        lock (gate)
        {
            var agent = Enrolled(certificate);
            if (!Guid.TryParse(agentId, out var claimed) || claimed != agent.AgentId)
                throw new HubException("AGENT_IDENTITY_MISMATCH");
            agent.CredentialKey = credentialKey;
            agent.HostProfile = AgentHostProfilePolicy.Normalise(hostProfile);
            agent.Transport = transport;
            agent.RegisteredAt = DateTimeOffset.UtcNow;
            bound[agent.AgentId] = connectionId;
            Save();
            var anchor = agent.HostProfile.VaultAnchor;
            log.LogInformation(
                "Registered agent {AgentId} over {Mode}: OS '{Os}', vault {Level} (capable {Capable}), vault anchor " +
                "generation {Generation} audit {AuditSequence} head {AuditHead}, credential key {KeyId} valid until {KeyExpiry:u}, trial pending {Trial}.",
                agent.AgentId, transport.Mode, agent.HostProfile.OperatingSystem, agent.HostProfile.VaultProtectionLevel,
                agent.HostProfile.VaultProtectionCapable, anchor?.Generation, anchor?.AuditSequence, anchor?.AuditHead,
                credentialKey.KeyId, credentialKey.ExpiresAtUtc, agent.HostProfile.TransportTrialPending);
            return new AgentRegistrationReceipt(state.TenantPublicId, agent.AgentId, SigningKey.PublicKeySpkiBase64);
        }
    }

    public void Unbind(string connectionId)
    {
        foreach (var (agentId, connection) in bound)
            if (connection == connectionId) bound.TryRemove(new(agentId, connection));
    }

    public string? ConnectionOf(Guid agentId) => bound.GetValueOrDefault(agentId);

    public EnrolledAgent Agent(Guid agentId)
    {
        lock (gate) return state.Agents.Find(a => a.AgentId == agentId) ?? throw new KeyNotFoundException("AGENT_NOT_ENROLLED");
    }

    /// <summary>One rising sequence per agent, for live and queued commands together.</summary>
    public SignedAgentCommandEnvelope Sign(Guid agentId, AgentCommand command, TimeSpan lifetime, string? idempotencyKey)
    {
        lock (gate)
        {
            var agent = Agent(agentId);
            agent.LastSequence++;
            Save();
            return SignedAgentCommandEnvelope.Sign(SigningKey, state.TenantPublicId, agentId, Guid.NewGuid(), agent.LastSequence,
                idempotencyKey ?? Guid.NewGuid().ToString("N"), command, DateTimeOffset.UtcNow, lifetime);
        }
    }

    /// <summary>The result must be signed by the agent's enrolled certificate and bound to the command.</summary>
    public bool Verify(SignedAgentCommandEnvelope command, SignedAgentCommandResult result)
    {
        using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(Agent(command.AgentPublicId).CertificateBase64));
        return result.VerifySignature(certificate) && result.AgentPublicId == command.AgentPublicId
            && result.TenantPublicId == command.TenantPublicId && result.MessageId == command.MessageId && result.Sequence == command.Sequence;
    }

    public QueuedCommand Enqueue(Guid agentId, AgentCommand command, string? idempotencyKey)
    {
        var queued = new QueuedCommand(agentId, Sign(agentId, command, QueuedLifetime, idempotencyKey));
        lock (gate) queue.Add(queued);
        return queued;
    }

    public IReadOnlyList<QueuedCommand> Queue(Guid agentId)
    {
        lock (gate) return queue.Where(q => q.AgentId == agentId).ToArray();
    }

    /// <summary>Open commands whose lease is not held; a lease that ran out is reissued under a new id.</summary>
    public AgentQueuedCommandBatch Pull(string connectionId, int max)
    {
        var agentId = BoundAgent(connectionId);
        lock (gate)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var due = queue.Where(q => q.AgentId == agentId && q.Result is null && q.LeaseExpiresAtUnixSeconds < now
                    && q.Command.ExpiresAtUnixSeconds > now)
                .OrderBy(q => q.Command.Sequence).Take(Math.Clamp(max, 0, 100)).ToList();
            foreach (var q in due)
            {
                if (q.LeaseExpiresAtUnixSeconds != 0) q.LeaseId = Guid.NewGuid();
                q.LeaseExpiresAtUnixSeconds = Math.Min(now + LeaseSeconds, q.Command.ExpiresAtUnixSeconds);
                log.LogInformation("Queued command {MessageId} (sequence {Sequence}) leased to agent {AgentId} as {LeaseId}.",
                    q.Command.MessageId, q.Command.Sequence, agentId, q.LeaseId);
            }
            return new AgentQueuedCommandBatch("clm-agent-offline-v1",
                due.Select(q => new AgentQueuedCommandLease(q.LeaseId, q.LeaseExpiresAtUnixSeconds, q.Command)).ToList());
        }
    }

    public AgentQueuedResultReceipt Submit(string connectionId, AgentQueuedResultSubmission submission)
    {
        var agentId = BoundAgent(connectionId);
        lock (gate)
        {
            var q = queue.Find(x => x.AgentId == agentId && x.LeaseId == submission.LeaseId);
            if (q is null || q.Result is null && q.LeaseExpiresAtUnixSeconds < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return new AgentQueuedResultReceipt(false, "AGENT_QUEUE_LEASE_STALE");
            if (!Verify(q.Command, submission.Result))
                return new AgentQueuedResultReceipt(false, "AGENT_QUEUE_RESULT_SIGNATURE_INVALID");
            q.Result ??= submission.Result.ReadResult();
            log.LogInformation("Queued command {MessageId} (sequence {Sequence}) acknowledged, signature verified: {Result}",
                q.Command.MessageId, q.Command.Sequence, JsonSerializer.Serialize(q.Result));
            return new AgentQueuedResultReceipt(true);
        }
    }

    public static string Thumbprint(X509Certificate2 certificate) => certificate.GetCertHashString(HashAlgorithmName.SHA256);

    private EnrolledAgent Enrolled(X509Certificate2 certificate)
    {
        var thumbprint = Thumbprint(certificate);
        lock (gate) return state.Agents.Find(a => a.Thumbprint == thumbprint) ?? throw new HubException("AGENT_NOT_ENROLLED");
    }

    private Guid BoundAgent(string connectionId) =>
        bound.FirstOrDefault(b => b.Value == connectionId) is { Value: not null } b ? b.Key : throw new HubException("AGENT_NOT_REGISTERED");

    private void Save()
    {
        var temporary = statePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, statePath, overwrite: true);
    }
}

/// <summary>The hub `/agents`: every call is identified by the client certificate of its connection.</summary>
public sealed class AgentsHub(Gateway gateway) : Hub
{
    private X509Certificate2 Certificate =>
        Context.GetHttpContext()?.Connection.ClientCertificate ?? throw new HubException("AGENT_CERTIFICATE_REQUIRED");

    public AgentEnrollmentReceipt EnrollWithRelay(string token, string agentName) => gateway.Enroll(token, agentName, Certificate);

    public Guid HealthWithTransport(AgentTransportDescriptor descriptor) => gateway.Health(Certificate, descriptor);

    public AgentRegistrationReceipt Register(string agentId, AgentCredentialKeyDescriptor credentialKey,
        AgentHostProfileDescriptor hostProfile, AgentTransportDescriptor transportDescriptor) =>
        gateway.Register(Context.ConnectionId, Certificate, agentId, credentialKey, hostProfile, transportDescriptor);

    public AgentQueuedCommandBatch PullQueuedCommands(int max) => gateway.Pull(Context.ConnectionId, max);

    public AgentQueuedResultReceipt SubmitQueuedCommandResult(AgentQueuedResultSubmission submission) =>
        gateway.Submit(Context.ConnectionId, submission);

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        gateway.Unbind(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }
}
