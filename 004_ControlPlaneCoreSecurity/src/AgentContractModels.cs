namespace ControlPlane.Core.Contracts.Models;

/// <summary>Dónde se instala: el SiteName elige la conexión del vault ("&lt;tipo&gt;-conn:&lt;SiteName&gt;").</summary>
public sealed record TargetBinding(string TargetPublicId, string TargetType, string SiteName, string Hostname, int Port);

public sealed record InstallBackup(string BackupReference, string? PreviousThumbprint);

/// <summary>La clave privada nunca viaja: PrivateKeyLocationRef es su referencia en el vault del agente.</summary>
public sealed record CertificateMaterial(string CertificatePem, string? ChainPem, string PrivateKeyLocationRef);

public sealed record ExpectedCertificate(string SubjectDn, string Sha256Thumbprint);

public sealed record VerifyResult(bool Success, string? ServedThumbprint, string? Error);

public sealed record DiscoveredCertInfo(
    string Host,
    int Port,
    bool Success,
    string? Error,
    string? Subject,
    string? Issuer,
    IReadOnlyList<string>? DnsNames,
    string? SerialNumber,
    string? Sha256Thumbprint,
    DateTimeOffset? NotBefore,
    DateTimeOffset? NotAfter);

public sealed record DiscoveredVmInfo(string Name, string? IpAddress, string? PowerState, string? GuestOs);
