using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Agent.Installers.FileReload;

/// <summary>
/// Filesystem, process and TLS operations used by the file-based reload target. The seam is kept
/// small so the installer orchestration can be tested without touching the local machine;
/// <see cref="FileReloadOps"/> is the real implementation.
/// </summary>
public interface IFileReloadOps
{
    /// <summary>SHA-256 thumbprint (uppercase hex) of the PEM certificate at <paramref name="certPath"/>, or null when absent.</summary>
    string? ReadThumbprint(string certPath);

    /// <summary>Copies each existing path to "&lt;path&gt;.clmbak"; removes the backup for paths that do not exist.</summary>
    void BackupFiles(IEnumerable<string> paths);

    /// <summary>Writes <paramref name="content"/> to <paramref name="path"/>, replacing any existing content.</summary>
    void WriteFile(string path, string content, bool restrictPermissions);

    /// <summary>Restores each path from its "&lt;path&gt;.clmbak" copy; paths without a backup are removed.</summary>
    void RestoreBackups(IEnumerable<string> paths);

    /// <summary>Runs the reload command through the platform shell; throws on non-zero exit.</summary>
    Task RunReloadAsync(string command, CancellationToken ct);

    /// <summary>SHA-256 thumbprint of the certificate actually served by host:port, or null when none is presented.</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}

/// <summary>Real <see cref="IFileReloadOps"/> backed by the local filesystem, a shell and TLS.</summary>
public sealed class FileReloadOps : IFileReloadOps
{
    public string? ReadThumbprint(string certPath)
    {
        // A missing file yields null rather than throwing, so a first deployment records "no
        // previous certificate" and rollback can later compare against null.
        if (!File.Exists(certPath)) return null;
        using var cert = X509Certificate2.CreateFromPem(File.ReadAllText(certPath));
        // The hash covers the DER bytes, not the PEM text, so it matches the thumbprint computed
        // from the served certificate in GetServedThumbprintAsync.
        return Convert.ToHexString(SHA256.HashData(cert.RawData));
    }

    public void BackupFiles(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            // The backup sits beside the live file, so the process needs write access to the
            // target directory, not just to the file itself.
            var backup = path + ".clmbak";
            if (File.Exists(path))
            {
                // Overwrite is allowed so each deployment replaces the backup from the previous
                // one; only the state just before this install is kept.
                File.Copy(path, backup, true);
                // The backup may be a copy of a private key, so it is narrowed to owner read/write
                // on Unix.
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(backup, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            else if (File.Exists(backup))
            {
                // A stale backup of a file that no longer exists would make RestoreBackups bring
                // back old content; removing it makes rollback delete the new file instead.
                File.Delete(backup);
            }
        }
    }

    public void WriteFile(string path, string content, bool restrictPermissions)
    {
        if (restrictPermissions && !OperatingSystem.IsWindows())
        {
            // Create the file with owner-only mode first so the secret is never world-readable,
            // even transiently, then write the content through the owner-only handle.
            using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            // Mode is set on the path while the handle is open and still empty, before any content
            // is written.
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            using var writer = new StreamWriter(stream);
            writer.Write(content);
        }
        else
        {
            // On Windows, or for public material, existing permissions on the path are left as
            // they are.
            File.WriteAllText(path, content);
        }
    }

    public void RestoreBackups(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            var backup = path + ".clmbak";
            // The backup is copied, not moved, so a repeated rollback restores the same content
            // again.
            if (File.Exists(backup)) File.Copy(backup, path, true);
            else if (File.Exists(path)) File.Delete(path);
        }
    }

    public async Task RunReloadAsync(string command, CancellationToken ct)
    {
        var psi = new ProcessStartInfo
        {
            FileName = OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/sh",
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // The whole command is passed as one argument so the shell parses pipes, quoting and
        // multiple words.
        psi.ArgumentList.Add(OperatingSystem.IsWindows() ? "/c" : "-c");
        psi.ArgumentList.Add(command);
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("reload command could not be started");
        // Drain stderr before waiting for exit: a command that fills the pipe buffer
        // must not deadlock waiting for us to read it.
        await p.StandardError.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);
        // Stderr is read only to keep the pipe drained; it is not included in the exception
        // message.
        if (p.ExitCode != 0) throw new InvalidOperationException($"reload command failed with exit code {p.ExitCode}");
    }

    public async Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
    {
        using var client = new TcpClient();
        // There is no timeout here beyond the token, so callers must bound the probe through
        // cancellation.
        await client.ConnectAsync(host, port, ct);
        await using var ssl = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);
        // The handshake validates the chain and host name with default policy, so a self-signed or
        // mismatched certificate throws AuthenticationException instead of returning a thumbprint.
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct);
        var remote = ssl.RemoteCertificate;
        return remote is null ? null : Convert.ToHexString(SHA256.HashData(remote.GetRawCertData()));
    }
}
