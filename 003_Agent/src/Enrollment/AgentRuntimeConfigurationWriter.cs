using System.Text.Encodings.Web;
using System.Text.Json;
using ControlPlane.Core.Security;

namespace Agent.Enrollment {
    /// <summary>
    /// Replaces the runtime configuration by writing a temporary file in the same directory and
    /// moving it over the destination, so a reader sees either the old file or the complete new
    /// one.
    /// </summary>
    public static class AgentRuntimeConfigurationWriter {
        public const string FileName = "agent.runtime.json";

        public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, FileName);

        /// <summary>
        /// Keeps the operator's pin exactly as supplied, or drops it when it is empty or whitespace.
        /// </summary>
        /// <param name="pin">The pin exactly as the operator supplied it, or <see langword="null"/> to persist no pin at all.</param>
        /// <returns>The pin as given, or <see langword="null"/> when no pin was supplied.</returns>
        public static string? NormalizeTlsPin(string? pin)
            => string.IsNullOrWhiteSpace(pin) ? null : pin;

        public static async Task WriteAsync(
            string path,
            Guid agentPublicId,
            Uri hubUrl,
            string vaultDirectory,
            bool devTrustServerCertificate,
            AgentRelayTarget? relay,
            CancellationToken ct) {
            // Resolved once against the current directory; GetDirectoryName returns null only for
            // a root path.
            string destination = Path.GetFullPath(path);
            string? directory = Path.GetDirectoryName(destination)
                ?? throw new InvalidOperationException("Agent runtime configuration requires a parent directory.");
            Directory.CreateDirectory(directory);

            // The same directory keeps the move a rename on one volume, e.g.
            // ".agent.runtime.json.<32 hex digits>.tmp", which never matches FileName.
            string temporary = Path.Combine(directory, $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");
            try {
                // NewGuid names a file that cannot yet exist; CreateNew proves it.
                FileStream stream = OpenNewRestrictedFile(temporary);
                await using (stream) {
                    using Utf8JsonWriter json = new(stream, new JsonWriterOptions { Indented = true });
                    json.WriteStartObject();
                    json.WritePropertyName("Agent");
                    json.WriteStartObject();
                    json.WriteString(nameof(AgentOptions.AgentId), agentPublicId);
                    json.WriteString(nameof(AgentOptions.HubUrl), hubUrl.AbsoluteUri);
                    json.WriteString(nameof(AgentOptions.VaultDirectory), vaultDirectory);
                    // The key is omitted when false, so binding leaves the option's default rather
                    // than reading an explicit false.
                    if (devTrustServerCertificate) {
                        json.WriteBoolean(nameof(AgentOptions.DevTrustServerCertificate), true);
                    }

                    // Without a relay no Transport section is written, and the reader falls back
                    // to default transport options.
                    if (relay is not null) {
                        json.WritePropertyName(nameof(AgentOptions.Transport));
                        json.WriteStartObject();
                        // The mode is always written: nothing is left for the default to fill in later.
                        json.WriteString("Mode", nameof(AgentTransportMode.OrbitRelay));
                        json.WritePropertyName("OrbitRelay");
                        json.WriteStartObject();
                        json.WriteString("RelayUrl", relay.RelayUrl);
                        string? normalizedPin = NormalizeTlsPin(relay.TlsPinSha256);
                        if (normalizedPin is not null) {
                            json.WriteString("TlsPinSha256", normalizedPin);
                        }

                        json.WriteEndObject();
                        json.WriteEndObject();
                    }

                    json.WriteEndObject();
                    json.WriteEndObject();
                    await json.FlushAsync(ct);
                    await stream.FlushAsync(ct);
                    // The replace below is a commit point: the data must be durable
                    // before it, or an enrollment could report success while a crash
                    // still leaves the previous pointer behind.
                    stream.Flush(flushToDisk: true);
                }

                File.Move(temporary, destination, overwrite: true);
                // Sets the mode exactly after the move, independent of any umask applied to the
                // create mode.
                RestrictFile(destination);
            } finally {
                // After a successful move the temporary name no longer exists, so this only
                // removes leftovers from a failure or cancellation.
                if (File.Exists(temporary)) {
                    File.Delete(temporary);
                }
            }
        }

        /// <summary>
        /// CreateNew fails if the name exists. On Unix the file is created 0600, so its contents
        /// are never readable by others even before the move.
        /// </summary>
        private static FileStream OpenNewRestrictedFile(string path) {
            if (OperatingSystem.IsWindows()) {
                return new FileStream(
                    path,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None);
            }

            FileStreamOptions options = new() {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None,
                Options = FileOptions.Asynchronous,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            };
            return new FileStream(path, options);
        }

        /// <summary>
        /// Narrows an existing pointer to its owner: on Unix it gets mode 0600; on Windows the file keeps the ACL it inherited.
        /// </summary>
        /// <param name="path">Absolute path of the file the host will read as its configuration.</param>
        private static void RestrictFile(string path) {
            if (!OperatingSystem.IsWindows()) {
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
    }
}
