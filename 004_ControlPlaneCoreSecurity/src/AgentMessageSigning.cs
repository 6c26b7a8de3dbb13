using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ControlPlane.Core.Commands;

namespace ControlPlane.Core.Security;

/// <summary>
/// Llave ECDSA P-256 / SHA-256 que firma mensajes del canal: la del control plane firma comandos
/// (su pública viaja en el recibo de registración) y la identidad enrolada del agente firma resultados.
/// </summary>
public sealed class AgentMessageSigningKey : IDisposable
{
    private readonly ECDsa key;

    private AgentMessageSigningKey(ECDsa key) => this.key = key;

    public static AgentMessageSigningKey Create() => new(ECDsa.Create(ECCurve.NamedCurves.nistP256));

    public static AgentMessageSigningKey FromCertificate(X509Certificate2 certificate) =>
        new(certificate.GetECDsaPrivateKey()
            ?? throw new AgentMessageProtocolException("AGENT_SIGNING_KEY_UNSUPPORTED"));

    public string PublicKeySpkiBase64 => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    public string Sign(byte[] data) => Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256));

    public static bool Verify(string publicKeySpkiBase64, byte[] data, string signatureBase64)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiBase64), out _);
            return ecdsa.VerifyData(data, Convert.FromBase64String(signatureBase64), HashAlgorithmName.SHA256);
        }
        // Una llave o firma mal codificada es una firma que no verifica.
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return false; }
    }

    public static bool Verify(X509Certificate2 certificate, byte[] data, string signatureBase64)
    {
        try
        {
            using var ecdsa = certificate.GetECDsaPublicKey();
            return ecdsa is not null
                && ecdsa.VerifyData(data, Convert.FromBase64String(signatureBase64), HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return false; }
    }

    public void Dispose() => key.Dispose();
}

/// <summary>
/// Comando firmado por el control plane para un agente. La firma cubre todos los campos salvo la
/// firma misma; el payload es el JSON del <see cref="AgentCommand"/> con su discriminador.
/// </summary>
public sealed record SignedAgentCommandEnvelope(
    string Version,
    Guid TenantPublicId,
    Guid AgentPublicId,
    Guid MessageId,
    long Sequence,
    string IdempotencyKey,
    string NonceBase64,
    long IssuedAtUnixSeconds,
    long ExpiresAtUnixSeconds,
    string PayloadBase64,
    string SignatureBase64)
{
    public const string CurrentVersion = "clm-agent-command-v1";

    /// <summary>Sequence la asigna el control plane, creciente por agente (cola offline incluida).</summary>
    public static SignedAgentCommandEnvelope Sign(AgentMessageSigningKey key, Guid tenantPublicId, Guid agentPublicId,
        Guid messageId, long sequence, string idempotencyKey, AgentCommand command, DateTimeOffset issuedAt, TimeSpan lifetime)
    {
        var unsigned = new SignedAgentCommandEnvelope(CurrentVersion, tenantPublicId, agentPublicId, messageId, sequence,
            idempotencyKey, Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)), issuedAt.ToUnixTimeSeconds(),
            issuedAt.Add(lifetime).ToUnixTimeSeconds(),
            Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes<AgentCommand>(command)), string.Empty);
        return unsigned with { SignatureBase64 = key.Sign(unsigned.SignedBytes()) };
    }

    public bool VerifySignature(string publicKeySpkiBase64) =>
        AgentMessageSigningKey.Verify(publicKeySpkiBase64, SignedBytes(), SignatureBase64);

    public AgentCommand ReadCommand()
    {
        try
        {
            return JsonSerializer.Deserialize<AgentCommand>(Convert.FromBase64String(PayloadBase64))
                ?? throw new AgentMessageProtocolException("AGENT_COMMAND_PAYLOAD_INVALID");
        }
        catch (Exception ex) when (ex is FormatException or JsonException or NotSupportedException)
        {
            throw new AgentMessageProtocolException("AGENT_COMMAND_PAYLOAD_INVALID");
        }
    }

    private byte[] SignedBytes() => AgentWireEncoding.Encode("command", Version, TenantPublicId, AgentPublicId,
        MessageId, Sequence, IdempotencyKey, NonceBase64, IssuedAtUnixSeconds, ExpiresAtUnixSeconds, PayloadBase64);
}

/// <summary>
/// Resultado de un comando, firmado por el agente con la llave de su certificado enrolado y ligado
/// al MessageId y Sequence del comando. El payload es el JSON del <see cref="AgentCommandResult"/>.
/// </summary>
public sealed record SignedAgentCommandResult(
    string Version,
    Guid TenantPublicId,
    Guid AgentPublicId,
    Guid MessageId,
    long Sequence,
    long CompletedAtUnixSeconds,
    string PayloadBase64,
    string SignatureBase64)
{
    public const string CurrentVersion = "clm-agent-result-v1";

    public static string EncodePayload(AgentCommandResult result) =>
        Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(result));

    public static SignedAgentCommandResult Sign(AgentMessageSigningKey key, Guid tenantPublicId, Guid agentPublicId,
        Guid messageId, long sequence, long completedAtUnixSeconds, string payloadBase64)
    {
        var unsigned = new SignedAgentCommandResult(CurrentVersion, tenantPublicId, agentPublicId, messageId, sequence,
            completedAtUnixSeconds, payloadBase64, string.Empty);
        return unsigned with { SignatureBase64 = key.Sign(unsigned.SignedBytes()) };
    }

    public bool VerifySignature(X509Certificate2 agentCertificate) =>
        AgentMessageSigningKey.Verify(agentCertificate, SignedBytes(), SignatureBase64);

    public AgentCommandResult ReadResult()
    {
        try
        {
            return JsonSerializer.Deserialize<AgentCommandResult>(Convert.FromBase64String(PayloadBase64))
                ?? throw new AgentMessageProtocolException("AGENT_RESULT_PAYLOAD_INVALID");
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            throw new AgentMessageProtocolException("AGENT_RESULT_PAYLOAD_INVALID");
        }
    }

    private byte[] SignedBytes() => AgentWireEncoding.Encode("result", Version, TenantPublicId, AgentPublicId,
        MessageId, Sequence, CompletedAtUnixSeconds, PayloadBase64);
}

/// <summary>El código viaja como mensaje, como en los errores del sobre de credenciales.</summary>
public sealed class AgentMessageProtocolException(string code) : Exception(code)
{
    public string Code { get; } = code;
}
