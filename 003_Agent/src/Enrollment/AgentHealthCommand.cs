/*
 * Checks an enrolled agent end to end. The coordinator loads the stored certificate identity. The
 * SignalR client then opens the agent transport and a hub connection authenticated with that
 * certificate, and asks the hub which agent id it sees. The coordinator compares that id with the
 * configured AgentId.
 */
using System.Security.Cryptography.X509Certificates;
using Agent.Security;
using Agent.Transport;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace Agent.Enrollment;

public sealed class SignalRAgentHealthClient : IAgentHealthClient
{
    private ILoggerFactory _loggerFactory;

    public SignalRAgentHealthClient(ILoggerFactory loggerFactory) { _loggerFactory = loggerFactory; }

    /// <summary>
    /// The transport session is opened first because the hub connection routes through its Proxy,
    /// and await using disposes the connection before the transport. Automatic reconnect is off, so
    /// a dropped connection fails the check instead of being retried.
    /// </summary>
    public async Task<Guid> CheckAsync(AgentOptions options, X509Certificate2 identity, CancellationToken ct)
    {
        await using var transport = await AgentTransportSessionFactory.OpenAsync(options, identity, _loggerFactory, ct);
        var connection = AgentHubConnectionFactory.Create(options.HubUrl, identity, transport.Proxy, automaticReconnect: false, options.DevTrustServerCertificate);
        await using var _ = connection;
        await connection.StartAsync(ct);
        return await connection.InvokeAsync<Guid>("HealthWithTransport", transport.Descriptor, ct);
    }
}
public sealed class AgentHealthCheckCoordinator
{
    private AgentIdentityStore _identityStore;
    private IAgentHealthClient _client;
    public AgentHealthCheckCoordinator(AgentIdentityStore identityStore, IAgentHealthClient client) { _identityStore = identityStore; _client = client; }
    public async Task CheckAsync(AgentOptions options, CancellationToken ct)
    {
        using var identity = await _identityStore.LoadRequiredAsync(ct);
        var remoteAgentId = await _client.CheckAsync(options, identity, ct);
        // A configured AgentId that is not a GUID fails the same way as a mismatch: AgentId 'abc'
        // throws even when the gateway answered.
        if (!Guid.TryParse(options.AgentId, out var localAgentId) || remoteAgentId != localAgentId) throw new InvalidOperationException("The gateway authenticated a different agent identity. The local vault/runtime pair was not accepted.");
    }
}
public sealed record AgentHealthCheckCommandOptions(string RuntimeConfigurationPath)
{
    public static AgentHealthCheckCommandOptions Parse(IReadOnlyList<string> args)
    {
        // Exactly two arguments are accepted, the flag followed by its path.
        if (args.Count != 2 || !string.Equals(args[0], "--runtime-config", StringComparison.Ordinal)) throw new ArgumentException("Health check requires '--runtime-config <path>'.");
        if (string.IsNullOrWhiteSpace(args[1]) || args[1].StartsWith("--", StringComparison.Ordinal)) throw new ArgumentException("--runtime-config requires a path.");
        return new(Path.GetFullPath(args[1]));
    }
}
