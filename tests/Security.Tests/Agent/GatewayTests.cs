/*
 * Runs the real gateway app in-process for each test and drives the agent against it through the
 * agent's command line, its health-check coordinator and a live hub connection. InitializeAsync
 * starts the gateway, and DisposeAsync disposes it and deletes the temporary directory holding
 * both the gateway state and each agent's vault and runtime config. StartAsync asks for port 0, so
 * the hub URL can only be built after start from the address the server reports. EnrollAsync pipes
 * a token through standard input into the "enroll" command. The tests then read the written config
 * and query the Gateway service to check what both sides recorded.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Agent;
using Agent.Enrollment;
using Agent.Security;
using Agent.Transport;
using ControlPlane.Core.Security;
using ControlPlane.Gateway;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Security.Tests;

/// <summary>Enrollment, health-check and registration against stubs/ControlPlane, hosted here on free loopback ports.</summary>
public sealed class GatewayTests : IAsyncLifetime
{
    /// <summary>
    /// Token the gateway is started with; EnrollAsync sends it, and any other value is refused with
    /// a HubException.
    /// </summary>
    private const string Token = "one-time-token";
    /// <summary>
    /// One directory per test instance: the gateway state goes under "gateway" and each agent name
    /// gets its own subdirectory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("gateway-").FullName;
    /// <summary>
    /// Assigned by StartAsync; a test may replace it with a freshly started app.
    /// </summary>
    private WebApplication _app = null!;
    private Uri _hub = null!;

    /// <summary>
    /// Resolved from the current _app on every use, so after the relay test restarts the app it
    /// reads the new instance.
    /// </summary>
    private Gateway Gateway => _app.Services.GetRequiredService<Gateway>();

    public Task InitializeAsync() => StartAsync();

    private async Task StartAsync(params string[] options)
    {
        // Port 0 lets the server choose free ports; extra options are spread after the defaults.
        _app = GatewayApp.Build(["--Token", Token, "--StateDirectory", Path.Combine(_dir, "gateway"), "--HttpsPort", "0", "--OperatorPort", "0", .. options]);
        await _app.StartAsync();
        // The actual bound port is known only after StartAsync, so the first reported https
        // address is taken from the server.
        var https = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses
            .First(a => a.StartsWith("https:", StringComparison.Ordinal));
        _hub = new Uri(https + "/agents");
    }

    public async Task DisposeAsync()
    {
        // The app is disposed before the directory is deleted because its state directory lies
        // under _dir.
        await _app.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    private string Config(string agent) => Path.Combine(_dir, agent, "agent.runtime.json");

    private string VaultOf(string agent) => Path.Combine(_dir, agent, "vault");

    private Task<bool> EnrollAsync(string token, string agent)
    {
        // With --token-stdin the enroll command reads the token from standard input; Console.SetIn
        // replaces it process-wide.
        Console.SetIn(new StringReader(token + Environment.NewLine));
        // --dev-trust-server is recorded in the runtime config, which the first test checks as
        // DevTrustServerCertificate.
        return AgentCommandLine.TryRunAsync(["enroll", "--gateway", _hub.AbsoluteUri, "--name", agent, "--vault-directory", VaultOf(agent),
            "--configuration", Config(agent), "--dev-trust-server", "--token-stdin"], default);
    }

    [Fact]
    public async Task Enroll_writes_the_runtime_config_and_health_check_accepts_only_the_enrolled_identity()
    {
        // A refused token leaves vault "b" with an identity of its own but writes no runtime config.
        await Assert.ThrowsAsync<HubException>(() => EnrollAsync("wrong-token", "b"));
        // The refused enrollment also left no agent on the gateway, which the Assert.Single below
        // confirms.
        Assert.False(File.Exists(Config("b")));

        Assert.True(await EnrollAsync(Token, "a"));
        var written = JsonDocument.Parse(await File.ReadAllTextAsync(Config("a"))).RootElement.GetProperty("Agent");
        // Exactly one agent is known after the failed and the successful enrollment.
        var enrolled = Assert.Single(Gateway.Agents);
        Assert.Equal(enrolled.AgentId, written.GetProperty("AgentId").GetGuid());
        Assert.Equal(_hub, new Uri(written.GetProperty("HubUrl").GetString()!));
        Assert.True(written.GetProperty("DevTrustServerCertificate").GetBoolean());
        Assert.True(await AgentCommandLine.TryRunAsync(["health-check", "--runtime-config", Config("a")], default));

        // The same runtime config over vault "b": the gateway does not know that certificate.
        await File.WriteAllTextAsync(Config("b"), (await File.ReadAllTextAsync(Config("a"))).Replace(VaultOf("a"), VaultOf("b")));
        // The gateway rejects this identity as AGENT_NOT_ENROLLED even though the config names the
        // enrolled AgentId.
        var refused = await Assert.ThrowsAsync<HubException>(() => AgentCommandLine.TryRunAsync(["health-check", "--runtime-config", Config("b")], default));
        Assert.Contains("AGENT_NOT_ENROLLED", refused.Message);
    }

    [Fact]
    public async Task Health_check_reaches_the_gateway_through_the_relay_named_at_enrollment_and_only_with_its_pin()
    {
        // The app from InitializeAsync is disposed and replaced by one with a relay port;
        // DisposeAsync later disposes the replacement.
        await _app.DisposeAsync();
        await StartAsync("--RelayPort", InstallerTestSupport.FreePort().ToString());

        Assert.True(await EnrollAsync(Token, "r"));
        var transport = JsonDocument.Parse(await File.ReadAllTextAsync(Config("r"))).RootElement.GetProperty("Agent").GetProperty("Transport");
        // With a relay port configured, enrollment writes OrbitRelay as the transport mode.
        Assert.Equal("OrbitRelay", transport.GetProperty("Mode").GetString());
        Assert.True(await AgentCommandLine.TryRunAsync(["health-check", "--runtime-config", Config("r")], default));

        var pin = transport.GetProperty("OrbitRelay").GetProperty("TlsPinSha256").GetString()!;
        // 64 zeros keep the length of a SHA-256 hex pin but no longer match the relay's
        // certificate.
        await File.WriteAllTextAsync(Config("r"), (await File.ReadAllTextAsync(Config("r"))).Replace(pin, new string('0', 64)));
        // ThrowsAnyAsync accepts any exception type, so the test does not depend on where the pin
        // mismatch surfaces.
        await Assert.ThrowsAnyAsync<Exception>(() => AgentCommandLine.TryRunAsync(["health-check", "--runtime-config", Config("r")], default));
    }

    /// <summary>
    /// Reports the given id for every check, whatever certificate and options it receives.
    /// </summary>
    private sealed class FixedHealthClient(Guid agentId) : IAgentHealthClient
    {
        public Task<Guid> CheckAsync(AgentOptions options, X509Certificate2 identity, CancellationToken ct) => Task.FromResult(agentId);
    }

    [Fact]
    public async Task Health_check_refuses_a_gateway_that_authenticated_another_agent_id()
    {
        var vault = new InstallerTestSupport.Vault();
        (await new AgentIdentityStore(vault).GetOrCreateAsync(default)).Dispose();
        // The health client answers with a fresh random id, which cannot equal the AgentId passed
        // below, so the coordinator must throw.
        var coordinator = new AgentHealthCheckCoordinator(new AgentIdentityStore(vault), new FixedHealthClient(Guid.NewGuid()));

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            coordinator.CheckAsync(new AgentOptions { AgentId = Guid.NewGuid().ToString() }, default));
    }

    [Fact]
    public async Task Registration_binds_the_gateway_receipt_and_TunnelShutdown_purges_it_with_the_credential_key()
    {
        var vault = new InstallerTestSupport.Vault();
        using var identity = await new AgentIdentityStore(vault).GetOrCreateAsync(default);
        // Enrolls directly through the SignalR client instead of the command line, using the
        // identity created just above.
        var enrolled = await new SignalRAgentEnrollmentClient().EnrollAsync(_hub, Token, "c", identity, true, default);
        var keys = new AgentCredentialKeyStore(vault);
        var runtime = new AgentRuntimeSecurityContext();
        using var resultKey = AgentMessageSigningKey.FromCertificate(identity);
        // No command runs here, so the processor needs no handler.
        var commands = new AgentSignedCommandProcessor(null!, vault, runtime, resultKey);
        await using var agent = new AgentConnection(AgentHubConnectionFactory.Create(_hub, identity, null, false, true),
            enrolled.AgentPublicId.ToString(), keys, runtime, commands, new AgentTransportDescriptor(AgentTransportMode.DirectMtls), vault: vault);

        await agent.StartAsync(default);

        // After StartAsync the receipt names the gateway's tenant, this agent's public id and the
        // gateway's signing key.
        Assert.Equal(new AgentRegistrationReceipt(Gateway.TenantPublicId, enrolled.AgentPublicId, Gateway.SigningKey.PublicKeySpkiBase64),
            runtime.GetRequired());
        var published = await keys.GetDescriptorAsync(default);
        // Registration published the agent's credential key to the gateway under the same KeyId.
        Assert.Equal(published.KeyId, Gateway.Agent(enrolled.AgentPublicId).CredentialKey!.KeyId);

        var hub = _app.Services.GetRequiredService<IHubContext<AgentsHub>>();
        // The gateway pushes TunnelShutdown only to this agent's connection.
        await hub.Clients.Client(Gateway.ConnectionOf(enrolled.AgentPublicId)!).SendAsync("TunnelShutdown");
        // Waits at most 10 seconds for the agent to react, so a missed shutdown fails instead of
        // hanging.
        await agent.TunnelClosed.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.False(runtime.IsBound);
        // The credential key was purged, so the next descriptor comes from a new key.
        Assert.NotEqual(published.KeyId, (await keys.GetDescriptorAsync(default)).KeyId);
    }
}
