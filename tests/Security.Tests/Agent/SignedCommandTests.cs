/*
 * Exercises the agent's signed command processor with a handler that only records commands.
 * InitializeAsync creates the agent identity in a test vault, derives the result-signing key from
 * that certificate and binds a runtime context to a receipt carrying a freshly created gateway
 * key. Envelopes signed with that gateway key are therefore accepted, and results can be checked
 * against the agent certificate. The tests cover running once, returning the stored result on
 * redelivery, and signed failures for a bad signature, expiry and replay.
 */
using System.Security.Cryptography.X509Certificates;
using Agent.Security;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;
using Xunit;

namespace Security.Tests;

public sealed class SignedCommandTests : IAsyncLifetime
{
    /// <summary>
    /// Static ids are shared by every test instance; the vault, keys and processor are new for each
    /// test.
    /// </summary>
    private static readonly Guid Tenant = Guid.NewGuid();
    private static readonly Guid AgentId = Guid.NewGuid();
    private readonly InstallerTestSupport.Vault _vault = new();
    /// <summary>
    /// Plays the gateway: its public key goes into the receipt, so only envelopes it signs verify.
    /// </summary>
    private readonly AgentMessageSigningKey _gateway = AgentMessageSigningKey.Create();
    private readonly RecordingHandler _handler = new();
    private X509Certificate2 _identity = null!;
    private AgentMessageSigningKey _resultKey = null!;
    private AgentSignedCommandProcessor _processor = null!;

    public async Task InitializeAsync()
    {
        _identity = await new AgentIdentityStore(_vault).GetOrCreateAsync(CancellationToken.None);
        _resultKey = AgentMessageSigningKey.FromCertificate(_identity);
        var runtime = new AgentRuntimeSecurityContext();
        runtime.Update(new AgentRegistrationReceipt(Tenant, AgentId, _gateway.PublicKeySpkiBase64));
        _processor = new AgentSignedCommandProcessor(_handler, _vault, runtime, _resultKey);
    }

    public Task DisposeAsync()
    {
        _resultKey.Dispose();
        _identity.Dispose();
        _gateway.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Every call gets a new message id, the operation name "op-" plus the sequence and a 5-minute
    /// lifetime from issuedAt.
    /// </summary>
    private SignedAgentCommandEnvelope Envelope(long sequence, AgentMessageSigningKey? key = null, DateTimeOffset? issuedAt = null) =>
        SignedAgentCommandEnvelope.Sign(key ?? _gateway, Tenant, AgentId, Guid.NewGuid(), sequence, $"op-{sequence}",
            new GenerateCsrCommand(["app.example.com"], "ECDSA-P256"), issuedAt ?? DateTimeOffset.UtcNow, TimeSpan.FromMinutes(5));

    [Fact]
    public async Task Accepted_command_runs_once_and_its_result_verifies_against_the_enrolled_certificate()
    {
        var envelope = Envelope(1);
        var result = await _processor.HandleAsync(envelope, CancellationToken.None);

        Assert.True(result.VerifySignature(_identity));
        // Changing only the sequence breaks the signature, so the sequence is part of the signed
        // result.
        Assert.False((result with { Sequence = 2 }).VerifySignature(_identity));
        Assert.Equal((envelope.MessageId, 1L, AgentId), (result.MessageId, result.Sequence, result.AgentPublicId));
        Assert.True(result.ReadResult().Success);
        Assert.Equal(["app.example.com"], Assert.IsType<GenerateCsrCommand>(Assert.Single(_handler.Commands)).DnsNames);

        // A redelivered copy gets the stored result without running again.
        var again = await _processor.HandleAsync(envelope, CancellationToken.None);
        Assert.True(again.VerifySignature(_identity));
        // The payload is byte-for-byte the first result's, not a result from a second run.
        Assert.Equal(result.PayloadBase64, again.PayloadBase64);
        Assert.Single(_handler.Commands);
    }

    [Theory]
    [InlineData("signature", "AGENT_COMMAND_SIGNATURE_INVALID")]
    [InlineData("expired", "AGENT_COMMAND_EXPIRED")]
    [InlineData("replay", "AGENT_COMMAND_REPLAYED")]
    public async Task Rejected_envelope_does_not_run_and_comes_back_as_a_signed_failure(string fault, string code)
    {
        // Sequence 5 is accepted first, so the replay case can send 4, which is below it.
        await _processor.HandleAsync(Envelope(5), CancellationToken.None);
        using var forger = AgentMessageSigningKey.Create();
        // The forger's key is not in the receipt; issued 10 minutes ago with a 5-minute lifetime
        // the envelope has expired; sequence 4 is not above 5.
        var envelope = fault switch
        {
            "signature" => Envelope(6, key: forger),
            "expired" => Envelope(6, issuedAt: DateTimeOffset.UtcNow.AddMinutes(-10)),
            _ => Envelope(4),
        };

        var result = await _processor.HandleAsync(envelope, CancellationToken.None);

        Assert.True(result.VerifySignature(_identity));
        Assert.Equal((false, code), (result.ReadResult().Success, result.ReadResult().Message));
        // Only the sequence 5 command reached the handler.
        Assert.Single(_handler.Commands);
        // A rejected envelope does not take its sequence from the next genuine one.
        Assert.True((await _processor.HandleAsync(Envelope(6), CancellationToken.None)).ReadResult().Success);
    }

    /// <summary>
    /// Records each command it receives and always answers with one successful step.
    /// </summary>
    private sealed class RecordingHandler : IAgentCommandHandler
    {
        public List<AgentCommand> Commands { get; } = [];

        public Task<AgentCommandResult> HandleAsync(AgentCommand command, CancellationToken ct)
        {
            Commands.Add(command);
            return Task.FromResult(AgentCommandResult.Ok(new AgentStepResult("Ran", true)));
        }
    }
}
