using System.Text.Json;
using Agent.Crypto;
using Agent.Hypervisors;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;

namespace Agent.Handlers;

/// <summary>handler de hypervisor/VM discovery (management plane).
/// Resuelve la conexión nombrada desde el vault local
/// (<c>hypervisor-conn:&lt;Name&gt;</c>), enumera las VMs con el cliente del tipo
/// pedido y devuelve la lista en <see cref="AgentCommandResult.PayloadJson"/>
/// (array de <see cref="ControlPlane.Core.Contracts.Models.DiscoveredVmInfo"/>).
/// Fail-closed: los errores se devuelven como códigos, sin detalle técnico.</summary>
public sealed class EnumerateVmsHandler
{
    private readonly IEnumerable<IHypervisorClient> _clients;
    /// <summary>
    /// Holds the hypervisor credentials; they are read per command and never returned.
    /// </summary>
    private readonly ISecretStore _vault;

    // Shape de la conexión guardada por el wizard del hipervisor en una sola
    // clave del vault. No debe divergir del JSON que guarda
    // ConnectionsController.AddHypervisor.
    private sealed record VaultConnection(
        string? Host,
        string? Username,
        string? Password);

    public EnumerateVmsHandler(IEnumerable<IHypervisorClient> clients, ISecretStore vault)
    {
        _clients = clients;
        _vault = vault;
    }

    public async Task<AgentCommandResult> HandleAsync(EnumerateVmsCommand cmd, CancellationToken ct)
    {
        var client = _clients.FirstOrDefault(c =>
            string.Equals(c.TypeCode, cmd.TypeCode, StringComparison.OrdinalIgnoreCase));
        if (client is null)
            return AgentCommandResult.Fail("HYPERVISOR_TYPE_UNSUPPORTED");

        VaultConnection? vaulted;
        try
        {
            var json = await _vault.ResolveAsync($"hypervisor-conn:{cmd.ConnectionName}", ct);
            // A vault value of JSON "null" deserializes to null and is caught by the check below.
            vaulted = JsonSerializer.Deserialize<VaultConnection>(json);
        }
        catch (KeyNotFoundException)
        {
            return AgentCommandResult.Fail("HYPERVISOR_CONNECTION_NOT_FOUND");
        }
        catch (JsonException)
        {
            return AgentCommandResult.Fail("HYPERVISOR_CONNECTION_INVALID");
        }

        // Host, user and password are all required; blank or whitespace counts as missing.
        if (vaulted is null
            || string.IsNullOrWhiteSpace(vaulted.Host)
            || string.IsNullOrWhiteSpace(vaulted.Username)
            || string.IsNullOrWhiteSpace(vaulted.Password))
            return AgentCommandResult.Fail("HYPERVISOR_CONNECTION_INVALID");

        try
        {
            // No thumbprint is passed, so the management connection runs without TLS pinning.
            var conn = new HypervisorConnectionInfo(
                vaulted.Host,
                vaulted.Username,
                vaulted.Password,
                null /* ManagementCertThumbprint: sin thumbprint pinnado */);
            // EnumerateAsync may throw on login, HTTP status or JSON shape; all of those fall into
            // the generic failure code below.
            var vms = await client.EnumerateAsync(conn, ct);
            // The Count in the step detail and the serialized array come from the same list.
            return AgentCommandResult.Ok(
                new AgentStepResult("EnumerateVms", true, $"{vms.Count} VM(s)")) with
            {
                PayloadJson = JsonSerializer.Serialize(vms)
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation must propagate rather than become a failure code, or it would be
            // reported as a failed enumeration.
            throw; // el CommandDispatcher mapea la cancelación a Status=Cancelled
        }
        catch (PlatformNotSupportedException)
        {
            return AgentCommandResult.Fail("HYPERVISOR_PLATFORM_UNSUPPORTED");
        }
        catch (Exception)
        {
            // Fail-closed: nunca se ecoa el mensaje técnico (puede llevar host/URL).
            return AgentCommandResult.Fail("HYPERVISOR_ENUMERATION_FAILED");
        }
    }
}
