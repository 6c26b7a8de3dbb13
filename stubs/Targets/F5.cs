// Stand-in, not a real device: the F5 BIG-IP iControl REST calls Agent.Installers.F5 makes
// (basic auth, file upload, crypto cert/key install, client-ssl profile get/patch, config save,
// partition get). Port Serve:F5 serves the pair of the client-ssl profile patched last.
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

public static class F5StandIn
{
    public static void MapF5(this WebApplication app)
    {
        var cfg = app.Configuration.GetSection("F5");
        var served = app.Services.GetRequiredService<ServedCertificates>();
        var uploads = new ConcurrentDictionary<string, string>();  // file name -> content
        var objects = new ConcurrentDictionary<string, string>();  // "/Partition/name" -> PEM
        var profiles = new ConcurrentDictionary<string, (string Cert, string Key)>(); // "~Partition~name"
        // Every client-ssl profile starts on the device's default pair, as on a new BIG-IP.
        var factory = served.Current("F5");
        objects["/Common/default.crt"] = factory.ExportCertificatePem();
        objects["/Common/default.key"] = factory.GetECDsaPrivateKey()!.ExportPkcs8PrivateKeyPem();
        string[] partitions = ["Common", cfg["Partition"] ?? "Common"];
        var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(cfg["Username"] + ":" + cfg["Password"]));

        var mgmt = app.MapGroup("/mgmt").AddEndpointFilter(async (ctx, next) =>
            ctx.HttpContext.Request.Headers.Authorization == basic ? await next(ctx) : Error(401, "Authentication required!"));

        mgmt.MapPost("/shared/file-transfer/uploads/{file}", async (string file, HttpRequest req) =>
        {
            // The whole file is taken from one request, and the reply always reports no bytes
            // remaining. BIG-IP's upload endpoint takes files in chunks described by a
            // Content-Range header, which this stub ignores.
            uploads[file] = await new StreamReader(req.Body).ReadToEndAsync();
            return Results.Json(new { remainingByteCount = 0, localFilePath = "/var/config/rest/downloads/" + file });
        });
        mgmt.MapPost("/tm/sys/crypto/{kind}", (string kind, JsonObject body) =>
        {
            var name = (string?)body["name"];
            var from = (string?)body["from-local-file"];
            if (kind is not ("cert" or "key") || (string?)body["command"] != "install" || name is null || from is null)
                return Error(400, "Only the install command with name and from-local-file is supported.");
            if (!uploads.TryGetValue(Path.GetFileName(from), out var pem)) return Error(400, "File not found: " + from);
            objects[name] = pem;
            return Results.Json(new { kind = $"tm:sys:crypto:{kind}:{kind}state", command = "install", name });
        });
        mgmt.MapGet("/tm/ltm/profile/client-ssl/{id}", (string id) =>
            Profile(id, profiles.GetOrAdd(id, _ => ("/Common/default.crt", "/Common/default.key"))));
        mgmt.MapPatch("/tm/ltm/profile/client-ssl/{id}", (string id, JsonObject body) =>
        {
            var entry = body["certKeyChain"]?[0];
            if ((string?)entry?["cert"] is not { } cert || (string?)entry["key"] is not { } key
                || !objects.TryGetValue(cert, out var certPem) || !objects.TryGetValue(key, out var keyPem))
                return Error(400, "certKeyChain names a cert or key that is not installed.");
            try { served.Bind("F5", certPem, keyPem); }
            catch (Exception e) { return Error(400, "Key and certificate do not match: " + e.Message); }
            return Profile(id, profiles[id] = (cert, key));
        });
        mgmt.MapPost("/tm/sys/config", (JsonObject body) =>
            (string?)body["command"] == "save" ? Results.Json(new { command = "save" }) : Error(400, "Only save is supported."));
        mgmt.MapGet("/tm/auth/partition/{name}", (string name) => partitions.Contains(name)
            ? Results.Json(new { kind = "tm:auth:partition:partitionstate", name })
            : Error(404, $"The requested partition ({name}) was not found."));
    }

    private static IResult Profile(string id, (string Cert, string Key) p) => Results.Json(new
    {
        kind = "tm:ltm:profile:client-ssl:client-sslstate",
        fullPath = id.Replace('~', '/'),
        certKeyChain = new[] { new { name = "default", cert = p.Cert, key = p.Key } },
    });

    private static IResult Error(int code, string message) => Results.Json(new { code, message }, statusCode: code);
}
