using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Agent.Challenges;
using Agent.Discovery;
using Agent.Handlers;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts.Models;
using Xunit;

namespace Security.Tests;

public sealed class HandlerTests : IDisposable
{
    private static readonly byte[] Package = Encoding.UTF8.GetBytes("{\"Agent\":{\"Transport\":{\"Mode\":\"DirectMtls\"}}}");
    private static readonly string PackageSha = Convert.ToHexString(SHA256.HashData(Package));
    private readonly string _dir = Directory.CreateTempSubdirectory("handlers-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task ScanEndpoints_returns_the_served_certificate_and_the_closed_port_as_failed()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=scan.test", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("localhost");
        request.CertificateExtensions.Add(san.Build());
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var serve = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            await using var ssl = new SslStream(client.GetStream());
            await ssl.AuthenticateAsServerAsync(cert);
        });
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();

        var result = await new ScanEndpointsHandler(new TlsEndpointScanner()).HandleAsync(
            new ScanEndpointsCommand([new("localhost", ((IPEndPoint)listener.LocalEndpoint).Port), new("localhost", closedPort)]),
            CancellationToken.None);
        await serve;
        listener.Stop();

        Assert.True(result.Success);
        var found = JsonSerializer.Deserialize<DiscoveredCertInfo[]>(result.PayloadJson!)!;
        Assert.True(found[0].Success);
        Assert.Equal("CN=scan.test", found[0].Subject);
        Assert.Equal(cert.GetCertHashString(HashAlgorithmName.SHA256), found[0].Sha256Thumbprint);
        Assert.Equal(["localhost"], found[0].DnsNames);
        Assert.False(found[1].Success);
        Assert.Equal(closedPort, found[1].Port);
        Assert.NotNull(found[1].Error);
    }

    [Fact]
    public async Task ScanEndpoints_without_endpoints_fails_with_its_code()
    {
        var result = await new ScanEndpointsHandler(new TlsEndpointScanner()).HandleAsync(new ScanEndpointsCommand([]), CancellationToken.None);
        Assert.Equal("SCAN_ENDPOINTS_EMPTY", result.Message);
    }

    [Fact]
    public async Task PublishHttpChallenge_writes_the_key_authorization_under_the_web_root()
    {
        var result = await new PublishHttpChallengeHandler(new HttpChallengeWriter()).HandleAsync(
            new PublishHttpChallengeCommand("tok-EN_1", "tok-EN_1.thumb_PRINT-2", _dir), CancellationToken.None);

        Assert.True(result.Success);
        var file = Path.Combine(_dir, ".well-known", "acme-challenge", "tok-EN_1");
        Assert.Equal(file, result.Steps[0].Detail);
        Assert.Equal("tok-EN_1.thumb_PRINT-2", await File.ReadAllTextAsync(file));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file)!));
    }

    [Theory]
    [InlineData("..", "...x", null, "ACME_TOKEN_INVALID")]
    [InlineData("a/b", "a/b.x", null, "ACME_TOKEN_INVALID")]
    [InlineData("tok", "other.x", null, "ACME_KEY_AUTHORIZATION_INVALID")]
    [InlineData("tok", "tok.x\n<script>", null, "ACME_KEY_AUTHORIZATION_INVALID")]
    [InlineData("tok", "tok.x", "relative/root", "ACME_WEBROOT_NOT_FOUND")]
    [InlineData("tok", "tok.x", "missing", "ACME_WEBROOT_NOT_FOUND")]
    public async Task PublishHttpChallenge_refuses_bad_input_and_writes_nothing(string token, string keyAuthorization, string? webRoot, string code)
    {
        var root = webRoot switch { null => _dir, "missing" => Path.Combine(_dir, "missing"), _ => webRoot };
        var result = await new PublishHttpChallengeHandler(new HttpChallengeWriter()).HandleAsync(
            new PublishHttpChallengeCommand(token, keyAuthorization, root), CancellationToken.None);

        Assert.Equal(code, result.Message);
        Assert.Empty(Directory.GetFileSystemEntries(_dir));
    }

    [Fact]
    public async Task ReprofilePackage_downloads_checks_and_stages_beside_the_vault()
    {
        var staging = Path.Combine(_dir, "reprofile-staging");
        var result = await Reprofile(staging).HandleAsync(
            new ReprofilePackageCommand("https://gateway.test/packages/profile.json", PackageSha.ToLowerInvariant()), CancellationToken.None);

        Assert.True(result.Success);
        Assert.Equal(Package, await File.ReadAllBytesAsync(Path.Combine(staging, "profile.json")));
        Assert.Single(Directory.GetFiles(staging));
    }

    [Theory]
    [InlineData("https://gateway.test/packages/profile.json", "0000000000000000000000000000000000000000000000000000000000000000", "REPROFILE_DIGEST_MISMATCH")]
    [InlineData("https://gateway.test/packages/absent.json", null, "REPROFILE_DOWNLOAD_FAILED")]
    [InlineData("http://gateway.test/packages/profile.json", null, "REPROFILE_URL_INVALID")]
    [InlineData("https://gateway.test/packages/profile.json", "not-a-digest", "REPROFILE_DIGEST_INVALID")]
    public async Task ReprofilePackage_refuses_and_stages_nothing(string url, string? sha256, string code)
    {
        var staging = Path.Combine(_dir, "reprofile-staging");
        var result = await Reprofile(staging).HandleAsync(new ReprofilePackageCommand(url, sha256 ?? PackageSha), CancellationToken.None);

        Assert.Equal(code, result.Message);
        Assert.False(Directory.Exists(staging));
    }

    private static ReprofilePackageHandler Reprofile(string staging) => new(
        new HttpReprofilePackageSource(new HttpClient(new GatewayPackages())),
        new ReprofilePackageStager(new ReprofileStagingOptions(staging)));

    // Serves the one package the gateway publishes; anything else is 404.
    private sealed class GatewayPackages : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(request.RequestUri!.AbsolutePath == "/packages/profile.json"
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Package) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
