/*
 * Drives the AWS ACM, DigitalOcean and Kubernetes installers through their real API clients over
 * Api, an in-process HttpMessageHandler. Api records every request with its parsed JSON body and
 * lets each test answer as the service would. A TlsEndpoint serves, on a loopback port, whatever
 * certificate and key the fake service last received, so VerifyAsync reads back what a deploy or
 * rollback actually put in place. DeployAsync runs the handler's steps in order, and breakVerify
 * forces verify to fail so that the rollback path runs. The connection-test theory covers both a
 * missing vault entry and refused credentials.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Agent.Installers.AwsAcm;
using Agent.Installers.DigitalOcean;
using Agent.Installers.Kubernetes;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Xunit;
using static Security.Tests.InstallerTestSupport;

namespace Security.Tests.Installers;

public sealed class CloudInstallerTests
{
    /// <summary>
    /// Connection JSON that the installers read from the vault under their "-conn:" key plus the
    /// binding's site name.
    /// </summary>
    private const string AcmConn = """{"Region":"us-east-1","AccessKeyId":"AKIDEXAMPLE","SecretAccessKey":"secret"}""";
    private const string K8sConn = """{"ApiServerUrl":"https://kube.example.com:6443","Namespace":"web","SecretName":"site-tls","Token":"t"}""";

    [Fact]
    public void SigV4_matches_the_published_aws_example()
    {
        // The IAM ListUsers example of the AWS Signature Version 4 documentation.
        var headers = new Dictionary<string, string>
        {
            ["Content-Type"] = "application/x-www-form-urlencoded; charset=utf-8",
            ["Host"] = "iam.amazonaws.com",
            ["X-Amz-Date"] = "20150830T123600Z",
        };
        // The credentials, timestamp and request are all fixed, so the header is deterministic and
        // can be compared as a string. SignedHeaders comes out lower-cased and sorted even though
        // the dictionary keys are mixed case.
        var auth = AwsSigV4.Authorization("AKIDEXAMPLE", "wJalrXUtnFEMI/K7MDENG+bPxRfiCYEXAMPLEKEY", "us-east-1", "iam",
            "20150830T123600Z", "GET", "/", "Action=ListUsers&Version=2010-05-08", headers, []);
        Assert.Equal("AWS4-HMAC-SHA256 Credential=AKIDEXAMPLE/20150830/us-east-1/iam/aws4_request, "
            + "SignedHeaders=content-type;host;x-amz-date, Signature=5d672d79c15b13162d9279b0855cfba6789a8edb4c82c400e06b5924a6f2b5d7", auth);
    }

    [Fact]
    public async Task Acm_deploy_imports_signed_renews_over_its_arn_and_rolls_back()
    {
        var vault = new Vault { ["aws-acm-conn:shop"] = AcmConn };
        using var tls = new TlsEndpoint();
        var held = new Dictionary<string, (string Pem, string Key)>();
        var api = new Api((req, body) =>
        {
            // An import without an ARN is a first import; one with an ARN re-imports over it.
            var arn = (string?)body!["CertificateArn"];
            switch (req.Headers.GetValues("X-Amz-Target").Single())
            {
                case "CertificateManager.ImportCertificate":
                    // A new ARN is numbered by how many certificates are held. The first import
                    // gets .../0, the failed first deploy deletes it, and the count is back to 0,
                    // so v1 also gets .../0.
                    arn ??= "arn:aws:acm:us-east-1:1:certificate/" + held.Count;
                    held[arn] = (Text(body["Certificate"]), Text(body["PrivateKey"]));
                    // Each import is served at once, so verify sees it without any reload step on
                    // the fake side.
                    tls.Serve(held[arn].Pem, held[arn].Key);
                    return (200, new { CertificateArn = arn });
                case "CertificateManager.GetCertificate":
                    return (200, new { Certificate = held[arn!].Pem });
                // Any other target, here DeleteCertificate, drops the held certificate.
                default:
                    held.Remove(arn!);
                    return (200, new { });
            }
        });
        // The vault supplies both the connection and the keys that DeployAsync stores under each
        // certificate's thumbprint.
        var inst = new AwsAcmTargetInstaller(new AcmClient(api), vault);
        var b = new TargetBinding("t", "AWS-ACM", "shop", "localhost", tls.Port);

        // A first deployment that fails verify deletes what it imported; the next one starts anew.
        Assert.False((await DeployAsync(inst, b, vault, Issue("v0"), breakVerify: true)).Success);
        // Rolling back a first import that had nothing before it deletes the imported ARN.
        Assert.Equal("CertificateManager.DeleteCertificate", Target(api.Calls[^1].Req));
        Assert.Empty(held);
        var v1 = Issue("v1");
        Assert.True((await DeployAsync(inst, b, vault, v1)).Success);
        // A renewal re-imports over the ARN; when it fails verify, v1 goes back over it with v1's key.
        Assert.False((await DeployAsync(inst, b, vault, Issue("v2"), breakVerify: true)).Success);
        // An AcmClient built without the handler reads the served thumbprint over real TLS, which
        // shows v1 is back after the failed v2.
        Assert.Equal(Sha256(v1), await new AcmClient().GetServedThumbprintAsync("localhost", tls.Port, default));

        var imports = api.Calls.Where(c => Target(c.Req) == "CertificateManager.ImportCertificate").ToList();
        // Four imports in order: v0 and v1 without an ARN, then v2 and the rollback of v1, both
        // over the ARN that v1 got.
        Assert.Equal([null, null, "arn:aws:acm:us-east-1:1:certificate/0", "arn:aws:acm:us-east-1:1:certificate/0"], imports.Select(c => (string?)c.Body!["CertificateArn"]));
        // The rollback import carries v1's own key, taken from the vault entry that DeployAsync
        // stored under v1's thumbprint.
        Assert.Equal(KeyPem(v1), Text(imports[^1].Body!["PrivateKey"]));
        Assert.All(api.Calls, c =>
        {
            // Every call goes to the region endpoint from the connection and is signed with its
            // access key id.
            Assert.Equal("https://acm.us-east-1.amazonaws.com/", c.Req.RequestUri!.ToString());
            Assert.StartsWith("AWS4-HMAC-SHA256 Credential=AKIDEXAMPLE/", c.Req.Headers.GetValues("Authorization").Single());
        });
    }

    [Fact]
    public async Task DigitalOcean_deploy_uploads_and_points_the_https_rule_then_rollback_points_back()
    {
        var vault = new Vault { ["digitalocean-conn:web-lb"] = """{"ApiToken":"tok"}""" };
        using var tls = new TlsEndpoint();
        var old = Issue("old");
        // The listener serves old before any deploy, matching the rule's c-old certificate.
        tls.Served = old;
        var uploaded = new Dictionary<string, (string Pem, string Key)>();
        // The HTTPS rule is the second forwarding rule. Lb() deep-clones it on every call, so only
        // a PUT can change the current rule.
        var rule = new JsonObject { ["entry_protocol"] = "https", ["certificate_id"] = "c-old" };
        JsonNode Lb() => new JsonObject
        {
            ["id"] = "lb1", ["name"] = "web-lb", ["region"] = new JsonObject { ["slug"] = "nyc3" },
            ["forwarding_rules"] = new JsonArray(new JsonObject { ["entry_protocol"] = "http" }, rule.DeepClone()),
        };
        var api = new Api((req, body) =>
        {
            Assert.Equal("Bearer tok", req.Headers.Authorization!.ToString());
            switch (req.Method.Method + " " + req.RequestUri!.AbsolutePath)
            {
                case "GET /v2/load_balancers": return (200, new JsonObject { ["load_balancers"] = new JsonArray(Lb()) });
                case "GET /v2/load_balancers/lb1": return (200, new JsonObject { ["load_balancer"] = Lb() });
                case "POST /v2/certificates":
                    // Uploads get the ids c0, c1 and so on, in order: the id is the count before
                    // this upload, recomputed on the next line as the count minus one.
                    uploaded["c" + uploaded.Count] = ((string)body!["leaf_certificate"]!, (string)body["private_key"]!);
                    return (201, new { certificate = new { id = "c" + (uploaded.Count - 1) } });
                default: // PUT /v2/load_balancers/lb1
                    // The PUT's second rule becomes the current one, and its certificate id picks
                    // which pair TLS serves; c-old maps back to the original certificate.
                    rule = body!["forwarding_rules"]![1]!.AsObject().DeepClone().AsObject();
                    var id = (string)rule["certificate_id"]!;
                    var (pem, key) = id == "c-old" ? (old.ExportCertificatePem(), KeyPem(old)) : uploaded[id];
                    tls.Serve(pem, key);
                    return (200, new { });
            }
        });
        var inst = new DigitalOceanTargetInstaller(new DigitalOceanClient(api), vault);
        var b = new TargetBinding("t", "DigitalOcean", "web-lb", "localhost", tls.Port);

        Assert.True((await DeployAsync(inst, b, vault, Issue("v1"))).Success);
        var put = api.Calls.Single(c => c.Req.Method == HttpMethod.Put).Body!;
        // The PUT must carry the region slug read from the load balancer, alongside the HTTPS rule
        // that now points at c0.
        Assert.Equal("nyc3", (string?)put["region"]);
        Assert.Equal("c0", (string?)put["forwarding_rules"]![1]!["certificate_id"]);

        // verify fails: the rule goes back to the certificate it had before this deploy
        Assert.False((await DeployAsync(inst, b, vault, Issue("v2"), breakVerify: true)).Success);
        // The backup for v2 saw c0, so the rollback points the rule back at c0, not at c-old.
        Assert.Equal("c0", (string?)rule["certificate_id"]);

        // a rule with no certificate before has nothing to point back to; a foreign reference is refused
        var calls = api.Calls.Count;
        // A reference with an empty certificate id means the rule had none before, so rollback
        // makes no call and the count is unchanged.
        await inst.RollbackAsync(b, new InstallBackup("digitalocean:lb1:", null), default);
        Assert.Equal(calls, api.Calls.Count);
        // A reference with another installer's prefix is rejected with InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => inst.RollbackAsync(b, new InstallBackup("acm:x", null), default));
    }

    [Fact]
    public async Task Kubernetes_deploy_creates_or_replaces_the_tls_secret_and_rollback_restores_or_deletes_it()
    {
        var vault = new Vault { ["kubernetes-conn:web"] = K8sConn };
        using var tls = new TlsEndpoint();
        JsonObject? secret = null;
        var api = new Api((req, body) =>
        {
            Assert.Equal("Bearer t", req.Headers.Authorization!.ToString());
            Assert.StartsWith("https://kube.example.com:6443/api/v1/namespaces/web/secrets", req.RequestUri!.ToString());
            // GET, DELETE and PUT on a Secret that does not exist get a 404, as from the API
            // server; POST always creates.
            if (req.Method == HttpMethod.Get || req.Method == HttpMethod.Delete || req.Method == HttpMethod.Put)
                if (secret is null) return (404, new { kind = "Status", code = 404 });
            // DELETE clears the Secret and falls through to return an empty object.
            if (req.Method == HttpMethod.Delete) secret = null;
            if (req.Method == HttpMethod.Post || req.Method == HttpMethod.Put)
            {
                // POST and PUT store the body as the Secret and serve its base64 tls.crt and
                // tls.key.
                secret = body!.AsObject();
                tls.Serve(Text(secret["data"]!["tls.crt"]), Text(secret["data"]!["tls.key"]));
            }
            return (200, secret ?? new JsonObject());
        });
        var inst = new KubernetesTargetInstaller(new KubernetesClient(api), vault);
        var b = new TargetBinding("t", "Kubernetes", "web", "localhost", tls.Port);

        // No Secret yet: PUT finds nothing, so it is created; a failed verify deletes it again.
        Assert.False((await DeployAsync(inst, b, vault, Issue("v0"), breakVerify: true)).Success);
        // The exact sequence is backup's GET, install's PUT then POST, and rollback's DELETE. No
        // other call appears, so reload sends nothing to the API.
        Assert.Equal(["GET", "PUT", "POST", "DELETE"], api.Calls.Select(c => c.Req.Method.Method));
        Assert.Null(secret);

        var v1 = Issue("v1");
        Assert.True((await DeployAsync(inst, b, vault, v1)).Success);
        // The created Secret is of the TLS type and named after the connection's SecretName.
        Assert.Equal("kubernetes.io/tls", (string?)secret!["type"]);
        Assert.Equal("site-tls", (string?)secret["metadata"]!["name"]);
        Assert.False((await DeployAsync(inst, b, vault, Issue("v2"), breakVerify: true)).Success);
        // Rolling back the failed v2 puts both v1's certificate and its key back into the Secret.
        Assert.Equal(v1.ExportCertificatePem(), Text(secret["data"]!["tls.crt"]));
        Assert.Equal(KeyPem(v1), Text(secret["data"]!["tls.key"]));
    }

    [Theory]
    [InlineData("AWS-ACM", "aws-acm-conn:site", AcmConn, "ListCertificates (HTTP 400 InvalidSignatureException)")]
    [InlineData("DigitalOcean", "digitalocean-conn:site", """{"ApiToken":"bad"}""", "HTTP 401")]
    [InlineData("Kubernetes", "kubernetes-conn:site", K8sConn, "HTTP 401")]
    public async Task Connection_test_reports_a_missing_connection_and_refused_credentials(string type, string key, string conn, string expected)
    {
        var vault = new Vault();
        // Every request is refused: ACM gets a 400 with the signature error type, and the others
        // get a 401.
        var api = new Api((_, _) => type == "AWS-ACM"
            ? (400, new JsonObject { ["__type"] = "com.amazon.coral.service#InvalidSignatureException" })
            : (401, new JsonObject { ["message"] = "Unauthorized" }));
        IConnectionTester tester = type switch
        {
            "AWS-ACM" => new AwsAcmTargetInstaller(new AcmClient(api), vault),
            "DigitalOcean" => new DigitalOceanTargetInstaller(new DigitalOceanClient(api), vault),
            _ => new KubernetesTargetInstaller(new KubernetesClient(api), vault),
        };
        var target = new ConnectionTestTarget("site", "localhost", 443);

        var missing = await tester.TestAsync(target, default);
        // With no vault entry the result is exactly the fixed message, and no request is sent.
        Assert.Equal(new ConnectionTestResult(false, "No hay conexión configurada para este destino."), missing);
        Assert.Empty(api.Calls);

        // The entry is added only now, so the pass shows the same tester reads the vault again on
        // each call.
        vault[key] = conn;
        var refused = await tester.TestAsync(target, default);
        Assert.False(refused.Success);
        Assert.Contains(expected, refused.Message);
        // The test only reads: one GET, or ACM's ListCertificates.
        var call = Assert.Single(api.Calls).Req;
        Assert.True(call.Method == HttpMethod.Get || Target(call) == "CertificateManager.ListCertificates");
    }

    /// <summary>The steps of DeployCertificateHandler: backup, install, reload, verify, rollback when verify fails.</summary>
    private static async Task<VerifyResult> DeployAsync(ITargetInstaller inst, TargetBinding b, Vault vault, X509Certificate2 c, bool breakVerify = false)
    {
        // The key is stored under the certificate's thumbprint, so each certificate issued in a
        // test has its own entry.
        vault["key:" + Sha256(c)] = KeyPem(c);
        var backup = await inst.BackupAsync(b, default);
        await inst.InstallAsync(b, new CertificateMaterial(c.ExportCertificatePem(), null, "key:" + Sha256(c)), default);
        await inst.ReloadAsync(b, default);
        // "00" can never equal a SHA-256 thumbprint, so verify fails and the rollback runs with
        // the backup taken before the install.
        var verify = await inst.VerifyAsync(b, new ExpectedCertificate("", breakVerify ? "00" : Sha256(c)), default);
        if (!verify.Success) await inst.RollbackAsync(b, backup, default);
        return verify;
    }

    /// <summary>
    /// Request fields carrying PEM text hold base64 of its UTF-8 bytes; this turns them back into
    /// text.
    /// </summary>
    private static string Text(JsonNode? b64) => Encoding.UTF8.GetString(Convert.FromBase64String((string)b64!));

    private static string Target(HttpRequestMessage req) => req.Headers.GetValues("X-Amz-Target").Single();

    /// <summary>The service's side of the HTTP calls, answered by the test.</summary>
    private sealed class Api(Func<HttpRequestMessage, JsonNode?, (int Status, object Body)> answer) : HttpMessageHandler
    {
        public List<(HttpRequestMessage Req, JsonNode? Body)> Calls { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            // Absent or empty content is recorded with a null body.
            var text = req.Content is null ? "" : await req.Content.ReadAsStringAsync(ct);
            var body = text.Length == 0 ? null : JsonNode.Parse(text);
            Calls.Add((req, body));
            var (status, res) = answer(req, body);
            // The answer object is serialised as JSON whatever status is chosen, so error bodies
            // reach the clients too.
            return new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(JsonSerializer.Serialize(res)) };
        }
    }
}
