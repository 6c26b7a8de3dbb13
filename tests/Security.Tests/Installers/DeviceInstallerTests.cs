/*
 * Runs F5TargetInstaller, NetScalerTargetInstaller and PaloAltoTargetInstaller through their real
 * management clients against FakeDevice. FakeDevice is an HttpMessageHandler that records each
 * request, answers through a per-test Answer function, and serves a chosen certificate over TLS on
 * a loopback port. The constructor issues the "old" and "fresh" certificates, stores fresh's key
 * in the vault, and has the device serve old. DeployAsync then runs backup, install, reload and
 * verify, checking that the backup saw old and the verify saw fresh. Each Answer switches Served
 * when the repointing request arrives, so rollback tests can see which certificate ends up served.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Agent.Installers.F5;
using Agent.Installers.NetScaler;
using Agent.Installers.PaloAlto;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Xunit;
using static Security.Tests.InstallerTestSupport;

namespace Security.Tests.Installers;

public sealed class DeviceInstallerTests : IDisposable
{
    private readonly Vault _vault = new();
    private readonly FakeDevice _device = new();
    private readonly X509Certificate2 _old = Issue("old");
    private readonly X509Certificate2 _fresh;
    private readonly CertificateMaterial _material;

    public DeviceInstallerTests()
    {
        _fresh = Issue("fresh");
        // The material refers to fresh's key through the vault name "key:fresh", stored on the
        // next line.
        _material = new CertificateMaterial(_fresh.ExportCertificatePem(), null, "key:fresh");
        _vault["key:fresh"] = KeyPem(_fresh);
        _device.Served = _old;
    }

    public void Dispose() => _device.Dispose();

    /// <summary>
    /// The port is the fake's TLS listener, where VerifyAsync reads the served certificate.
    /// </summary>
    private TargetBinding Binding(string type) => new("t1", type, "web", "localhost", _device.Port);

    [Fact]
    public async Task F5_DeployInstallsThePairAndPointsTheProfile_RollbackPointsBack()
    {
        _device.Answer = (req, body) =>
        {
            // A PATCH naming old.crt is the rollback; any other PATCH is the deploy, which
            // switches TLS to fresh.
            if (req.Method == HttpMethod.Patch) _device.Served = body.Contains("/Common/old.crt") ? _old : _fresh;
            // GETs see the profile's chain pointing at old.crt and old.key, which become the
            // backup reference.
            return req.Method == HttpMethod.Get ? (200, """{"certKeyChain":[{"name":"default","cert":"/Common/old.crt","key":"/Common/old.key"}]}""") : (200, "{}");
        };
        var installer = F5();

        var backup = await DeployAsync(installer, "F5-BIGIP");

        Assert.Equal("f5:web|/Common/old.crt|/Common/old.key", backup.BackupReference);
        // Every call carries the same Basic credential built from the stored connection.
        Assert.All(_device.Calls, c => Assert.Equal("Basic YWRtaW46cHc=", c.Auth));
        var upload = _device.Calls.First(c => c.Url.Contains("/file-transfer/uploads/web-") && c.Url.EndsWith(".crt"));
        Assert.Equal(_material.CertificatePem, upload.Body);
        // The upload goes in one chunk, so the range runs from 0 to length minus one over the
        // total length; for example, a 600-byte PEM gives 0-599/600.
        Assert.Equal($"0-{upload.Body.Length - 1}/{upload.Body.Length}", upload.ContentRange);
        var installs = _device.Calls.Where(c => c.Url.Contains("/mgmt/tm/sys/crypto/")).Select(c => c.Body).ToList();
        // There is one install command for the certificate and one for the key, each named in the
        // connection's Prod partition.
        Assert.Equal(2, installs.Count);
        Assert.All(installs, b => Assert.Matches("\"command\":\"install\",\"name\":\"/Prod/web-\\d+\\.(crt|key)\",\"from-local-file\":\"/var/config/rest/downloads/web-", b));
        var patch = _device.Calls.Single(c => c.Method == "PATCH");
        Assert.EndsWith("/mgmt/tm/ltm/profile/client-ssl/~Prod~web", patch.Url);
        Assert.Contains("\"cert\":\"/Prod/web-", patch.Body);
        // The last call saves the configuration.
        Assert.Contains("save", _device.Calls.Last().Body);

        await installer.RollbackAsync(Binding("F5-BIGIP"), backup, default);
        Assert.Same(_old, _device.Served);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task NetScaler_DeployAddsAndBindsOrUpdatesTheCertKey_RollbackOnlyWithPreviousFiles(bool certKeyExists)
    {
        _device.Answer = (req, body) =>
        {
            // certKeyExists decides whether certkey "web" is found with the old files, or whether
            // the lookup gets a 404 with errorcode 258.
            if (req.Method == HttpMethod.Get)
                return certKeyExists ? (200, """{"errorcode":0,"sslcertkey":[{"certkey":"web","cert":"old.crt","key":"old.key"}]}""") : (404, """{"errorcode":258}""");
            // A PUT (the binding) and an update both repoint the device; a body mentioning old.crt
            // means rollback.
            if (req.Method == HttpMethod.Put || req.RequestUri!.Query == "?action=update")
                _device.Served = body.Contains("\"old.crt\"") ? _old : _fresh;
            // Plain POSTs that create a resource answer 201; POSTs with an action query answer
            // 200.
            return (req.Method == HttpMethod.Post && req.RequestUri!.Query == "" ? 201 : 200, """{"errorcode":0}""");
        };
        var installer = NetScaler();

        var backup = await DeployAsync(installer, "NetScaler");

        Assert.All(_device.Calls, c => Assert.Equal("nsroot/pw", c.Auth));
        var files = _device.Calls.Where(c => c.Url.EndsWith("/systemfile")).Select(c => c.Body).ToList();
        Assert.Equal(2, files.Count);
        // The first systemfile upload carries the certificate PEM as base64.
        Assert.Contains(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(_material.CertificatePem)), files[0]);
        Assert.Equal(certKeyExists, _device.Calls.Any(c => c.Url.EndsWith("/sslcertkey?action=update")));
        Assert.Equal(!certKeyExists, _device.Calls.Any(c => c.Method == "PUT" && c.Body.Contains("\"vservername\":\"web\",\"certkeyname\":\"web\"")));
        Assert.EndsWith("/nsconfig?action=save", _device.Calls.Last().Url);

        var before = _device.Calls.Count;
        await installer.RollbackAsync(Binding("NetScaler"), backup, default);
        // Without a previous certkey there is nothing to point back at: the device is not touched.
        Assert.Equal(certKeyExists ? before + 2 : before, _device.Calls.Count);
        // With a previous certkey the rollback makes two calls and old is served again; without
        // one, fresh stays served.
        Assert.Same(certKeyExists ? _old : _fresh, _device.Served);
    }

    [Fact]
    public async Task PaloAlto_DeployImportsTheKeypairPointsTheProfileAndCommits_RollbackRecommits()
    {
        _device.Answer = (req, body) =>
        {
            // The query is unescaped so that the XML inside it can be matched as text.
            var q = Uri.UnescapeDataString(req.RequestUri!.Query);
            // A commit applies the latest edit: old is served if that edit set the profile's
            // certificate to old, and fresh otherwise.
            if (q.Contains("type=commit")) _device.Served = Uri.UnescapeDataString(_device.Calls.Last(c => c.Url.Contains("action=edit")).Url).Contains("<certificate>old<") ? _old : _fresh;
            // get returns the profile's current certificate "old", commit returns job 7, and
            // polling job 7 reports FIN with OK.
            return (200, q.Contains("action=get") ? "<response status=\"success\"><result><certificate>old</certificate></result></response>"
                : q.Contains("type=commit") ? "<response status=\"success\"><result><job>7</job></result></response>"
                : q.Contains("<jobs><id>7</id>") ? "<response status=\"success\"><result><job><status>FIN</status><result>OK</result></job></result></response>"
                : "<response status=\"success\"/>");
        };
        var installer = PaloAlto();

        var backup = await DeployAsync(installer, "PaloAlto");

        // The backup reference holds the profile name and its previous certificate name from the
        // get.
        Assert.Equal("paloalto:web|old", backup.BackupReference);
        Assert.All(_device.Calls, c => Assert.Equal("key", c.Auth));
        var import = _device.Calls.Single(c => c.Url.Contains("type=import"));
        // The imported name is "web-" followed by digits, and the edit must set the profile's
        // certificate to exactly that name.
        var name = Regex.Match(import.Url, "certificate-name=(web-\\d+)").Groups[1].Value;
        var pass = Regex.Match(import.Url, "passphrase=(\\w+)").Groups[1].Value;
        // The uploaded bytes are a PKCS#12 that opens with the passphrase from the URL and holds
        // fresh with its private key.
        using (var imported = X509CertificateLoader.LoadPkcs12(import.Bytes, pass))
            Assert.True(imported.HasPrivateKey && imported.RawData.SequenceEqual(_fresh.RawData));
        Assert.Contains($"ssl-tls-service-profile/entry[@name='web']/certificate&element=<certificate>{name}</certificate>",
            Uri.UnescapeDataString(_device.Calls.Single(c => c.Url.Contains("action=edit")).Url));

        await installer.RollbackAsync(Binding("PaloAlto"), backup, default);
        Assert.Same(_old, _device.Served);
    }

    [Fact]
    public async Task PaloAlto_FailedCommitJobFailsTheReload()
    {
        // Every call that is not a commit, including the job poll, reports a finished job with
        // result FAIL, and its detail line must reach the exception.
        _device.Answer = (req, _) => (200, req.RequestUri!.Query.Contains("type=commit")
            ? "<response status=\"success\"><result><job>3</job></result></response>"
            : "<response status=\"success\"><result><job><status>FIN</status><result>FAIL</result><details><line>certificate is expired</line></details></job></result></response>");

        var e = await Assert.ThrowsAsync<InvalidOperationException>(() => PaloAlto().ReloadAsync(Binding("PaloAlto"), default));
        Assert.Contains("certificate is expired", e.Message);
    }

    [Theory]
    [InlineData("F5-BIGIP", 401, """{"code":401,"message":"Authentication required!"}""", "Authentication required!")]
    [InlineData("NetScaler", 401, """{"errorcode":354,"message":"Invalid username or password"}""", "Invalid username or password")]
    [InlineData("PaloAlto", 403, """<response status="error" code="403"><result><msg>Invalid Credential</msg></result></response>""", "Invalid Credential")]
    public async Task ConnectionTest_ReportsMissingConnectionRejectedLoginAndSuccess(string type, int status, string rejection, string message)
    {
        var tester = (IConnectionTester)Installer(type);
        var target = new ConnectionTestTarget("web", "localhost", _device.Port);
        // A site name with no stored connection gives the fixed message, because the factories
        // store only "web".
        var missing = await tester.TestAsync(target with { SiteName = "other" }, default);
        Assert.Equal((false, "No hay conexión configurada para este destino."), (missing.Success, missing.Message));

        _device.Answer = (_, _) => (status, rejection);
        var rejected = await tester.TestAsync(target, default);
        Assert.False(rejected.Success);
        Assert.Contains(message, rejected.Message);

        _device.Answer = (_, _) => (200, type == "PaloAlto" ? "<response status=\"success\"/>" : "{}");
        Assert.True((await tester.TestAsync(target, default)).Success);
        // Every connection test, whether missing, rejected or successful, used only GET requests.
        Assert.All(_device.Calls, c => Assert.Equal("GET", c.Method));
    }

    [Theory]
    [InlineData("F5-BIGIP")]
    [InlineData("NetScaler")]
    [InlineData("PaloAlto")]
    public async Task Install_KeyNotMatchingTheCertificate_NothingReachesTheDevice(string type)
    {
        // A key from another certificate: the installer must reject the pair before sending any
        // request.
        _vault["key:other"] = KeyPem(Issue("other"));

        await Assert.ThrowsAnyAsync<Exception>(() => Installer(type).InstallAsync(Binding(type), _material with { PrivateKeyLocationRef = "key:other" }, default));
        Assert.Empty(_device.Calls);
    }

    /// <summary>
    /// Any type other than the two named falls through to PaloAlto.
    /// </summary>
    private ITargetInstaller Installer(string type) => type switch
    {
        "F5-BIGIP" => F5(),
        "NetScaler" => NetScaler(),
        _ => PaloAlto(),
    };

    private F5TargetInstaller F5()
    {
        // Writes the connection for site "web" under the installer's prefix; Partition "Prod" is
        // the prefix seen in the install and profile paths.
        _vault.PutNamedAsync("f5-conn:web", """{"Host":"bigip.example.com","Username":"admin","Password":"pw","Partition":"Prod"}""", default);
        return new F5TargetInstaller(new F5IControlClient(_device), _vault);
    }

    private NetScalerTargetInstaller NetScaler()
    {
        _vault.PutNamedAsync("netscaler-conn:web", """{"Host":"adc.example.com","Username":"nsroot","Password":"pw"}""", default);
        return new NetScalerTargetInstaller(new NetScalerNitroClient(_device), _vault);
    }

    private PaloAltoTargetInstaller PaloAlto()
    {
        _vault.PutNamedAsync("paloalto-conn:web", """{"Host":"fw.example.com","ApiKey":"key"}""", default);
        return new PaloAltoTargetInstaller(new PanOsClient(_device), _vault);
    }

    /// <summary>Backup, install, reload and verify, as DeployCertificateHandler runs them.</summary>
    private async Task<InstallBackup> DeployAsync(ITargetInstaller installer, string type)
    {
        var binding = Binding(type);
        var backup = await installer.BackupAsync(binding, default);
        Assert.Equal(Sha256(_old), backup.PreviousThumbprint);
        await installer.InstallAsync(binding, _material, default);
        await installer.ReloadAsync(binding, default);
        var verify = await installer.VerifyAsync(binding, new ExpectedCertificate("", Sha256(_fresh)), default);
        Assert.True(verify.Success, verify.Error);
        return backup;
    }

    /// <summary>
    /// The device of a test: answers the management calls through Answer, keeps them, and serves
    /// Served over TLS on a loopback port.
    /// </summary>
    private sealed class FakeDevice : HttpMessageHandler
    {
        private readonly TlsEndpoint _tls = new();
        /// <summary>
        /// There is one entry per request: method, full URL, body as text and bytes, the credential
        /// found in the headers, and any Content-Range.
        /// </summary>
        public readonly List<(string Method, string Url, string Body, byte[] Bytes, string? Auth, string? ContentRange)> Calls = new();
        /// <summary>
        /// Until a test sets Answer, every call gets a 500 with an empty body.
        /// </summary>
        public Func<HttpRequestMessage, string, (int Status, string Body)> Answer = (_, _) => (500, "");
        public X509Certificate2? Served { get => _tls.Served; set => _tls.Served = value; }
        public int Port => _tls.Port;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var bytes = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(ct);
            // For multipart uploads only the first part's bytes are kept; that is the file the
            // PaloAlto import test opens.
            if (request.Content is MultipartFormDataContent form)
                bytes = await form.First().ReadAsByteArrayAsync(ct);
            // The credential is the Authorization header if present, else X-PAN-KEY, else
            // X-NITRO-USER and X-NITRO-PASS joined by "/", else null.
            var auth = request.Headers.Authorization?.ToString()
                ?? (request.Headers.TryGetValues("X-PAN-KEY", out var k) ? k.Single()
                : request.Headers.TryGetValues("X-NITRO-USER", out var u) ? u.Single() + "/" + request.Headers.GetValues("X-NITRO-PASS").Single() : null);
            var range = request.Content?.Headers.TryGetValues("Content-Range", out var r) == true ? r.Single() : null;
            var body = System.Text.Encoding.UTF8.GetString(bytes);
            Calls.Add((request.Method.Method, request.RequestUri!.ToString(), body, bytes, auth, range));
            var (status, answer) = Answer(request, body);
            return new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(answer) };
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing the handler also stops the TLS endpoint.
            _tls.Dispose();
            base.Dispose(disposing);
        }
    }
}
