using Agent.Enrollment;
using Agent.Transport;
using ControlPlane.Core.Commands;
using Microsoft.Extensions.Logging;

namespace Agent.Handlers;

/// <summary>
/// SetTransport (ADR-020): valida el transporte pedido con la misma política del arranque, lo
/// escribe como prueba en la configuración de runtime (el anterior queda como respaldo) y pide
/// cerrar el episodio para que el siguiente salga por el transporte nuevo.
/// </summary>
public sealed class SetTransportHandler
{
    /// <summary>Lets the signed result leave over the current connection before the episode closes it.</summary>
    private static readonly TimeSpan EndEpisodeAfter = TimeSpan.FromSeconds(1);

    private readonly AgentOptions _options;
    private readonly AgentRuntimeConfigurationLocation _location;
    private readonly Action _requestEpisodeEnd;
    private readonly ILogger<SetTransportHandler> _logger;

    public SetTransportHandler(
        AgentOptions options,
        AgentRuntimeConfigurationLocation location,
        Action requestEpisodeEnd,
        ILogger<SetTransportHandler> logger)
    {
        _options = options;
        _location = location;
        _requestEpisodeEnd = requestEpisodeEnd;
        _logger = logger;
    }

    public Task<AgentCommandResult> HandleAsync(SetTransportCommand cmd, CancellationToken ct)
    {
        // The relay section exists only when the command carries relay fields; the policy then
        // decides whether they belong to the mode.
        AgentTransportOptions transport = new()
        {
            Mode = cmd.Mode,
            OrbitRelay = cmd.RelayUrl is null && cmd.TlsPinSha256 is null
                ? null
                : new OrbitRelayTransportOptions
                {
                    RelayUrl = cmd.RelayUrl ?? string.Empty,
                    TlsPinSha256 = AgentRuntimeConfigurationWriter.NormalizeTlsPin(cmd.TlsPinSha256),
                },
        };
        if (AgentTransportPolicy.FirstProblem(transport) is { } problem)
        {
            _logger.LogWarning("SetTransport rechazado ({Codigo}): {Motivo}", problem.Code, problem.Message);
            return Task.FromResult(AgentCommandResult.Fail(problem.Code, new AgentStepResult("ValidateTransport", false, problem.Message)));
        }

        try
        {
            new TransportTrial(_location.Path).Begin(_options.WithTransport(transport));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(exception, "No se pudo escribir el transporte nuevo en {Archivo}.", _location.Path);
            return Task.FromResult(AgentCommandResult.Fail("TRANSPORT_WRITE_FAILED", new AgentStepResult("WriteRuntimeConfiguration", false)));
        }

        _logger.LogInformation("Transporte {Modo} escrito a prueba en {Archivo}; se cierra el episodio.", transport.Mode, _location.Path);
        _ = Task.Delay(EndEpisodeAfter, CancellationToken.None).ContinueWith(_ => _requestEpisodeEnd(), TaskScheduler.Default);
        return Task.FromResult(AgentCommandResult.Ok(
            new AgentStepResult("ValidateTransport", true),
            new AgentStepResult("WriteRuntimeConfiguration", true)));
    }
}
