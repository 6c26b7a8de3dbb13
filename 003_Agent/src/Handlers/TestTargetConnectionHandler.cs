/*
 * Tests connectivity to a target using the first registered tester whose TargetType matches the
 * command's, ignoring case. The test result is returned as JSON in the command payload.
 */
using System.Linq;
using System.Text.Json;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;

namespace Agent.Handlers;

public sealed class TestTargetConnectionHandler
{
    private IEnumerable<IConnectionTester> _testers;

    public TestTargetConnectionHandler(IEnumerable<IConnectionTester> testers) { _testers = testers; }

    public async System.Threading.Tasks.Task<AgentCommandResult> HandleAsync(TestTargetConnectionCommand cmd, System.Threading.CancellationToken ct)
    {
        var tester = _testers.FirstOrDefault(
            t => string.Equals(t.TargetType, cmd.TargetType, StringComparison.OrdinalIgnoreCase));

        // An unsupported target type produces a failed test result rather than a failed command.
        var result = tester == null
            ? new ConnectionTestResult(
                false,
                "Tipo de destino no soportado para prueba de conexión: " + cmd.TargetType + ".",
                false)
            : await tester.TestAsync(
                new ConnectionTestTarget(cmd.SiteName, cmd.Hostname, cmd.Port), ct);

        // Whenever this line is reached the command is Ok, and success or failure of the test
        // travels only inside PayloadJson.
        return AgentCommandResult.Ok() with { PayloadJson = JsonSerializer.Serialize(result) };
    }
}
