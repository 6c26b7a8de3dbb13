using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace Agent.Transport;

/// <summary>
/// Abre los WebSockets (wss) hacia el relay Orbit. Con pin, el certificado del relay se acepta solo
/// si su SHA-256 coincide, en lugar de la confianza por cadena; sin pin, vale la validación normal.
/// </summary>
public sealed class WebSocketSatelliteRelayConnector
{
    private readonly Uri webSocketUrl;
    private readonly byte[]? pin;
    private readonly ILogger logger;

    public WebSocketSatelliteRelayConnector(Uri relayUrl, string? tlsPinSha256, ILogger<WebSocketSatelliteRelayConnector> logger)
    {
        RelayUrl = relayUrl;
        // Same host, port and path; only the scheme becomes wss.
        webSocketUrl = new UriBuilder(relayUrl) { Scheme = Uri.UriSchemeWss }.Uri;
        pin = tlsPinSha256 is null ? null : Convert.FromHexString(tlsPinSha256);
        this.logger = logger;
    }

    /// <summary>La URL HTTPS configurada del relay, tal como se declara al control plane.</summary>
    public Uri RelayUrl { get; }

    /// <summary>Abre un canal nuevo; un pin que no coincide falla aquí, antes del handshake.</summary>
    public async Task<WebSocket> ConnectAsync(CancellationToken ct)
    {
        ClientWebSocket socket = new();
        socket.Options.RemoteCertificateValidationCallback = CheckRelayCertificate;
        // A relay that stops answering pings is treated as gone, so the tunnel's end is noticed.
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15);
        socket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(15);
        try
        {
            await socket.ConnectAsync(webSocketUrl, ct);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private bool CheckRelayCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        if (pin is null)
        {
            return errors == SslPolicyErrors.None;
        }

        bool pinned = certificate is not null
            && CryptographicOperations.FixedTimeEquals(SHA256.HashData(certificate.GetRawCertData()), pin);
        if (!pinned)
        {
            logger.LogError("El certificado del relay {Relay} no coincide con el TlsPinSha256 configurado.", RelayUrl);
        }

        return pinned;
    }
}
