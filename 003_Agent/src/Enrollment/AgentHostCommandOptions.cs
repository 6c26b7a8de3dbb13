/*
 * Parses the service-mode arguments. With no arguments the default runtime configuration path is
 * used; otherwise only '--runtime-config <path>' is accepted, and the path is made absolute
 * against the working directory.
 */
namespace Agent.Enrollment;

public sealed record AgentHostCommandOptions(string RuntimeConfigurationPath)
{
    public static AgentHostCommandOptions Parse(IReadOnlyList<string> args)
    {
        if (args.Count == 0) return new(AgentRuntimeConfigurationWriter.DefaultPath);
        if (args.Count != 2 || !string.Equals(args[0], "--runtime-config", StringComparison.Ordinal)) throw new ArgumentException("Agent service accepts only '--runtime-config <path>'. Use 'clm-agent --help' for usage.");
        if (string.IsNullOrWhiteSpace(args[1]) || args[1].StartsWith("--", StringComparison.Ordinal)) throw new ArgumentException("--runtime-config requires a path.");
        return new(Path.GetFullPath(args[1]));
    }
}
