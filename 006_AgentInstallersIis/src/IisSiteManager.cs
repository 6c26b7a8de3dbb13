using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Agent.Installers.Iis;

/// <summary>Machine store and IIS site operations of the IIS target; <see cref="IisSiteManager"/> is the real one (Windows only).</summary>
public interface IIisSiteManager
{
    Task<bool> SiteExistsAsync(string siteName, CancellationToken ct);

    /// <summary>Store (SHA-1) thumbprint of the certificate on the site's https binding, or null when none is bound.</summary>
    Task<string?> GetBoundThumbprintAsync(string siteName, CancellationToken ct);

    /// <summary>Imports the PFX into LocalMachine\My and returns its store thumbprint.</summary>
    string ImportPfx(byte[] pfxBytes, string password);

    /// <summary>Binds the certificate to the site's https binding; null removes the binding's certificate.</summary>
    Task BindAsync(string siteName, string? storeThumbprint, CancellationToken ct);

    /// <summary>SHA-256 (uppercase hex over DER) of the certificate served at host:port.</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}

public sealed class IisSiteManager : IIisSiteManager
{
    private const string Prelude = """
        $ErrorActionPreference='Stop'
        Import-Module WebAdministration
        $b = Get-WebBinding -Name $env:CLM_IIS_SITE -Protocol https | Select-Object -First 1

        """;

    public async Task<bool> SiteExistsAsync(string siteName, CancellationToken ct)
        => (await RunAsync("""
            $ErrorActionPreference='Stop'
            Import-Module WebAdministration
            if (Get-Website | Where-Object { $_.Name -eq $env:CLM_IIS_SITE }) { 'yes' }
            """, siteName, null, ct)).Trim() == "yes";

    public async Task<string?> GetBoundThumbprintAsync(string siteName, CancellationToken ct)
    {
        var thumb = (await RunAsync(Prelude + "if ($b) { $b.certificateHash }", siteName, null, ct)).Trim();
        return thumb.Length == 0 ? null : thumb;
    }

    public string ImportPfx(byte[] pfxBytes, string password)
    {
        EnsureWindows();
        // MachineKeySet with PersistKeySet keeps the private key in the machine key store.
        using var cert = X509CertificateLoader.LoadPkcs12(pfxBytes, password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
        using var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadWrite);
        store.Add(cert);
        return cert.Thumbprint;
    }

    // AddSslCertificate fails (0x800700B7) while the endpoint holds a certificate, so the bound one goes first.
    public Task BindAsync(string siteName, string? storeThumbprint, CancellationToken ct)
        => RunAsync(Prelude + """
            if (-not $b) { throw 'El sitio no tiene binding https.' }
            if ($b.certificateHash) { $b.RemoveSslCertificate() }
            if ($env:CLM_IIS_THUMB) { $b.AddSslCertificate($env:CLM_IIS_THUMB, 'My') }
            """, siteName, storeThumbprint, ct);

    public async Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, ct);
        // Validation is bypassed on purpose: only the served certificate's hash matters here.
        await using var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct);
        return ssl.RemoteCertificate is { } cert ? Convert.ToHexString(SHA256.HashData(cert.GetRawCertData())) : null;
    }

    /// <summary>Runs the script in powershell.exe from standard input; site and thumbprint travel as environment variables.</summary>
    private static async Task<string> RunAsync(string script, string siteName, string? thumbprint, CancellationToken ct)
    {
        EnsureWindows();
        var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command -")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, CreateNoWindow = true
        };
        psi.Environment["CLM_IIS_SITE"] = siteName;
        psi.Environment["CLM_IIS_THUMB"] = thumbprint ?? "";
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("No se pudo iniciar powershell.exe.");
        await proc.StandardInput.WriteAsync("& {\n" + script + "\n}\n\n");
        proc.StandardInput.Close();
        var stdout = proc.StandardOutput.ReadToEndAsync(ct);
        var stderr = await proc.StandardError.ReadToEndAsync(ct);
        await proc.WaitForExitAsync(ct);
        if (proc.ExitCode != 0) throw new InvalidOperationException($"PowerShell IIS falló (código {proc.ExitCode}): {stderr.Trim()}");
        return await stdout;
    }

    private static void EnsureWindows()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("La gestión de certificados de IIS requiere un agente Windows.");
    }
}
