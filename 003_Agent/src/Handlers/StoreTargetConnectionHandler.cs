/*
 * Stores a target connection through the credential envelope processor and maps the outcome to a
 * command result.
 */
using System;
using Agent.Security;
using ControlPlane.Core.Commands;

namespace Agent.Handlers;

public sealed class StoreTargetConnectionHandler
{
    private AgentCredentialEnvelopeProcessor _processor;

    public StoreTargetConnectionHandler(AgentCredentialEnvelopeProcessor processor) { _processor = processor; }

    /// <summary>
    /// Cancellation is rethrown instead of being reported as a failure. Envelope errors return
    /// their own code, and any other exception becomes CONNECTION_STORE_FAILED with no exception
    /// detail in the result.
    /// </summary>
    public async System.Threading.Tasks.Task<AgentCommandResult> HandleAsync(StoreTargetConnectionCommand cmd, System.Threading.CancellationToken ct)
    {
        try
        {
            await _processor.StoreAsync(cmd, ct);
            return AgentCommandResult.Ok(new AgentStepResult("StoreConnection", true, null));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (CredentialEnvelopeException ex)
        {
            return AgentCommandResult.Fail(ex.Code);
        }
        catch (Exception)
        {
            return AgentCommandResult.Fail("CONNECTION_STORE_FAILED");
        }
    }
}
