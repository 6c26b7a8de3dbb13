using System.Text.Json;
using Agent.Discovery;
using ControlPlane.Core.Commands;

namespace Agent.Handlers;

/// <summary>Inventario TLS: escanea cada endpoint pedido y devuelve la lista de
/// <see cref="ControlPlane.Core.Contracts.Models.DiscoveredCertInfo"/> (en el orden del comando)
/// en <see cref="AgentCommandResult.PayloadJson"/>. Un endpoint inalcanzable no falla el comando:
/// queda en la lista con Success=false.</summary>
public sealed class ScanEndpointsHandler(IEndpointScanner scanner)
{
    public async Task<AgentCommandResult> HandleAsync(ScanEndpointsCommand cmd, CancellationToken ct)
    {
        if (cmd.Endpoints is not { Count: > 0 })
            return AgentCommandResult.Fail("SCAN_ENDPOINTS_EMPTY");

        var results = await Task.WhenAll(cmd.Endpoints.Select(e => scanner.ScanAsync(e.Host, e.Port, ct)));
        // The scanner turns cancellation into unsuccessful entries; the command must not report
        // those as an inventory.
        ct.ThrowIfCancellationRequested();
        return AgentCommandResult.Ok(new AgentStepResult(
            "ScanEndpoints", true, $"{results.Count(r => r.Success)}/{results.Length} endpoint(s) con certificado")) with
        {
            PayloadJson = JsonSerializer.Serialize(results)
        };
    }
}
