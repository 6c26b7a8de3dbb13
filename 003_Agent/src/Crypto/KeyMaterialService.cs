/*
 * Creates a new private key and a DER-encoded PKCS#10 signing request for a list of DNS names,
 * returning the request and the key as unencrypted PKCS#8 PEM. GenerateCsr selects RSA or ECDSA
 * from the algorithm string. Both builders follow the same steps: create the key, add the SAN
 * extension, sign the request and export the key.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Agent.Crypto;

/// <summary>
/// Genera el material criptográfico (clave privada + CSR PKCS#10) para un certificado
/// y lo devuelve al proceso local que lo pidió.
/// </summary>
public static class KeyMaterialService
{
    public static (byte[] CsrDer, string PrivateKeyPem) GenerateCsr(IReadOnlyList<string> dnsNames, string keyAlgorithm)
    {
        var san = new SubjectAlternativeNameBuilder();
        foreach (var name in dnsNames) san.AddDnsName(name);
        // The subject CN is the first DNS name, so an empty list throws here.
        var subject = $"CN={dnsNames[0]}";

        // For example, "RSA-3072" loses its 4-character prefix and 3072 becomes the key size.
        // P-384 pairs with SHA-384 and P-256 with SHA-256. Any other string, including other
        // casing, throws ArgumentException.
        return keyAlgorithm switch
        {
            "RSA-2048" or "RSA-3072" or "RSA-4096" => GenerateRsaCsr(subject, san,
                int.Parse(keyAlgorithm["RSA-".Length..])),
            "ECDSA-P256" or "ECDSA-P384" => GenerateEcdsaCsr(subject, san,
                keyAlgorithm == "ECDSA-P384"
                    ? (ECCurve.NamedCurves.nistP384, HashAlgorithmName.SHA384)
                    : (ECCurve.NamedCurves.nistP256, HashAlgorithmName.SHA256)),
            _ => throw new ArgumentException("Algoritmo de clave no soportado: " + keyAlgorithm)
        };
    }

    private static (byte[] CsrDer, string PrivateKeyPem) GenerateRsaCsr(string subject, SubjectAlternativeNameBuilder san, int size)
    {
        using var rsa = RSA.Create(size);
        // RSA requests are signed with SHA-256 and PKCS#1 v1.5 padding at every key size.
        var req = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(san.Build());
        return (req.CreateSigningRequest(), new string(PemEncoding.Write("PRIVATE KEY", rsa.ExportPkcs8PrivateKey())));
    }

    private static (byte[] CsrDer, string PrivateKeyPem) GenerateEcdsaCsr(
        string subject, SubjectAlternativeNameBuilder san, (ECCurve Curve, HashAlgorithmName Hash) algo)
    {
        using var ec = ECDsa.Create(algo.Curve);
        var req = new CertificateRequest(subject, ec, algo.Hash);
        req.CertificateExtensions.Add(san.Build());
        return (req.CreateSigningRequest(), new string(PemEncoding.Write("PRIVATE KEY", ec.ExportPkcs8PrivateKey())));
    }
}
