namespace Agent;

/// <summary>Opciones del agente, enlazadas desde la sección "Agent" de appsettings.json.</summary>
public sealed class AgentOptions
{
    public const string SectionName = "Agent";

    /// <summary>ID que el hub asignó al agente durante la inscripción (GUID público, WP6).</summary>
    public string AgentId { get; init; } = string.Empty;

    /// <summary>URL del hub de agentes (SignalR). Debe ser HTTPS: el túnel de identidad del WP5 es mTLS puro, sin fallback HTTP.</summary>
    public Uri HubUrl { get; init; } = new("https://localhost:5099/agents");

    /// <summary>
    /// En producción NUNCA debe ser true: la autenticación del túnel descansa en que la URL ya sea
    /// un endpoint HTTPS válido contra la CA pública.
    /// </summary>
    public bool DevTrustServerCertificate { get; init; }

    /// <summary>Directorio del token de inscripción (vault local).</summary>
    public string VaultDirectory { get; init; }
        = Path.Combine(AppContext.BaseDirectory, "vault");

    /// <summary>Transporte persistente del agente (D-06). Ausente equivale al modo legado de transferencia.</summary>
    public AgentTransportOptions Transport { get; init; } = new();

    /// <summary>Envelope C1 (WP6): cola offline durable del producto RMM.</summary>
    public AgentOfflineQueueClientOptions OfflineQueue { get; init; } = new();

    /// <summary>
    /// Devuelve una copia con el <see cref="AgentTransportOptions"/> reemplazado. Las
    /// opciones son init-only: así se aplica el transporte que fija el comando en caliente
    /// (WP14, TransportTrial).
    /// </summary>
    public AgentOptions WithTransport(AgentTransportOptions transport)
    {
        ArgumentNullException.ThrowIfNull(transport);
        // Every property must be copied here. One added to AgentOptions but left out of this list
        // silently reverts to its default in the copy.
        return new AgentOptions
        {
            AgentId = AgentId,
            HubUrl = HubUrl,
            VaultDirectory = VaultDirectory,
            Transport = transport,
            OfflineQueue = OfflineQueue,
            DevTrustServerCertificate = DevTrustServerCertificate,
        };
    }
}

/// <summary>Parámetros cliente del deposit durable; no son parte de la huella C1 firmada.</summary>
public sealed class AgentOfflineQueueClientOptions
{
    /// <summary>
    /// The defaults sit inside the validator's ranges: 5 of 1–60, 16 of 1–100, and 1000 exactly at
    /// the Capacity ceiling.
    /// </summary>
    public bool Enabled { get; init; } = true;
    public int PollSeconds { get; init; } = 5;
    public int BatchSize { get; init; } = 16;
    public int Capacity { get; init; } = 1000;
}

/// <summary>Canal de comandos del agente (D-06). El modo por defecto conserva DirectMtls.</summary>
public sealed class AgentTransportOptions
{
    /// <summary>"DirectMtls" o "OrbitRelay".</summary>
    public string Mode { get; init; } = "DirectMtls";

    /// <summary>Campos presentes solo cuando el enrolamiento confirmó el relay.</summary>
    public OrbitRelayTransportOptions? OrbitRelay { get; init; }
}

/// <summary>Anchor público del hub del relay; las credenciales de fragmentos quedan fuera del config.</summary>
public sealed class OrbitRelayTransportOptions
{
    /// <summary>Endpoint HTTPS del Orbit.Server interno.</summary>
    public string RelayUrl { get; init; } = string.Empty;
    public string? TlsPinSha256 { get; init; }
}

/// <summary>
/// Validación del arranque del agente. Falla rápido (en Program.Main) en vez de
/// dejar el servicio en crash-loop silencioso. El agente exige TLS puro (WP5).
/// </summary>
public static class AgentOptionsValidator
{
    /// <summary>Lanza InvalidOperationException si la configuración es inválida.</summary>
    public static void Validate(AgentOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // The empty default fails this check, so a missing Agent section stops startup here.
        if (!Guid.TryParse(options.AgentId, out _))
        {
            throw new InvalidOperationException(
                "Agent:AgentId must be the PublicId returned by the enrollment flow.");
        }

        if (options.HubUrl is null
            || !options.HubUrl.IsAbsoluteUri
            || options.HubUrl.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException(
                "Agent:HubUrl must be an absolute HTTPS URL for mTLS.");
        }

        // A value made only of whitespace counts as missing.
        if (string.IsNullOrWhiteSpace(options.VaultDirectory))
        {
            throw new InvalidOperationException("Agent:VaultDirectory is required.");
        }

        if (options.OfflineQueue is null
            || options.OfflineQueue.PollSeconds is < 1 or > 60
            || options.OfflineQueue.BatchSize is < 1 or > 100
            || options.OfflineQueue.Capacity is < 1 or > 1000)
        {
            throw new InvalidOperationException(
                "Agent:OfflineQueue contains values outside the supported bounds.");
        }

        // Transport can still be null when the JSON sets it to null explicitly, which replaces the
        // initializer's default.
        if (options.Transport is null)
        {
            throw new InvalidOperationException("Agent:Transport is required.");
        }

        // La semántica se comparte con la política de transporte: el primer problema
        // que reporta frena el arranque.
        var transportProblem = AgentTransportPolicy.FirstProblem(options.Transport);
        // Only the first problem is reported; fixing it may reveal the next one on the following
        // start.
        if (transportProblem is not null)
        {
            throw new InvalidOperationException(transportProblem.Message);
        }
    }

    internal static int EffectivePort(Uri uri)
        => uri.IsDefaultPort ? 443 : uri.Port;
}
