/*
 * Talks to the DigitalOcean API v2 for the installer. Each API call goes through SendAsync, which
 * adds the Bearer token, throws on a non-success status and parses the JSON reply.
 * FindLoadBalancerAsync reads the load balancer list, UploadCertificateAsync posts a custom
 * certificate, and SetHttpsCertificateAsync does a GET, edits the result and sends it back with
 * PUT. GetServedThumbprintAsync skips the API and reads the certificate straight off the TLS
 * endpoint.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Agent.Installers.DigitalOcean;

/// <summary>DigitalOcean API v2 at api.digitalocean.com with the Bearer token.</summary>
public sealed class DigitalOceanClient(HttpMessageHandler handler) : IDigitalOceanClient
{
    /// <summary>
    /// The trailing slash on the base address keeps "/v2/" when relative paths such as
    /// "load_balancers/123" are resolved against it.
    /// </summary>
    private readonly HttpClient _http = new(handler) { BaseAddress = new Uri("https://api.digitalocean.com/v2/") };

    public DigitalOceanClient() : this(new SocketsHttpHandler()) { }

    public async Task<DigitalOceanLoadBalancer> FindLoadBalancerAsync(DigitalOceanConnection conn, string name, CancellationToken ct)
    {
        // Only this single page, of up to 200 entries, is searched. A name is matched exactly, and
        // the first match wins.
        var res = await SendAsync(conn, HttpMethod.Get, "load_balancers?per_page=200", null, ct);
        var lb = res["load_balancers"]!.AsArray().FirstOrDefault(l => (string?)l!["name"] == name)
                 ?? throw new InvalidOperationException($"No existe el load balancer '{name}' en la cuenta.");
        // The certificate comes from the first HTTPS rule. A missing id, or an empty one, becomes
        // null in the record.
        var cert = (string?)HttpsRule(lb)?["certificate_id"];
        return new DigitalOceanLoadBalancer((string)lb["id"]!, name, string.IsNullOrEmpty(cert) ? null : cert);
    }

    public async Task<string> UploadCertificateAsync(DigitalOceanConnection conn, string name, string certificatePem,
        string? chainPem, string privateKeyPem, CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["name"] = name, ["type"] = "custom", ["private_key"] = privateKeyPem, ["leaf_certificate"] = certificatePem,
        };
        // The chain field is left out entirely when the chain is null, empty or whitespace.
        if (!string.IsNullOrWhiteSpace(chainPem)) body["certificate_chain"] = chainPem;
        var res = await SendAsync(conn, HttpMethod.Post, "certificates", body, ct);
        return (string?)res["certificate"]?["id"] ?? throw new InvalidOperationException("DigitalOcean no devolvió el id del certificado.");
    }

    public async Task SetHttpsCertificateAsync(DigitalOceanConnection conn, string loadBalancerId, string certificateId, CancellationToken ct)
    {
        // PUT replaces the whole configuration, so it sends back what GET returned with the
        // rule's certificate changed; region goes back as its slug.
        var lb = (await SendAsync(conn, HttpMethod.Get, "load_balancers/" + loadBalancerId, null, ct))["load_balancer"]!.AsObject();
        // Only the first rule with entry protocol "https" is changed. The others go back as GET
        // returned them.
        var rule = HttpsRule(lb) ?? throw new InvalidOperationException("El load balancer no tiene regla de reenvío HTTPS.");
        rule["certificate_id"] = certificateId;
        // GET returns region as an object. It is swapped for its slug string, and a region that is
        // already a string is left as it is.
        if (lb["region"] is JsonObject region) lb["region"] = (string?)region["slug"];
        await SendAsync(conn, HttpMethod.Put, "load_balancers/" + loadBalancerId, lb, ct);
    }

    /// <summary>
    /// Matches entry_protocol exactly, so "HTTPS" in another case would not be found.
    /// </summary>
    private static JsonObject? HttpsRule(JsonNode lb) =>
        lb["forwarding_rules"]?.AsArray().OfType<JsonObject>().FirstOrDefault(r => (string?)r["entry_protocol"] == "https");

    private async Task<JsonNode> SendAsync(DigitalOceanConnection conn, HttpMethod method, string path, JsonObject? body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", conn.ApiToken);
        using var res = await _http.SendAsync(req, ct);
        var text = await res.Content.ReadAsStringAsync(ct);
        // The message names the path without its query string, so "load_balancers?per_page=200"
        // shows as "/v2/load_balancers".
        if (!res.IsSuccessStatusCode)
            throw new HttpRequestException($"DigitalOcean rechazó {method} /v2/{path.Split('?')[0]} (HTTP {(int)res.StatusCode}).", null, res.StatusCode);
        // An empty success body becomes an empty object, so callers can index it without a null
        // check.
        return text.Length == 0 ? new JsonObject() : JsonNode.Parse(text)!;
    }

    public async Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, ct);
        // The validation callback returns true, so the handshake completes whatever certificate is
        // presented and that certificate can be hashed.
        await using var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct);
        var cert = ssl.RemoteCertificate;
        // Upper-case hex SHA-256 of the DER bytes. The installers compare it case-insensitively.
        return cert is null ? null : Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));
    }
}
