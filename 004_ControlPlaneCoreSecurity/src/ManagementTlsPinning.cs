using System.Security.Cryptography;

namespace ControlPlane.Core.Security;

/// <summary>
/// TLS hacia la interfaz de administración de un dispositivo. Sin thumbprint, la validación estándar
/// del sistema; con thumbprint (SHA-256 o SHA-1 en hex), solo ese certificado exacto, aunque sea
/// auto-firmado.
/// </summary>
public static class ManagementTlsPinning
{
    public static HttpMessageHandler CreateHandler(string? pinnedThumbprint, string scope)
    {
        var handler = new SocketsHttpHandler();
        if (string.IsNullOrWhiteSpace(pinnedThumbprint)) return handler;
        var pin = pinnedThumbprint.Replace(":", string.Empty).Replace(" ", string.Empty);
        var algorithm = pin.All(Uri.IsHexDigit) ? pin.Length switch
        {
            64 => HashAlgorithmName.SHA256,
            40 => HashAlgorithmName.SHA1,
            _ => default,
        } : default;
        if (algorithm == default)
        {
            handler.Dispose();
            throw new ArgumentException(
                $"El thumbprint pinnado para '{scope}' no es un SHA-256 ni un SHA-1 en hexadecimal.", nameof(pinnedThumbprint));
        }
        handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate is not null
            && string.Equals(Convert.ToHexString(certificate.GetCertHash(algorithm)), pin, StringComparison.OrdinalIgnoreCase);
        return handler;
    }
}
