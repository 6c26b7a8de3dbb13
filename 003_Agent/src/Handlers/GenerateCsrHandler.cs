/*
 * Creates a CSR for the requested DNS names and key algorithm, stores the private key in the local
 * vault, and returns only the CSR and the vault reference.
 */
using Agent.Crypto;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;

namespace Agent.Handlers;

public sealed class GenerateCsrHandler
{
    private readonly ISecretStore _vault;
    public GenerateCsrHandler(ISecretStore vault) => _vault = vault;

    public async Task<AgentCommandResult> HandleAsync(GenerateCsrCommand cmd, CancellationToken ct)
    {
        var (csrDer, privateKeyPem) = KeyMaterialService.GenerateCsr(cmd.DnsNames, cmd.KeyAlgorithm);
        // La clave privada NUNCA se devuelve a Core: se queda cifrada en el vault local.
        var keyRef = await _vault.StoreAsync($"key-{cmd.DnsNames[0]}", privateKeyPem, ct);
        // The vault key name is built from the first DNS name, so DnsNames needs at least one
        // entry.
        return AgentCommandResult.Ok(new AgentStepResult("GenerateCsr", true)) with
        {
            CsrDer = csrDer,
            PrivateKeyLocationRef = keyRef
        };
    }
}
