/*
 * Calls ACM's ImportCertificate, GetCertificate, DeleteCertificate and ListCertificates actions.
 * Each builds a JSON body and passes it to CallAsync, which signs the request with the region and
 * credentials from AwsAcmConnection. CallAsync turns a non-success status into an
 * HttpRequestException carrying the error code. The HTTP handler is injectable, and the
 * parameterless constructor uses SocketsHttpHandler. GetServedThumbprintAsync is a separate direct
 * TLS probe of a host.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Agent.Installers.AwsAcm;

/// <summary>
/// ACM over its JSON 1.1 protocol: POST / to acm.&lt;region&gt;.amazonaws.com with
/// X-Amz-Target "CertificateManager.&lt;Action&gt;", signed with SigV4.
/// </summary>
public sealed class AcmClient(HttpMessageHandler handler) : IAcmClient
{
    private const string JsonType = "application/x-amz-json-1.1";
    /// <summary>
    /// One HttpClient per instance, built over the given handler.
    /// </summary>
    private readonly HttpClient _http = new(handler);

    public AcmClient() : this(new SocketsHttpHandler()) { }

    public async Task<string> ImportCertificateAsync(AwsAcmConnection conn, string certificatePem, string? chainPem,
        string privateKeyPem, string? certificateArn, CancellationToken ct)
    {
        // Certificate, PrivateKey and CertificateChain are blobs: base64 of the PEM text.
        var body = new JsonObject { ["Certificate"] = Blob(certificatePem), ["PrivateKey"] = Blob(privateKeyPem) };
        // A blank or whitespace chain is left out rather than sent as an empty blob.
        if (!string.IsNullOrWhiteSpace(chainPem)) body["CertificateChain"] = Blob(chainPem);
        // With an ARN, ACM re-imports into that existing certificate. Without one, it creates a
        // new certificate whose ARN is returned.
        if (certificateArn is not null) body["CertificateArn"] = certificateArn;
        var res = await CallAsync(conn, "ImportCertificate", body, ct);
        return (string?)res["CertificateArn"] ?? throw new InvalidOperationException("ACM no devolvió CertificateArn.");
    }

    public async Task<(string CertificatePem, string? ChainPem)> GetCertificateAsync(AwsAcmConnection conn, string certificateArn, CancellationToken ct)
    {
        var res = await CallAsync(conn, "GetCertificate", new JsonObject { ["CertificateArn"] = certificateArn }, ct);
        return ((string?)res["Certificate"] ?? throw new InvalidOperationException("ACM no devolvió Certificate."),
                (string?)res["CertificateChain"]);
    }

    public Task DeleteCertificateAsync(AwsAcmConnection conn, string certificateArn, CancellationToken ct) =>
        CallAsync(conn, "DeleteCertificate", new JsonObject { ["CertificateArn"] = certificateArn }, ct);

    /// <summary>
    /// MaxItems 1 keeps the probe small. Only the call's success matters.
    /// </summary>
    public Task TestConnectionAsync(AwsAcmConnection conn, CancellationToken ct) =>
        CallAsync(conn, "ListCertificates", new JsonObject { ["MaxItems"] = 1 }, ct);

    /// <summary>
    /// Base64 of the PEM's UTF-8 bytes.
    /// </summary>
    private static string Blob(string pem) => Convert.ToBase64String(Encoding.UTF8.GetBytes(pem));

    private async Task<JsonNode> CallAsync(AwsAcmConnection conn, string action, JsonObject body, CancellationToken ct)
    {
        // Serialized once, so the bytes that are hashed for the signature are exactly the bytes
        // sent.
        var payload = Encoding.UTF8.GetBytes(body.ToJsonString());
        var host = $"acm.{conn.Region}.amazonaws.com";
        var amzDate = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        var target = "CertificateManager." + action;
        // Lowercase names for the signed headers. Each value must equal what the request actually
        // carries, which is why the same host, amzDate and target are reused below.
        var signed = new Dictionary<string, string>
        {
            ["content-type"] = JsonType, ["host"] = host, ["x-amz-date"] = amzDate, ["x-amz-target"] = target,
        };
        // Path "/" with no query string, matching the "/" and "" passed to the signer.
        using var req = new HttpRequestMessage(HttpMethod.Post, $"https://{host}/") { Content = new ByteArrayContent(payload) };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue(JsonType);
        req.Headers.Add("X-Amz-Date", amzDate);
        req.Headers.Add("X-Amz-Target", target);
        // TryAddWithoutValidation adds the value as given, without HttpClient parsing the
        // Authorization header.
        req.Headers.TryAddWithoutValidation("Authorization",
            AwsSigV4.Authorization(conn.AccessKeyId, conn.SecretAccessKey, conn.Region, "acm", amzDate, "POST", "/", "", signed, payload));
        using var res = await _http.SendAsync(req, ct);
        var text = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
        {
            // Errors come as {"__type": "...#Code", "message": "..."}.
            string? type = null;
            // Keeps the text after the last '#', e.g. "a.b#SomeError" gives "SomeError". A body
            // that does not parse leaves type null.
            try { type = ((string?)JsonNode.Parse(text)?["__type"])?.Split('#')[^1]; }
            catch (Exception e) when (e is JsonException or InvalidOperationException) { }
            throw new HttpRequestException($"ACM rechazó {action} (HTTP {(int)res.StatusCode} {type}).", null, res.StatusCode);
        }
        // An empty body becomes an empty object, so callers' indexers yield null instead of
        // parsing failing.
        return text.Length == 0 ? new JsonObject() : JsonNode.Parse(text)!;
    }

    public async Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, ct);
        await using var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct);
        var cert = ssl.RemoteCertificate;
        // Uppercase hex SHA-256 over the DER bytes, the same form the other targets' probes
        // return.
        return cert is null ? null : Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));
    }
}
