// Stand-in, not a vCenter Server: the vSphere Automation REST calls Agent.Hypervisors.VmwareVsphereClient
// makes (POST/DELETE /api/session with HTTP Basic Vsphere:Username/Password, GET /api/vcenter/vm with
// its names/vms/power_states filters, GET /api/vcenter/vm/{vm}/guest/identity). The inventory is
// Vsphere:Vms; a VM has a guest identity only while powered on with a Guest section (Tools running).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

public static class VsphereStandIn
{
    private sealed record Guest(string? Id = null, string? Family = null, string? FullName = null, string? HostName = null, string? Ip = null);
    private sealed record Vm(string Name, string PowerState = "POWERED_OFF", int Cpus = 1, long MemoryMiB = 1024, Guest? Guest = null);

    public static void MapVsphere(this WebApplication app)
    {
        var cfg = app.Configuration.GetSection("Vsphere");
        var vms = (cfg.GetSection("Vms").Get<Vm[]>() ?? []).Select((v, i) => (Id: $"vm-{101 + i}", Vm: v)).ToArray();
        var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(cfg["Username"] + ":" + cfg["Password"]));
        var sessions = new ConcurrentDictionary<string, DateTime>();
        string SessionOf(HttpContext ctx) => ctx.Request.Headers["vmware-api-session-id"].ToString();

        app.MapPost("/api/session", (HttpRequest req) =>
        {
            if (req.Headers.Authorization != basic) return Error(401, "UNAUTHENTICATED", "Authentication required.");
            var id = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            // The stored time is never read, so sessions here never expire, unlike vCenter
            // sessions, which time out when idle.
            sessions[id] = DateTime.UtcNow;
            return Results.Json(id, statusCode: 201);
        });

        var api = app.MapGroup("/api").AddEndpointFilter(async (ctx, next) =>
            sessions.ContainsKey(SessionOf(ctx.HttpContext)) ? await next(ctx) : Error(401, "UNAUTHENTICATED", "Authentication required."));

        api.MapDelete("/session", (HttpContext ctx) => { sessions.TryRemove(SessionOf(ctx), out _); return Results.NoContent(); });

        api.MapGet("/vcenter/vm", (HttpRequest req) =>
        {
            var (names, ids, states) = (req.Query["names"], req.Query["vms"], req.Query["power_states"]);
            if (states.Any(s => s is not ("POWERED_ON" or "POWERED_OFF" or "SUSPENDED")))
                return Error(400, "INVALID_ARGUMENT", "Invalid value for power_states.");
            // Only the names, vms and power_states filters are applied; any other filter the real
            // list call accepts is ignored here.
            var list = vms.Where(v => (names.Count == 0 || names.Contains(v.Vm.Name)) && (ids.Count == 0 || ids.Contains(v.Id))
                    && (states.Count == 0 || states.Contains(v.Vm.PowerState)))
                .Select(v => new { memory_size_MiB = v.Vm.MemoryMiB, vm = v.Id, name = v.Vm.Name, power_state = v.Vm.PowerState, cpu_count = v.Vm.Cpus })
                .ToArray();
            return list.Length > 4000 ? Error(400, "UNABLE_TO_ALLOCATE_RESOURCE", "Too many virtual machines match the filter.") : Results.Json(list);
        });

        api.MapGet("/vcenter/vm/{vm}/guest/identity", (string vm) =>
            vms.FirstOrDefault(v => v.Id == vm) is not { Vm: { } v } ? Error(404, "NOT_FOUND", $"Virtual machine with identifier '{vm}' does not exist.")
            : v.PowerState != "POWERED_ON" || v.Guest is not { } g ? Error(503, "SERVICE_UNAVAILABLE", "VMware Tools is not running in the virtual machine.")
            : Results.Json(new
            {
                name = g.Id, family = g.Family, host_name = g.HostName, ip_address = g.Ip,
                full_name = new { args = Array.Empty<string>(), default_message = g.FullName, id = $"vmsg.guestos.{g.Id}.label" },
            }));
    }

    private static IResult Error(int status, string type, string message) => Results.Json(new
    {
        error_type = type,
        messages = new[] { new { args = Array.Empty<string>(), default_message = message, id = "com.vmware.vapi.std.errors." + type.ToLowerInvariant() } },
    }, statusCode: status);
}
