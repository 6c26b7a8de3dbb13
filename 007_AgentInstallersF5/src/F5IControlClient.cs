/*
 * Wraps the load balancer's management REST API for swapping the certificate of a client-ssl
 * profile. Every call goes through SendAsync, which sends basic auth on each request, throws
 * HttpRequestException with the status and body on a non-success reply, and returns the reply
 * parsed as JSON. InstallCertKeyAsync uploads and installs the certificate, then the key.
 * SetProfileCertKeyAsync points the profile at the returned pair, and SaveConfigAsync persists the
 * change. GetServedThumbprintAsync bypasses HTTP and reads the certificate straight off a TLS
 * handshake.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Agent.Installers.F5;

/// <summary>
/// iControl REST over HTTPS with basic auth. The management certificate is validated against the
/// platform trust store.
/// </summary>
public sealed class F5IControlClient : IF5IControlClient
{
    /// <summary>
    /// One HttpClient per instance, reused by every request; the host and login come with each
    /// call, so one instance can talk to several devices.
    /// </summary>
    private readonly HttpClient _http;

    public F5IControlClient() : this(new HttpClientHandler()) { }

    /// <summary>
    /// Any handler can be passed in, for example one that returns canned responses.
    /// </summary>
    public F5IControlClient(HttpMessageHandler handler) => _http = new HttpClient(handler);

    public async Task<F5CertKey?> GetProfileCertKeyAsync(F5Connection conn, string profile, CancellationToken ct)
    {
        using var doc = await SendAsync(conn, HttpMethod.Get, ProfilePath(conn, profile), null, ct);
        // A missing or empty certKeyChain becomes null, and only the first entry is read; for
        // example [{"cert":"/Common/a.crt","key":"/Common/a.key"}] gives ("/Common/a.crt",
        // "/Common/a.key").
        if (!doc.RootElement.TryGetProperty("certKeyChain", out var chain) || chain.GetArrayLength() == 0) return null;
        var first = chain[0];
        return new F5CertKey(first.GetProperty("cert").GetString()!, first.GetProperty("key").GetString()!);
    }

    public async Task<F5CertKey> InstallCertKeyAsync(F5Connection conn, string name, string certPem, string keyPem, CancellationToken ct)
    {
        var installed = new List<string>();
        // The array order fixes the result: the certificate is handled first and the key second,
        // which is what lets installed[0] and installed[1] become Cert and Key below.
        foreach (var (kind, ext, pem) in new[] { ("cert", ".crt", certPem), ("key", ".key", keyPem) })
        {
            // Uploads land in /var/config/rest/downloads; one chunk is enough for PEM files. iControl
            // wants Content-Range without the "bytes" unit, which the typed header would add.
            var bytes = Encoding.UTF8.GetBytes(pem);
            var upload = new ByteArrayContent(bytes);
            upload.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // For a 1200-byte PEM the header reads "0-1199/1200", describing the whole file as one
            // range.
            upload.Headers.TryAddWithoutValidation("Content-Range", $"0-{bytes.Length - 1}/{bytes.Length}");
            (await SendAsync(conn, HttpMethod.Post, "/mgmt/shared/file-transfer/uploads/" + name + ext, upload, ct)).Dispose();

            // With partition "Common" and name "web-1", the objects become "/Common/web-1.crt" and
            // "/Common/web-1.key".
            var fullName = $"/{conn.Partition}/{name}{ext}";
            var install = JsonContent.Create(new Dictionary<string, string>
            {
                ["command"] = "install",
                ["name"] = fullName,
                ["from-local-file"] = "/var/config/rest/downloads/" + name + ext,
            });
            (await SendAsync(conn, HttpMethod.Post, "/mgmt/tm/sys/crypto/" + kind, install, ct)).Dispose();
            // If the key step throws, the certificate object installed in the first pass stays on
            // the device; nothing here removes it.
            installed.Add(fullName);
        }
        return new F5CertKey(installed[0], installed[1]);
    }

    public async Task SetProfileCertKeyAsync(F5Connection conn, string profile, F5CertKey certKey, CancellationToken ct)
    {
        // The body carries a single chain entry named "default" holding the full object paths.
        var body = JsonContent.Create(new { certKeyChain = new[] { new { name = "default", cert = certKey.Cert, key = certKey.Key } } });
        (await SendAsync(conn, HttpMethod.Patch, ProfilePath(conn, profile), body, ct)).Dispose();
    }

    public async Task SaveConfigAsync(F5Connection conn, CancellationToken ct) =>
        (await SendAsync(conn, HttpMethod.Post, "/mgmt/tm/sys/config", JsonContent.Create(new { command = "save" }), ct)).Dispose();

    /// <summary>
    /// Only the status matters: any non-success status, such as a rejected login or an unknown
    /// partition, throws from SendAsync.
    /// </summary>
    public async Task TestConnectionAsync(F5Connection conn, CancellationToken ct) =>
        (await SendAsync(conn, HttpMethod.Get, "/mgmt/tm/auth/partition/" + Uri.EscapeDataString(conn.Partition), null, ct)).Dispose();

    public async Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, ct);
        // Any certificate is accepted: only the served certificate's hash matters here.
        await using var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct);
        var cert = ssl.RemoteCertificate;
        // Null when no certificate was presented; otherwise uppercase hex of the SHA-256 over the
        // DER bytes.
        return cert is null ? null : Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));
    }

    // iControl names "/Partition/name" objects in URLs as "~Partition~name".
    private static string ProfilePath(F5Connection conn, string profile) =>
        $"/mgmt/tm/ltm/profile/client-ssl/~{Uri.EscapeDataString(conn.Partition)}~{Uri.EscapeDataString(profile)}";

    private async Task<JsonDocument> SendAsync(F5Connection conn, HttpMethod method, string path, HttpContent? content, CancellationToken ct)
    {
        // Host is used verbatim, so it may include a port such as "host:8443".
        using var req = new HttpRequestMessage(method, "https://" + conn.Host + path) { Content = content };
        req.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(conn.Username + ":" + conn.Password)));
        // The body is read before the status check so the thrown error can include the device's
        // message.
        using var resp = await _http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        // iControl errors carry {"code":..,"message":..}; the message is what the operator needs.
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"F5 {method} {path}: {(int)resp.StatusCode} {body}", null, resp.StatusCode);
        // An empty reply parses as {} so callers can always dispose a document; a non-JSON body
        // makes Parse throw.
        return JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
    }
}
