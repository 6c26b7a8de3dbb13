using Microsoft.AspNetCore.Http.Connections.Client;

namespace Agent.Transport;

/// <summary>
/// Tolerancia, solo para desarrollo, al certificado auto-firmado del control plane local en el
/// canal SignalR del agente (<c>AgentHubConnectionFactory</c>). Se aplica únicamente si
/// `trustDevServerCertificate` está activo Y el destino es loopback (localhost / 127.0.0.1 / ::1);
/// en cualquier otro caso la validación del certificado del servidor queda intacta (ADR-019).
/// </summary>
public static class DevServerCertificateTrust
{
    /// <summary>
    /// Verdadera solo si la bandera de confianza de desarrollo está activa y el destino es loopback.
    /// Es pública para que sea comprobable sin levantar un cliente real contra el gateway, y la
    /// consume <see cref="ApplyTo"/>.
    /// </summary>
    public static bool IsLoopbackDevTrustEnabled(bool devTrustFlag, System.Uri gatewayUrl)
    {
        ArgumentNullException.ThrowIfNull(gatewayUrl);
            // Both conditions are required; a set flag alone never relaxes validation for a remote
            // host.
            return devTrustFlag && IsLoopback(gatewayUrl);
    }

    public static bool IsLoopback(System.Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // Uri.IsLoopback covers names such as localhost; the IP parse also catches literal
        // loopback addresses like 127.0.0.2.
        if (uri.IsLoopback) return true;
        return System.Net.IPAddress.TryParse(uri.Host, out var ip) && System.Net.IPAddress.IsLoopback(ip);
    }

    /// <summary>
    /// Aplica la tolerancia al <see cref="HttpConnectionOptions"/> del cliente SignalR: al handler
    /// HTTP de la negociación y al ClientWebSocket. Si no se cumplen ambas condiciones, no hace nada
    /// y deja el cliente con la validación estricta.
    /// </summary>
    public static void ApplyTo(HttpConnectionOptions options, System.Uri gatewayUrl, bool devTrustFlag)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Returns before touching options, so the SignalR defaults for certificate validation stay
        // in place.
        if (!IsLoopbackDevTrustEnabled(devTrustFlag, gatewayUrl)) return;

        // El handler HTTP de la negociación.
        options.HttpMessageHandlerFactory = (HttpMessageHandler inner) =>
        {
            // Only an HttpClientHandler gets the callback; any other handler type passes through
            // with normal validation.
            if (inner is System.Net.Http.HttpClientHandler hch)
            {
                hch.ServerCertificateCustomValidationCallback = (_, _, _, _) => true;
            }
            return inner;
        };
            // Y el ClientWebSocket, que el handler HTTP no controla.
            options.WebSocketConfiguration = ws =>
            {
                // WebSocket connections bypass the HTTP handler, so without this the upgrade would
                // still reject the local certificate.
                ws.RemoteCertificateValidationCallback = (_, _, _, _) => true;
            };
    }
}
