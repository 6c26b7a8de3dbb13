// Stand-in, not a real device: the PAN-OS XML API calls Agent.Installers.PaloAlto makes
// (X-PAN-KEY, keypair import as PKCS#12, ssl-tls-service-profile certificate get/edit, commit with
// its job, show system info). Port Serve:PaloAlto serves what the last commit made current.
using System.Collections.Concurrent;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Xml.Linq;

public static class PaloAltoStandIn
{
    public static void MapPaloAlto(this WebApplication app)
    {
        var cfg = app.Configuration.GetSection("PaloAlto");
        var served = app.Services.GetRequiredService<ServedCertificates>();
        var keypairs = new ConcurrentDictionary<string, X509Certificate2> { ["default"] = served.Current("PaloAlto") };
        var candidate = new ConcurrentDictionary<string, string>(); // profile -> certificate name
        var jobs = 0;
        string? edited = null;

        app.MapMethods("/api", ["GET", "POST"], async (HttpRequest req) =>
        {
            var q = req.Query;
            // Only the X-PAN-KEY header is checked here; PAN-OS also accepts the key as a key
            // query parameter, which this stub refuses.
            if (req.Headers["X-PAN-KEY"] != cfg["ApiKey"])
                return Xml(403, "<response status=\"error\" code=\"403\"><result><msg>Invalid Credential</msg></result></response>");
            switch ((string?)q["type"])
            {
                case "op":
                    var cmd = XElement.Parse(q["cmd"].ToString());
                    if (cmd.Element("system")?.Element("info") is not null)
                        return Ok("<result><system><hostname>pan-stand-in</hostname><model>stand-in</model></system></result>");
                    // Any job id that has been issued reports finished and OK at once, while real
                    // commit jobs pass through pending and active states first.
                    if (int.TryParse(cmd.Element("jobs")?.Element("id")?.Value, out var id) && id >= 1 && id <= jobs)
                        return Ok($"<result><job><id>{id}</id><type>Commit</type><status>FIN</status><result>OK</result></job></result>");
                    break;
                case "import" when q["category"] == "keypair" && q["format"] == "pkcs12" && !string.IsNullOrEmpty(q["certificate-name"]):
                    var file = (await req.ReadFormAsync()).Files["file"];
                    if (file is null) return Error("No file was uploaded.");
                    using (var ms = new MemoryStream())
                    {
                        await file.CopyToAsync(ms);
                        try
                        {
                            var cert = X509CertificateLoader.LoadPkcs12(ms.ToArray(), q["passphrase"]);
                            if (!cert.HasPrivateKey) return Error("The file holds no private key.");
                            keypairs[q["certificate-name"]!] = cert;
                        }
                        catch (Exception e) { return Error("Import failed: " + SecurityElement.Escape(e.Message)); }
                    }
                    return Ok($"<msg>Successfully imported {SecurityElement.Escape(q["certificate-name"])} into candidate configuration</msg>");
                case "config":
                    var m = Regex.Match(q["xpath"].ToString(), @"^/config/shared/ssl-tls-service-profile/entry\[@name='([^']+)'\]/certificate$");
                    if (!m.Success) break;
                    var profile = m.Groups[1].Value;
                    if (q["action"] == "get")
                        return Ok($"<result total-count=\"1\" count=\"1\"><certificate>{SecurityElement.Escape(candidate.GetOrAdd(profile, "default"))}</certificate></result>");
                    if (q["action"] == "edit")
                    {
                        var name = XElement.Parse(q["element"].ToString()).Value;
                        if (!keypairs.ContainsKey(name)) return Error($"certificate '{SecurityElement.Escape(name)}' is not a valid reference");
                        candidate[profile] = name;
                        edited = profile;
                        return Ok("<msg>command succeeded</msg>");
                    }
                    break;
                case "commit":
                    // The commit makes the candidate current at once; its job reads FIN when asked.
                    if (edited is not null) served.Bind("PaloAlto", keypairs[candidate[edited]]);
                    var job = Interlocked.Increment(ref jobs);
                    return Ok($"<result><msg><line>Commit job enqueued with jobid {job}</line></msg><job>{job}</job></result>");
            }
            return Error("Unsupported request for this stand-in.");
        });
    }

    private static IResult Ok(string inner) => Xml(200, $"<response status=\"success\">{inner}</response>");
    private static IResult Error(string msg) => Xml(400, $"<response status=\"error\"><msg>{msg}</msg></response>");
    private static IResult Xml(int status, string xml) => Results.Content(xml, "application/xml", statusCode: status);
}
