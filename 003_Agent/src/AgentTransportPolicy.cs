namespace Agent;

/// <summary>Un problema del transporte configurado: el código viaja al control plane, el mensaje al log.</summary>
public sealed record AgentTransportProblem(string Code, string Message);

/// <summary>
/// Reglas del transporte del agente (D-06), compartidas por el arranque, la lectura de cada
/// episodio y el comando SetTransport: lo que una falla, las otras tampoco lo aceptan.
/// </summary>
public static class AgentTransportPolicy
{
    /// <summary>Devuelve el primer problema, o null si el transporte se puede usar.</summary>
    public static AgentTransportProblem? FirstProblem(AgentTransportOptions transport)
    {
        ArgumentNullException.ThrowIfNull(transport);
        // Mode names are compared ordinally, as AgentTransportSessionFactory does.
        if (string.Equals(transport.Mode, "DirectMtls", StringComparison.Ordinal))
        {
            // A relay section beside DirectMtls would be silently ignored; it is refused instead.
            return transport.OrbitRelay is null
                ? null
                : new("TRANSPORT_RELAY_UNEXPECTED", "Agent:Transport:OrbitRelay is only allowed with Mode OrbitRelay.");
        }

        if (!string.Equals(transport.Mode, "OrbitRelay", StringComparison.Ordinal))
        {
            return new("TRANSPORT_MODE_UNKNOWN", "Agent:Transport:Mode must be DirectMtls or OrbitRelay.");
        }

        if (transport.OrbitRelay is null)
        {
            return new("TRANSPORT_RELAY_MISSING", "Agent:Transport:OrbitRelay is required with Mode OrbitRelay.");
        }

        if (!Uri.TryCreate(transport.OrbitRelay.RelayUrl, UriKind.Absolute, out Uri? relay) || relay.Scheme != Uri.UriSchemeHttps)
        {
            return new("TRANSPORT_RELAY_URL_INVALID", "Agent:Transport:OrbitRelay:RelayUrl must be an absolute HTTPS URL.");
        }

        // No pin means the relay certificate is checked against the system trust instead.
        string? pin = transport.OrbitRelay.TlsPinSha256;
        if (pin is not null && (pin.Length != 64 || !pin.All(Uri.IsHexDigit)))
        {
            return new("TRANSPORT_RELAY_PIN_INVALID", "Agent:Transport:OrbitRelay:TlsPinSha256 must be the SHA-256 of the relay certificate in 64 hex digits.");
        }

        return null;
    }
}
