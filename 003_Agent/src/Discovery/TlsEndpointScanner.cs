/*
 * Connects to a host and port over TCP, completes a TLS client handshake and reports the served
 * certificate's subject, issuer, DNS alternative names, serial number, SHA-256 fingerprint and
 * validity window in UTC. Every outcome returns a DiscoveredCertInfo, including a refused
 * connection, timeout or handshake error, which sets the success flag to false and carries the
 * exception message.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Discovery {
    public sealed class TlsEndpointScanner : IEndpointScanner {
        public async Task<DiscoveredCertInfo> ScanAsync(string host, int port, CancellationToken ct) {
            try {
                using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // One ten-second budget covers both the connect and the handshake, and the
                // caller's token can still cancel earlier through the link.
                linked.CancelAfter(TimeSpan.FromSeconds(10));
                using TcpClient tcp = new();
                await tcp.ConnectAsync(host, port, linked.Token);
                SslStream ssl = new(tcp.GetStream(), leaveInnerStreamOpen: false, (_, _, _, _) => true); // scan: captura lo que sirva, no juzga
                await using (ssl) {
                    await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, linked.Token);
                    X509Certificate? remote = ssl.RemoteCertificate;
                    if (remote is null) return new DiscoveredCertInfo(host, port, false, "sin certificado servido", null, null, null, null, null, null, null);
                    using X509Certificate2 cert = new(remote);
                    // The fingerprint is taken over the certificate's raw DER bytes and rendered
                    // as uppercase hex with no separators.
                    string sha256 = Convert.ToHexString(SHA256.HashData(cert.RawData));
                    return new DiscoveredCertInfo(host, port, true, null, cert.Subject, cert.Issuer, ReadSans(cert), cert.SerialNumber, sha256,
                        new DateTimeOffset(cert.NotBefore.ToUniversalTime()), new DateTimeOffset(cert.NotAfter.ToUniversalTime()));
                }
            } catch (Exception ex) {
                return new DiscoveredCertInfo(host, port, false, ex.Message, null, null, null, null, null, null, null);
            }
        }

        private static IReadOnlyList<string> ReadSans(X509Certificate2 cert) {
            X509Extension? ext = cert.Extensions["2.5.29.17"];
            if (ext is null) return Array.Empty<string>();
            X509SubjectAlternativeNameExtension san = ext as X509SubjectAlternativeNameExtension ?? new X509SubjectAlternativeNameExtension(ext.RawData, critical: false);
            return san.EnumerateDnsNames().ToList();
        }
    }
}
