using System.Security.Cryptography;
using System.Text;

namespace ControlPlane.Core.Security;

/// <summary>
/// Formato del sobre de credenciales, común a quien sella (control plane) y a quien abre (agente).
/// </summary>
public static class AgentCredentialEnvelopeProtocol
{
    public const string Version = "1";
    public const string Algorithm = "RSA-OAEP-256+A256GCM";
    private const int TagSize = 16;

    /// <summary>
    /// Todos los metadatos del sobre salvo IV, llave envuelta y cifrado: cambiar cualquiera de
    /// ellos hace fallar el tag GCM.
    /// </summary>
    public static byte[] BuildAdditionalAuthenticatedData(AgentCredentialEnvelope e) => AgentWireEncoding.Encode(
        "clm-agent-credential-envelope", e.Version, e.Algorithm, e.TenantPublicId, e.AgentPublicId,
        e.TargetPublicId, e.KeyId, e.VaultKey, e.Purpose, e.CredentialType, e.IssuedAtUnixSeconds,
        e.ExpiresAtUnixSeconds, e.NonceBase64);

    /// <summary>
    /// Sella el JSON de la conexión para la llave que el agente publicó. La vida por defecto
    /// (dos minutos) cabe en los 180 s que el agente acepta.
    /// </summary>
    public static AgentCredentialEnvelope Seal(AgentCredentialKeyDescriptor key, Guid tenantPublicId, Guid agentPublicId,
        Guid targetPublicId, string vaultKey, string purpose, string credentialType, string credentialJson,
        DateTimeOffset now, TimeSpan? lifetime = null)
    {
        var contentKey = RandomNumberGenerator.GetBytes(32);
        var iv = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        var plain = Encoding.UTF8.GetBytes(credentialJson);
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.PublicKeySpkiBase64), out _);
            var issued = now.ToUnixTimeSeconds();
            var envelope = new AgentCredentialEnvelope(Version, Algorithm, tenantPublicId, agentPublicId, targetPublicId,
                key.KeyId, vaultKey, purpose, credentialType, issued,
                issued + (long)(lifetime ?? TimeSpan.FromMinutes(2)).TotalSeconds,
                Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)), Convert.ToBase64String(iv),
                Convert.ToBase64String(rsa.Encrypt(contentKey, RSAEncryptionPadding.OaepSHA256)), string.Empty);
            // El tag va al final del cifrado, como lo separa el agente al abrir.
            var sealedBytes = new byte[plain.Length + TagSize];
            using var aes = new AesGcm(contentKey, TagSize);
            aes.Encrypt(iv, plain, sealedBytes.AsSpan(0, plain.Length), sealedBytes.AsSpan(plain.Length),
                BuildAdditionalAuthenticatedData(envelope));
            return envelope with { CiphertextBase64 = Convert.ToBase64String(sealedBytes) };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(contentKey);
            CryptographicOperations.ZeroMemory(plain);
        }
    }
}

/// <summary>Campos con prefijo de longitud: dos listas distintas nunca dan los mismos bytes.</summary>
internal static class AgentWireEncoding
{
    public static byte[] Encode(params object[] fields)
    {
        using var buffer = new MemoryStream();
        Span<byte> length = stackalloc byte[4];
        foreach (var field in fields)
        {
            var bytes = Encoding.UTF8.GetBytes(Convert.ToString(field, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(length, bytes.Length);
            buffer.Write(length);
            buffer.Write(bytes);
        }
        return buffer.ToArray();
    }
}
