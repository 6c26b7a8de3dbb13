using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Agent.Installers.Generic;

/// <summary>Process and TLS operations of the generic script target; <see cref="GenericScriptOps"/> is the real one.</summary>
public interface IGenericScriptOps
{
    /// <summary>
    /// Runs <paramref name="command"/> with <paramref name="args"/> (no shell) and returns its exit code.
    /// CLM_ACTION carries <paramref name="action"/>; each entry of <paramref name="files"/> is written
    /// to a private temporary file whose path goes in the environment variable named by its key.
    /// </summary>
    Task<int> RunAsync(string command, IReadOnlyList<string> args, string action, IReadOnlyDictionary<string, string> files, CancellationToken ct);

    /// <summary>SHA-256 (uppercase hex over DER) of the certificate served at host:port, or null when none is presented.</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}

public sealed class GenericScriptOps : IGenericScriptOps
{
    public async Task<int> RunAsync(string command, IReadOnlyList<string> args, string action, IReadOnlyDictionary<string, string> files, CancellationToken ct)
    {
        // The output is not redirected: the child writes to the agent's own log, and a daemon it
        // starts in the background cannot hold a pipe of ours open.
        var psi = new ProcessStartInfo(command) { UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["CLM_ACTION"] = action;
        // On Unix the directory is created with mode 700, so the key file inside is private. The
        // files live only while the command runs: the script must copy what it keeps.
        var dir = Directory.CreateTempSubdirectory("clm-generic-");
        try
        {
            foreach (var (name, content) in files)
            {
                var path = Path.Combine(dir.FullName, name.ToLowerInvariant() + ".pem");
                // Each file ends in a newline, so a script may concatenate them into one PEM.
                await File.WriteAllTextAsync(path, content.EndsWith('\n') ? content : content + "\n", ct);
                psi.Environment[name] = path;
            }
            using var p = Process.Start(psi) ?? throw new InvalidOperationException("No se pudo iniciar el comando del destino genérico.");
            await p.WaitForExitAsync(ct);
            return p.ExitCode;
        }
        finally { dir.Delete(recursive: true); }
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
