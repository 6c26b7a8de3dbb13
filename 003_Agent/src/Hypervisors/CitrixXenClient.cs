/*
 * Lists the virtual machines of a XenAPI host over HTTPS JSON-RPC. EnumerateAsync logs in first,
 * and every later call sends the returned session string. It skips templates, control domains and
 * records without a name. For each remaining VM that has guest metrics, it makes one more call to
 * read the IP and OS. Logout runs in a finally block, and CallAsync wraps each request and raises
 * on a XenAPI error.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Hypervisors;

/// <summary>
/// Descubrimiento de VMs vía la API XenAPI (JSON-RPC) sobre HTTPS: login, VM.get_all_records,
/// logout. Suficiente para Citrix Hypervisor (XenServer).
/// </summary>
public sealed class CitrixXenClient : IHypervisorClient
{
    public string TypeCode => "Citrix";

    /// <summary>
    /// A new client is built per enumeration and disposed with it; its handler comes from
    /// ManagementTlsPinning with the optional thumbprint and a label tagged by host.
    /// </summary>
    static HttpClient ManagementClient(HypervisorConnectionInfo conn)
        => new HttpClient(ControlPlane.Core.Security.ManagementTlsPinning.CreateHandler(conn.ManagementCertThumbprint, "citrix:" + conn.Host))
        { BaseAddress = new Uri("https://" + conn.Host) };

    public async Task<IReadOnlyList<DiscoveredVmInfo>> EnumerateAsync(HypervisorConnectionInfo conn, CancellationToken ct)
    {
        using var http = ManagementClient(conn);

        // Login
        var login = await CallAsync(http, "session.login_with_password", ct, conn.Username, conn.Password);
        // This session reference is passed as the first argument of every later call, so login
        // must succeed before anything else runs.
        var session = login.GetString()!;

        try
        {
            var recs = await CallAsync(http, "VM.get_all_records", ct, session);
            var vms = new List<DiscoveredVmInfo>();

            // The result is an object keyed by VM reference, and each value is that VM's record.
            foreach (var prop in recs.EnumerateObject())
            {
                var rec = prop.Value;
                if (Bool(rec, "is_a_template") || Bool(rec, "is_control_domain"))
                    continue;

                var name = rec.TryGetProperty("name_label", out var n) ? n.GetString() ?? "" : "";
                if (string.IsNullOrEmpty(name))
                    continue;

                var power = rec.TryGetProperty("power_state", out var ps) ? ps.GetString() : null;

                string? ip = null;
                string? os = null;
                if (rec.TryGetProperty("guest_metrics", out var gm))
                {
                    var gmRef = gm.GetString();
                    // "OpaqueRef:NULL" is XenAPI's null reference, so a VM with no guest agent
                    // data skips the extra call.
                    if (gmRef is not null && gmRef != "OpaqueRef:NULL")
                    {
                        // This is one extra round trip per VM. Its failures come back as nulls, so
                        // one bad record never aborts the whole listing; a cancellation still does.
                        var info = await TryGetGuestMetricsAsync(http, session, gmRef, ct);
                        ip = info.Ip;
                        os = info.Os;
                    }
                }

                vms.Add(new DiscoveredVmInfo(name, ip, power, os));
            }

            return vms;
        }
        finally
        {
            // Logout errors, including a cancelled token, are swallowed so they never replace the
            // returned list or the exception already in flight.
            try { await CallAsync(http, "session.logout", ct, session); } catch { /* best-effort */ }
        }
    }

    static async Task<(string? Ip, string? Os)> TryGetGuestMetricsAsync(HttpClient http, string session, string gmRef, CancellationToken ct)
    {
        try
        {
            var e = await CallAsync(http, "VM_guest_metrics.get_record", ct, session, gmRef);

            // networks → "<devidx>/ip" -> dotted
            string? ip = null;
            if (e.TryGetProperty("networks", out var nets) && nets.ValueKind == JsonValueKind.Object)
            {
                foreach (var np in nets.EnumerateObject())
                {
                    // Keys look like "0/ip" or "0/ipv6/0"; only the first qualifies, and the first
                    // matching key in enumeration order wins.
                    if (np.Name.EndsWith("/ip", StringComparison.Ordinal))
                    {
                        ip = np.Value.GetString();
                        break;
                    }
                }
            }

            string? os = null;
            if (e.TryGetProperty("os_version", out var ov) && ov.ValueKind == JsonValueKind.Object && ov.TryGetProperty("name", out var on))
                os = on.GetString();

            return (ip, os);
        }
        catch when (!ct.IsCancellationRequested) { return (null, null); }
    }

    static async Task<JsonElement> CallAsync(HttpClient http, string method, CancellationToken ct, params object[] args)
    {
        // A fixed id of 1 suffices because each request awaits its own response before the next is
        // sent.
        var body = new { jsonrpc = "2.0", method, @params = args, id = 1 };
        var resp = await http.PostAsJsonAsync("/jsonrpc", body, ct);
        resp.EnsureSuccessStatusCode();
        var text = await resp.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;

        if (root.TryGetProperty("error", out var err) && err.ValueKind != JsonValueKind.Null)
            throw new InvalidOperationException($"XenAPI error en {method}: {err}");

        // Clone is needed because the document is disposed on return; a reply without "result"
        // throws KeyNotFoundException.
        return root.GetProperty("result").Clone();
    }

    /// <summary>
    /// True only for JSON true or a string that parses as true, such as "true" or "True"; a missing
    /// or other value counts as false.
    /// </summary>
    static bool Bool(JsonElement el, string prop)
        => el.TryGetProperty(prop, out var p)
           && (p.ValueKind == JsonValueKind.True
               || (p.ValueKind == JsonValueKind.String && bool.TryParse(p.GetString(), out var v) && v));
}
