using Agent.Transport;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Agent.Enrollment {
    /// <summary>
    /// Reads the whole agent runtime configuration through the same <see cref="AgentOptions"/> section and shared validator used by the host.
    /// </summary>
    public static class AgentRuntimeConfigurationReader {
        /// <summary>
        /// Returns the explicit Orbit-over-ACS choice from <paramref name="runtimeConfigurationPath"/>; a missing file keeps the DirectMtls default.
        /// </summary>
        /// <param name="runtimeConfigurationPath">Absolute path of the file written by <see cref="AgentRuntimeConfigurationWriter"/>.</param>
        /// <returns>The configured transport options, or their defaults when the file is absent.</returns>
        public static AgentTransportOptions ReadTransport(string runtimeConfigurationPath) {
            // A missing file returns defaults without building a configuration at all; other read
            // errors from the builder propagate to the caller.
            if (!File.Exists(runtimeConfigurationPath)) {
                return new AgentTransportOptions();
            }

            IConfigurationRoot configuration = new ConfigurationBuilder()
                .AddJsonFile(runtimeConfigurationPath, optional: true, reloadOnChange: false)
                .Build();
            // Only Agent:Transport is bound, so a file that has no Transport section also yields
            // fresh defaults rather than null.
            return configuration.GetSection("Agent").GetSection(nameof(AgentOptions.Transport)).Get<AgentTransportOptions>()
                ?? new AgentTransportOptions();
        }

        /// <summary>
        /// Returns <see langword="true"/> only when the file can actually configure the host; a JSON parse error, a wrong section shape,
        /// and a value the shared validator rejects all count the same way, because each one would crash the Satellite at start.
        /// </summary>
        /// <param name="runtimeConfigurationPath">Absolute path of the file written by <see cref="AgentRuntimeConfigurationWriter"/>.</param>
        public static bool CanBeLoadedByTheHost(string runtimeConfigurationPath) {
            try {
                IConfigurationRoot configuration = new ConfigurationBuilder()
                    .AddJsonFile(runtimeConfigurationPath, optional: true, reloadOnChange: false)
                    .Build();
                // An absent or empty Agent section binds to a new AgentOptions, so the validator
                // still decides the result.
                AgentOptions options = configuration.GetSection("Agent").Get<AgentOptions>() ?? new AgentOptions();
                AgentOptionsValidator.Validate(options);
                return true;
            } catch (Exception error) when (IsUnreadable(error)) {
                return false;
            }
        }

        /// <summary>
        /// Whether a configuration-read failure is a bad pointer (unreadable file, malformed JSON, wrong shape) rather than a crash of the program itself.
        /// </summary>
        public static bool IsUnreadable(Exception error) => error is InvalidDataException or FormatException or InvalidOperationException;

        /// <summary>
        /// Reads the transport the Satellite should act on, logging once instead of throwing when the pointer named by
        /// <paramref name="runtimeConfigurationPath"/> is unreadable; <see langword="null"/> then names DirectMtls, because Orbit runs only behind an explicit well-formed choice.
        /// </summary>
        /// <param name="runtimeConfigurationPath">The machine-local pointer the host loaded as its configuration.</param>
        /// <param name="logger">Where the reason an externally edited pointer was discarded is recorded.</param>
        /// <returns>The usable transport choice, or <see langword="null"/> when none can be trusted.</returns>
        public static AgentTransportOptions? UsableTransport(string runtimeConfigurationPath, ILogger logger) {
            // Checked before the existence test, so a null logger fails even when the file is
            // absent.
            ArgumentNullException.ThrowIfNull(logger);
            // Unlike ReadTransport, a missing file yields null here, which callers treat exactly
            // like an unusable file.
            if (!File.Exists(runtimeConfigurationPath)) {
                return null;
            }

            AgentTransportOptions transport;
            try {
                transport = ReadTransport(runtimeConfigurationPath);
            } catch (Exception error) when (IsUnreadable(error)) {
                logger.LogError(error,
                    "El {Archivo} no se puede leer; el Satellite sale por DirectMtls hasta que se reescriba.",
                    runtimeConfigurationPath);
                return null;
            }

            // A file that parses but fails the transport policy is rejected as a whole; none of
            // its transport fields are used.
            AgentTransportProblem? problem = AgentTransportPolicy.FirstProblem(transport);
            if (problem is not null) {
                logger.LogError(
                    "El Transport del {Archivo} no es utilizable ({Codigo}: {Motivo}); el Satellite sale por DirectMtls.",
                    runtimeConfigurationPath, problem.Code, problem.Message);
                return null;
            }

            return transport;
        }

        /// <summary>
        /// Overlays the transport recorded in the file onto <paramref name="startup"/>, which keeps the enrolled agent identity
        /// <b>and</b> the trust choice this process was started with.
        /// </summary>
        /// <param name="startup">The options the host validated at start; every field other than <c>Transport</c> survives unchanged.</param>
        /// <param name="runtimeConfigurationPath">The machine-local pointer the host loaded as its configuration.</param>
        /// <param name="logger">Where an unreadable pointer is written down instead of thrown.</param>
        /// <returns>The options the episode should actually run with.</returns>
        public static AgentOptions ForEpisode(AgentOptions startup, string runtimeConfigurationPath, ILogger logger) {
            ArgumentNullException.ThrowIfNull(startup);
            // The startup transport is always replaced, either by the file's usable choice or by
            // fresh defaults, never kept.
            return startup.WithTransport(UsableTransport(runtimeConfigurationPath, logger) ?? new AgentTransportOptions());
        }
    }
}
