using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;

namespace Agent.Transport;

public static class AgentHubConnectionFactory
{
    public static HubConnection Create(
        System.Uri hubUrl,
        System.Security.Cryptography.X509Certificates.X509Certificate2 identity,
        System.Net.IWebProxy? proxy,
        bool automaticReconnect,
        bool trustDevServerCertificate = false)
    {
        ArgumentNullException.ThrowIfNull(hubUrl);
        ArgumentNullException.ThrowIfNull(identity);

        // The enrolled certificate is attached to every connection, including the negotiation
        // request and the WebSocket upgrade.
        var builder = new HubConnectionBuilder().WithUrl(hubUrl, options =>
        {
            // Presenta la identidad mTLS enrolada.
            options.ClientCertificates = [identity];
            if (proxy is not null)
            {
                options.Proxy = proxy;
            }

            // Tolerancia al certificado auto-firmado del control plane local, solo en desarrollo.
            DevServerCertificateTrust.ApplyTo(options, hubUrl, trustDevServerCertificate);
        });

        if (automaticReconnect)
        {
            // ADR-014: el reintento de la capa del producto ya acaba; esto gestiona los cortes
            // transitorios del WebSocket/TLS para que el agente vuelva a registrarse y a recibir
            // jobs sin reiniciarse.
            builder = builder.WithAutomaticReconnect(new ResilientRetryPolicy());
        }

        return builder.Build();
    }

    /// <summary>El predeterminado de SignalR son 0/2/10/30s y se rinde al cuarto intento.
    /// Este sigue la misma escalera y después no se rinde jamás: reintenta cada 60s.</summary>
    private sealed class ResilientRetryPolicy : IRetryPolicy
    {
        /// <summary>
        /// Indexed by PreviousRetryCount: for example, retry 0 waits 0s, retry 3 waits 30s, and
        /// retry 4 onward waits 60s.
        /// </summary>
        private static readonly TimeSpan[] Schedule =
        [
            TimeSpan.Zero,
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(30),
        ];

        /// <summary>
        /// Never returns null, because null would make SignalR stop reconnecting and close the
        /// connection.
        /// </summary>
        public TimeSpan? NextRetryDelay(RetryContext retryContext)
        {
            // Nunca rinde: tras la escalera corta vuelve a probar cada 60s indefinidamente.
            return retryContext.PreviousRetryCount < Schedule.Length
                ? Schedule[retryContext.PreviousRetryCount]
                : TimeSpan.FromSeconds(60);
        }
    }
}
