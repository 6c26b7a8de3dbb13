// Stand-in, not a real device: the NetScaler NITRO calls Agent.Installers.NetScaler makes
// (X-NITRO-USER/X-NITRO-PASS login, systemfile upload, sslcertkey get/add/update, vserver binding,
// config save, nsversion). Port Serve:NetScaler serves the bound certkey changed last.
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

public static class NetScalerStandIn
{
    public static void MapNetScaler(this WebApplication app)
    {
        var cfg = app.Configuration.GetSection("NetScaler");
        var served = app.Services.GetRequiredService<ServedCertificates>();
        var files = new ConcurrentDictionary<string, string>();  // "/nsconfig/ssl/name" -> content
        var certKeys = new ConcurrentDictionary<string, (string Cert, string Key)>();
        var bindings = new ConcurrentDictionary<string, string>(); // vserver -> certkey
        string FileOf(string name) => name.StartsWith('/') ? name : "/nsconfig/ssl/" + name;
        X509Certificate2? Load((string Cert, string Key) ck)
        {
            try { return X509Certificate2.CreateFromPem(files[FileOf(ck.Cert)], files[FileOf(ck.Key)]); }
            catch (Exception) { return null; }
        }

        var nitro = app.MapGroup("/nitro/v1/config").AddEndpointFilter(async (ctx, next) =>
        {
            var h = ctx.HttpContext.Request.Headers;
            return h["X-NITRO-USER"] == cfg["Username"] && h["X-NITRO-PASS"] == cfg["Password"]
                ? await next(ctx) : Error(401, 354, "Invalid username or password");
        });

        // The version is fixed here; a real appliance reports its own build in nsversion.
        nitro.MapGet("/nsversion", () => Done(200, new { version = "NetScaler stand-in", mode = 1 }));
        nitro.MapPost("/systemfile", (JsonObject body) =>
        {
            var f = body["systemfile"];
            var path = (string?)f?["filelocation"] + "/" + (string?)f?["filename"];
            if ((string?)f?["fileencoding"] != "BASE64" || (string?)f?["filecontent"] is not { } content)
                return Error(400, 278, "filecontent must be BASE64");
            if (!files.TryAdd(path, Encoding.UTF8.GetString(Convert.FromBase64String(content))))
                return Error(409, 1642, "File already exists");
            return Done(201);
        });
        nitro.MapGet("/sslcertkey/{name}", (string name) => certKeys.TryGetValue(name, out var ck)
            ? Done(200, null, new[] { new { certkey = name, cert = ck.Cert, key = ck.Key } })
            : Error(404, 258, $"No such resource [certkey, {name}]"));
        nitro.MapPost("/sslcertkey", (string? action, JsonObject body) =>
        {
            var ck = body["sslcertkey"];
            if ((string?)ck?["certkey"] is not { } name || (string?)ck["cert"] is not { } cert || (string?)ck["key"] is not { } key)
                return Error(400, 278, "certkey, cert and key are required");
            if (Load((cert, key)) is not { } x509) return Error(599, 1540, "Invalid certificate or key, or they do not match");
            if (action == "update")
            {
                if (!certKeys.ContainsKey(name)) return Error(404, 258, $"No such resource [certkey, {name}]");
                certKeys[name] = (cert, key);
                if (bindings.Values.Contains(name)) served.Bind("NetScaler", x509);
                return Done(200);
            }
            return certKeys.TryAdd(name, (cert, key)) ? Done(201) : Error(409, 273, "Resource already exists");
        });
        nitro.MapPut("/sslvserver_sslcertkey_binding", (JsonObject body) =>
        {
            var b = body["sslvserver_sslcertkey_binding"];
            if ((string?)b?["vservername"] is not { } vserver || (string?)b["certkeyname"] is not { } name
                || !certKeys.TryGetValue(name, out var ck))
                return Error(404, 258, "No such resource [certkeyname]");
            bindings[vserver] = name;
            served.Bind("NetScaler", Load(ck)!);
            return Done(200);
        });
        // Save is accepted and changes nothing in this stub; on a real appliance it writes the
        // running configuration to the saved configuration.
        nitro.MapPost("/nsconfig", (string? action) => action == "save" ? Done(200) : Error(400, 278, "Only save is supported"));
    }

    private static IResult Done(int status, object? nsversion = null, object? sslcertkey = null) =>
        Results.Json(new { errorcode = 0, message = "Done", severity = "NONE", nsversion, sslcertkey }, statusCode: status);

    private static IResult Error(int status, int errorcode, string message) =>
        Results.Json(new { errorcode, message, severity = "ERROR" }, statusCode: status);
}
