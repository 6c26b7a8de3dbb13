using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Agent.Diagnostics {
    /// <summary>
    /// Locations and retention for the Satellite's own log files, so its diagnostics land in a file beside the rest of its state.
    /// </summary>
    /// <param name="Directory">Directory the log files are read from and written to.</param>
    public sealed record AgentFileLogOptions(string Directory) {
        /// <summary>How many daily files to keep after a write; the oldest ones go first.</summary>
        public int RetainedFiles { get; init; } = 10;

        /// <summary>
        /// Where the host keeps its logs: a <c>logs</c> directory beside the vault directory, under its parent.
        /// </summary>
        /// <param name="vaultDirectory">Directory the encrypted vault lives in.</param>
        public static AgentFileLogOptions BesideState(string vaultDirectory) {
            // For example, a vault at /var/agent/vault gives /var/agent/logs; a root path has no
            // parent and falls back to the application directory.
            string normalized = Path.TrimEndingDirectorySeparator(Path.GetFullPath(vaultDirectory));
            string baseDirectory = Path.GetDirectoryName(normalized) ?? AppContext.BaseDirectory;
            return new AgentFileLogOptions(Path.Combine(baseDirectory, "logs"));
        }
    }

    /// <summary>
    /// The Satellite's single log sink: one UTF-8 text file per day under a directory next to the vault, with the oldest
    /// ones pruned. Every write is self-contained and every I/O failure is swallowed — a read-only directory or a full disk
    /// must never turn a useful diagnostic into the failure it was meant to report.
    /// </summary>
    public sealed class AgentFileLog : IDisposable {
        // UTF-8 with a byte-order mark at the start of each new file.
        private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: true);
        /// <summary>
        /// Only files with exactly this name shape are ever pruned; anything else in the directory
        /// is left alone.
        /// </summary>
        private static readonly Regex Mine = new(@"^clm-agent-\d{8}\.log$", RegexOptions.Compiled);

        private readonly AgentFileLogOptions options;
        private readonly Func<DateTimeOffset> clock;
        private readonly object gate = new();
        private string? currentPath;

        public AgentFileLog(AgentFileLogOptions options, Func<DateTimeOffset> clock) {
            this.options = options;
            this.clock = clock;
        }

        /// <summary>Appends one line, which carries the exception's full text underneath when there is one.</summary>
        public void Write(LogLevel level, string category, string message, Exception? error = null) {
            DateTimeOffset now = clock();
            // "Z" is appended literally, so the suffix is true only when the clock returns UTC.
            string line = $"{now:yyyy-MM-dd HH:mm:ss.fff}Z {Abbreviate(level)} {category} {message}{Environment.NewLine}"
                + (error is null ? string.Empty : $"{error}{Environment.NewLine}");

            // The file is chosen from the same timestamp as the line, so a line always lands in
            // the file of its own date.
            string path = PathFor(now);
            // Writes from this process go one at a time, and the first write to a new daily file prunes the old ones.
            lock (gate) {
                try {
                    Directory.CreateDirectory(options.Directory);
                    File.AppendAllText(path, line, Utf8);
                    // currentPath starts null, so each process's first write prunes, and after
                    // that each change of day prunes once.
                    if (!string.Equals(path, currentPath, StringComparison.Ordinal)) {
                        currentPath = path;
                        Prune();
                    }
                } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException) {
                    // Deliberately silent: a logging failure must not become the reason the Satellite stops doing its actual work.
                }
            }
        }

        private void Prune() {
            IEnumerable<FileInfo> surplus = new DirectoryInfo(options.Directory)
                .EnumerateFiles()
                .Where(file => Mine.IsMatch(file.Name))
                .OrderByDescending(file => file.Name, StringComparer.Ordinal) // yyyyMMdd only orders correctly as text
                .Skip(options.RetainedFiles);
            foreach (FileInfo file in surplus) {
                file.Delete();
            }
        }

        private string PathFor(DateTimeOffset now) => Path.Combine(options.Directory, $"clm-agent-{now:yyyyMMdd}.log");

        private static string Abbreviate(LogLevel level) => level switch {
            LogLevel.Trace => "trce",
            LogLevel.Debug => "dbug",
            LogLevel.Information => "info",
            LogLevel.Warning => "warn",
            LogLevel.Error => "fail",
            LogLevel.Critical => "crit",
            _ => "none"
        };

        /// <summary>
        /// Holds no resources of its own; the logging provider's dispose chain ends here.
        /// </summary>
        public void Dispose() {
        }
    }

    /// <summary>
    /// Adapts <see cref="AgentFileLog"/> to the standard logging pipeline, so every <c>ILogger</c> in the host writes into the very same files.
    /// </summary>
    public sealed class AgentFileLoggerProvider : ILoggerProvider {
        private readonly AgentFileLog log;

        public AgentFileLoggerProvider(AgentFileLog log) => this.log = log;

        public ILogger CreateLogger(string categoryName) => new AgentFileLogger(log, categoryName);

        /// <summary>
        /// The provider owns the log it was given, so disposing the provider disposes that log.
        /// </summary>
        public void Dispose() => log.Dispose();

        private sealed class AgentFileLogger : ILogger {
            private readonly AgentFileLog log;
            private readonly string category;

            public AgentFileLogger(AgentFileLog log, string category) {
                this.log = log;
                this.category = category;
            }

            // Scopes are not recorded.
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

            /// <summary>
            /// Every level except None is written; filtering is left to the logging configuration.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

            /// <summary>
            /// The exception goes in twice: into the formatted message and, in full, on the lines
            /// below it.
            /// </summary>
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
                log.Write(logLevel, category, formatter(state, exception), exception);
        }
    }

    /// <summary>
    /// Wires the file log into a host's <see cref="ILoggingBuilder"/>.
    /// </summary>
    public static class AgentFileLogBuilderExtensions {
        public static ILoggingBuilder AddAgentFileLog(this ILoggingBuilder builder, AgentFileLogOptions options) {
            // The clock is UTC, so both the "Z" suffix and the daily file boundaries follow UTC.
            builder.AddProvider(new AgentFileLoggerProvider(new AgentFileLog(options, () => DateTimeOffset.UtcNow)));
            return builder;
        }
    }
}
