using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ControlPlane.Core.Security;
using Microsoft.Extensions.Logging;

namespace Agent.Transport;

/// <summary>
/// Túnel Orbit de un episodio: un canal de control autenticado con la clave ECDSA de la identidad,
/// que mientras siga abierto mantiene el túnel, y un proxy HTTP local (solo loopback) que lleva
/// cada conexión del cliente SignalR al hub por un canal de datos propio a través del relay.
/// </summary>
/// <remarks>
/// Protocolo del relay (cada canal es un WebSocket a la URL del relay, abierto por el conector):
/// 1. relay → agente, texto: <c>{"challenge":"&lt;base64 de 32 bytes aleatorios&gt;"}</c>.
/// 2. agente → relay, texto: <c>{"channel":"control"|"data","publicKey":"&lt;base64 SPKI P-256&gt;","signature":"&lt;base64&gt;"}</c>,
///    firma ECDSA P-256/SHA-256 (IEEE P1363, r||s) sobre UTF-8 <c>"clm-orbit-relay/1\n"</c> seguido de los bytes del challenge.
/// 3. relay → agente, texto: <c>{"accepted":true}</c>; si rechaza, cierra con 1008 (PolicyViolation) y el motivo.
/// 4. "control": sin más mensajes; su cierre es el fin del túnel. "data": el relay lo conecta al hub por TCP
///    y desde ahí los mensajes binarios llevan los bytes crudos en ambos sentidos; cerrar el WebSocket cierra la conexión.
/// Ambos lados mantienen una lectura pendiente, así los pings de keep-alive reciben su pong.
/// </remarks>
public sealed class OrbitTunnelSession : IAgentTransportSession
{
    private static readonly byte[] SignatureContext = "clm-orbit-relay/1\n"u8.ToArray();
    private const int MaximumHandshakeMessage = 4096;
    private const int MaximumConnectRequest = 8192;

    private readonly WebSocketSatelliteRelayConnector relay;
    private readonly ECDsa signingKey;
    private readonly string hubAuthority;
    private readonly WebSocket control;
    private readonly TcpListener listener;
    private readonly ILogger logger;
    private readonly CancellationTokenSource closing = new();
    private readonly Task acceptLoop;

    private OrbitTunnelSession(
        WebSocketSatelliteRelayConnector relay, ECDsa signingKey, Uri hubUrl, WebSocket control, ILogger logger)
    {
        this.relay = relay;
        this.signingKey = signingKey;
        this.control = control;
        this.logger = logger;
        // The proxy only tunnels to the hub: the relay forwards every data channel there.
        hubAuthority = $"{hubUrl.Host}:{hubUrl.Port}";
        listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Proxy = new LoopbackProxy(new UriBuilder(Uri.UriSchemeHttp, IPAddress.Loopback.ToString(), port).Uri);
        Descriptor = new AgentTransportDescriptor(AgentTransportMode.OrbitRelay, relay.RelayUrl.OriginalString);
        Completion = WatchControlAsync();
        acceptLoop = AcceptAsync();
    }

    public IWebProxy? Proxy { get; }

    public AgentTransportDescriptor Descriptor { get; }

    /// <summary>Termina cuando el relay cierra el canal de control; con fallo si se cortó.</summary>
    public Task Completion { get; }

    /// <summary>Abre y autentica el canal de control; la sesión se queda con la clave y la libera al cerrarse.</summary>
    public static async Task<OrbitTunnelSession> StartAsync(
        Uri hubUrl,
        ECDsa signingKey,
        WebSocketSatelliteRelayConnector relayConnector,
        ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        try
        {
            WebSocket control = await OpenChannelAsync(relayConnector, signingKey, "control", ct);
            return new OrbitTunnelSession(relayConnector, signingKey, hubUrl, control, loggerFactory.CreateLogger<OrbitTunnelSession>());
        }
        catch
        {
            signingKey.Dispose();
            throw;
        }
    }

    private static async Task<WebSocket> OpenChannelAsync(
        WebSocketSatelliteRelayConnector relay, ECDsa signingKey, string channel, CancellationToken ct)
    {
        WebSocket socket = await relay.ConnectAsync(ct);
        try
        {
            byte[] challenge;
            using (JsonDocument hello = await ReceiveJsonAsync(socket, ct))
            {
                challenge = Convert.FromBase64String(hello.RootElement.GetProperty("challenge").GetString() ?? string.Empty);
            }

            byte[] proof = JsonSerializer.SerializeToUtf8Bytes(new
            {
                channel,
                publicKey = Convert.ToBase64String(signingKey.ExportSubjectPublicKeyInfo()),
                signature = Convert.ToBase64String(signingKey.SignData([.. SignatureContext, .. challenge], HashAlgorithmName.SHA256)),
            });
            await socket.SendAsync(proof, WebSocketMessageType.Text, endOfMessage: true, ct);

            using JsonDocument answer = await ReceiveJsonAsync(socket, ct);
            if (!answer.RootElement.TryGetProperty("accepted", out JsonElement accepted) || accepted.ValueKind != JsonValueKind.True)
            {
                throw new InvalidOperationException("El relay Orbit no aceptó el canal.");
            }

            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private static async Task<JsonDocument> ReceiveJsonAsync(WebSocket socket, CancellationToken ct)
    {
        byte[] buffer = new byte[MaximumHandshakeMessage];
        int length = 0;
        while (true)
        {
            if (length == buffer.Length)
            {
                throw new InvalidDataException("Mensaje del relay Orbit demasiado largo.");
            }

            ValueWebSocketReceiveResult result = await socket.ReceiveAsync(buffer.AsMemory(length), ct);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                throw new InvalidOperationException(
                    $"El relay Orbit cerró el canal durante el handshake ({socket.CloseStatus}: {socket.CloseStatusDescription}).");
            }

            length += result.Count;
            if (result.EndOfMessage)
            {
                return JsonDocument.Parse(buffer.AsMemory(0, length));
            }
        }
    }

    private async Task WatchControlAsync()
    {
        byte[] buffer = new byte[256];
        try
        {
            // Nothing else travels on the control channel; it is read only to see it close.
            while ((await control.ReceiveAsync(buffer.AsMemory(), closing.Token)).MessageType != WebSocketMessageType.Close)
            {
            }

            // Closed (not CloseReceived) is the relay answering our own close from DisposeAsync.
            if (control.State == WebSocketState.CloseReceived)
            {
                logger.LogWarning("El relay Orbit cerró el túnel ({Estado}: {Motivo}).", control.CloseStatus, control.CloseStatusDescription);
            }
        }
        catch (OperationCanceledException) when (closing.IsCancellationRequested)
        {
            // The session itself is being disposed.
        }
        finally
        {
            // Without the control channel the tunnel is over: the proxy and its data channels go too.
            closing.Cancel();
        }
    }

    private async Task AcceptAsync()
    {
        while (!closing.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(closing.Token);
            }
            catch (Exception) when (closing.IsCancellationRequested)
            {
                return;
            }

            _ = ForwardAsync(client);
        }
    }

    /// <summary>Atiende un CONNECT del cliente SignalR y lo lleva al hub por un canal de datos.</summary>
    private async Task ForwardAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                NetworkStream local = client.GetStream();
                string? target = await ReadConnectTargetAsync(local, closing.Token);
                if (!string.Equals(target, hubAuthority, StringComparison.OrdinalIgnoreCase))
                {
                    await local.WriteAsync("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\n\r\n"u8.ToArray(), closing.Token);
                    return;
                }

                WebSocket channel;
                try
                {
                    channel = await OpenChannelAsync(relay, signingKey, "data", closing.Token);
                }
                catch (Exception exception) when (!closing.IsCancellationRequested)
                {
                    logger.LogWarning(exception, "No se pudo abrir un canal de datos por el relay Orbit.");
                    await local.WriteAsync("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n"u8.ToArray(), closing.Token);
                    return;
                }

                using (channel)
                {
                    await local.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray(), closing.Token);
                    using CancellationTokenSource both = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
                    Task up = PumpToRelayAsync(local, channel, both.Token);
                    Task down = PumpFromRelayAsync(channel, local, both.Token);
                    // Either side ending ends the connection.
                    await Task.WhenAny(up, down);
                    both.Cancel();
                    await Task.WhenAll(up, down).ContinueWith(_ => { }, TaskScheduler.Default);
                }
            }
            catch (Exception exception)
            {
                logger.LogDebug(exception, "Se cerró una conexión del proxy del túnel Orbit.");
            }
        }
    }

    /// <summary>Lee la cabecera HTTP del proxy y devuelve el destino de un CONNECT, o null para cualquier otra cosa.</summary>
    private static async Task<string?> ReadConnectTargetAsync(NetworkStream local, CancellationToken ct)
    {
        byte[] head = new byte[MaximumConnectRequest];
        int length = 0;
        // Byte by byte, so nothing after the header (the client's TLS) is consumed here.
        while (length < head.Length && await local.ReadAsync(head.AsMemory(length, 1), ct) == 1)
        {
            length++;
            if (length >= 4 && head.AsSpan(length - 4, 4).SequenceEqual("\r\n\r\n"u8))
            {
                string[] requestLine = Encoding.ASCII.GetString(head, 0, length).Split("\r\n")[0].Split(' ');
                return requestLine is ["CONNECT", var target, _] ? target : null;
            }
        }

        return null;
    }

    private static async Task PumpToRelayAsync(NetworkStream local, WebSocket channel, CancellationToken ct)
    {
        byte[] buffer = new byte[16 * 1024];
        int read;
        while ((read = await local.ReadAsync(buffer, ct)) > 0)
        {
            await channel.SendAsync(buffer.AsMemory(0, read), WebSocketMessageType.Binary, endOfMessage: true, ct);
        }

        await channel.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct);
    }

    private static async Task PumpFromRelayAsync(WebSocket channel, NetworkStream local, CancellationToken ct)
    {
        byte[] buffer = new byte[16 * 1024];
        ValueWebSocketReceiveResult result;
        while ((result = await channel.ReceiveAsync(buffer.AsMemory(), ct)).MessageType != WebSocketMessageType.Close)
        {
            await local.WriteAsync(buffer.AsMemory(0, result.Count), ct);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (control.State is WebSocketState.Open or WebSocketState.CloseReceived)
        {
            // A normal closure tells the relay the episode ended on purpose (or answers its close);
            // it gets two seconds.
            using CancellationTokenSource grace = new(TimeSpan.FromSeconds(2));
            try
            {
                await control.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "episode ended", grace.Token);
            }
            catch (Exception exception) when (exception is WebSocketException or OperationCanceledException)
            {
            }
        }

        closing.Cancel();
        listener.Stop();
        await Task.WhenAll(Completion, acceptLoop).ContinueWith(_ => { }, TaskScheduler.Default);
        control.Dispose();
        // `closing` is left undisposed: connections still winding down may read its token.
        signingKey.Dispose();
    }

    /// <summary>Proxy fijo al listener local; nada se salta, tampoco un hub en loopback.</summary>
    private sealed class LoopbackProxy(Uri address) : IWebProxy
    {
        public ICredentials? Credentials { get; set; }

        public Uri GetProxy(Uri destination) => address;

        public bool IsBypassed(Uri host) => false;
    }
}
