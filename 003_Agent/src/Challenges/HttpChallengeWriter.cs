namespace Agent.Challenges;

/// <summary>Publica la respuesta a un desafío ACME http-01 en el web root del sitio.</summary>
public interface IHttpChallengeWriter
{
    /// <summary>Escribe la key authorization en
    /// <c>&lt;webRoot&gt;/.well-known/acme-challenge/&lt;token&gt;</c> y devuelve la ruta del archivo.</summary>
    Task<string> WriteAsync(string webRoot, string token, string keyAuthorization, CancellationToken ct);
}

public sealed class HttpChallengeWriter : IHttpChallengeWriter
{
    public async Task<string> WriteAsync(string webRoot, string token, string keyAuthorization, CancellationToken ct)
    {
        var dir = Directory.CreateDirectory(Path.Combine(webRoot, ".well-known", "acme-challenge"));
        var path = Path.Combine(dir.FullName, token);
        // Written beside and moved into place, so the ACME server never reads a half-written file.
        var temp = path + ".tmp";
        await File.WriteAllTextAsync(temp, keyAuthorization, ct);
        File.Move(temp, path, overwrite: true);
        return path;
    }

    public static bool IsBase64Url(string? value) =>
        !string.IsNullOrEmpty(value) && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}
