// Stand-in, not DigitalOcean: the API v2 calls the agent makes on api.digitalocean.com (custom
// certificates, one load balancer named DigitalOcean:LoadBalancer with an HTTPS forwarding rule).
// It refuses any Bearer token but DigitalOcean:ApiToken, keeps the certificates it was sent and
// serves the one the HTTPS rule points at on Serve:DigitalOcean.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

public static class DigitalOceanStandIn
{
    private sealed record Cert(JsonObject Public, string CertificatePem, string KeyPem);

    public static void MapDigitalOcean(this WebApplication app)
    {
        var cfg = app.Configuration.GetSection("DigitalOcean");
        var served = app.Services.GetRequiredService<ServedCertificates>();
        var certs = new ConcurrentDictionary<string, Cert>();
        var gate = new object();
        var lb = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(), ["name"] = cfg["LoadBalancer"] ?? "web-lb", ["status"] = "active",
            ["region"] = new JsonObject { ["slug"] = "nyc3", ["name"] = "New York 3" },
            ["forwarding_rules"] = new JsonArray(new JsonObject
            {
                ["entry_protocol"] = "https", ["entry_port"] = 443, ["target_protocol"] = "http", ["target_port"] = 80,
                ["certificate_id"] = "", ["tls_passthrough"] = false,
            }),
            ["droplet_ids"] = new JsonArray(), ["tag"] = "",
        };

        var api = app.MapGroup("/v2").RequireHost("api.digitalocean.com").AddEndpointFilter(async (ctx, next) =>
            ctx.HttpContext.Request.Headers.Authorization.ToString() == "Bearer " + cfg["ApiToken"]
                ? await next(ctx) : Error(401, "unauthorized", "Unable to authenticate you."));

        api.MapPost("/certificates", (JsonObject body) =>
        {
            var name = (string?)body["name"];
            if ((string?)body["type"] != "custom" || string.IsNullOrEmpty(name) || certs.Values.Any(c => (string?)c.Public["name"] == name))
                return Error(422, "unprocessable_entity", "name must be unique and type must be custom");
            // Only leaf_certificate and private_key are read, so a certificate_chain in the body
            // is ignored. The DigitalOcean API accepts and keeps a chain for custom certificates.
            var pem = (string?)body["leaf_certificate"] ?? "";
            var key = (string?)body["private_key"] ?? "";
            X509Certificate2 cert;
            try { cert = X509Certificate2.CreateFromPem(pem, key); }
            catch (CryptographicException) { return Error(422, "unprocessable_entity", "certificate and private key do not match"); }
            using (cert)
            {
                var id = Guid.NewGuid().ToString();
                var pub = new JsonObject
                {
                    ["id"] = id, ["name"] = name, ["type"] = "custom", ["state"] = "verified",
                    ["sha1_fingerprint"] = cert.Thumbprint.ToLowerInvariant(), ["not_after"] = cert.NotAfter.ToUniversalTime().ToString("O"),
                };
                certs[id] = new Cert(pub, pem, key);
                return Results.Json(new JsonObject { ["certificate"] = pub.DeepClone() }, statusCode: 201);
            }
        });

        api.MapGet("/load_balancers", () => { lock (gate) return Results.Json(new JsonObject
            { ["load_balancers"] = new JsonArray(lb.DeepClone()), ["meta"] = new JsonObject { ["total"] = 1 } }); });

        api.MapGet("/load_balancers/{id}", (string id) => { lock (gate) return id == (string?)lb["id"]
            ? Results.Json(new JsonObject { ["load_balancer"] = lb.DeepClone() })
            : Error(404, "not_found", "The resource you were accessing could not be found."); });

        api.MapPut("/load_balancers/{id}", (string id, JsonObject body) =>
        {
            lock (gate)
            {
                if (id != (string?)lb["id"]) return Error(404, "not_found", "The resource you were accessing could not be found.");
                if (body["region"] is not JsonValue || body["forwarding_rules"] is not JsonArray rules || string.IsNullOrEmpty((string?)body["name"]))
                    return Error(422, "unprocessable_entity", "name, region (slug) and forwarding_rules are required");
                var https = rules.OfType<JsonObject>().FirstOrDefault(r => (string?)r["entry_protocol"] == "https");
                Cert? use = null;
                if (https is not null && !certs.TryGetValue((string?)https["certificate_id"] ?? "", out use))
                    return Error(422, "unprocessable_entity", "certificate_id does not name a certificate");
                // Only name and forwarding_rules are kept from the update, and fields such as
                // region or droplet_ids are not applied. The real API's PUT sets the load
                // balancer's whole configuration.
                lb["name"] = (string?)body["name"];
                lb["forwarding_rules"] = rules.DeepClone();
                if (use is not null) served.Bind("DigitalOcean", use.CertificatePem, use.KeyPem);
                return Results.Json(new JsonObject { ["load_balancer"] = lb.DeepClone() });
            }
        });
    }

    private static IResult Error(int status, string id, string message) =>
        Results.Json(new JsonObject { ["id"] = id, ["message"] = message }, statusCode: status);
}
