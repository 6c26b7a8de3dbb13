// Stand-in, not AWS: the ACM calls the agent makes (JSON 1.1, POST / with X-Amz-Target
// CertificateManager.*) on acm.<region>.amazonaws.com. It checks each request's SigV4 signature
// against the AwsAcm:AccessKeyId/SecretAccessKey of its configuration, keeps the certificates it
// was sent, and serves the one imported last on Serve:AwsAcm.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

public static class AwsAcmStandIn
{
    private sealed record Entry(string CertificatePem, string? ChainPem, string KeyPem, long Seq);

    public static void MapAwsAcm(this WebApplication app)
    {
        var cfg = app.Configuration.GetSection("AwsAcm");
        var served = app.Services.GetRequiredService<ServedCertificates>();
        var certs = new ConcurrentDictionary<string, Entry>();
        long seq = 0;

        // The certificate in use is the one imported last among those still there.
        void Serve()
        {
            if (certs.Values.OrderByDescending(e => e.Seq).FirstOrDefault() is { } e) served.Bind("AwsAcm", e.CertificatePem, e.KeyPem);
        }

        app.MapPost("/", async (HttpRequest req) =>
        {
            using var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            var payload = ms.ToArray();
            if (SignatureError(req, payload, cfg) is { } refused) return refused;
            var body = payload.Length == 0 ? new JsonObject() : JsonNode.Parse(payload)!;
            var region = req.Host.Host.Split('.')[1];
            string? Arn() => (string?)body["CertificateArn"];
            static string Text(JsonNode? blob) => Encoding.UTF8.GetString(Convert.FromBase64String((string)blob!));

            switch (req.Headers["X-Amz-Target"].ToString())
            {
                case "CertificateManager.ImportCertificate":
                    // When an import has no CertificateArn, the new ARN takes its region from the
                    // host name. Its account is AccountId from configuration, or a fixed number
                    // when that is unset. ACM itself uses the caller's account.
                    var arn = Arn() ?? $"arn:aws:acm:{region}:{cfg["AccountId"] ?? "123456789012"}:certificate/{Guid.NewGuid()}";
                    if (Arn() is not null && !certs.ContainsKey(arn)) return Fail("ResourceNotFoundException", "Could not find certificate " + arn);
                    var entry = new Entry(Text(body["Certificate"]), body["CertificateChain"] is null ? null : Text(body["CertificateChain"]),
                        Text(body["PrivateKey"]), Interlocked.Increment(ref seq));
                    try { using var _ = X509Certificate2.CreateFromPem(entry.CertificatePem, entry.KeyPem); }
                    catch (CryptographicException) { return Fail("ValidationException", "The private key does not match the certificate."); }
                    certs[arn] = entry;
                    Serve();
                    return Ok(new JsonObject { ["CertificateArn"] = arn });
                case "CertificateManager.GetCertificate":
                    if (Arn() is not { } getArn || !certs.TryGetValue(getArn, out var got)) return Fail("ResourceNotFoundException", "Could not find certificate " + Arn());
                    var res = new JsonObject { ["Certificate"] = got.CertificatePem };
                    if (got.ChainPem is not null) res["CertificateChain"] = got.ChainPem;
                    return Ok(res);
                case "CertificateManager.DeleteCertificate":
                    if (Arn() is not { } delArn || !certs.TryRemove(delArn, out _)) return Fail("ResourceNotFoundException", "Could not find certificate " + Arn());
                    Serve();
                    return Ok(new JsonObject());
                case "CertificateManager.ListCertificates":
                    // ListCertificates returns at most MaxItems ARNs (1000 when MaxItems is
                    // absent). It gives no NextToken, and each summary holds only CertificateArn.
                    // Real ACM pages its results with NextToken and gives more fields per summary,
                    // such as DomainName.
                    var max = (int?)body["MaxItems"] ?? 1000;
                    return Ok(new JsonObject
                    {
                        ["CertificateSummaryList"] = new JsonArray(certs.Keys.Take(max)
                            .Select(a => (JsonNode)new JsonObject { ["CertificateArn"] = a }).ToArray()),
                    });
                default:
                    return Fail("UnknownOperationException", "Unknown operation");
            }
        }).RequireHost("*.amazonaws.com");
    }

    /// <summary>Recomputes the request's SigV4 signature from what arrived; null when it matches.</summary>
    private static IResult? SignatureError(HttpRequest req, byte[] payload, IConfiguration cfg)
    {
        var auth = req.Headers.Authorization.ToString();
        if (!auth.StartsWith("AWS4-HMAC-SHA256 ", StringComparison.Ordinal)) return Fail("MissingAuthenticationTokenException", "Missing Authentication Token");
        var fields = auth[17..].Split(',', StringSplitOptions.TrimEntries)
            .Select(f => f.Split('=', 2)).Where(f => f.Length == 2).ToDictionary(f => f[0], f => f[1]);
        var scope = fields.GetValueOrDefault("Credential", "").Split('/');
        if (scope.Length != 5 || scope[0] != cfg["AccessKeyId"])
            return Fail("UnrecognizedClientException", "The security token included in the request is invalid.");
        var amzDate = req.Headers["X-Amz-Date"].ToString();
        if (!DateTime.TryParseExact(amzDate, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at)
            || Math.Abs((DateTime.UtcNow - at).TotalMinutes) > 15 || scope[1] != amzDate[..8])
            return Fail("InvalidSignatureException", "Signature expired or date does not match the credential scope.");
        var names = fields.GetValueOrDefault("SignedHeaders", "").Split(';');
        // Header values are only trimmed here. SigV4 as AWS applies it also collapses runs of
        // spaces inside a value.
        var headers = string.Concat(names.Select(n => n + ":" + (n == "host" ? req.Host.Value ?? "" : req.Headers[n].ToString()).Trim() + "\n"));
        // The path and query go into the canonical request exactly as received. SigV4 as AWS
        // applies it URI-encodes the path and sorts the query parameters by name.
        var canonical = string.Join('\n', req.Method, req.Path.Value, req.QueryString.Value?.TrimStart('?') ?? "", headers,
            string.Join(';', names), Convert.ToHexStringLower(SHA256.HashData(payload)));
        var toSign = $"AWS4-HMAC-SHA256\n{amzDate}\n{string.Join('/', scope[1..])}\n{Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)))}";
        var key = Encoding.UTF8.GetBytes("AWS4" + cfg["SecretAccessKey"]);
        foreach (var part in scope[1..].Append(toSign)) key = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(part));
        return Convert.ToHexStringLower(key) == fields.GetValueOrDefault("Signature") ? null
            : Fail("InvalidSignatureException", "The request signature we calculated does not match the signature you provided.");
    }

    private static IResult Ok(JsonObject body) => Results.Content(body.ToJsonString(), "application/x-amz-json-1.1");

    private static IResult Fail(string type, string message) => Results.Content(
        new JsonObject { ["__type"] = type, ["message"] = message }.ToJsonString(), "application/x-amz-json-1.1", null, 400);
}
