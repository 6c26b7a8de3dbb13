namespace ControlPlane.Core.Security;

/// <summary>
/// Credencial de un destino sellada para un agente: una clave AES-256-GCM de contenido envuelta
/// con RSA-OAEP-256 bajo la clave pública que el agente publicó (KeyId), con los metadatos
/// ligados como datos adicionales.
/// </summary>
public sealed record AgentCredentialEnvelope(
    string Version,
    string Algorithm,
    Guid TenantPublicId,
    Guid AgentPublicId,
    Guid TargetPublicId,
    string KeyId,
    string VaultKey,
    string Purpose,
    string CredentialType,
    long IssuedAtUnixSeconds,
    long ExpiresAtUnixSeconds,
    string NonceBase64,
    string IvBase64,
    string WrappedKeyBase64,
    string CiphertextBase64);
