namespace ControlPlane.Core.Security;

/// <summary>
/// Respuesta del control plane a la registración: la identidad a la que quedó ligada la conexión
/// y la llave pública (SPKI en Base64, ECDSA P-256) con la que firma los comandos del agente.
/// </summary>
public sealed record AgentRegistrationReceipt(
    Guid TenantPublicId,
    Guid AgentPublicId,
    string CommandSigningPublicKeySpkiBase64);

/// <summary>
/// La llave pública (SPKI en Base64) que el agente publica para que le sellen credenciales.
/// KeyId es el SHA-256 hex en minúsculas de esa SPKI.
/// </summary>
public sealed record AgentCredentialKeyDescriptor(
    string Version,
    string KeyId,
    string Algorithm,
    string PublicKeySpkiBase64,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset ExpiresAtUtc);
