using ControlPlane.Core.Security;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace Agent;

public sealed partial class AgentConnection
{
    /// <summary>
    /// Se anuncia al control plane (llave de credenciales, perfil del host y transporte) y liga el
    /// recibo al contexto de seguridad. La misma ruta sirve al arranque, a la reconexión, al
    /// reintento periódico y al anuncio del transporte confirmado; el gate los serializa.
    /// </summary>
    private async Task RegisterAsync(CancellationToken ct)
    {
        await registerGate.WaitAsync(ct);
        try
        {
            // Without a key store only the throwaway public key goes out, so nothing can be
            // sealed to this agent.
            AgentCredentialKeyDescriptor credentialKey = keyStore is not null
                ? await keyStore.GetDescriptorAsync(ct)
                : registrationOnlyDescriptor;
            // The trial declares its own state at each registration, so the announcement after a
            // commit reports it as no longer pending.
            AgentHostProfileDescriptor profile = transportTrial is null
                ? hostProfile
                : hostProfile with { TransportTrialPending = transportTrial.IsPending };
            AgentRegistrationReceipt receipt = await connection.InvokeAsync<AgentRegistrationReceipt>(
                "Register", agentId, credentialKey, profile, transportDescriptor, ct);
            runtime?.Update(receipt);
            Interlocked.Exchange(ref sessionOpen, 1);
            logger?.LogInformation("Satellite {AgentId} registrado ante el control plane por {Mode}.",
                agentId, transportDescriptor.Mode);
        }
        finally
        {
            registerGate.Release();
        }
    }
}
