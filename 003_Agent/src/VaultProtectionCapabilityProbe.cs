using Agent.Crypto;
using ControlPlane.Core.Security;

namespace Agent;

/// <summary>
/// The strongest custodian this host can give the vault's master key, reported next to the one it
/// has so the control plane can see a vault that could be resealed higher.
/// </summary>
public static class VaultProtectionCapabilityProbe
{
    /// <param name="currentProtection">The level the vault is sealed with now.</param>
    public static string Probe(string currentProtection) =>
        // Nothing is stronger than a TPM, so a TPM-sealed vault needs no round trip to know it.
        currentProtection == AgentVaultProtectionLevel.Tpm
            ? AgentVaultProtectionLevel.Tpm
            : AgentSecretStoreFactory.BestAvailableProtector().ProtectionLevel;
}
