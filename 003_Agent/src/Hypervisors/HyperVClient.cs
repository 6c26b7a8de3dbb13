using System.Diagnostics;
using System.Text.Json;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Hypervisors;

/// <summary>
/// Descubrimiento de VMs Hyper-V del host Windows vía PowerShell remoting (Get-VM).
/// </summary>
public sealed class HyperVClient : IHypervisorClient
{
    /// <summary>
    /// Script que corre dentro del powershell.exe: credencial armada desde variables de
    /// entorno (jamás con la contraseña en línea de comandos), listado de VMs en JSON puro.
    /// </summary>
    const string Script = """
        $ErrorActionPreference='Stop'
        $sec = ConvertTo-SecureString $env:DORLAVEX_HV_PASS -AsPlainText -Force
        $cred = New-Object System.Management.Automation.PSCredential($env:DORLAVEX_HV_USER, $sec)
        $vms = Get-VM -ComputerName $env:DORLAVEX_HV_HOST -Credential $cred
        $out = $vms | ForEach-Object {
            $ip = $null
            try { $ip = (Get-VMNetworkAdapter -VM $_).IPAddresses | Where-Object { $_ -like '*.*' } | Select-Object -First 1 } catch {}
            [pscustomobject]@{ Name = $_.Name; State = [string]$_.State; IpAddress = $ip }
        }
        ConvertTo-Json -InputObject @($out) -Compress
        """;

    public string TypeCode => "HyperV";

    public async Task<IReadOnlyList<DiscoveredVmInfo>> EnumerateAsync(HypervisorConnectionInfo conn, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("El descubrimiento de Hyper-V requiere un Satellite en Windows.");

        // "-Command -" reads the script from stdin, so neither the script nor the credentials
        // appear on the command line.
        var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command -")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // These names must match the $env: variables that the script reads.
        psi.Environment["DORLAVEX_HV_HOST"] = conn.Host;
        psi.Environment["DORLAVEX_HV_USER"] = conn.Username;
        psi.Environment["DORLAVEX_HV_PASS"] = conn.Password;

        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("No se pudo iniciar powershell.exe.");
        // Cancelling ends powershell.exe too, so no Get-VM outlives the call with the credentials
        // in its environment; a process that already exited is left as it is.
        using var kill = ct.Register(() => { try { proc.Kill(entireProcessTree: true); } catch { } });
        await proc.StandardInput.WriteAsync("& {\n" + Script + "\n}\n\n");
        // Closing stdin ends the script input; otherwise powershell.exe keeps waiting for more.
        proc.StandardInput.Close();

        var stdout = await proc.StandardOutput.ReadToEndAsync(ct);
        var stderr = await proc.StandardError.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);

        // Any nonzero exit becomes an exception carrying stderr, so partial stdout is never
        // parsed.
        if (proc.ExitCode != 0)
            throw new InvalidOperationException($"Get-VM falló (código {proc.ExitCode}): {stderr.Trim()}");

        return Parse(stdout);
    }

    /// <summary>Parser del resumen JSON de Get-VM (acepta objeto único o array — PS 5.1 puede emitir ambos).</summary>
    internal static IReadOnlyList<DiscoveredVmInfo> Parse(string json)
    {
        // Empty output means no VMs, not an error.
        if (string.IsNullOrWhiteSpace(json))
            return Array.Empty<DiscoveredVmInfo>();

        using var doc = JsonDocument.Parse(json);
        var vms = new List<DiscoveredVmInfo>();
        // Any root kind other than an array or an object, such as null, yields an empty list.
        if (doc.RootElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in doc.RootElement.EnumerateArray()) Add(el);
        }
        else if (doc.RootElement.ValueKind == JsonValueKind.Object)
        {
            Add(doc.RootElement);
        }
        return vms;

        void Add(JsonElement el)
        {
            var name = el.TryGetProperty("Name", out var n) ? n.GetString() ?? "" : "";
            // VMs without a name are skipped.
            if (string.IsNullOrEmpty(name))
                return;
            var state = el.TryGetProperty("State", out var s) ? s.GetString() : null;
            // The script sets IpAddress to null when no IPv4-looking address is found, so only
            // string values are taken.
            var ip = el.TryGetProperty("IpAddress", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString() : null;
            // The script does not report the operating system, so it is always null here.
            vms.Add(new DiscoveredVmInfo(name, ip, state, null));
        }
    }
}
