namespace Agent.Enrollment;

/// <summary>The vault-maintenance subcommands of <c>clm-agent vault</c>.</summary>
public enum AgentVaultOperation
{
    Rotate,
    Erase,
    Verify,
    Reseal,
}
