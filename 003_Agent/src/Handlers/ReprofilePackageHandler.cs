using System.Security.Cryptography;
using ControlPlane.Core.Commands;

namespace Agent.Handlers;

/// <summary>Recepción del paquete de perfil (ADR-012, WP12): lo descarga por HTTPS, exige el
/// SHA-256 que trae el comando firmado y lo deja en el staging. Fail-closed con códigos.</summary>
public sealed class ReprofilePackageHandler(IReprofilePackageSource source, ReprofilePackageStager stager)
{
    public async Task<AgentCommandResult> HandleAsync(ReprofilePackageCommand cmd, CancellationToken ct)
    {
        if (!Uri.TryCreate(cmd.PackageUrl, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps)
            return AgentCommandResult.Fail("REPROFILE_URL_INVALID");
        if (cmd.Sha256 is not { Length: 64 } || !cmd.Sha256.All(char.IsAsciiHexDigit))
            return AgentCommandResult.Fail("REPROFILE_DIGEST_INVALID");

        byte[] package;
        try
        {
            package = await source.DownloadAsync(url, ct);
        }
        // An HttpClient timeout surfaces as a cancellation the caller did not ask for.
        catch (Exception ex) when (ex is HttpRequestException or IOException
            || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return AgentCommandResult.Fail("REPROFILE_DOWNLOAD_FAILED");
        }

        var digest = Convert.ToHexString(SHA256.HashData(package));
        if (!digest.Equals(cmd.Sha256, StringComparison.OrdinalIgnoreCase))
            return AgentCommandResult.Fail("REPROFILE_DIGEST_MISMATCH", new AgentStepResult("Download", true));

        try
        {
            var path = await stager.StageAsync(package, Uri.UnescapeDataString(url.AbsolutePath), ct);
            return AgentCommandResult.Ok(new AgentStepResult("Download", true), new AgentStepResult("Stage", true, path));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return AgentCommandResult.Fail("REPROFILE_STAGING_FAILED", new AgentStepResult("Download", true));
        }
    }
}
