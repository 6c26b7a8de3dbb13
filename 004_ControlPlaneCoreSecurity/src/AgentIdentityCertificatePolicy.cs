/*
 * Decides whether an X.509 certificate is fit to serve as an agent's client identity. It checks
 * the validity window, key strength, that it is not a CA, the signing key usage and the
 * client-authentication extended key usage. IsUsable returns false when the checks raise
 * cryptographic or invalid-operation exceptions, but a null certificate still throws.
 */
using System.Security.Cryptography.X509Certificates;
namespace ControlPlane.Core.Security;

public static class AgentIdentityCertificatePolicy
{
    public const string ClientAuthenticationOid="1.3.6.1.5.5.7.3.2";
    public static bool IsUsable(X509Certificate2 certificate,DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        try{return IsUsableCore(certificate,now);}
        catch(System.Security.Cryptography.CryptographicException) {return false;}
        catch(InvalidOperationException) {return false;}
    }

    private static bool IsUsableCore(X509Certificate2 certificate,DateTimeOffset now)
    {
        DateTimeOffset start=new(certificate.NotBefore.ToUniversalTime());
        DateTimeOffset expiry=new(certificate.NotAfter.ToUniversalTime());
        // NotBefore may be up to 5 minutes ahead to allow for clock skew. With now at 12:00, a
        // start of 12:04 passes and 12:06 fails. An expiry equal to now counts as expired.
        if(start>now.AddMinutes(5)||expiry<=now) return false;
        using System.Security.Cryptography.ECDsa? ecdsa=certificate.GetECDsaPublicKey();
        // An EC key needs at least 256 bits, otherwise an RSA key of at least 2048 bits is
        // required. Any other key type is rejected.
        if(ecdsa is null)
        {
            using System.Security.Cryptography.RSA? rsa=certificate.GetRSAPublicKey();
            if(rsa is null||rsa.KeySize<2048) return false;
        }
        else if(ecdsa.KeySize<256) return false;
        var basic=certificate.Extensions.OfType<X509BasicConstraintsExtension>().ToArray();
        // Exactly one basic-constraints extension must be present, so a missing or duplicated one
        // rejects the certificate.
        if(basic.Length!=1||basic[0].CertificateAuthority) return false;
        var usage=certificate.Extensions.OfType<X509KeyUsageExtension>().ToArray();
        if(usage.Length!=1||!usage[0].KeyUsages.HasFlag(X509KeyUsageFlags.DigitalSignature))return false;
        var eku=certificate.Extensions.OfType<X509EnhancedKeyUsageExtension>().ToArray();
        // Exactly one EKU extension is allowed, and the client-authentication OID must appear
        // among its purposes.
        return eku.Length==1&&eku[0].EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>()
            .Any(oid=>string.Equals(oid.Value,ClientAuthenticationOid,StringComparison.Ordinal));
    }
}
