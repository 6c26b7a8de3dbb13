/*
 * Manages Exchange certificates by running PowerShell scripts in a child powershell.exe, and
 * probes TLS directly. Each Exchange method prepends Prelude, which loads the Exchange snap-in
 * when its cmdlets are missing and splits the services list out of an environment variable.
 * RunAsync sends the script on standard input and passes every value as an environment variable:
 * services, thumbprint, base64 PFX and password. None of them appear in the command line or the
 * script text. The script's stdout is the result, and a non-zero exit throws with the stderr text.
 */
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Agent.Installers.Exchange;

/// <summary>Exchange Management Shell operations of the Exchange target; <see cref="ExchangePowerShellOps"/> is the real one (Windows only).</summary>
public interface IExchangePowerShellOps
{
    /// <summary>Thumbprint of the first Exchange certificate enabled for all <paramref name="services"/>, or null.</summary>
    Task<string?> GetEnabledThumbprintAsync(IReadOnlyList<string> services, CancellationToken ct);

    /// <summary>Import-ExchangeCertificate; returns the imported certificate's thumbprint.</summary>
    Task<string> ImportAsync(byte[] pfxBytes, string password, CancellationToken ct);

    /// <summary>Enable-ExchangeCertificate -Services for the certificate.</summary>
    Task EnableAsync(string thumbprint, IReadOnlyList<string> services, CancellationToken ct);

    /// <summary>SHA-256 (uppercase hex over DER) of the certificate served at host:port.</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}

public sealed class ExchangePowerShellOps : IExchangePowerShellOps
{
    /// <summary>
    /// The 'Stop' preference makes cmdlet errors terminating, and RunAsync turns a non-zero exit
    /// code into an exception.
    /// </summary>
    private const string Prelude = """
        $ErrorActionPreference='Stop'
        if (-not (Get-Command Get-ExchangeCertificate -ErrorAction SilentlyContinue)) { Add-PSSnapin Microsoft.Exchange.Management.PowerShell.SnapIn }
        $services = $env:CLM_EX_SERVICES -split ','

        """;

    public async Task<string?> GetEnabledThumbprintAsync(IReadOnlyList<string> services, CancellationToken ct)
    {
        // A certificate qualifies only when no requested service is absent from its Services text,
        // matched as a whole word. With IIS,SMTP, "IMAP, POP, IIS, SMTP" qualifies but "IIS" alone
        // does not.
        var thumb = (await RunAsync(Prelude + """
            Get-ExchangeCertificate | Where-Object { $s = [string]$_.Services; -not ($services | Where-Object { $s -notmatch "\b$_\b" }) } |
                Select-Object -First 1 -ExpandProperty Thumbprint
            """, services, new(), ct)).Trim();
        // Empty trimmed output means no certificate matched.
        return thumb.Length == 0 ? null : thumb;
    }

    /// <summary>
    /// The PFX travels as base64 in CLM_EX_PFX and is decoded by the script. Entries without a
    /// private key are filtered out, so the returned thumbprint belongs to a certificate that has
    /// its key. The empty services list leaves CLM_EX_SERVICES empty.
    /// </summary>
    public async Task<string> ImportAsync(byte[] pfxBytes, string password, CancellationToken ct)
        => (await RunAsync(Prelude + """
            $sec = ConvertTo-SecureString $env:CLM_EX_PASS -AsPlainText -Force
            Import-ExchangeCertificate -FileData ([Convert]::FromBase64String($env:CLM_EX_PFX)) -Password $sec |
                Where-Object { $_.HasPrivateKey } | Select-Object -First 1 -ExpandProperty Thumbprint
            """, [], new() { ["CLM_EX_PFX"] = Convert.ToBase64String(pfxBytes), ["CLM_EX_PASS"] = password }, ct)).Trim();

    /// <summary>
    /// -Force keeps Exchange from asking for confirmation, which the non-interactive shell could
    /// not answer.
    /// </summary>
    public Task EnableAsync(string thumbprint, IReadOnlyList<string> services, CancellationToken ct)
        => RunAsync(Prelude + "Enable-ExchangeCertificate -Thumbprint $env:CLM_EX_THUMB -Services $services -Force",
            services, new() { ["CLM_EX_THUMB"] = thumbprint }, ct);

    /// <summary>
    /// The validation callback accepts any certificate, so the thumbprint of whatever is served
    /// comes back even when it is untrusted or does not match the host.
    /// </summary>
    public async Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, ct);
        await using var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct);
        return ssl.RemoteCertificate is { } cert ? Convert.ToHexString(SHA256.HashData(cert.GetRawCertData())) : null;
    }

    /// <summary>Runs the script in powershell.exe from standard input; values, the PFX and its password travel as environment variables.</summary>
    private static async Task<string> RunAsync(string script, IReadOnlyList<string> services, Dictionary<string, string> env, CancellationToken ct)
    {
        // Checked before any process starts.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("La gestión de certificados de Exchange requiere un agente Windows.");
        var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command -")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true
        };
        // Always set, even when empty, because Prelude splits it on commas in every script.
        psi.Environment["CLM_EX_SERVICES"] = string.Join(',', services);
        foreach (var (k, v) in env) psi.Environment[k] = v;
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("No se pudo iniciar powershell.exe.");
        // The script runs as a single script-block invocation. Closing stdin afterwards signals
        // end of input so powershell.exe runs it and exits.
        await proc.StandardInput.WriteAsync("& {\n" + script + "\n}\n\n");
        proc.StandardInput.Close();
        // The stdout read starts before stderr is awaited, so both pipes drain together and
        // neither can fill up and stall the child.
        var stdout = proc.StandardOutput.ReadToEndAsync(ct);
        var stderr = await proc.StandardError.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);
        if (proc.ExitCode != 0) throw new InvalidOperationException($"PowerShell Exchange falló (código {proc.ExitCode}): {stderr.Trim()}");
        return await stdout;
    }
}
