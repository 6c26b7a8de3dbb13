/*
 * Dispatches the agent's command-line verbs: printing usage, running a health check, running a
 * vault maintenance operation, or enrolling the agent with a gateway. An empty argument list or an
 * unrecognized first argument makes TryRunAsync return false, leaving the caller to handle the
 * arguments. Each verb parses its own options from the arguments after the verb. Enrollment parses
 * its options, reads the token from standard input and obtains a certificate identity from the
 * vault-backed store. It then enrolls through a SignalR client and only afterwards writes the
 * runtime configuration, whose Agent section the health-check and vault verbs later load.
 */
using Agent.Crypto;
using Agent.Security;
using ControlPlane.Core.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace Agent.Enrollment;

public static class AgentCommandLine
{
    /// <summary>
    /// Returns true when a verb ran to completion, while bad arguments and failed operations
    /// surface as exceptions rather than as false. Verbs are matched ordinally, so 'Enroll' or
    /// 'VAULT' are not recognized and yield false.
    /// </summary>
    public static async Task<bool> TryRunAsync(string[] args, CancellationToken ct)
    {
        if (args.Length == 0) return false;
        if (args[0] is "--help" or "-h")
        {
            // Help is recognized only as the first argument and returns true without doing any
            // other work.
            Console.WriteLine("""
                             Usage: clm-agent enroll --gateway <https-url/agents> --name <agent-name> [--vault-directory <path>] [--configuration <path>] [--dev-trust-server] --token-stdin
                               --dev-trust-server  DEVELOPMENT-ONLY: trust the local self-signed dev gateway cert (loopback only).
                             Health: clm-agent health-check --runtime-config <path>
                             Vault:  clm-agent vault rotate --runtime-config <path>
                                     clm-agent vault erase  --runtime-config <path> --confirm BORRAR
                                     clm-agent vault verify --runtime-config <path>
                                     clm-agent vault reseal --runtime-config <path> [--to tpm|os|file]
                                       rotate: llave maestra nueva, re-cifrando todo (los secretos se conservan).
                                       erase:  llave maestra nueva SIN re-cifrar — irreversible, obliga a re-enrolar.
                                       verify: recorre la auditoría encadenada del vault. No toca nada.
                                       reseal: la MISMA llave maestra con otro custodio (TPM, SO o fichero). Sin --to,
                                               el mejor que este host ofrezca. No rota la llave ni toca las entradas.
                             Service: clm-agent [--runtime-config <path>]
                             """);
            return true;
        }

        if (string.Equals(args[0], "health-check", StringComparison.Ordinal))
        {
            var health = AgentHealthCheckCommandOptions.Parse(args[1..]);
            // The runtime configuration file is required (optional is false) and is not watched
            // (reloadOnChange is false), so a missing file throws here before any network work
            // starts.
            var configuration = new ConfigurationBuilder().AddJsonFile(health.RuntimeConfigurationPath, false, false).Build();
            // A missing Agent section falls back to default options instead of null, leaving the
            // validator to decide whether they are usable.
            var agentOptions = configuration.GetSection("Agent").Get<AgentOptions>() ?? new AgentOptions();
            AgentOptionsValidator.Validate(agentOptions);
            var secretStore = Agent.Crypto.AgentSecretStoreFactory.Create(agentOptions.VaultDirectory);
            var healthChecker = new AgentHealthCheckCoordinator(
                new AgentIdentityStore(secretStore),
                new SignalRAgentHealthClient(NullLoggerFactory.Instance));
            // Throws if the gateway cannot be reached or reports a different agent id, so the
            // success message below is printed only after the remote identity matched.
            await healthChecker.CheckAsync(agentOptions, ct);
            Console.WriteLine($"Agent {agentOptions.AgentId} authenticated successfully over outbound mTLS.");
            return true;
        }

        if (string.Equals(args[0], "vault", StringComparison.Ordinal))
        {
            var vault = AgentVaultCommandOptions.Parse(args[1..]);
            var configuration = new ConfigurationBuilder()
                .AddJsonFile(vault.RuntimeConfigurationPath, false, false)
                .Build();
            // Only VaultDirectory is read from these options, and they are not passed through the
            // validator on this path.
            var agentOptions = configuration.GetSection("Agent").Get<AgentOptions>() ?? new AgentOptions();
            var directory = Agent.Crypto.AgentSecretStoreFactory.ResolveVaultDirectory(agentOptions.VaultDirectory);
            // The vault is opened directly with the protector chosen for its directory, and a null
            // onUnreadableKey supplies no callback for an unreadable master key.
            var orbit = new OrbitVault(
                directory,
                Agent.Crypto.AgentSecretStoreFactory.ProtectorFor(directory),
                onUnreadableKey: null);

            if (vault.Operation == AgentVaultOperation.Verify)
            {
                // The head is read only after VerifyAudit returns, and the message reports its
                // sequence as the record count.
                orbit.VerifyAudit();
                var head = orbit.ReadAuditHead();
                Console.WriteLine($"La auditoría del vault encadena bien: {head.Sequence} registros, head {head.Hash}.");
            }
            else if (vault.Operation == AgentVaultOperation.Reseal)
            {
                // An explicit --to level selects that protector; without it the best protector
                // this host offers is used.
                var target = vault.TargetProtectionLevel is { } level
                    ? Agent.Crypto.AgentSecretStoreFactory.ProtectorForLevel(level)
                    : Agent.Crypto.AgentSecretStoreFactory.BestAvailableProtector();
                // The returned protection value is what the message names as the new custodian of
                // the master key.
                var protection = await orbit.ResealAsync(target, ct);
                Console.WriteLine($"Vault re-sellado: la llave maestra la custodia ahora '{protection}'. Los secretos y la generación no se tocaron.");
            }
            else if (vault.Operation == AgentVaultOperation.Rotate)
            {
                // Rotation returns the new vault generation, which is echoed to the operator.
                var generation = await orbit.RotateMasterKeyAsync(ct);
                Console.WriteLine($"Llave maestra rotada. El vault quedó en la generación {generation} y todos los secretos " +
                                  "siguen disponibles.");
            }
            else
            {
                // The remaining branch runs the crypto-erase, which the usage text describes as
                // irreversible and as forcing re-enrollment.
                var generation = await orbit.CryptoEraseAsync(ct);
                Console.WriteLine($"Vault borrado criptográficamente (generación {generation}). Sus entradas ya no se pueden " +
                                  "descifrar: este Satellite necesita re-enrolarse.");
            }

            return true;
        }

        // Anything other than enroll falls through to false here.
        if (!string.Equals(args[0], "enroll", StringComparison.Ordinal)) return false;
        
        // Options are parsed before standard input is read, so argument errors are reported
        // without blocking on a token that may never arrive.
        var options = AgentEnrollmentCommandOptions.Parse(args[1..]);
        // Only the first line of standard input is taken as the token, which keeps the secret off
        // the command line.
        var token = await Console.In.ReadLineAsync(ct);
        // Both null (end of input) and a blank line are rejected.
        if (string.IsNullOrWhiteSpace(token)) throw new InvalidOperationException("Enrollment token was not provided on standard input.");
        var store = Agent.Crypto.AgentSecretStoreFactory.Create(options.VaultDirectory);
        var coordinator = new AgentEnrollmentCoordinator(new AgentIdentityStore(store), new SignalRAgentEnrollmentClient());
        var agentId = await coordinator.EnrollAsync(new AgentEnrollmentRequest(options.GatewayUrl, options.AgentName, token, options.VaultDirectory, options.ConfigurationPath, options.DevTrustServer), ct);
        Console.WriteLine($"Agent enrolled as {agentId}. Runtime configuration: {options.ConfigurationPath}");
        return true;
    }
}
/// <summary>
/// Holds the validated enrollment arguments. VaultDirectory has already been through the factory's
/// resolver, and ConfigurationPath has been made absolute by Parse.
/// </summary>
public sealed record AgentEnrollmentCommandOptions(Uri GatewayUrl, string AgentName, string VaultDirectory, string ConfigurationPath, bool DevTrustServer = false)
{
    /// <summary>
    /// Parses the arguments in a single pass: --token-stdin and --dev-trust-server take no value,
    /// the four valued options consume the next argument, and any other argument is rejected. For
    /// example, ['--name', 'a', '--name', 'b'] fails on the second --name, and ['--gateway',
    /// '--name', 'x'] fails because a value starting with '--' counts as missing.
    /// </summary>
    public static AgentEnrollmentCommandOptions Parse(IReadOnlyList<string> args)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var tokenStdin = false;
        var devTrustServer = false;
        for (var index = 0; index < args.Count; index++)
        {
            var name = args[index]; if (name == "--token-stdin") { if (tokenStdin) throw new ArgumentException("--token-stdin can only be specified once."); tokenStdin = true; continue; }
            if (name == "--dev-trust-server") { if (devTrustServer) throw new ArgumentException("--dev-trust-server can only be specified once."); devTrustServer = true; continue; }
            if (name is not ("--gateway" or "--name" or "--vault-directory" or "--configuration")) throw new ArgumentException($"Unsupported enrollment argument '{name}'.");
            if (index + 1 >= args.Count || args[index + 1].StartsWith("--", StringComparison.Ordinal)) throw new ArgumentException($"Enrollment argument '{name}' requires a value.");
            if (!values.TryAdd(name, args[++index])) throw new ArgumentException($"Enrollment argument '{name}' can only be specified once.");
        }
        // The token flag carries no value but is mandatory, so the caller must explicitly opt in
        // to supplying the secret on standard input.
        if (!tokenStdin) throw new ArgumentException("Enrollment token must be supplied through standard input using --token-stdin.");
        var gatewayValue = Require(values, "--gateway");
        // Only absolute https URLs pass; an http or relative value fails.
        if (!Uri.TryCreate(gatewayValue, UriKind.Absolute, out var gateway) || gateway.Scheme != Uri.UriSchemeHttps) throw new ArgumentException("--gateway must be an absolute HTTPS URL.");
        // The name is trimmed before the length check, so '  x  ' passes as 'x', while a name made
        // only of spaces becomes empty and fails.
        var agentName = Require(values, "--name").Trim(); if (agentName.Length is < 1 or > 150 || agentName.Any(char.IsControl)) throw new ArgumentException("--name must contain 1 to 150 characters and no control characters.");
        // Defaults to a directory named vault, resolved by the secret-store factory.
        var vaultDirectory = AgentSecretStoreFactory.ResolveVaultDirectory(values.GetValueOrDefault("--vault-directory") ?? "vault");
        // Made absolute against the current working directory, so the path written into the
        // configuration does not depend on where the service later starts.
        var configurationPath = Path.GetFullPath(values.GetValueOrDefault("--configuration") ?? AgentRuntimeConfigurationWriter.DefaultPath);
        return new(gateway, agentName, vaultDirectory, configurationPath, devTrustServer);
    }
    /// <summary>
    /// A value that is present but whitespace-only counts as missing.
    /// </summary>
    private static string Require(IReadOnlyDictionary<string,string> values, string name) => values.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value) ? value : throw new ArgumentException($"Enrollment argument '{name}' is required.");
}
/// <summary>
/// Carries the enrollment inputs, including the secret token. ToString prints only the gateway and
/// name with the token masked, and omits the vault directory, configuration path and dev-trust
/// flag.
/// </summary>
public sealed class AgentEnrollmentRequest
{
    public AgentEnrollmentRequest(Uri gatewayUrl, string agentName, string token, string vaultDirectory, string configurationPath, bool devTrustServer = false)
    { GatewayUrl = gatewayUrl; AgentName = agentName; Token = token; VaultDirectory = vaultDirectory; ConfigurationPath = configurationPath; DevTrustServer = devTrustServer; }
    public Uri GatewayUrl { get; }
    public string AgentName { get; }
    public string Token { get; }
    public string VaultDirectory { get; }
    public string ConfigurationPath { get; }
    public bool DevTrustServer { get; }
    public override string ToString() => $"AgentEnrollmentRequest {{ GatewayUrl = {GatewayUrl}, AgentName = {AgentName}, Token = [REDACTED] }}";
}
public sealed class AgentEnrollmentCoordinator
{
    private AgentIdentityStore _identityStore;
    private IAgentEnrollmentClient _enrollmentClient;
    public AgentEnrollmentCoordinator(AgentIdentityStore identityStore, IAgentEnrollmentClient enrollmentClient) { _identityStore = identityStore; _enrollmentClient = enrollmentClient; }
    /// <summary>
    /// The identity is obtained first and disposed when the method returns. The runtime
    /// configuration is written only after the gateway returns a receipt, so a failed enrollment
    /// writes no configuration. The returned id is the receipt's AgentPublicId, the same value
    /// stored in that configuration.
    /// </summary>
    public async Task<Guid> EnrollAsync(AgentEnrollmentRequest request, CancellationToken ct)
    {
        using var identity = await _identityStore.GetOrCreateAsync(ct);
        var receipt = await _enrollmentClient.EnrollAsync(request.GatewayUrl, request.Token, request.AgentName, identity, request.DevTrustServer, ct);
        await AgentRuntimeConfigurationWriter.WriteAsync(
            request.ConfigurationPath,
            receipt.AgentPublicId,
            request.GatewayUrl,
            request.VaultDirectory,
            request.DevTrustServer,
            receipt.Relay,
            ct);
        return receipt.AgentPublicId;
    }
}
