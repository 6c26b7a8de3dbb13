// Stand-in, not a Citrix Hypervisor host: XenAPI over JSON-RPC 2.0 (POST /jsonrpc) with the calls
// Agent.Hypervisors.CitrixXenClient makes (session.login_with_password against XenApi:Username/Password,
// session.logout, VM.get_all_records, VM.get_record, VM_guest_metrics.get_record). The VMs are
// XenApi:Vms plus the host's control domain; a running VM with a Guest section has guest metrics.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

public static class XenApiStandIn
{
    private sealed record Guest(string? Os = null, string? Distro = null, string? Ip = null);
    private sealed record Vm(string Name, string PowerState = "Halted", bool Template = false, Guest? Guest = null);
    private sealed class XenError(params string?[] description) : Exception(description[0])
    {
        public JsonArray Params => new(description.Skip(1).Select(d => (JsonNode?)d).ToArray());
    }

    public static void MapXenApi(this WebApplication app)
    {
        var cfg = app.Configuration.GetSection("XenApi");
        var vms = new Dictionary<string, JsonObject>();      // VM ref -> record
        var metrics = new Dictionary<string, JsonObject>();  // VM_guest_metrics ref -> record
        var sessions = new ConcurrentDictionary<string, DateTime>();
        string Ref() => "OpaqueRef:" + Guid.NewGuid();

        void Add(Vm vm, bool dom0)
        {
            var gm = "OpaqueRef:NULL";
            if (vm.PowerState == "Running" && vm.Guest is { } g)
                metrics[gm = Ref()] = new JsonObject
                {
                    ["uuid"] = Guid.NewGuid().ToString(), ["live"] = true,
                    ["os_version"] = new JsonObject { ["name"] = g.Os, ["distro"] = g.Distro },
                    ["networks"] = g.Ip is null ? new JsonObject() : new JsonObject { ["0/ip"] = g.Ip, ["0/ipv4/0"] = g.Ip },
                };
            vms[Ref()] = new JsonObject
            {
                ["uuid"] = Guid.NewGuid().ToString(), ["name_label"] = vm.Name, ["name_description"] = "", ["power_state"] = vm.PowerState,
                ["is_a_template"] = vm.Template, ["is_a_snapshot"] = false, ["is_control_domain"] = dom0, ["guest_metrics"] = gm,
            };
        }
        Add(new Vm("Control domain on host: " + Environment.MachineName, "Running"), true);
        foreach (var vm in cfg.GetSection("Vms").Get<Vm[]>() ?? []) Add(vm, false);

        JsonNode? Call(string method, string?[] p)
        {
            if (method == "session.login_with_password")
            {
                // The version and originator arguments are accepted but ignored.
                if (p.Length is < 2 or > 4) throw new XenError("MESSAGE_PARAMETER_COUNT_MISMATCH", method, "2", p.Length.ToString());
                if (p[0] != cfg["Username"] || p[1] != cfg["Password"]) throw new XenError("SESSION_AUTHENTICATION_FAILED", p[0], "Authentication failure");
                var session = Ref();
                sessions[session] = DateTime.UtcNow;
                return session;
            }
            // Only these methods are known; any other XenAPI call gets MESSAGE_METHOD_UNKNOWN
            // here.
            var count = method switch
            {
                "session.logout" or "VM.get_all_records" => 1,
                "VM.get_record" or "VM_guest_metrics.get_record" => 2,
                _ => throw new XenError("MESSAGE_METHOD_UNKNOWN", method),
            };
            if (p.Length != count) throw new XenError("MESSAGE_PARAMETER_COUNT_MISMATCH", method, count.ToString(), p.Length.ToString());
            if (!sessions.ContainsKey(p[0] ?? "")) throw new XenError("SESSION_INVALID", p[0]);
            // Sessions never expire in this stub; they end only at logout.
            if (method == "session.logout") return sessions.TryRemove(p[0]!, out _) ? "" : throw new XenError("SESSION_INVALID", p[0]);
            return method switch
            {
                "VM.get_all_records" => new JsonObject(vms.Select(v => KeyValuePair.Create(v.Key, (JsonNode?)v.Value.DeepClone()))),
                "VM.get_record" => vms.TryGetValue(p[1] ?? "", out var r) ? r.DeepClone() : throw new XenError("HANDLE_INVALID", "VM", p[1]),
                _ => metrics.TryGetValue(p[1] ?? "", out var m) ? m.DeepClone() : throw new XenError("HANDLE_INVALID", "VM_guest_metrics", p[1]),
            };
        }

        app.MapPost("/jsonrpc", (JsonObject req) =>
        {
            var reply = new JsonObject { ["jsonrpc"] = "2.0" };
            try
            {
                var args = (req["params"] as JsonArray ?? []).Select(a => a?.ToString()).ToArray();
                reply["result"] = Call((string?)req["method"] ?? "", args);
            }
            catch (XenError e) { reply["error"] = new JsonObject { ["code"] = 1, ["message"] = e.Message, ["data"] = e.Params }; }
            reply["id"] = req["id"]?.DeepClone();
            return Results.Json(reply);
        });
    }
}
