/*
 * Sends a PKCS#12 certificate to a Cisco IOS device as CLI text wrapped in a NETCONF edit-config
 * on the running configuration, and reads the certificate a host serves over TLS. Each NETCONF
 * call opens its own session and closes it before returning.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Renci.SshNet;

namespace Agent.Installers.Cisco;

public sealed class CiscoIosNetconfClient : ICiscoIosNetconfClient
{
    public Task ImportPkcs12Async(CiscoIosConnection conn, string trustpoint, string pkcs12Base64,
        string passphrase, CancellationToken ct)
    {
        // Both values are spliced into CLI lines, where a space or newline would split a command
        // or add one, so either fails here before any connection is made.
        EnsureCliToken(trustpoint, nameof(trustpoint));
        EnsureCliToken(passphrase, nameof(passphrase));
        using var netconf = new NetConfClient(conn.Host, conn.Username, conn.Password);
        netconf.Connect();
        try
        {
            var cli = new StringBuilder();
            cli.Append($"crypto pki trustpoint {trustpoint}\n");
            cli.Append("enrollment terminal\n");
            cli.Append("exit\n");
            // The base64 follows on its own line, and "quit" closes the import block.
            cli.Append($"crypto pki import {trustpoint} pkcs12 terminal password {passphrase}\n");
            cli.Append(pkcs12Base64).Append('\n');
            cli.Append("quit\n");

            var doc = new XmlDocument();
            doc.LoadXml(
                "<rpc message-id=\"1\" xmlns=\"urn:ietf:params:xml:ns:netconf:base:1.0\">" +
                  "<edit-config><target><running/></target>" +
                    "<config><cli-config-data-block xmlns=\"http://cisco.com/ns/yang/ned/ios\">" +
                      System.Security.SecurityElement.Escape(cli.ToString()) +
                    "</cli-config-data-block></config>" +
                  "</edit-config></rpc>");
            var reply = netconf.SendReceiveRpc(doc);
            // A refused import comes back as an rpc-error in the reply, not as an SSH.NET exception.
            if (reply.GetElementsByTagName("rpc-error", "*").Count > 0)
                throw new InvalidOperationException(reply.GetElementsByTagName("error-message", "*")[0]?.InnerText ?? reply.OuterXml);
        }
        finally
        {
            netconf.Disconnect();
        }
        return Task.CompletedTask;
    }

    private static void EnsureCliToken(string? value, string name)
    {
        if (value is not null && value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            throw new ArgumentException("Value must not contain whitespace or control characters.", name);
    }

    public async Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, ct);
        // The validation callback accepts every certificate, so the handshake completes even for
        // self-signed or untrusted ones and their thumbprint can still be read.
        await using var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct);
        var cert = ssl.RemoteCertificate;
        // Hashes the raw DER bytes with SHA-256 and returns 64 upper-case hex characters, or null
        // when no certificate was received.
        return cert is null ? null : Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));
    }

    /// <summary>
    /// Succeeds once the NETCONF session connects; nothing is sent over it.
    /// </summary>
    public Task TestConnectionAsync(CiscoIosConnection conn, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var netconf = new NetConfClient(conn.Host, conn.Username, conn.Password);
        netconf.Connect();
        netconf.Disconnect();
        return Task.CompletedTask;
    }
}
