/*
 * Opens a SignalR connection to the gateway that presents the identity certificate as its TLS
 * client certificate, then invokes the hub method EnrollWithRelay with the token and agent name
 * and returns the receipt.
 */
using System.Security.Cryptography.X509Certificates;
using Agent.Transport;
using ControlPlane.Core.Security;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;

namespace Agent.Enrollment {
    public sealed class SignalRAgentEnrollmentClient : IAgentEnrollmentClient {
        public async Task<AgentEnrollmentReceipt> EnrollAsync(
            Uri gatewayUrl,
            string token,
            string agentName,
            X509Certificate2 identity,
            bool trustDevServer,
            CancellationToken ct) {
            HubConnection connection = new HubConnectionBuilder()
                .WithUrl(gatewayUrl, options => {
                    options.ClientCertificates = new X509CertificateCollection { identity };
                    DevServerCertificateTrust.ApplyTo(options, gatewayUrl, trustDevServer);
                })
                .Build();
            // Tying disposal to method exit means a failed StartAsync or invocation still tears
            // the connection down.
            await using HubConnection _ = connection;

            await connection.StartAsync(ct);
            return await connection.InvokeAsync<AgentEnrollmentReceipt>("EnrollWithRelay", token, agentName, ct);
        }
    }
}
