/*
 * Defines the commands the control plane sends to an agent and the result the agent returns. Each
 * command is a sealed record deriving from AgentCommand and registered with its own discriminator
 * string. Serializing through the base type needs that registration, so a new command type also
 * needs a JsonDerivedType attribute. A result pairs an overall Success flag and Message with
 * per-step outcomes, and can carry extra data set through init properties.
 */
using System.Text.Json.Serialization;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace ControlPlane.Core.Commands;

/// <summary>
/// Comando del control plane al agente. El discriminador "$type" viaja dentro del sobre firmado,
/// así que el tipo del comando queda cubierto por la firma.
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(GenerateCsrCommand), "GenerateCsr")]
[JsonDerivedType(typeof(DeployCertificateCommand), "DeployCertificate")]
[JsonDerivedType(typeof(StoreTargetConnectionCommand), "StoreTargetConnection")]
[JsonDerivedType(typeof(ScanEndpointsCommand), "ScanEndpoints")]
[JsonDerivedType(typeof(TestTargetConnectionCommand), "TestTargetConnection")]
[JsonDerivedType(typeof(ReprofilePackageCommand), "ReprofilePackage")]
[JsonDerivedType(typeof(EnumerateVmsCommand), "EnumerateVms")]
[JsonDerivedType(typeof(PublishHttpChallengeCommand), "PublishHttpChallenge")]
[JsonDerivedType(typeof(SetTransportCommand), "SetTransport")]
public abstract record AgentCommand;

public sealed record GenerateCsrCommand(IReadOnlyList<string> DnsNames, string KeyAlgorithm) : AgentCommand;

public sealed record DeployCertificateCommand(TargetBinding Binding, CertificateMaterial Material, ExpectedCertificate Expected) : AgentCommand;

public sealed record StoreTargetConnectionCommand(string VaultKey, AgentCredentialEnvelope? Envelope) : AgentCommand;

public sealed record ScanEndpointsCommand(IReadOnlyList<ScanEndpoint> Endpoints) : AgentCommand;

public sealed record ScanEndpoint(string Host, int Port);

public sealed record TestTargetConnectionCommand(string TargetType, string SiteName, string Hostname, int Port) : AgentCommand;

public sealed record ReprofilePackageCommand(string PackageUrl, string Sha256) : AgentCommand;

public sealed record EnumerateVmsCommand(string TypeCode, string ConnectionName) : AgentCommand;

/// <summary>WebRoot: raíz absoluta que sirve el sitio; el archivo queda en &lt;WebRoot&gt;/.well-known/acme-challenge/&lt;Token&gt;.</summary>
public sealed record PublishHttpChallengeCommand(string Token, string KeyAuthorization, string WebRoot) : AgentCommand;

public sealed record SetTransportCommand(string Mode, string? RelayUrl, string? TlsPinSha256) : AgentCommand;

/// <summary>
/// Detail defaults to null, so a step can be recorded with only its name and outcome.
/// </summary>
public sealed record AgentStepResult(string Step, bool Success, string? Detail = null);

public sealed record AgentCommandResult(bool Success, string? Message, IReadOnlyList<AgentStepResult> Steps)
{
    /// <summary>
    /// These optional fields stay null or false unless the caller sets them, because Ok and Fail
    /// never do. A caller adds them with an object initializer or a with expression.
    /// </summary>
    public string? BackupReference { get; init; }
    public bool RollbackVerified { get; init; }
    public string? PayloadJson { get; init; }
    public byte[]? CsrDer { get; init; }
    public string? PrivateKeyLocationRef { get; init; }

    /// <summary>
    /// Message stays null on success. Because steps is params, Ok() with no arguments gives an
    /// empty step list rather than null.
    /// </summary>
    public static AgentCommandResult Ok(params AgentStepResult[] steps) => new(true, null, steps);
    /// <summary>
    /// Success is false and the message is required; steps may still be empty.
    /// </summary>
    public static AgentCommandResult Fail(string message, params AgentStepResult[] steps) => new(false, message, steps);
}
