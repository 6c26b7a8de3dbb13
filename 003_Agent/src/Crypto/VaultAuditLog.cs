using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Agent.Crypto;

/// <summary>
/// The position the audit chain has reached — the newest sequence number and that record's
/// own hash. Shipping this out of the agent is what makes the log tamper-evident against
/// anyone who holds the file rather than merely corruption-evident against accidents.
/// </summary>
/// <param name="Sequence">The sequence number of the newest record; 0 for an empty log.</param>
/// <param name="Hash">The newest record's hash; the genesis value for an empty log.</param>
public readonly record struct VaultAuditHead(long Sequence, string Hash);

/// <summary>
/// The vault's own append-only, hash-chained record of every operation it performs.
/// </summary>
/// <remarks>
/// <para>
/// A hash chain is what gives a flat append-only file the two properties integrity needs.
/// Append-only says the history is never rewritten. Hash-chained says that, even so, nobody
/// who gained write access to the file could silently re-write a record: each record binds
/// its content to the one before it, so any edit breaks the chain at that point and
/// <see cref="Verify"/> reports it.
/// </para>
/// <para>
/// Detection here is after-the-fact: anything that needs to prove the log was not rewritten
/// wholesale must export <see cref="ReadHead"/> somewhere the agent's account cannot reach.
/// </para>
/// <para>
/// Records are opened, locked, appended, and closed per call, so that no handle is held
/// between operations.
/// </para>
/// </remarks>
public sealed class VaultAuditLog
{
    /// <summary>The file name beneath the vault directory. <c>.v1</c> because the record schema is part of the name.</summary>
    public const string FileName = "vault.audit.v1.jsonl";

    /// <summary>The previous-hash of the very first record: this chain's sentinel rather than an absence, so "field present" is one rule with no special case.</summary>
    public const string GenesisHash = "0000000000000000000000000000000000000000000000000000000000000000";

    /// <summary>One SHA-256 output, in bytes — the width every hash in the chain is compared at.</summary>
    private const int HashSizeBytes = 32;

    /// <summary>The first tail read while looking for the final record; widened when a record is longer.</summary>
    private const int TailProbeBytes = 4096;

    /// <summary>The longest characters of a keyName written to a record; longer names are truncated rather than refused.</summary>
    private const int MaximumKeyNameLength = 200;

    /// <summary>
    /// The lock only orders appends made through this instance. Separate instances on the same
    /// directory exclude each other only through the FileShare.None open in Append.
    /// </summary>
    private readonly object gate = new();
    private string vaultDirectory;
    private Func<DateTimeOffset> clock;

    /// <summary>The log lives beside the sealed keys in the vault directory itself.</summary>
    /// <param name="vaultDirectory">The directory records are appended to, resolved to a full path.</param>
    /// <param name="clock">Supplies each record's UTC timestamp, injected for tests.</param>
    public VaultAuditLog(string vaultDirectory, Func<DateTimeOffset> clock)
    {
        this.vaultDirectory = vaultDirectory;
        this.clock = clock;
    }

    /// <summary>
    /// Resolved on every access, so a relative vaultDirectory follows the process's current
    /// directory at the time of each call.
    /// </summary>
    private string LogPath => Path.Combine(Path.GetFullPath(vaultDirectory), FileName);

    /// <summary>
    /// Appends one record and returns the new head of the chain.
    /// </summary>
    public VaultAuditHead Append(string operation, string keyName, string outcome)
    {
        lock (gate)
        {
            EnsureVaultDirectory();
            // Captured before Open, because Open creates the file. Checking afterwards would never
            // see a first record, and the fresh file would never be restricted.
            var isFirstRecord = !File.Exists(LogPath);

            using var file = Open(FileAccess.ReadWrite, FileShare.None);
            // The DACL is applied to the newly created, still-empty file, before any record is
            // written to it.
            if (isFirstRecord && OperatingSystem.IsWindows()) VaultFileSecurity.Restrict(new FileInfo(LogPath));

            // bytes is the offset just past the last newline-terminated record. Anything beyond it
            // is a torn write.
            var (lastLine, bytes) = Tail(file);
            var previous = HeadOf(lastLine);

            var entry = new Entry(
                previous.Sequence + 1,
                Stamp(clock()),
                operation,
                Shorten(keyName),
                outcome);

            // The hash is computed over the record EXCEPT its own "h" field, and that exclusion
            // has to be done by construction: hashing the finished line would make the chain
            // self-referential. Serialise(entry) IS that prefix — the same bytes Verify
            // recomputes over — so computing the hash on the serialised bytes and appending
            // "h" afterwards produces a file that verifies, with no string surgery.
            var prefix = Serialise(entry);
            var hash = Chain(previous.Hash, prefix);

            // Truncating to that offset discards a torn tail, so the new record starts right after
            // the last complete one.
            file.SetLength(bytes);
            file.Seek(bytes, SeekOrigin.Begin);
            // Drop the object's closing brace, then close it again after the hash field.
            file.Write(prefix.AsSpan(0, prefix.Length - 1));
            file.Write(Encoding.UTF8.GetBytes(",\"h\":\"" + hash + "\"}\n"));
            // Flushed through to the device so the head returned below describes what is durably
            // on disk.
            file.Flush(flushToDisk: true);

            return new VaultAuditHead(entry.Sequence, hash);
        }
    }

    /// <summary>
    /// Walks the entire log, recomputing each record's expected hash, and throws on the
    /// first record where it does not match — a record that was edited, or one whose
    /// sequence jumped. A missing log is a valid empty chain.
    /// </summary>
    /// <exception cref="CryptographicException">Thrown at the first broken link — a missing record, an edited one, or an unparseable line.</exception>
    public void Verify()
    {
        if (!File.Exists(LogPath)) return;

        // Blank lines are skipped rather than treated as unreadable records.
        var lines = File.ReadAllLines(LogPath).Where(static line => line.Length > 0).ToArray();
        if (lines.Length == 0) return;

        // Only the first record decides whether the chain is checked from genesis or from an
        // anchor.
        var (firstRecord, firstHash) = Parse(lines[0], "línea 1");

        // A log that starts at record 1 is chained from the genesis value; one that starts
        // later takes its first record as the anchor and checks every link after it.
        var previous = firstRecord.Sequence == 1
            ? new VaultAuditHead(0, GenesisHash)
            : new VaultAuditHead(firstRecord.Sequence, firstHash);
        // The anchor record is accepted as it stands. Its own hash cannot be checked without its
        // predecessor, so checking starts at the record after it.
        var startIndex = firstRecord.Sequence == 1 ? 0 : 1;

        for (var index = startIndex; index < lines.Length; index++)
        {
            var expectedSequence = previous.Sequence + 1;
            var (record, hash) = Parse(lines[index], $"línea {index + 1}");

            if (record.Sequence != expectedSequence)
            {
                throw new CryptographicException(
                    $"La auditoría del vault se rompe en el registro {expectedSequence}: la secuencia salta a {record.Sequence}. " +
                    "Faltan registros o el archivo fue reescrito.");
            }

            // Verification re-serialises the parsed fields and expects the exact bytes Append
            // hashed. Changing field order, names or JSON escaping in Serialise breaks every
            // existing record.
            var expectedHash = Chain(previous.Hash, Serialise(record));
            // Compared as bytes, not strings, so hex letter case does not matter.
            // Convert.ToHexString writes uppercase, but a lowercase copy of the same hash still
            // verifies.
            if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(hash), Convert.FromHexString(expectedHash)))
            {
                throw new CryptographicException(
                    $"La auditoría del vault se rompe en el registro {expectedSequence}: su hash no encadena con el " +
                    "anterior. El archivo fue editado.");
            }

            previous = new VaultAuditHead(record.Sequence, hash);
        }
    }

    /// <summary>
    /// The head of the chain, read from disk rather than remembered — a restarted agent
    /// needs the position as it stands, not as it was left.
    /// </summary>
    public VaultAuditHead ReadHead()
    {
        // A missing log reports the same head as an empty one: sequence 0 and the genesis value.
        if (!File.Exists(LogPath)) return new VaultAuditHead(0, GenesisHash);

        using var file = Open(FileAccess.Read, FileShare.ReadWrite);
        var (lastLine, _) = Tail(file);
        return HeadOf(lastLine);
    }

    /// <summary>
    /// Serialises the record that gets hashed: compact UTF-8 JSON without the "h" field.
    /// </summary>
    private static byte[] Serialise(Entry entry)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteNumber("seq", entry.Sequence);
            writer.WriteString("tsUtc", entry.TimestampUtc);
            writer.WriteString("op", entry.Operation);
            writer.WriteString("keyName", entry.KeyName);
            writer.WriteString("outcome", entry.Outcome);
            writer.WriteEndObject();
        }

        return buffer.ToArray();
    }

    /// <summary>Fixed-width on purpose: every stamp has the same length.</summary>
    private static string Stamp(DateTimeOffset now) => now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>The chained hash: this record's anchor to the one before it — previous hash bytes, then the serialised record, digested once.</summary>
    private static string Chain(string previousHash, ReadOnlySpan<byte> record)
    {
        // 32 bytes of previous hash followed by the record. For example, a 140-byte record gives a
        // 172-byte buffer and one SHA-256 digest.
        var buffer = new byte[HashSizeBytes + record.Length];
        // Parse has already required 64 hex characters, which decode to exactly the 32 bytes this
        // slot holds.
        Convert.FromHexString(previousHash).CopyTo(buffer.AsSpan(0, HashSizeBytes));
        record.CopyTo(buffer.AsSpan(HashSizeBytes));
        return Convert.ToHexString(SHA256.HashData(buffer));
    }

    private static (Entry Record, string Hash) Parse(string line, string where)
    {
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            var hash = root.GetProperty("h").GetString() ?? throw new CryptographicException("h ausente.");
            if (hash.Length != HashSizeBytes * 2) throw new CryptographicException("El hash de un registro de auditoría tiene una longitud inválida.");
            if (!hash.All(char.IsAsciiHexDigit)) throw new CryptographicException("El hash de un registro de auditoría no es hexadecimal.");

            return (new Entry(
                root.GetProperty("seq").GetInt64(),
                root.GetProperty("tsUtc").GetString() ?? throw new CryptographicException("tsUtc ausente."),
                root.GetProperty("op").GetString() ?? throw new CryptographicException("op ausente."),
                root.GetProperty("keyName").GetString() ?? throw new CryptographicException("keyName ausente."),
                root.GetProperty("outcome").GetString() ?? throw new CryptographicException("outcome ausente.")), hash);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            throw new CryptographicException($"La auditoría del vault tiene un registro ilegible ({where}).", ex);
        }
    }

    /// <summary>Truncates rather than rejecting: refusing to record an operation on an oversized name would leave the vault's own log silent about something it did.</summary>
    private static string Shorten(string keyName) => keyName.Length > MaximumKeyNameLength ? keyName[..MaximumKeyNameLength] : keyName;

    /// <summary>The head a line implies, with the genesis value standing for "no records".</summary>
    private static VaultAuditHead HeadOf(string? lastCompleteLine)
    {
        // Null comes from Tail for an empty file or one with no complete line.
        if (lastCompleteLine is null) return new VaultAuditHead(0, GenesisHash);
        var parsed = Parse(lastCompleteLine, "el último registro");
        return new VaultAuditHead(parsed.Record.Sequence, parsed.Hash);
    }

    /// <summary>
    /// Finds the final complete line by reading backwards from the end of the file rather
    /// than scanning the whole log — this runs inside every append's lock, so it has to be
    /// O(record) and not O(log). An empty file is a fresh chain, not one with a blank record.
    /// Only newline-terminated lines are returned, so a record torn by a crash mid-append is
    /// simply excluded and overwritten.
    /// </summary>
    private static (string? LastCompleteLine, long Bytes) Tail(FileStream file)
    {
        var length = file.Length;
        if (length == 0) return (null, 0);

        // The window never exceeds the file, so start is never negative.
        var window = (int)Math.Min(length, TailProbeBytes);
        while (true)
        {
            var start = length - window;
            var buffer = new byte[window];
            file.Seek(start, SeekOrigin.Begin);
            file.ReadExactly(buffer);

            var lastNewline = Array.LastIndexOf(buffer, (byte)'\n');
            if (lastNewline >= 0)
            {
                var bytes = start + lastNewline + 1;
                // A newline at offset 0 has nothing before it in the window. LastIndexOf with a
                // start index of -1 would throw.
                var previousNewline = lastNewline == 0 ? -1 : Array.LastIndexOf(buffer, (byte)'\n', lastNewline - 1);
                if (previousNewline >= 0)
                {
                    return (Encoding.UTF8.GetString(buffer, previousNewline + 1, lastNewline - previousNewline - 1), bytes);
                }

                // The whole file is in the window and holds a single newline, so the only complete
                // line starts at byte 0.
                if (start == 0)
                {
                    return (Encoding.UTF8.GetString(buffer, 0, lastNewline), bytes);
                }
            }
            else if (start == 0)
            {
                // No newline anywhere: whatever bytes exist are a record being written for the
                // first time, not a complete one — so they do not count, and the first
                // append overwrites them with a terminated line.
                return (null, 0);
            }

            // No complete line in this window: some record is longer than the window. Widen
            // rather than giving up — a fixed window would bound the operation by line length.
            window = (int)Math.Min(length, (long)window * 4);
        }
    }

    /// <summary>The access→mode mapping the log is opened by.</summary><param name="access">The access the caller asked for.</param><returns>The open mode and whether that mode can create a file.</returns>
    public static (FileMode Mode, bool CreatesOnMiss) PlanOpen(FileAccess access)
    {
        // Reads never create the log, so ReadHead on a missing file cannot leave an empty one
        // behind.
        var mode = access == FileAccess.Read ? FileMode.Open : FileMode.OpenOrCreate;
        var createsOnMiss = mode is FileMode.CreateNew or FileMode.Create or FileMode.OpenOrCreate or FileMode.Append;
        return (mode, createsOnMiss);
    }

    /// <summary>
    /// Opens the log. On POSIX, a mode that can create the file creates it owner-read/write only;
    /// on Windows the file takes the vault directory's restricted DACL.
    /// </summary>
    private FileStream Open(FileAccess access, FileShare share)
    {
        var (mode, createsOnMiss) = PlanOpen(access);

        // UnixCreateMode is only used on POSIX with a mode that can create. On Windows the file's
        // permissions come from VaultFileSecurity.Restrict instead.
        if (OperatingSystem.IsWindows() || !createsOnMiss)
        {
            return new FileStream(LogPath, mode, access, share);
        }

        var options = new FileStreamOptions
        {
            Mode = mode,
            Access = access,
            Share = share,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
        };

        return new FileStream(LogPath, options);
    }

    private void EnsureVaultDirectory()
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(vaultDirectory);
            VaultFileSecurity.Restrict(new DirectoryInfo(vaultDirectory));
        }
        else
        {
            // The mode applies only if this call creates the directory. An existing directory
            // keeps its permissions.
            Directory.CreateDirectory(vaultDirectory, UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        }
    }

    /// <summary>
    /// One record as it is written and read back, without its hash. The order of fields here
    /// is the order they are serialised in.
    /// </summary>
    /// <param name="Sequence">Where the record sits in the chain, from 1.</param>
    /// <param name="TimestampUtc">When the operation happened, as a fixed-width UTC stamp.</param>
    /// <param name="Operation">What was done to the key.</param>
    /// <param name="KeyName">Which key it was done to, truncated to a bounded width.</param>
    /// <param name="Outcome">How the operation ended.</param>
    private sealed record Entry(long Sequence, string TimestampUtc, string Operation, string KeyName, string Outcome);
}
