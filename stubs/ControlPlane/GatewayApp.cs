// Stand-in for the control-plane gateway, not the real one. HTTPS (default https://localhost:5099,
// self-signed certificate kept in the state directory, client certificates asked for and required
// on the hub) serves the hub `/agents` and `/packages/<name>`; plain HTTP on loopback (default
// http://127.0.0.1:5098) serves the operator endpoints that sign and send commands to an agent.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Security;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.AspNetCore.SignalR;

namespace ControlPlane.Gateway;

/// <summary>StoreTargetConnection from the operator: the plain connection JSON, sealed here for the agent.</summary>
public sealed record CredentialRequest(string VaultKey, string CredentialType, JsonElement Connection,
    string? Purpose = null, Guid? TargetPublicId = null);

public static class GatewayApp
{
    /// <summary>
    /// Options (command line `--Name value` or environment): Token, StateDirectory (gateway-state beside the binary),
    /// HttpsPort (5099), OperatorPort (5098), RelayPort (relay mode with the relay stand-in), RelayUrl and RelayPin (relay mode), Packages
    /// (StateDirectory/packages). Port 0 picks a free loopback port.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var cfg = builder.Configuration;
        var state = Path.GetFullPath(cfg["StateDirectory"] ?? Path.Combine(AppContext.BaseDirectory, "gateway-state"));
        // Relay mode with the relay stand-in (RelayEndpoint): its URL and pin go out unless RelayUrl/RelayPin name others.
        var relayPort = cfg.GetValue<int?>("RelayPort");
        var relayCertificate = relayPort is null ? null : ServerCertificate(Path.Combine(state, "relay"));
        var options = new GatewayOptions(state, cfg["Token"],
            (cfg["RelayUrl"] ?? (relayPort is { } port ? RelayEndpoint.Url(port) : null)) is { } relay
                ? new AgentRelayTarget(relay, cfg["RelayPin"] ?? (relayCertificate is null ? "" : RelayEndpoint.Pin(relayCertificate))) : null,
            Path.GetFullPath(cfg["Packages"] ?? Path.Combine(state, "packages")));
        Directory.CreateDirectory(options.Packages);
        var certificate = ServerCertificate(state);
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            void Tls(Microsoft.AspNetCore.Server.Kestrel.Core.ListenOptions listen) => listen.UseHttps(new HttpsConnectionAdapterOptions
            {
                ServerCertificate = certificate,
                // Asked for on every TLS connection (packages are fetched without one); the hub
                // requires it below and identifies the agent by it, so any chain is accepted here.
                ClientCertificateMode = ClientCertificateMode.AllowCertificate,
                ClientCertificateValidation = (_, _, _) => true,
            });
            var httpsPort = cfg.GetValue("HttpsPort", 5099);
            if (httpsPort == 0) kestrel.Listen(IPAddress.Loopback, 0, Tls);
            else kestrel.ListenLocalhost(httpsPort, Tls);
            kestrel.Listen(IPAddress.Loopback, cfg.GetValue("OperatorPort", 5098));
            if (relayPort is { } relayAt) kestrel.ListenLocalhost(relayAt, listen => listen.UseHttps(relayCertificate!));
        });
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.AddSingleton(options).AddSingleton<Gateway>();
        builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 4 * 1024 * 1024);

        var app = builder.Build();
        var gateway = app.Services.GetRequiredService<Gateway>();
        var hub = app.Services.GetRequiredService<IHubContext<AgentsHub>>();
        var log = app.Services.GetRequiredService<ILogger<Gateway>>();
        string HttpsBase() => app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!
            .Addresses.First(a => a.StartsWith("https:", StringComparison.Ordinal));
        object[] Packages() => Directory.GetFiles(options.Packages).Select(f => (object)new
        {
            Name = Path.GetFileName(f),
            Url = $"{HttpsBase()}/packages/{Uri.EscapeDataString(Path.GetFileName(f))}",
            Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f))).ToLowerInvariant(),
        }).ToArray();
        app.Lifetime.ApplicationStarted.Register(() => log.LogInformation(
            "Gateway stand-in: hub {Hub}/agents, server certificate {Certificate} (SHA-256 {Thumbprint}), {Agents} enrolled agent(s), " +
            "enrollment token {Token}, relay {Relay}, packages {Packages}",
            HttpsBase(), Path.Combine(state, "server.crt"), Gateway.Thumbprint(certificate), gateway.Agents.Count,
            options.Token is null ? "not set" : "set", options.Relay?.RelayUrl ?? "none", JsonSerializer.Serialize(Packages())));

        if (relayPort is { } relayOn)
        {
            RelayEndpoint.Map(app, relayOn, gateway, HttpsBase, log);
            app.Lifetime.ApplicationStarted.Register(() => log.LogInformation("Orbit relay stand-in {Url}, certificate SHA-256 {Pin}, forwarding to {Hub}.",
                RelayEndpoint.Url(relayOn), RelayEndpoint.Pin(relayCertificate!), HttpsBase()));
        }

        // The hub and packages only over HTTPS, the operator endpoints only over the plain loopback port.
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            var agentSide = path.StartsWithSegments("/agents") || path.StartsWithSegments("/packages");
            if (agentSide != context.Request.IsHttps) { context.Response.StatusCode = 404; return; }
            if (path.StartsWithSegments("/agents") && context.Connection.ClientCertificate is null) { context.Response.StatusCode = 403; return; }
            try { await next(context); }
            catch (KeyNotFoundException ex) when (!context.Response.HasStarted)
            {
                context.Response.StatusCode = 404;
                await context.Response.WriteAsJsonAsync(new { error = ex.Message });
            }
        });
        app.MapHub<AgentsHub>("/agents");
        app.MapGet("/packages/{name}", (string name) => Path.GetFileName(name) == name && File.Exists(Path.Combine(options.Packages, name))
            ? Results.File(Path.Combine(options.Packages, name), "application/octet-stream") : Results.NotFound());

        app.MapGet("/status", () => Results.Ok(new
        {
            TenantPublicId = gateway.TenantPublicId,
            Agents = gateway.Agents.Select(a => new { Agent = a, Connected = gateway.ConnectionOf(a.AgentId) is not null }),
            Packages = Packages(),
        }));
        app.MapPost("/commands/{agentId:guid}", (Guid agentId, AgentCommand command, string? idempotencyKey, CancellationToken ct) =>
            SendAsync(agentId, command, idempotencyKey, ct));
        app.MapPost("/credentials/{agentId:guid}", (Guid agentId, CredentialRequest request, CancellationToken ct) =>
        {
            if (gateway.Agent(agentId).CredentialKey is not { } key) return Task.FromResult(Results.Conflict(new { error = "AGENT_NOT_REGISTERED" }));
            var json = request.Connection.ValueKind == JsonValueKind.String ? request.Connection.GetString()! : request.Connection.GetRawText();
            var envelope = AgentCredentialEnvelopeProtocol.Seal(key, gateway.TenantPublicId, agentId, request.TargetPublicId ?? Guid.NewGuid(),
                request.VaultKey, request.Purpose ?? "target-connection:create", request.CredentialType, json, DateTimeOffset.UtcNow);
            return SendAsync(agentId, new StoreTargetConnectionCommand(request.VaultKey, envelope), null, ct);
        });
        app.MapPost("/queue/{agentId:guid}", (Guid agentId, AgentCommand command, string? idempotencyKey) =>
        {
            var queued = gateway.Enqueue(agentId, command, idempotencyKey);
            log.LogInformation("{Command} {MessageId} (sequence {Sequence}) queued for agent {AgentId}.",
                command.GetType().Name, queued.Command.MessageId, queued.Command.Sequence, agentId);
            return Results.Ok(new { queued.Command.MessageId, queued.Command.Sequence });
        });
        app.MapGet("/queue/{agentId:guid}", (Guid agentId) => Results.Ok(gateway.Queue(agentId).Select(q => new
        {
            q.Command.MessageId, q.Command.Sequence, Command = q.Command.ReadCommand(), q.LeaseId, q.LeaseExpiresAtUnixSeconds,
            Acknowledged = q.Result is not null, q.Result,
        })));
        app.MapPost("/shutdown/{agentId:guid}", async (Guid agentId) =>
        {
            if (gateway.ConnectionOf(agentId) is not { } connection) return Results.Conflict(new { error = "AGENT_NOT_CONNECTED" });
            await hub.Clients.Client(connection).SendAsync("TunnelShutdown");
            log.LogInformation("TunnelShutdown sent to agent {AgentId}.", agentId);
            return Results.Ok(new { agentId, TunnelShutdown = true });
        });
        return app;

        async Task<IResult> SendAsync(Guid agentId, AgentCommand command, string? idempotencyKey, CancellationToken ct)
        {
            if (gateway.ConnectionOf(agentId) is not { } connection) return Results.Conflict(new { error = "AGENT_NOT_CONNECTED" });
            var envelope = gateway.Sign(agentId, command, Gateway.LiveLifetime, idempotencyKey);
            SignedAgentCommandResult signed;
            try
            {
                signed = await hub.Clients.Client(connection).InvokeAsync<SignedAgentCommandResult>("ExecuteSignedCommand", envelope, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                return Results.Problem(ex.Message, statusCode: 502);
            }
            var verified = gateway.Verify(envelope, signed);
            var result = signed.ReadResult();
            log.LogInformation("{Command} {MessageId} (sequence {Sequence}) on agent {AgentId}: signature verified {Verified}, result {Result}",
                command.GetType().Name, envelope.MessageId, envelope.Sequence, agentId, verified, JsonSerializer.Serialize(result));
            return Results.Ok(new { agentId, envelope.MessageId, envelope.Sequence, SignatureVerified = verified, Result = result, Command = command });
        }
    }

    /// <summary>Self-signed for localhost and the loopback addresses, made once and kept (server.pfx, server.crt).</summary>
    private static X509Certificate2 ServerCertificate(string directory)
    {
        Directory.CreateDirectory(directory);
        var pfx = Path.Combine(directory, "server.pfx");
        if (!File.Exists(pfx))
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddIpAddress(IPAddress.Loopback);
            names.AddIpAddress(IPAddress.IPv6Loopback);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            var now = DateTimeOffset.UtcNow;
            using var created = request.CreateSelfSigned(now.AddMinutes(-5), now.AddYears(1));
            File.WriteAllText(Path.Combine(directory, "server.crt"), created.ExportCertificatePem());
            File.WriteAllBytes(pfx, created.Export(X509ContentType.Pfx));
        }
        return X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
    }
}
