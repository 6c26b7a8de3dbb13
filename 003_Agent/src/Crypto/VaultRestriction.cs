namespace Agent.Crypto;

/// <summary>How <see cref="VaultFileSecurity.Restrict"/> left a vault path.</summary>
public enum VaultRestriction
{
    /// <summary>Only the owner (on Windows: SYSTEM, Administrators, LOCAL SERVICE and this account) can reach it.</summary>
    Restricted,

    /// <summary>This process lacks the rights to close it; the path keeps whatever it had.</summary>
    CouldNotRestrict,
}
