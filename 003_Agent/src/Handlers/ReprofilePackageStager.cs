namespace Agent.Handlers;

/// <summary>Raíz del staging de paquetes de perfil: el árbol hermano "reprofile-staging" del vault.</summary>
public sealed record ReprofileStagingOptions(string StagingDirectory);

/// <summary>Origen del paquete de perfil que nombra el comando.</summary>
public interface IReprofilePackageSource
{
    Task<byte[]> DownloadAsync(Uri packageUrl, CancellationToken ct);
}

public sealed class HttpReprofilePackageSource(HttpClient http) : IReprofilePackageSource
{
    // A non-success status throws HttpRequestException.
    public Task<byte[]> DownloadAsync(Uri packageUrl, CancellationToken ct) => http.GetByteArrayAsync(packageUrl, ct);
}

/// <summary>Deja un paquete ya verificado en el staging (ADR-012). Solo lo deja: aplicarlo
/// (y reiniciar el servicio) queda fuera del agente.</summary>
public sealed class ReprofilePackageStager(ReprofileStagingOptions options)
{
    public async Task<string> StageAsync(byte[] package, string fileName, CancellationToken ct)
    {
        // Owner-only on Unix: a package that could be swapped after its digest check would run
        // with the service's rights once applied.
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(options.StagingDirectory);
        else Directory.CreateDirectory(options.StagingDirectory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var name = Path.GetFileName(fileName);
        if (name is "" or "." or "..") name = "package";
        var path = Path.Combine(options.StagingDirectory, name);
        // Written beside and moved into place: whatever picks the package up never sees half a file.
        var temp = path + ".partial";
        await File.WriteAllBytesAsync(temp, package, ct);
        File.Move(temp, path, overwrite: true);
        return path;
    }
}
