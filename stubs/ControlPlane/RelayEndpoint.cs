// Stand-in for the control plane's Orbit relay, not the real one: a WebSocket endpoint
// (https://localhost:<RelayPort>/relay, its own self-signed certificate, whose SHA-256 is the pin)
// speaking the protocol of 003_Agent's OrbitTunnelSession: a challenge, the agent's ECDSA proof
// with a key that must belong to an enrolled agent's certificate, then a control channel held
// open or a data channel carrying raw bytes to the hub's TCP endpoint.
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace ControlPlane.Gateway;

public static class RelayEndpoint
{
    private static readonly byte[] SignatureContext = "clm-orbit-relay/1\n"u8.ToArray();

    public static string Url(int port) => $"https://localhost:{port}/relay";

    public static string Pin(X509Certificate2 certificate) => Gateway.Thumbprint(certificate).ToLowerInvariant();

    /// <summary>Everything reaching the relay port is answered here, before the gateway's own routes.</summary>
    public static void Map(WebApplication app, int port, Gateway gateway, Func<string> hubBase, ILogger log) =>
        app.MapWhen(context => context.Connection.LocalPort == port, branch =>
        {
            branch.UseWebSockets();
            branch.Run(context => HandleAsync(context, gateway, new Uri(hubBase()), app.Lifetime.ApplicationStopping, log));
        });

    private static async Task HandleAsync(HttpContext context, Gateway gateway, Uri hub, CancellationToken stopping, ILogger log)
    {
        if (context.Request.Path != "/relay" || !context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = 404;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var ct = context.RequestAborted;
        var challenge = RandomNumberGenerator.GetBytes(32);
        try
        {
            await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { challenge = Convert.ToBase64String(challenge) }),
                WebSocketMessageType.Text, true, ct);
            var (channel, agent, refusal) = await CheckHelloAsync(socket, challenge, gateway, ct);
            TcpClient? tcp = null;
            if (refusal is null && channel == "data")
            {
                tcp = new TcpClient();
                try { await tcp.ConnectAsync(hub.Host, hub.Port, ct); }
                catch (SocketException ex) { refusal = $"hub unreachable: {ex.SocketErrorCode}"; }
            }
            if (refusal is not null)
            {
                log.LogWarning("Relay: {Channel} channel refused: {Reason}.", channel ?? "?", refusal);
                tcp?.Dispose();
                await socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, refusal, ct);
                return;
            }

            await socket.SendAsync("{\"accepted\":true}"u8.ToArray(), WebSocketMessageType.Text, true, ct);
            if (tcp is null)
            {
                log.LogInformation("Relay: control channel of agent {AgentId} open.", agent!.AgentId);
                // A stopping relay ends the tunnel at once, rather than when the host gives up waiting for it.
                using var stop = stopping.Register(() => _ = socket.CloseOutputAsync(WebSocketCloseStatus.EndpointUnavailable, "relay stopping", default));
                var buffer = new byte[256];
                while ((await socket.ReceiveAsync(buffer.AsMemory(), ct)).MessageType != WebSocketMessageType.Close) { }
                if (socket.State == WebSocketState.CloseReceived) await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct);
                log.LogInformation("Relay: control channel of agent {AgentId} closed ({Description}).", agent.AgentId, socket.CloseStatusDescription);
                return;
            }

            using (tcp)
            {
                log.LogInformation("Relay: data channel of agent {AgentId} forwarded to {Hub}.", agent!.AgentId, hub.Authority);
                using var both = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var stream = tcp.GetStream();
                var up = PumpAsync(async token =>
                {
                    var buffer = new byte[16 * 1024];
                    ValueWebSocketReceiveResult r;
                    while ((r = await socket.ReceiveAsync(buffer.AsMemory(), token)).MessageType != WebSocketMessageType.Close)
                        await stream.WriteAsync(buffer.AsMemory(0, r.Count), token);
                }, both.Token);
                var down = PumpAsync(async token =>
                {
                    var buffer = new byte[16 * 1024];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, token)) > 0)
                        await socket.SendAsync(buffer.AsMemory(0, read), WebSocketMessageType.Binary, true, token);
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "hub closed", token);
                }, both.Token);
                // Either side ending ends the connection: the hub's socket closes, the agent's channel gets a close.
                await Task.WhenAny(up, down);
                both.Cancel();
                await Task.WhenAll(up, down);
                if (socket.State == WebSocketState.CloseReceived)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException)
        {
            log.LogDebug(ex, "Relay: channel ended abruptly.");
        }
    }

    private static async Task PumpAsync(Func<CancellationToken, Task> pump, CancellationToken ct)
    {
        try { await pump(ct); }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException) { }
    }

    /// <summary>The hello: channel name, SPKI and a P1363 signature over the context and the challenge; null refusal when good.</summary>
    private static async Task<(string? Channel, EnrolledAgent? Agent, string? Refusal)> CheckHelloAsync(
        WebSocket socket, byte[] challenge, Gateway gateway, CancellationToken ct)
    {
        var buffer = new byte[4096];
        var length = 0;
        ValueWebSocketReceiveResult r;
        do
        {
            if (length == buffer.Length) return (null, null, "hello too long");
            r = await socket.ReceiveAsync(buffer.AsMemory(length), ct);
            if (r.MessageType == WebSocketMessageType.Close) return (null, null, "closed during handshake");
            length += r.Count;
        } while (!r.EndOfMessage);

        try
        {
            using var hello = JsonDocument.Parse(buffer.AsMemory(0, length));
            var channel = hello.RootElement.GetProperty("channel").GetString();
            var publicKey = Convert.FromBase64String(hello.RootElement.GetProperty("publicKey").GetString() ?? "");
            var signature = Convert.FromBase64String(hello.RootElement.GetProperty("signature").GetString() ?? "");
            if (channel is not ("control" or "data")) return (channel, null, "unknown channel");
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey, out _);
            if (key.KeySize != 256 || !key.VerifyData((byte[])[.. SignatureContext, .. challenge], signature, HashAlgorithmName.SHA256))
                return (channel, null, "signature invalid");
            var agent = gateway.Agents.Find(a =>
            {
                using var certificate = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(a.CertificateBase64));
                return certificate.PublicKey.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(publicKey);
            });
            return (channel, agent, agent is null ? "AGENT_NOT_ENROLLED" : null);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or InvalidOperationException or CryptographicException)
        {
            return (null, null, "hello malformed");
        }
    }
}
