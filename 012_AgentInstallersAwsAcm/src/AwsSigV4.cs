/*
 * Computes the AWS Signature Version 4 for one request in three steps: the canonical request, then
 * the string to sign with its date/region/service scope, then a signing key derived by chained
 * HMAC-SHA256. Authorization hashes the payload, calls Signature with the same header dictionary,
 * and builds the header value from both, so the signed header list it states always matches the
 * one that was signed.
 */
using System.Security.Cryptography;
using System.Text;

namespace Agent.Installers.AwsAcm;

/// <summary>AWS Signature Version 4 (AWS4-HMAC-SHA256) over a request's canonical form.</summary>
public static class AwsSigV4
{
    /// <summary>
    /// Hex signature. <paramref name="canonicalQuery"/> goes in as given (already sorted and
    /// encoded); header names are lower-cased and sorted, values trimmed.
    /// </summary>
    public static string Signature(string secretKey, string region, string service, string amzDate, string method,
        string path, string canonicalQuery, IEnumerable<KeyValuePair<string, string>> headers, string payloadSha256Hex)
    {
        // Names are lower-cased, values trimmed, and the headers sorted by name with ordinal
        // comparison, so the order they are passed in does not change the signature.
        var h = headers.Select(kv => (Name: kv.Key.ToLowerInvariant(), Value: kv.Value.Trim()))
                       .OrderBy(x => x.Name, StringComparer.Ordinal).ToList();
        // The header block ends with its own newline, and Join adds another, which leaves the
        // blank line between the headers and the signed-header list that the canonical form needs.
        var canonical = string.Join('\n', method, path, canonicalQuery,
            string.Concat(h.Select(x => x.Name + ":" + x.Value + "\n")), SignedHeaders(h.Select(x => x.Name)), payloadSha256Hex);
        // The first eight characters of amzDate are its yyyyMMdd date part, which the credential
        // scope uses.
        var date = amzDate[..8];
        var toSign = $"AWS4-HMAC-SHA256\n{amzDate}\n{date}/{region}/{service}/aws4_request\n"
                     + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));
        var key = Encoding.UTF8.GetBytes("AWS4" + secretKey);
        // Each step's HMAC output keys the next. The last step is the string to sign, so after the
        // loop the key holds the signature itself, not a key.
        foreach (var part in new[] { date, region, service, "aws4_request", toSign })
            key = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(part));
        return Convert.ToHexStringLower(key);
    }

    public static string SignedHeaders(IEnumerable<string> names) =>
        string.Join(';', names.Select(n => n.ToLowerInvariant()).Order(StringComparer.Ordinal));

    /// <summary>The Authorization header value for a request signed with <see cref="Signature"/>.</summary>
    public static string Authorization(string accessKeyId, string secretKey, string region, string service, string amzDate,
        string method, string path, string canonicalQuery, IReadOnlyDictionary<string, string> headers, byte[] payload)
    {
        var sig = Signature(secretKey, region, service, amzDate, method, path, canonicalQuery, headers,
            Convert.ToHexStringLower(SHA256.HashData(payload)));
        // The Credential scope must match the one inside the string to sign: the same date prefix,
        // region, service and aws4_request.
        return $"AWS4-HMAC-SHA256 Credential={accessKeyId}/{amzDate[..8]}/{region}/{service}/aws4_request, "
               + $"SignedHeaders={SignedHeaders(headers.Keys)}, Signature={sig}";
    }
}
