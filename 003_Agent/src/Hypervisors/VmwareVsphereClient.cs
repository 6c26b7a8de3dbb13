using System.Text;
using System.Text.Json;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace Agent.Hypervisors;

/// <summary>Cliente de vSphere. Abre una sesión REST y enumera las VMs con su
/// nombre y su power state. Para las VMs encendidas intenta además obtener la IP
/// y el nombre de guest. Las respuestas se mapean de forma TOLERANTE: los campos
/// desconocidos se ignoran y los ausentes quedan null.</summary>
public sealed class VmwareVsphereClient : IHypervisorClient
{
    /// <summary>
    /// Identifier used by handlers to pick this client; EnumerateVmsHandler compares it to the
    /// requested type without regard to case.
    /// </summary>
    public string TypeCode => "VMware";

    // Gateway de administración → TLS pinnado si hay thumbprint pinnado (D4).
    private static HttpClient ManagementClient(HypervisorConnectionInfo conn)
        => new(ManagementTlsPinning.CreateHandler(
            conn.ManagementCertThumbprint, "vmware:" + conn.Host))
        { BaseAddress = new Uri("https://" + conn.Host) };

    /// <summary>REST vCenter: sesión → GET /api/vcenter/vm. Campos canónicos
    /// de este endpoint: vm, name, power_state. IP y guest name se piden aparte
    /// por VM encendida; si no se obtienen quedan null.</summary>
    public async Task<IReadOnlyList<DiscoveredVmInfo>> EnumerateAsync(
        HypervisorConnectionInfo conn, CancellationToken ct)
    {
        // One client per enumeration, disposed on exit; TLS pinning is only applied when the
        // connection carries a pinned thumbprint.
        using var http = ManagementClient(conn);
        // 1) Sesión.
        var sessionId = await LoginAsync(http, conn, ct);
        // The session is opened before the try so logout is only attempted once a session id
        // exists; a failed login throws straight to the caller.
        try
        {
            // 2) Enumeración REST (/api/vcenter/vm); el mapeo es tolerante:
            //    campos desconocidos se ignoran, los ausentes quedan null.
            using var req = new HttpRequestMessage(HttpMethod.Get, "/api/vcenter/vm");
            // Every request after login must carry the session id in this header.
            req.Headers.Add("vmware-api-session-id", sessionId);
            using var resp = await http.SendAsync(req, ct);
            // A non-success status here aborts the whole enumeration, unlike the per-VM guest
            // lookups.
            resp.EnsureSuccessStatusCode();
            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var items = new List<DiscoveredVmInfo>();
            // The root is expected to be a JSON array; any other shape makes EnumerateArray throw
            // and the call fails.
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                var name = el.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                // VMs without a name are dropped, so the result can hold fewer entries than the
                // response.
                if (string.IsNullOrEmpty(name)) continue;
                string? powerState = el.TryGetProperty("power_state", out var ps) ? ps.GetString() : null;
                // IP/guest: endpoint REST de guest por VM, sólo para VMs encendidas;
                // cualquier fallo/ausencia, salvo la cancelación, deja los campos en null.
                string? ip = null, guestName = null;
                // Guest identity is only asked for when the state is exactly "POWERED_ON" and a
                // string vm id is present, giving one extra request per running VM.
                if (powerState == "POWERED_ON"
                    && el.TryGetProperty("vm", out var vmId)
                    && vmId.GetString() is { } vmIdStr)
                    (ip, guestName) = await TryGetGuestIdentityAsync(http, sessionId, vmIdStr, ct);
                // Power state passes through as the raw string from the response, or null when
                // absent.
                items.Add(new DiscoveredVmInfo(name, ip, powerState, guestName));
            }
            return items;
        }
        finally
        {
            // 3) Logout best-effort: un fallo al cerrar la sesión no afecta al resultado.
            try
            {
                // The session is deleted even when enumeration failed; the caller's token is still
                // used, so a cancelled call may skip the logout.
                using var logout = new HttpRequestMessage(HttpMethod.Delete, "/api/session");
                logout.Headers.Add("vmware-api-session-id", sessionId);
                using var r = await http.SendAsync(logout, ct);
            }
            catch { /* teardown best-effort */ }
        }
    }

    private static async Task<string> LoginAsync(
        HttpClient http, HypervisorConnectionInfo conn, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "/api/session");
        // Credentials go as HTTP Basic, "user:password" in UTF-8 then Base64; a colon in the
        // username would shift the split point.
        var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{conn.Username}:{conn.Password}"));
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", basic);
        using var resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        // vSphere devuelve el id de sesión como string JSON quoteado en
        // /api/session (compat). Tolerancia defensiva: si en lugar de eso llega
        // un objeto con campo `value` (encoding distinto), tomarlo; no inventar.
        var body = await resp.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(body);
        // Accepts either a bare JSON string or an object with a "value" field; any other shape
        // makes GetString throw.
        return doc.RootElement.ValueKind == JsonValueKind.Object
               && doc.RootElement.TryGetProperty("value", out var valueEl)
            ? valueEl.GetString()!
            : doc.RootElement.GetString()!;
    }

    /// <summary>Guest identity por VM: IP principal (ip_address) y nombre de guest
    /// (full_name.default_message, o en su defecto name).
    /// Cualquier fallo/ausencia → (null, null), salvo la cancelación.</summary>
    private static async Task<(string? Ip, string? GuestName)> TryGetGuestIdentityAsync(
        HttpClient http, string sessionId, string vmId, CancellationToken ct)
    {
        // Every failure but a cancellation, including a parse error, yields (null, null), so one
        // bad VM never stops the list.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get,
                $"/api/vcenter/vm/{Uri.EscapeDataString(vmId)}/guest/identity");
            req.Headers.Add("vmware-api-session-id", sessionId);
            using var resp = await http.SendAsync(req, ct);
            // A non-success status returns nulls without reading the body.
            if (!resp.IsSuccessStatusCode) return (null, null);
            var body = await resp.Content.ReadAsStringAsync(ct);
            using var doc = JsonDocument.Parse(body);
            var el = doc.RootElement;
            var ip = el.TryGetProperty("ip_address", out var ipEl) ? ipEl.GetString() : null;
            string? guestName = null;
            // full_name.default_message wins; the plain "name" field is only used when full_name
            // is missing, not an object, or lacks default_message.
            if (el.TryGetProperty("full_name", out var fullName)
                && fullName.ValueKind == JsonValueKind.Object
                && fullName.TryGetProperty("default_message", out var msg))
                guestName = msg.GetString();
            else if (el.TryGetProperty("name", out var name))
                guestName = name.GetString();
            return (ip, guestName);
        }
        catch when (!ct.IsCancellationRequested) { return (null, null); } // tolerante: sólo la cancelación rompe la enumeración
    }
}
