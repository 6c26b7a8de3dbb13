using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Xml.Linq;

namespace Agent.Installers.PaloAlto;

/// <summary>
/// PAN-OS XML API over HTTPS, the key sent in the X-PAN-KEY header. The management certificate is
/// validated against the platform trust store.
/// </summary>
public sealed class PanOsClient : IPanOsClient
{
    private readonly HttpClient _http;

    public PanOsClient() : this(new HttpClientHandler()) { }

    /// <summary>
    /// Every request CallAsync builds goes through this handler, so a test handler can answer with
    /// canned XML.
    /// </summary>
    public PanOsClient(HttpMessageHandler handler) => _http = new HttpClient(handler);

    // How often and how long CommitAsync asks for the commit job.
    private static readonly TimeSpan CommitPoll = TimeSpan.FromSeconds(2), CommitTimeout = TimeSpan.FromMinutes(10);

    private static string ProfileXPath(string profile) =>
        $"/config/shared/ssl-tls-service-profile/entry[@name='{SecurityElement.Escape(profile)}']";

    public async Task<string?> GetProfileCertificateAsync(PaloAltoConnection conn, string profile, CancellationToken ct)
    {
        var resp = await CallAsync(conn, $"type=config&action=get&xpath={Uri.EscapeDataString(ProfileXPath(profile) + "/certificate")}", null, ct);
        // Descendants searches at any depth, because the value sits inside the reply's result
        // wrapper. A missing or empty element yields null, which BackupAsync turns into a
        // reference without "|".
        var cert = resp.Descendants("certificate").FirstOrDefault()?.Value;
        return string.IsNullOrEmpty(cert) ? null : cert;
    }

    public async Task ImportKeypairAsync(PaloAltoConnection conn, string name, byte[] pkcs12, string passphrase, CancellationToken ct)
    {
        // The non-null content makes CallAsync send a POST, with the PKCS#12 bytes as the
        // multipart part "file".
        using var form = new MultipartFormDataContent { { new ByteArrayContent(pkcs12), "file", name + ".p12" } };
        await CallAsync(conn, "type=import&category=keypair&format=pkcs12" +
            $"&certificate-name={Uri.EscapeDataString(name)}&passphrase={Uri.EscapeDataString(passphrase)}", form, ct);
    }

    /// <summary>
    /// An edit at the certificate XPath replaces that element. The name is XML-escaped inside the
    /// element, then URI-escaped for the query.
    /// </summary>
    public Task SetProfileCertificateAsync(PaloAltoConnection conn, string profile, string certificate, CancellationToken ct) =>
        CallAsync(conn, $"type=config&action=edit&xpath={Uri.EscapeDataString(ProfileXPath(profile) + "/certificate")}" +
            $"&element={Uri.EscapeDataString($"<certificate>{SecurityElement.Escape(certificate)}</certificate>")}", null, ct);

    public async Task CommitAsync(PaloAltoConnection conn, CancellationToken ct)
    {
        var resp = await CallAsync(conn, "type=commit&cmd=" + Uri.EscapeDataString("<commit></commit>"), null, ct);
        // No job id means "There are no changes to commit".
        var job = resp.Descendants("job").FirstOrDefault()?.Value;
        // No job id means nothing needs committing, so there is nothing to wait for.
        if (string.IsNullOrEmpty(job)) return;
        // With a 2 s poll and a 10 min limit, that is at most about 300 status polls.
        var deadline = DateTime.UtcNow + CommitTimeout;
        while (true)
        {
            var show = await CallAsync(conn, "type=op&cmd=" + Uri.EscapeDataString($"<show><jobs><id>{job}</id></jobs></show>"), null, ct);
            // First throws if the reply holds no job element.
            var state = show.Descendants("job").First();
            if (state.Element("status")?.Value == "FIN")
            {
                // A job that finished with a result other than OK throws, with its result and
                // detail lines joined into the message.
                if (state.Element("result")?.Value != "OK")
                    throw new InvalidOperationException($"PAN-OS commit job {job}: {state.Element("result")?.Value} {string.Join(" ", state.Descendants("line").Select(l => l.Value))}");
                return;
            }
            // Any status other than FIN keeps polling until the deadline. Cancelling the token
            // ends the delay with OperationCanceledException.
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"PAN-OS commit job {job} did not finish.");
            await Task.Delay(CommitPoll, ct);
        }
    }

    /// <summary>
    /// show system info only reads. Completion without an exception means CallAsync saw
    /// status="success".
    /// </summary>
    public Task TestConnectionAsync(PaloAltoConnection conn, CancellationToken ct) =>
        CallAsync(conn, "type=op&cmd=" + Uri.EscapeDataString("<show><system><info></info></system></show>"), null, ct);

    public async Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, ct);
        // Any certificate is accepted: only the served certificate's hash matters here.
        await using var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        // The host is sent as the TLS server name, so the firewall can pick the certificate for
        // that name.
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct);
        var cert = ssl.RemoteCertificate;
        // The hash covers the DER bytes. ToHexString gives uppercase, which VerifyAsync compares
        // case-insensitively.
        return cert is null ? null : Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));
    }

    /// <summary>GET without content, POST with it; throws unless the response says status="success".</summary>
    private async Task<XElement> CallAsync(PaloAltoConnection conn, string query, HttpContent? content, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(content is null ? HttpMethod.Get : HttpMethod.Post,
            $"https://{conn.Host}/api/?{query}") { Content = content };
        req.Headers.Add("X-PAN-KEY", conn.ApiKey);
        using var resp = await _http.SendAsync(req, ct);
        // The body is read whatever the HTTP status. The status code appears only in the exception
        // messages.
        var text = await resp.Content.ReadAsStringAsync(ct);
        XElement xml;
        try { xml = XElement.Parse(text); }
        catch (System.Xml.XmlException) { throw new HttpRequestException($"PAN-OS: {(int)resp.StatusCode} {text}", null, resp.StatusCode); }
        // A missing status attribute casts to null and also throws. With no msg elements, TrimEnd
        // drops the trailing space, giving for example "PAN-OS: 200".
        if ((string?)xml.Attribute("status") != "success")
            throw new HttpRequestException($"PAN-OS: {(int)resp.StatusCode} {string.Join(" ", xml.Descendants("msg").Select(m => m.Value))}".TrimEnd(), null, resp.StatusCode);
        return xml;
    }
}
