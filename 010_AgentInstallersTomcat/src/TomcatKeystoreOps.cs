using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Agent.Installers.Tomcat;

/// <summary>Filesystem, process and TLS operations of the Tomcat target; <see cref="TomcatKeystoreOps"/> is the real one.</summary>
public interface ITomcatKeystoreOps
{
    /// <summary>SHA-256 (uppercase hex over DER) of the key entry's certificate in the keystore, or null when the file is absent.</summary>
    string? ReadThumbprint(string keystorePath, string password);

    /// <summary>Copies the keystore to "&lt;path&gt;.clmbak"; with no keystore, removes a stale backup.</summary>
    void BackupKeystore(string keystorePath);

    void WriteKeystore(string keystorePath, byte[] pkcs12);

    /// <summary>Puts "&lt;path&gt;.clmbak" back; with no backup, removes the keystore.</summary>
    void RestoreKeystore(string keystorePath);

    /// <summary>Runs the command through the platform shell; throws on non-zero exit.</summary>
    Task RunReloadAsync(string command, CancellationToken ct);

    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}

public class TomcatKeystoreOps : ITomcatKeystoreOps
{
    public string? ReadThumbprint(string keystorePath, string password)
    {
        if (!File.Exists(keystorePath)) return null;
        using var cert = X509CertificateLoader.LoadPkcs12FromFile(keystorePath, password);
        return Convert.ToHexString(SHA256.HashData(cert.RawData));
    }

    public void BackupKeystore(string keystorePath)
    {
        // Only the state just before this install is kept; the copy keeps the keystore's mode.
        if (File.Exists(keystorePath)) File.Copy(keystorePath, keystorePath + ".clmbak", overwrite: true);
        else File.Delete(keystorePath + ".clmbak");
    }

    public void WriteKeystore(string keystorePath, byte[] pkcs12)
    {
        // An existing keystore keeps its owner and mode; a new one is created owner-only, so the
        // reload command may have to hand it to the Tomcat user.
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using var fs = new FileStream(keystorePath, options);
        fs.Write(pkcs12);
    }

    public void RestoreKeystore(string keystorePath)
    {
        // Copied, not moved, so a repeated rollback restores the same content again.
        if (File.Exists(keystorePath + ".clmbak")) File.Copy(keystorePath + ".clmbak", keystorePath, overwrite: true);
        else File.Delete(keystorePath);
    }

    public async Task RunReloadAsync(string command, CancellationToken ct)
    {
        // Output is inherited, not redirected, so a restarted daemon cannot hold a pipe of ours open.
        var psi = new ProcessStartInfo(OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/sh") { UseShellExecute = false };
        psi.ArgumentList.Add(OperatingSystem.IsWindows() ? "/c" : "-c");
        psi.ArgumentList.Add(command);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("No se pudo iniciar el comando de recarga.");
        await p.WaitForExitAsync(ct);
        if (p.ExitCode != 0) throw new InvalidOperationException($"reload command failed with exit code {p.ExitCode}");
    }

    public async Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, ct);
        // Validation is bypassed on purpose: only the served certificate's hash matters here.
        await using var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct);
        return ssl.RemoteCertificate is { } cert ? Convert.ToHexString(SHA256.HashData(cert.GetRawCertData())) : null;
    }
}
