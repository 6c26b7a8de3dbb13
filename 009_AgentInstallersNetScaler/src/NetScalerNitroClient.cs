using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Agent.Installers.NetScaler;

/// <summary>
/// NITRO REST over HTTPS, logging in per request with the X-NITRO-USER/X-NITRO-PASS headers. The
/// management certificate is validated against the platform trust store.
/// </summary>
public sealed class NetScalerNitroClient : INetScalerNitroClient
{
    /// <summary>
    /// A single HttpClient per instance, shared by all requests; the connection details travel with
    /// each call.
    /// </summary>
    private readonly HttpClient _http;

    public NetScalerNitroClient() : this(new HttpClientHandler()) { }

    public NetScalerNitroClient(HttpMessageHandler handler) => _http = new HttpClient(handler);

    public async Task<NetScalerCertKeyFiles?> GetCertKeyAsync(NetScalerConnection conn, string certKey, CancellationToken ct)
    {
        // The certkey name is escaped into the path, and a 404 means no such certkey, which is
        // returned as null.
        using var doc = await SendAsync(conn, HttpMethod.Get, "sslcertkey/" + Uri.EscapeDataString(certKey), null, ct, allowNotFound: true);
        if (doc is null) return null;
        // The reply wraps the object in an "sslcertkey" array and only the first element is read;
        // an empty array or a missing cert or key property throws.
        var item = doc.RootElement.GetProperty("sslcertkey")[0];
        return new NetScalerCertKeyFiles(item.GetProperty("cert").GetString()!, item.GetProperty("key").GetString()!);
    }

    /// <summary>
    /// Content is sent as base64 of its UTF-8 bytes, so PEM line breaks pass through the JSON body
    /// unchanged.
    /// </summary>
    public async Task UploadFileAsync(NetScalerConnection conn, string fileName, string content, CancellationToken ct) =>
        (await SendAsync(conn, HttpMethod.Post, "systemfile", new
        {
            systemfile = new
            {
                filename = fileName,
                filelocation = "/nsconfig/ssl",
                filecontent = Convert.ToBase64String(Encoding.UTF8.GetBytes(content)),
                fileencoding = "BASE64",
            }
        }, ct))?.Dispose();

    /// <summary>
    /// Two requests in order, add and then bind; if the bind fails, the added certkey remains
    /// unbound.
    /// </summary>
    public async Task AddAndBindCertKeyAsync(NetScalerConnection conn, string certKey, NetScalerCertKeyFiles files, string vserver, CancellationToken ct)
    {
        (await SendAsync(conn, HttpMethod.Post, "sslcertkey", new { sslcertkey = new { certkey = certKey, cert = files.Cert, key = files.Key } }, ct))?.Dispose();
        (await SendAsync(conn, HttpMethod.Put, "sslvserver_sslcertkey_binding",
            new { sslvserver_sslcertkey_binding = new { vservername = vserver, certkeyname = certKey } }, ct))?.Dispose();
    }

    public async Task UpdateCertKeyAsync(NetScalerConnection conn, string certKey, NetScalerCertKeyFiles files, CancellationToken ct) =>
        // nodomaincheck: the new certificate may name other hosts than the old one.
        (await SendAsync(conn, HttpMethod.Post, "sslcertkey?action=update",
            new { sslcertkey = new { certkey = certKey, cert = files.Cert, key = files.Key, nodomaincheck = true } }, ct))?.Dispose();

    public async Task SaveConfigAsync(NetScalerConnection conn, CancellationToken ct) =>
        (await SendAsync(conn, HttpMethod.Post, "nsconfig?action=save", new { nsconfig = new { } }, ct))?.Dispose();

    /// <summary>
    /// A plain read of the version resource; any failed login surfaces as an exception from
    /// SendAsync.
    /// </summary>
    public async Task TestConnectionAsync(NetScalerConnection conn, CancellationToken ct) =>
        (await SendAsync(conn, HttpMethod.Get, "nsversion", null, ct))?.Dispose();

    public async Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, ct);
        // Any certificate is accepted: only the served certificate's hash matters here.
        await using var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct);
        var cert = ssl.RemoteCertificate;
        return cert is null ? null : Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));
    }

    private async Task<JsonDocument?> SendAsync(NetScalerConnection conn, HttpMethod method, string resource, object? body,
        CancellationToken ct, bool allowNotFound = false)
    {
        // The resource is appended verbatim, so it may carry a query string such as
        // "sslcertkey?action=update".
        using var req = new HttpRequestMessage(method, $"https://{conn.Host}/nitro/v1/config/{resource}")
        {
            Content = body is null ? null : JsonContent.Create(body),
        };
        // The credentials go in headers on every request; no session is kept between calls.
        req.Headers.Add("X-NITRO-USER", conn.Username);
        req.Headers.Add("X-NITRO-PASS", conn.Password);
        using var resp = await _http.SendAsync(req, ct);
        // The 404 check comes before the body is read, so a missing object costs no parsing.
        if (allowNotFound && resp.StatusCode == HttpStatusCode.NotFound) return null;
        var text = await resp.Content.ReadAsStringAsync(ct);
        // NITRO errors carry {"errorcode":..,"message":..,"severity":"ERROR"}.
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"NITRO {method} {resource}: {(int)resp.StatusCode} {text}", null, resp.StatusCode);
        // An empty reply parses as {}, which gives the disposing callers a document to release.
        return JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
    }
}
