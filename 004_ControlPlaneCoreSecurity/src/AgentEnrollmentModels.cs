/*
 * Describes what an agent reports at enrollment and about its host, and cleans up a reported host
 * profile before use. Normalise turns a null profile into one with no operating system and the
 * Unknown level. It trims the operating system name and cuts it to 80 characters, and maps any
 * protection level outside the four known strings to Unknown. It drops a vault anchor that fails
 * any check and passes TransportTrialPending through unchanged.
 */
namespace ControlPlane.Core.Security;
public sealed record AgentRelayTarget(
    string RelayUrl,
    string TlsPinSha256);
public sealed record AgentEnrollmentReceipt(Guid AgentPublicId,AgentRelayTarget Relay);
public static class AgentVaultProtectionLevel
{
    public const string Unknown="Unknown";
    public const string File="File";
    public const string Os="Os";
    public const string Tpm="Tpm";
    /// <summary>
    /// Normalise and NormaliseCapability match against this list case-sensitively, so "tpm" or "TPM
    /// " becomes Unknown.
    /// </summary>
    public static readonly IReadOnlyList<string>All=[Unknown,File,Os,Tpm];
}
public sealed record AgentHostProfileDescriptor(
    string? OperatingSystem,
    string VaultProtectionLevel,
    AgentVaultAnchorDescriptor? VaultAnchor=null,
    string? VaultProtectionCapable=null,
    bool? TransportTrialPending=null);
public sealed record AgentVaultAnchorDescriptor(
    long Generation,
    long AuditSequence,
    string AuditHead);
public static class AgentHostProfilePolicy
{
    public const int MaximumOperatingSystemLength=80;
    public const int AuditHeadLength=64;
    public static AgentHostProfileDescriptor Normalise(AgentHostProfileDescriptor? descriptor)
    {
        if(descriptor is null)
            return new(null,AgentVaultProtectionLevel.Unknown);
        string? op=string.IsNullOrWhiteSpace(descriptor.OperatingSystem)
            ?null
            :descriptor.OperatingSystem.Trim();
        // Example: a 100-character name keeps only its first 80 characters after trimming.
        if(op is not null&&op.Length>MaximumOperatingSystemLength)
            op=op[..MaximumOperatingSystemLength];
        string level=AgentVaultProtectionLevel.All.Contains(descriptor.VaultProtectionLevel,
            StringComparer.Ordinal)?descriptor.VaultProtectionLevel:AgentVaultProtectionLevel.Unknown;
        return new(op,level,NormaliseAnchor(descriptor.VaultAnchor),
            NormaliseCapability(descriptor.VaultProtectionCapable),descriptor.TransportTrialPending);
    }
    /// <summary>
    /// A null capability stays null, meaning not reported, while an unrecognised value becomes
    /// Unknown.
    /// </summary>
    static string? NormaliseCapability(string? capable)=>capable is null?null:
        AgentVaultProtectionLevel.All.Contains(capable,StringComparer.Ordinal)
        ?capable:AgentVaultProtectionLevel.Unknown;
    static AgentVaultAnchorDescriptor? NormaliseAnchor(AgentVaultAnchorDescriptor? anchor)
    {
        if(anchor is null)
            return null;
        // Any failed check discards the whole anchor instead of repairing it. Generation must be
        // at least 1 and AuditSequence at least 0.
        if(anchor.Generation<1||anchor.AuditSequence<0)
            return null;
        if(anchor.AuditHead is null||anchor.AuditHead.Length!=AuditHeadLength)
            return null;
        // AuditHead must be exactly 64 characters, all hex digits in upper or lower case.
        return anchor.AuditHead.All(Uri.IsHexDigit)?anchor:null;
    }
}
