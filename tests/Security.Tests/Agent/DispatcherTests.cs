/*
 * Builds the agent's service graph in a fresh temp directory and drives each command type through
 * the IAgentCommandHandler it resolves, then checks the result codes, the vault and the files left
 * behind. Each test instance gets its own directory, vault, tenant and agent ids and gateway
 * signing key, and Dispose removes them. The deploy, probe and scan tests share a loopback nginx
 * helper whose reload command appends a line to a file, so reloads can be counted. The
 * offline-queue tests use AgentOfflineQueueStore directly on the same vault, with leases signed by
 * the gateway key. The Console collection keeps these tests from running in parallel with others
 * in that collection, which matters because one test redirects Console.Out.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Agent;
using Agent.Challenges;
using Agent.Crypto;
using Agent.Discovery;
using Agent.Enrollment;
using Agent.Handlers;
using Agent.Hypervisors;
using Agent.Security;
using Agent.Transport;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;
using static Security.Tests.InstallerTestSupport;

namespace Security.Tests;

/// <summary>
/// Each command through CommandDispatcher joined as Program.cs joins it.
/// </summary>
[Collection("Console")]
public sealed class DispatcherTests : IDisposable
{
    /// <summary>
    /// The bytes GatewayPackages serves, expected back byte for byte in staging.
    /// Convert.ToHexString gives uppercase hex, and the reprofile test passes it lowercased and
    /// expects success, so the digest check must ignore case.
    /// </summary>
    private static readonly byte[] Package = Encoding.UTF8.GetBytes("{\"Agent\":{\"Transport\":{\"Mode\":\"DirectMtls\"}}}");
    private static readonly string PackageSha = Convert.ToHexString(SHA256.HashData(Package));
    /// <summary>
    /// A hypervisor connection record; the store test expects this exact string back from the vault
    /// after unsealing.
    /// </summary>
    private const string Hv = """{"Host":"hv.example.test","Username":"ops","Password":"pw"}""";
    /// <summary>
    /// Batch version for offline-queue batches; the "version" fault sends "clm-agent-offline-v0"
    /// instead and expects AGENT_LOCAL_QUEUE_BATCH_INVALID.
    /// </summary>
    private const string Batch = "clm-agent-offline-v1";
    /// <summary>
    /// Static, so it is taken once per test run and shared by every instance; lease expiries and
    /// clock observations are all measured from it.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    private readonly Guid _tenant = Guid.NewGuid(), _agentId = Guid.NewGuid();
    /// <summary>
    /// A new directory per instance keeps each test's vault, staging and served files apart;
    /// Dispose deletes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("dispatch-").FullName;
    /// <summary>
    /// Signs command envelopes in Lease, and its public key is what the store test places in the
    /// runtime security context.
    /// </summary>
    private readonly AgentMessageSigningKey _gateway = AgentMessageSigningKey.Create();
    private readonly X509Certificate2 _ca = TrustedCa;
    private readonly X509Certificate2 _old;
    private readonly ServiceProvider _sp;
    private readonly ISecretStore _vault;

    public DispatcherTests()
    {
        // Issued for localhost so that the nginx verify and the scan, which expects CN=localhost
        // and the single DNS name localhost, see a name that matches.
        _old = Issue("localhost", _ca);
        _sp = Agent(_dir);
        _vault = _sp.GetRequiredService<ISecretStore>();
    }

    public void Dispose()
    {
        // The provider is disposed before the directory its vault lives in is deleted.
        _sp.Dispose();
        _gateway.Dispose();
        Directory.Delete(_dir, true);
    }

    // Program.cs's registrations, on a file-sealed OrbitVault in the temp dir; only the package
    // source's HttpClient stays offline.
    private static ServiceProvider Agent(string dir)
    {
        // This AgentId is random and separate from _agentId; the vault goes under dir/vault, which
        // the CSR test searches for plaintext keys.
        var options = new AgentOptions { AgentId = Guid.NewGuid().ToString(), VaultDirectory = Path.Combine(dir, "vault") };
        // CommandDispatcher is the only IAgentCommandHandler, so Run always reaches it. The
        // package source's HttpClient uses GatewayPackages, so no request leaves the process, and
        // SetTransportHandler is built by a factory so it can be handed the episode signal's
        // Request delegate, which the transport test waits on.
        return new ServiceCollection().AddLogging().AddSingleton(options)
            .AddSingleton<ISecretStore>(new OrbitVault(options.VaultDirectory, new FileMasterKeyProtector()))
            .AddSingleton<AgentCredentialKeyStore>().AddSingleton<AgentRuntimeSecurityContext>()
            .AddSingleton<AgentCredentialEnvelopeProcessor>().AddSelectedAgentPlugins()
            .AddSingleton<GenerateCsrHandler>().AddSingleton<DeployCertificateHandler>().AddSingleton<StoreTargetConnectionHandler>()
            .AddSingleton<IEndpointScanner, TlsEndpointScanner>().AddSingleton<ScanEndpointsHandler>().AddSingleton<TestTargetConnectionHandler>()
            .AddSingleton<IHypervisorClient, VmwareVsphereClient>().AddSingleton<IHypervisorClient, HyperVClient>()
            .AddSingleton<IHypervisorClient, CitrixXenClient>().AddSingleton<EnumerateVmsHandler>()
            .AddSingleton<IHttpChallengeWriter, HttpChallengeWriter>().AddSingleton<PublishHttpChallengeHandler>()
            .AddSingleton<IReprofilePackageSource>(new HttpReprofilePackageSource(new HttpClient(new GatewayPackages())))
            .AddSingleton(new ReprofileStagingOptions(Path.Combine(dir, "reprofile-staging")))
            .AddSingleton<ReprofilePackageStager>().AddSingleton<ReprofilePackageHandler>()
            .AddSingleton(new AgentRuntimeConfigurationLocation(Path.Combine(dir, "bundle.appsettings.json")))
            .AddSingleton<AgentEpisodeEndSignal>()
            .AddSingleton(sp => new SetTransportHandler(options, sp.GetRequiredService<AgentRuntimeConfigurationLocation>(),
                sp.GetRequiredService<AgentEpisodeEndSignal>().Request, sp.GetRequiredService<ILogger<SetTransportHandler>>()))
            .AddSingleton<IAgentCommandHandler, CommandDispatcher>()
            .BuildServiceProvider();
    }

    /// <summary>
    /// Everything is a singleton, so each call reaches the same dispatcher and vault, and state
    /// such as replay records carries over between calls within one test.
    /// </summary>
    private Task<AgentCommandResult> Run(AgentCommand command) =>
        _sp.GetRequiredService<IAgentCommandHandler>().HandleAsync(command, CancellationToken.None);

    /// <summary>
    /// Expects the result to carry a payload; a null PayloadJson fails inside the deserializer.
    /// </summary>
    private static T Payload<T>(AgentCommandResult result) => JsonSerializer.Deserialize<T>(result.PayloadJson!)!;

    private string P(string name) => Path.Combine(_dir, name);

    // A loopback nginx serving _old from the files its vault connection names, its CA trusted.
    private async Task<TlsEndpoint> Nginx()
    {
        // The cert and key files the connection names start out holding _old, so a failed deploy
        // must put back exactly what an earlier deploy wrote.
        File.WriteAllText(P("site.crt"), _old.ExportCertificatePem());
        File.WriteAllText(P("site.key"), KeyPem(_old));
        // Stored under "nginx-conn:web1", matching the target name "web1" that the tests pass. The
        // reload command appends one "reload" line per run to the reloads file.
        await _vault.PutNamedAsync("nginx-conn:web1", JsonSerializer.Serialize(new
        {
            CertPath = P("site.crt"), KeyPath = P("site.key"), ReloadCommand = $"echo reload >> '{P("reloads")}'",
        }), default);
        return new(P("site.crt"), P("site.key"), P("reloads"));
    }

    [Fact]
    public async Task Describe_package_and_help_list_what_the_agent_registers_and_runs()
    {
        // Sorted before comparing, so only the set of target types must match the catalog, not the
        // order they were registered in.
        var registered = _sp.GetServices<ITargetInstaller>().Select(i => i.TargetType);
        Assert.Equal(AgentPluginCatalog.TargetTypes.Order(), registered.Order());
        Assert.Contains("targetTypes=" + string.Join(',', AgentPluginCatalog.TargetTypes), AgentPluginCatalog.Describe());

        var output = new StringWriter();
        var original = Console.Out;
        // Console.Out is process-wide; the finally block restores it even when the assertion
        // throws, so later tests still write to the real console.
        Console.SetOut(output);
        try { Assert.True(await AgentCommandLine.TryRunAsync(["--help"], default)); }
        finally { Console.SetOut(original); }
        Assert.Contains("Usage: clm-agent enroll", output.ToString());
        // The test expects false for --runtime-config, so this argument is left to the caller
        // instead of being handled as a command-line action.
        Assert.False(await AgentCommandLine.TryRunAsync(["--runtime-config", "x.json"], default));
    }

    [Fact]
    public async Task GenerateCsr_returns_a_csr_for_both_names_and_keeps_the_key_in_the_vault()
    {
        var result = await Run(new GenerateCsrCommand(["app.example.com", "www.example.com"], "ECDSA-P256"));

        // Without UnsafeLoadCertificateExtensions the request's extensions are not loaded into
        // CertificateExtensions, and the SAN lookup below would find nothing.
        var csr = CertificateRequest.LoadSigningRequest(result.CsrDer!, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
        var san = new X509SubjectAlternativeNameExtension(csr.CertificateExtensions.Single(e => e.Oid!.Value == "2.5.29.17").RawData);
        Assert.Equal(["app.example.com", "www.example.com"], san.EnumerateDnsNames());
        using var key = ECDsa.Create();
        key.ImportFromPem(await _vault.ResolveAsync(result.PrivateKeyLocationRef!, default));
        // The key held in the vault under PrivateKeyLocationRef must be the CSR's key pair,
        // compared by the public key's SubjectPublicKeyInfo bytes.
        Assert.Equal(csr.PublicKey.ExportSubjectPublicKeyInfo(), key.ExportSubjectPublicKeyInfo());
        // No file under the vault directory may contain the text "PRIVATE KEY", so the key is
        // never written there as plain PEM.
        Assert.DoesNotContain(Directory.EnumerateFiles(P("vault"), "*", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains("PRIVATE KEY"));
    }

    [Fact]
    public async Task StoreTargetConnection_opens_a_sealed_connection_once_and_under_its_own_prefix_only()
    {
        // Sets the tenant, agent and gateway key; the envelope below is sealed to the descriptor
        // from the agent's credential key store.
        _sp.GetRequiredService<AgentRuntimeSecurityContext>().Update(new(_tenant, _agentId, _gateway.PublicKeySpkiBase64));
        var key = await _sp.GetRequiredService<AgentCredentialKeyStore>().GetDescriptorAsync(default);
        // Each call seals Hv for the given vault key under a fresh message id, as a Hypervisor
        // "target-connection:create" operation.
        StoreTargetConnectionCommand Store(string vaultKey) => new(vaultKey, AgentCredentialEnvelopeProtocol.Seal(key, _tenant, _agentId,
            Guid.NewGuid(), vaultKey, "target-connection:create", "Hypervisor", Hv, DateTimeOffset.UtcNow));

        var command = Store("hypervisor-conn:hv1");
        Assert.True((await Run(command)).Success);
        Assert.Equal(Hv, await _vault.ResolveAsync("hypervisor-conn:hv1", default));
        // The same sealed command run a second time is refused as a replay.
        Assert.Equal("ENVELOPE_REPLAYED", (await Run(command)).Message);
        // A Hypervisor connection sealed for an "nginx-conn:" key is refused, and the assertion
        // after it shows that nothing was written under that key.
        Assert.Equal("ENVELOPE_VAULT_KEY_INVALID", (await Run(Store("nginx-conn:hv1"))).Message);
        await Assert.ThrowsAsync<KeyNotFoundException>(() => _vault.ResolveAsync("nginx-conn:hv1", default));
    }

    [Fact]
    public async Task DeployCertificate_installs_the_certificate_issued_for_the_csr_and_rolls_back_a_failed_verify()
    {
        using var web = await Nginx();
        var binding = new TargetBinding("t1", "Nginx", "web1", "localhost", web.Port);
        var csr = await Run(new GenerateCsrCommand(["localhost", "www.localhost"], "ECDSA-P256"));
        // Signs the CSR with _ca using the CA's own validity window and a random 8-byte serial, so
        // the leaf matches the key already held in the vault.
        using var leaf = CertificateRequest.LoadSigningRequest(csr.CsrDer!, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions)
            .Create(_ca, _ca.NotBefore, _ca.NotAfter, RandomNumberGenerator.GetBytes(8));

        var deployed = await Run(new DeployCertificateCommand(binding,
            new(leaf.ExportCertificatePem(), _ca.ExportCertificatePem(), csr.PrivateKeyLocationRef!), new("CN=localhost", Sha256(leaf))));
        Assert.True(deployed.Success, deployed.Message);
        // A successful deploy reports exactly these four steps, in this order.
        Assert.Equal(["Backup", "Install", "Reload", "Verify"], deployed.Steps.Select(s => s.Step));

        // Not valid for the host: the TLS verify fails and the files of the first deploy come back.
        using var wrong = Issue("other.example", _ca);
        await _vault.PutNamedAsync("key:other", KeyPem(wrong), default);
        // No chain and no expected subject; the verify fails because the certificate is for
        // other.example while the endpoint is reached as localhost.
        var failed = await Run(new DeployCertificateCommand(binding, new(wrong.ExportCertificatePem(), null, "key:other"), new("", Sha256(wrong))));
        Assert.False(failed.Success);
        Assert.True(failed.RollbackVerified, failed.Message);
        // StartsWith because the first deploy also passed the CA as a chain, so the restored file
        // begins with the leaf.
        Assert.StartsWith(leaf.ExportCertificatePem(), File.ReadAllText(P("site.crt")));
        // The restored key file must equal the key the first deploy installed, not the "key:other"
        // key.
        Assert.Equal(await _vault.ResolveAsync(csr.PrivateKeyLocationRef!, default), File.ReadAllText(P("site.key")));
        // Three lines: the test counts three reloads in all across the first deploy, the failed
        // deploy and its rollback.
        Assert.Equal(3, File.ReadAllLines(P("reloads")).Length);
    }

    [Theory]
    [InlineData("IIS")]
    [InlineData("SqlServer")]
    [InlineData("Exchange")]
    public async Task DeployCertificate_to_a_windows_target_comes_back_failed_off_windows(string type)
    {
        // Connection records under the target name "win" that this test's commands use, for the
        // SqlServer and Exchange types.
        await _vault.PutNamedAsync("sqlserver-conn:win", """{"InstanceRegistryKey":"MSSQL16.MSSQLSERVER","ServiceName":"MSSQLSERVER"}""", default);
        await _vault.PutNamedAsync("exchange-conn:win", """{"Services":["IIS"]}""", default);

        var result = await Run(new DeployCertificateCommand(new("t", type, "win", "localhost", 443), new("", null, "none"), new("", "")));

        Assert.False(result.Success);
        // A single step, Backup, is reported, carrying the exception type name; no install or
        // rollback step follows.
        Assert.Equal(new AgentStepResult("Backup", false, "failure=PlatformNotSupportedException"), Assert.Single(result.Steps));
    }

    [Fact]
    public async Task TestTargetConnection_probes_a_registered_type_and_reports_an_unsupported_one()
    {
        using var web = await Nginx();
        // The type is passed as lowercase "nginx" and the probe is expected to succeed, so the
        // type lookup ignores case.
        var nginx = Payload<ConnectionTestResult>(await Run(new TestTargetConnectionCommand("nginx", "web1", "localhost", web.Port)));
        Assert.True(nginx.Success, nginx.Message);
        var other = Payload<ConnectionTestResult>(await Run(new TestTargetConnectionCommand("Unknown", "web1", "localhost", web.Port)));
        // An unregistered type reports both Success and Supported as false.
        Assert.Equal((false, false), (other.Success, other.Supported));
        // Probing must not run the reload command.
        Assert.False(File.Exists(P("reloads")));
    }

    [Fact]
    public async Task ScanEndpoints_returns_the_served_certificate_and_the_closed_port_as_failed()
    {
        using var web = await Nginx();
        // Binds port 0 to get a free port, then stops listening so that nothing answers on it
        // during the scan.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        // Results come back in the order the endpoints were given: the nginx port first, the
        // closed port second.
        var found = Payload<DiscoveredCertInfo[]>(await Run(new ScanEndpointsCommand([new("localhost", web.Port), new("localhost", closedPort)])));

        Assert.Equal((true, "CN=localhost", Sha256(_old)), (found[0].Success, found[0].Subject, found[0].Sha256Thumbprint));
        Assert.Equal(["localhost"], found[0].DnsNames);
        Assert.Equal((false, closedPort), (found[1].Success, found[1].Port));
        // An empty endpoint list is refused with its own code.
        Assert.Equal("SCAN_ENDPOINTS_EMPTY", (await Run(new ScanEndpointsCommand([]))).Message);
    }

    [Theory]
    [InlineData("HyperV", "hv1", "HYPERVISOR_PLATFORM_UNSUPPORTED")]
    [InlineData("VMware", "absent", "HYPERVISOR_CONNECTION_NOT_FOUND")]
    [InlineData("Unknown", "hv1", "HYPERVISOR_TYPE_UNSUPPORTED")]
    public async Task EnumerateVms_fails_closed_with_its_code(string type, string connection, string code)
    {
        // Stores connection hv1, so the HyperV and Unknown cases fail on type or platform, while
        // the VMware case asks for "absent" and fails on the lookup.
        await _vault.PutNamedAsync("hypervisor-conn:hv1", Hv, default);
        Assert.Equal(code, (await Run(new EnumerateVmsCommand(type, connection))).Message);
    }

    [Fact]
    public async Task PublishHttpChallenge_writes_the_key_authorization_under_the_web_root()
    {
        var result = await Run(new PublishHttpChallengeCommand("tok-EN_1", "tok-EN_1.thumb_PRINT-2", _dir));

        var file = Path.Combine(_dir, ".well-known", "acme-challenge", "tok-EN_1");
        // The first step's detail is the full path written:
        // webroot/.well-known/acme-challenge/token.
        Assert.Equal(file, result.Steps[0].Detail);
        Assert.Equal("tok-EN_1.thumb_PRINT-2", await File.ReadAllTextAsync(file));
        // Only the token's file is created in the challenge directory.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)!));
    }

    [Theory]
    [InlineData("..", "...x", null, "ACME_TOKEN_INVALID")]
    [InlineData("tok", "other.x", null, "ACME_KEY_AUTHORIZATION_INVALID")]
    [InlineData("tok", "tok.x\n<script>", null, "ACME_KEY_AUTHORIZATION_INVALID")]
    [InlineData("tok", "tok.x", "relative/root", "ACME_WEBROOT_NOT_FOUND")]
    [InlineData("tok", "tok.x", "missing", "ACME_WEBROOT_NOT_FOUND")]
    public async Task PublishHttpChallenge_refuses_bad_input_and_writes_nothing(string token, string keyAuthorization, string? webRoot, string code)
    {
        // A null webRoot means the temp directory itself; "missing" becomes a path under it that
        // does not exist; "relative/root" is passed as it is.
        var result = await Run(new PublishHttpChallengeCommand(token, keyAuthorization, webRoot is null ? _dir : webRoot == "missing" ? P("missing") : webRoot));

        Assert.Equal(code, result.Message);
        // Neither the challenge directory nor the missing webroot may be created by a refused
        // request.
        Assert.False(Directory.Exists(P(".well-known")) || Directory.Exists(P("missing")));
    }

    [Fact]
    public async Task ReprofilePackage_downloads_checks_and_stages_beside_the_vault()
    {
        // The URL carries "%20" and the digest is lowercase; the package is staged under its
        // decoded name, "profile v1.json".
        var result = await Run(new ReprofilePackageCommand("https://gateway.test/packages/profile%20v1.json", PackageSha.ToLowerInvariant()));

        Assert.True(result.Success);
        Assert.Equal(Package, await File.ReadAllBytesAsync(P("reprofile-staging/profile v1.json")));
        Assert.Single(Directory.GetFiles(P("reprofile-staging")));
    }

    [Theory]
    [InlineData("https://gateway.test/packages/profile%20v1.json", "0000000000000000000000000000000000000000000000000000000000000000", "REPROFILE_DIGEST_MISMATCH")]
    [InlineData("https://gateway.test/packages/absent.json", null, "REPROFILE_DOWNLOAD_FAILED")]
    [InlineData("http://gateway.test/packages/profile%20v1.json", null, "REPROFILE_URL_INVALID")]
    [InlineData("https://gateway.test/packages/profile%20v1.json", "not-a-digest", "REPROFILE_DIGEST_INVALID")]
    public async Task ReprofilePackage_refuses_and_stages_nothing(string url, string? sha256, string code)
    {
        // Where no digest is given the real one is used, so only the URL can cause the refusal.
        Assert.Equal(code, (await Run(new ReprofilePackageCommand(url, sha256 ?? PackageSha))).Message);
        // The staging directory must not even be created.
        Assert.False(Directory.Exists(P("reprofile-staging")));
    }

    [Fact]
    public async Task SetTransport_writes_the_relay_as_a_trial_beside_the_last_good_config_and_ends_the_episode()
    {
        var config = P("bundle.appsettings.json");
        // Writes a first configuration; its text is kept as the last good copy to compare with the
        // backup later.
        await AgentRuntimeConfigurationWriter.WriteAsync(config, _agentId, new Uri("https://gateway.test/agents"), P("vault"), false, null, default);
        var good = await File.ReadAllTextAsync(config);
        // Armed before the command runs so that the handler's end request has something to
        // complete.
        var episode = _sp.GetRequiredService<AgentEpisodeEndSignal>().Arm();

        var result = await Run(new SetTransportCommand("OrbitRelay", "https://relay.example.com/orbit", PackageSha));

        Assert.True(result.Success, result.Message);
        var written = AgentRuntimeConfigurationReader.ReadTransport(config);
        Assert.Equal(("OrbitRelay", "https://relay.example.com/orbit"), (written.Mode, written.OrbitRelay?.RelayUrl));
        Assert.True(AgentRuntimeConfigurationReader.CanBeLoadedByTheHost(config));
        // The configuration as it was before the switch must sit at the trial's backup path.
        Assert.Equal(good, await File.ReadAllTextAsync(new TransportTrial(config).BackupPath));
        // Throws TimeoutException if the episode is not ended within ten seconds.
        await episode.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// A lease queued to expire an hour after Now, holding an empty scan command signed by the
    /// gateway key with the given sequence and the operation id "op-{sequence}", valid for five
    /// minutes.
    /// </summary>
    private AgentQueuedCommandLease Lease(long sequence) => new(Guid.NewGuid(), Now.AddHours(1).ToUnixTimeSeconds(),
        SignedAgentCommandEnvelope.Sign(_gateway, _tenant, _agentId, Guid.NewGuid(), sequence, $"op-{sequence}",
            new ScanEndpointsCommand([]), Now, TimeSpan.FromMinutes(5)));

    /// <summary>
    /// A result bound to the envelope's message id and sequence, which is what MoveToOutboxAsync
    /// checks against the lease.
    /// </summary>
    private SignedAgentCommandResult ResultFor(SignedAgentCommandEnvelope c) =>
        new(SignedAgentCommandResult.CurrentVersion, _tenant, _agentId, c.MessageId, c.Sequence, Now.ToUnixTimeSeconds(), "", "");

    [Theory]
    [InlineData("version", "AGENT_LOCAL_QUEUE_BATCH_INVALID")]
    [InlineData("lease", "AGENT_LOCAL_QUEUE_BATCH_INVALID")]
    [InlineData("conflict", "AGENT_LOCAL_QUEUE_LEASE_CONFLICT")]
    [InlineData("capacity", "AGENT_LOCAL_QUEUE_CAPACITY_EXCEEDED")]
    public async Task OfflineQueue_refuses_a_bad_batch_whole(string fault, string code)
    {
        // Capacity 2 with one lease already queued leaves one slot, so the two-lease "capacity"
        // batch exceeds it by one.
        var store = new AgentOfflineQueueStore(_vault, new AgentOfflineQueueClientOptions { Capacity = 2 });
        var first = Lease(1);
        await store.AddInboxAsync(new(Batch, [first]), Now, default);
        AgentQueuedCommandLease[] batch = fault switch
        {
            "lease" => [Lease(2), Lease(3) with { LeaseId = Guid.Empty }],
            "conflict" => [Lease(2), Lease(3) with { LeaseId = first.LeaseId }],
            _ => [Lease(2), Lease(3)],
        };

        var refused = await Assert.ThrowsAsync<AgentMessageProtocolException>(
            () => store.AddInboxAsync(new(fault == "version" ? "clm-agent-offline-v0" : Batch, batch), Now, default));

        Assert.Equal(code, refused.Code);
        // The count is still 1 after the refusal, so no lease of the refused batch was kept.
        Assert.Equal(1, await store.AvailableSlotsAsync(default));
    }

    [Fact]
    public async Task OfflineQueue_runs_leases_in_sequence_moves_each_result_out_once_and_holds_on_clock_rollback()
    {
        var store = new AgentOfflineQueueStore(_vault, new AgentOfflineQueueClientOptions());
        var (first, second) = (Lease(1), Lease(2));
        var expired = Lease(0) with { QueueExpiresAtUnixSeconds = Now.AddMinutes(-1).ToUnixTimeSeconds() };
        // The leases are added out of order, and adding first again is a duplicate, which must not
        // queue a second copy.
        await store.AddInboxAsync(new(Batch, [second, first, expired]), Now, default);
        await store.AddInboxAsync(new(Batch, [first]), Now, default);
        // The lease past its queue expiry is dropped, not run.
        Assert.Equal(first.LeaseId, (await store.GetNextInboxAsync(Now, default))!.LeaseId);

        var unbound = await Assert.ThrowsAsync<AgentMessageProtocolException>(
            () => store.MoveToOutboxAsync(first.LeaseId, ResultFor(second.Command), Now, default));
        Assert.Equal("AGENT_LOCAL_QUEUE_RESULT_BINDING_INVALID", unbound.Code);
        await store.MoveToOutboxAsync(first.LeaseId, ResultFor(first.Command), Now, default);
        // Redelivered while its result waits for delivery: not queued to run again.
        await store.AddInboxAsync(new(Batch, [first]), Now, default);
        Assert.Equal(second.LeaseId, (await store.GetNextInboxAsync(Now, default))!.LeaseId);
        Assert.Equal(first.LeaseId, Assert.Single(await store.GetOutboxAsync(default)).LeaseId);
        // One lease waiting in the inbox and one result in the outbox: 2 slots used, which leaves
        // 998 when the default capacity is 1000.
        Assert.Equal(998, await store.AvailableSlotsAsync(default));

        // Going back two minutes is refused, but going back thirty seconds is accepted, so the
        // allowed step back lies between those two.
        Assert.True(await store.ObserveClockAsync(Now, default));
        Assert.False(await store.ObserveClockAsync(Now.AddMinutes(-2), default));
        Assert.True(await store.ObserveClockAsync(Now.AddSeconds(-30), default));
    }

    // Serves the one package the gateway publishes; anything else is 404.
    private sealed class GatewayPackages : HttpMessageHandler
    {
        /// <summary>
        /// AbsolutePath keeps the percent-encoding, so the match is on "%20"; any other path, such
        /// as absent.json, gets 404.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(request.RequestUri!.AbsolutePath == "/packages/profile%20v1.json"
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Package) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
