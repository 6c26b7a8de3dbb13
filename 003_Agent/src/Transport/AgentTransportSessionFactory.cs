/*
 * Picks the transport session for an episode from the configured mode string. "DirectMtls" returns
 * a session that needs no setup; "OrbitRelay" with relay options builds a WebSocket relay
 * connector and starts an Orbit tunnel signed with the identity's ECDSA private key; any other
 * mode throws.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace Agent.Transport;

public static class AgentTransportSessionFactory
{
    /// <summary>
    /// Not async, so argument and mode errors throw straight from the call, while relay failures
    /// come back inside the returned task.
    /// </summary>
    public static Task<IAgentTransportSession> OpenAsync(
        AgentOptions options,
        X509Certificate2 identity,
        Microsoft.Extensions.Logging.ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(loggerFactory);

        // Ordinal comparison: another casing such as "directmtls" does not match and ends in the
        // throw below.
        if (string.Equals(options.Transport.Mode, "DirectMtls", StringComparison.Ordinal))
        {
            return Task.FromResult<IAgentTransportSession>(new DirectMtlsTransportSession());
        }

        // OrbitRelay also needs its relay options; with null options it is rejected here, before
        // the null-forgiving read below.
        if (!string.Equals(options.Transport.Mode, "OrbitRelay", StringComparison.Ordinal)
            || options.Transport.OrbitRelay is null)
        {
            throw new InvalidOperationException("El transporte configurado para el agente no fue validado.");
        }

        return OpenOrbitRelayAsync(options, identity, loggerFactory, ct);
    }

    private static async Task<IAgentTransportSession> OpenOrbitRelayAsync(
        AgentOptions options,
        X509Certificate2 identity,
        Microsoft.Extensions.Logging.ILoggerFactory loggerFactory,
        CancellationToken ct)
    {
        // El túnel Orbit sigue siendo el canal cifrado del producto, encima del enlace TLS de
        // los WebSockets que le entrega el conector (§7.2).
        OrbitRelayTransportOptions tunnel = options.Transport.OrbitRelay!;

        // A certificate without an ECDSA private key, such as an RSA one, throws before any
        // connection is attempted.
        ECDsa signingKey = identity.GetECDsaPrivateKey()
            ?? throw new InvalidOperationException(
                "La identidad enrolada no tiene clave privada ECDSA. Todo el canal firma con " +
                "ECDSA P-256, la misma primitiva que el resto del producto.");

        // Se construye el conector; el handshake del túnel lo dispara OrbitTunnelSession.StartAsync.
        WebSocketSatelliteRelayConnector relayConnector = new(
            new Uri(tunnel.RelayUrl),
            tunnel.TlsPinSha256,
            loggerFactory.CreateLogger<WebSocketSatelliteRelayConnector>());
        OrbitTunnelSession tunnelSession = await OrbitTunnelSession.StartAsync(
            options.HubUrl, signingKey, relayConnector, loggerFactory, ct);

        return tunnelSession;
    }
}
