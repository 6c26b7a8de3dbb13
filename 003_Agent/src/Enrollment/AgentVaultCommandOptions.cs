using ControlPlane.Core.Security;

namespace Agent.Enrollment {
    /// <summary>
    /// Validates the exact vault-maintenance command line. Erasing the local vault is deliberately a subcommand rather than a startup flag.
    /// </summary>
    /// <param name="Operation">The vault operation the command line asks for.</param>
    /// <param name="RuntimeConfigurationPath">Absolute path of the file whose custody mode the command edits.</param>
    /// <param name="TargetProtectionLevel">Destination custody mode name (<c>Tpm</c>, <c>Os</c> or <c>File</c>) for <c>reseal</c>, otherwise <see langword="null"/>.</param>
    public sealed record AgentVaultCommandOptions(
        AgentVaultOperation Operation,
        string RuntimeConfigurationPath,
        string? TargetProtectionLevel = null) {
        /// <summary>
        /// Compared ordinally, so the confirmation must be typed in exactly this case.
        /// </summary>
        public const string EraseConfirmation = "BORRAR";

        /// <summary>
        /// Parses the arguments that follow <c>vault</c> on the host command line.
        /// </summary>
        /// <param name="args">Tokens such as <c>erase --runtime-config C:\Agent\agent.runtime.json --confirm BORRAR</c>.</param>
        public static AgentVaultCommandOptions Parse(IReadOnlyList<string> args) {
            if (args.Count == 0) {
                throw new ArgumentException("Uso: clm-agent vault rotate|erase|verify|reseal --runtime-config <path> [--confirm BORRAR] [--to tpm|os|file].");
            }

            // The first token must be the operation, and names are case-sensitive; every option
            // comes after it.
            AgentVaultOperation operation = args[0] switch {
                "rotate" => AgentVaultOperation.Rotate,
                "erase" => AgentVaultOperation.Erase,
                "verify" => AgentVaultOperation.Verify,
                "reseal" => AgentVaultOperation.Reseal,
                var other => throw new ArgumentException($"Operación de vault desconocida: '{other}'. Las que hay son 'rotate', 'erase', 'verify' y 'reseal'.")
            };

            string? runtimeConfigurationPath = null;
            string? confirmation = null;
            string? targetProtectionLevel = null;
            // Starts at 1 because args[0] is the operation; a repeated option keeps its last
            // value.
            for (int index = 1; index < args.Count; index++) {
                switch (args[index]) {
                    case "--runtime-config":
                        runtimeConfigurationPath = ValueOf(args, ref index, "--runtime-config");
                        break;
                    case "--confirm":
                        confirmation = ValueOf(args, ref index, "--confirm");
                        break;
                    case "--to":
                        targetProtectionLevel = ProtectionLevelOf(ValueOf(args, ref index, "--to"));
                        break;
                    default:
                        throw new ArgumentException($"Argumento desconocido: '{args[index]}'.");
                }
            }

            // A whitespace-only path is rejected the same as a missing one.
            if (string.IsNullOrWhiteSpace(runtimeConfigurationPath)) {
                throw new ArgumentException("El comando de vault necesita '--runtime-config <path>'.");
            }

            // An absent --confirm leaves confirmation null, which fails this check too.
            if (operation == AgentVaultOperation.Erase &&
                !string.Equals(confirmation, EraseConfirmation, StringComparison.Ordinal)) {
                throw new ArgumentException("El borrado criptográfico es irreversible: hay que confirmarlo con '--confirm BORRAR'.");
            }

            // --to with any other operation is rejected rather than silently ignored.
            if (targetProtectionLevel is not null && operation != AgentVaultOperation.Reseal) {
                throw new ArgumentException("'--to' sólo tiene sentido con 'reseal'.");
            }

            // Made absolute against the current directory at parse time, so later directory
            // changes do not move the target.
            return new AgentVaultCommandOptions(operation, Path.GetFullPath(runtimeConfigurationPath), targetProtectionLevel);
        }

        /// <summary>
        /// Names the destination custody mode on the command line (<c>tpm</c>, <c>os</c> or <c>file</c>) and keeps it as the enum's spelling,
        /// which is what the durable record stores.
        /// </summary>
        private static string ProtectionLevelOf(string value) => value switch {
            "tpm" => nameof(AgentVaultProtectionLevel.Tpm),
            "os" => nameof(AgentVaultProtectionLevel.Os),
            "file" => nameof(AgentVaultProtectionLevel.File),
            var other => throw new ArgumentException($"Destino de re-sellado desconocido: '{other}'. Los que hay son 'tpm', 'os' y 'file'.")
        };

        /// <summary>Returns the operand following its option and advances the parser past it.</summary>
        /// <param name="args">All host arguments after <c>vault</c>.</param>
        /// <param name="index">Current token index; advanced onto the value.</param>
        /// <param name="flag">Option name used in diagnostics.</param>
        private static string ValueOf(IReadOnlyList<string> args, ref int index, string flag) {
            // A token starting with "--" is taken as the next option, so an operand can never
            // itself begin with "--".
            if (index + 1 >= args.Count || args[index + 1].StartsWith("--", StringComparison.Ordinal)) {
                throw new ArgumentException($"{flag} necesita un valor.");
            }

            // Pre-increment moves index onto the value; the loop's own increment then steps past
            // it.
            return args[++index];
        }
    }
}
