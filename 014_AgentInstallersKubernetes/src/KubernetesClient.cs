/*
 * Reads and writes the single Secret named by the connection through the core/v1 Secrets REST API.
 * Every call goes through SendAsync, which turns a 404 into null and throws on any other failure
 * status. GetSecretDataAsync returns null for a missing Secret. PutTlsSecretAsync tries PUT first
 * and falls back to POST to the collection when PUT answers 404. A delete of a missing Secret
 * therefore completes without error.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Agent.Installers.Kubernetes;

/// <summary>The core/v1 Secrets REST API at the connection's ApiServerUrl, with its Bearer token.</summary>
public sealed class KubernetesClient(HttpMessageHandler handler) : IKubernetesClient
{
    /// <summary>
    /// There is no BaseAddress; SendAsync builds an absolute URL from each connection's
    /// ApiServerUrl.
    /// </summary>
    private readonly HttpClient _http = new(handler);

    public KubernetesClient() : this(new SocketsHttpHandler()) { }

    public async Task<Dictionary<string, string>?> GetSecretDataAsync(KubernetesConnection conn, CancellationToken ct)
    {
        var res = await SendAsync(conn, HttpMethod.Get, conn.SecretName, null, ct);
        // A null here means the API server answered 404, so the Secret is absent.
        if (res is null) return null;
        // A Secret without a data field gives an empty dictionary, not null. The values stay
        // base64 as the API returns them.
        return res["data"] is JsonObject data ? data.ToDictionary(kv => kv.Key, kv => (string)kv.Value!) : [];
    }

    public async Task PutTlsSecretAsync(KubernetesConnection conn, IReadOnlyDictionary<string, string> data, CancellationToken ct)
    {
        // The data values must already be base64. They go into the body unchanged, and the body
        // replaces the Secret's whole data and sets its type.
        var body = new JsonObject
        {
            ["apiVersion"] = "v1", ["kind"] = "Secret", ["type"] = "kubernetes.io/tls",
            ["metadata"] = new JsonObject { ["name"] = conn.SecretName, ["namespace"] = conn.Namespace },
            ["data"] = new JsonObject(data.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)kv.Value))),
        };
        // Replace, and create when there is nothing to replace.
        if (await SendAsync(conn, HttpMethod.Put, conn.SecretName, body, ct) is null)
            await SendAsync(conn, HttpMethod.Post, null, body, ct);
    }

    /// <summary>
    /// A 404 makes SendAsync return null instead of throwing, so deleting a Secret that does not
    /// exist succeeds.
    /// </summary>
    public Task DeleteSecretAsync(KubernetesConnection conn, CancellationToken ct) =>
        SendAsync(conn, HttpMethod.Delete, conn.SecretName, null, ct);

    /// <summary>Null on 404; any other refusal throws.</summary>
    private async Task<JsonNode?> SendAsync(KubernetesConnection conn, HttpMethod method, string? name, JsonObject? body, CancellationToken ct)
    {
        // ApiServerUrl loses any trailing slash, and the namespace and name are escaped. A null
        // name gives the collection URL that POST uses to create the Secret.
        var url = $"{conn.ApiServerUrl.TrimEnd('/')}/api/v1/namespaces/{Uri.EscapeDataString(conn.Namespace)}/secrets"
                  + (name is null ? "" : "/" + Uri.EscapeDataString(name));
        using var req = new HttpRequestMessage(method, url) { Content = body is null ? null : JsonContent.Create(body) };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", conn.Token);
        using var res = await _http.SendAsync(req, ct);
        // The 404 check comes before the success check, so a missing Secret yields null instead of
        // an exception.
        if (res.StatusCode == HttpStatusCode.NotFound) return null;
        if (!res.IsSuccessStatusCode)
            throw new HttpRequestException($"El API server rechazó {method} del Secret {conn.Namespace}/{conn.SecretName} (HTTP {(int)res.StatusCode}).", null, res.StatusCode);
        return JsonNode.Parse(await res.Content.ReadAsStringAsync(ct));
    }

    public async Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, ct);
        await using var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        // The callback accepts any presented certificate, and TargetHost sets SNI to the binding's
        // host so the endpoint presents the certificate for that name.
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct);
        var cert = ssl.RemoteCertificate;
        return cert is null ? null : Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));
    }
}
