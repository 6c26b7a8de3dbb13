// Stand-in, not Kubernetes: the core/v1 Secrets calls the agent makes on its ApiServerUrl (any host
// reaching the management port). It refuses any Bearer token but Kubernetes:Token, keeps the
// Secrets it was sent (kubernetes.io/tls ones must carry tls.crt and tls.key), and serves the
// certificate of the Secret named by Kubernetes:ServeSecret ("namespace/name") on Serve:Kubernetes.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

public static class KubernetesStandIn
{
    public static void MapKubernetes(this WebApplication app)
    {
        var cfg = app.Configuration.GetSection("Kubernetes");
        var served = app.Services.GetRequiredService<ServedCertificates>();
        var secrets = new ConcurrentDictionary<string, JsonObject>();

        var api = app.MapGroup("/api/v1/namespaces/{ns}/secrets").AddEndpointFilter(async (ctx, next) =>
            ctx.HttpContext.Request.Headers.Authorization.ToString() == "Bearer " + cfg["Token"]
                ? await next(ctx) : Status(401, "Unauthorized", "Unauthorized"));

        IResult? Invalid(string ns, string? name, JsonObject body)
        {
            if ((string?)body["metadata"]?["name"] is not { Length: > 0 } n || (name is not null && n != name)
                || ((string?)body["metadata"]?["namespace"] ?? ns) != ns)
                return Status(400, "BadRequest", "the name or namespace of the object does not match the request");
            if ((string?)body["type"] != "kubernetes.io/tls") return null;
            var invalid = Status(422, "Invalid", "data[tls.crt] and data[tls.key] must hold a matching certificate and key");
            if (body["data"] is not JsonObject d || d["tls.crt"] is null || d["tls.key"] is null) return invalid;
            // This stub also parses the pair and refuses one that does not match. The Kubernetes
            // API server only requires that tls.crt and tls.key be present.
            try
            {
                using var _ = X509Certificate2.CreateFromPem(Decode(d["tls.crt"]), Decode(d["tls.key"]));
                return null;
            }
            catch (Exception e) when (e is FormatException or CryptographicException or ArgumentException) { return invalid; }
        }

        IResult Store(string ns, JsonObject body, int status)
        {
            var name = (string)body["metadata"]!["name"]!;
            body["metadata"]!["namespace"] = ns;
            // The body is stored as sent, with only the namespace filled in. No uid,
            // resourceVersion or creationTimestamp is added, and an update is not checked against
            // a resourceVersion as the Kubernetes API server does.
            secrets[ns + "/" + name] = body;
            if (ns + "/" + name == cfg["ServeSecret"] && (string?)body["type"] == "kubernetes.io/tls" && body["data"] is JsonObject d)
                served.Bind("Kubernetes", Decode(d["tls.crt"]), Decode(d["tls.key"]));
            return Results.Json(body, statusCode: status);
        }

        api.MapGet("/{name}", (string ns, string name) =>
            secrets.TryGetValue(ns + "/" + name, out var s) ? Results.Json(s) : NotFound(name));

        api.MapPost("", (string ns, JsonObject body) =>
            Invalid(ns, null, body) ?? (secrets.ContainsKey(ns + "/" + (string?)body["metadata"]!["name"])
                ? Status(409, "AlreadyExists", $"secrets \"{body["metadata"]!["name"]}\" already exists")
                : Store(ns, body, 201)));

        api.MapPut("/{name}", (string ns, string name, JsonObject body) =>
        {
            if (!secrets.TryGetValue(ns + "/" + name, out var old)) return NotFound(name);
            if ((string?)old["type"] != (string?)body["type"]) return Status(422, "Invalid", "field type is immutable");
            return Invalid(ns, name, body) ?? Store(ns, body, 200);
        });

        api.MapDelete("/{name}", (string ns, string name) =>
            secrets.TryRemove(ns + "/" + name, out _) ? Status(200, "", "") : NotFound(name));
    }

    private static string Decode(JsonNode? b64) => Encoding.UTF8.GetString(Convert.FromBase64String((string)b64!));

    private static IResult NotFound(string name) => Status(404, "NotFound", $"secrets \"{name}\" not found");

    private static IResult Status(int code, string reason, string message) => Results.Json(new JsonObject
    {
        ["kind"] = "Status", ["apiVersion"] = "v1", ["status"] = code < 300 ? "Success" : "Failure",
        ["message"] = message, ["reason"] = reason, ["code"] = code,
    }, statusCode: code);
}
