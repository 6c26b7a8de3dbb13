/*
 * Exercises OrbitVault and the "vault" command-line verbs against a vault in a fresh temporary
 * directory for each test instance, which Dispose deletes. Each test seeds the vault with a named
 * identity entry through VaultWithEntriesAsync. RunAsync writes a runtime config that points at
 * that vault, captures Console.Out while AgentCommandLine runs the verb, and returns the printed
 * text. Results are read back from disk through OrbitVault's static readers or through a second
 * OrbitVault over the same directory, so they reflect the files rather than one instance's memory.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Agent.Crypto;
using Agent.Enrollment;
using Xunit;

namespace Security.Tests;

/// <summary>
/// Putting the class in this collection stops xUnit from running it in parallel with other members
/// of the collection; otherwise another test's redirection could swallow or mix the output that
/// RunAsync reads.
/// </summary>
[Collection("Console")] // both swap Console.Out
public sealed class VaultTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own directory; the
    /// vault itself lives in its "vault" subfolder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("vault-").FullName;
    private string Vault => Path.Combine(_dir, "vault");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>A reversible stand-in custodian under the "Tpm" level, so reseal moves between two real levels.</summary>
    private sealed class MaskingProtector : IMasterKeyProtector
    {
        public string ProtectionLevel => "Tpm";
        /// <summary>
        /// XOR with one fixed non-zero byte undoes itself, so Unprotect just calls Protect. Every
        /// byte of the blob differs from the key, which is what lets the reseal test see the File
        /// custodian fail on it.
        /// </summary>
        public byte[] Protect(ReadOnlySpan<byte> masterKey) => masterKey.ToArray().Select(b => (byte)(b ^ 0x5A)).ToArray();
        public byte[] Unprotect(ReadOnlySpan<byte> blob) => Protect(blob);
    }

    private async Task<OrbitVault> VaultWithEntriesAsync(IMasterKeyProtector? protector = null)
    {
        // Defaults to FileMasterKeyProtector, whose level the refusal theory expects to read back
        // as "File".
        var vault = new OrbitVault(Vault, protector ?? new FileMasterKeyProtector());
        await vault.PutNamedAsync("agent.identity.v1", "identity", default);
        return vault;
    }

    private async Task<string> RunAsync(params string[] args)
    {
        var config = Path.Combine(_dir, "agent.runtime.json");
        // A new AgentId is written on each call; only VaultDirectory ties the command to this
        // test's vault.
        await File.WriteAllTextAsync(config, JsonSerializer.Serialize(new { Agent = new { AgentId = Guid.NewGuid().ToString(), VaultDirectory = Vault } }));
        var output = new StringWriter();
        var original = Console.Out;
        Console.SetOut(output);
        try
        {
            // TryRunAsync must report the "vault" verb as handled; a refused command throws
            // instead, and the refusal theory catches that.
            Assert.True(await AgentCommandLine.TryRunAsync(["vault", .. args, "--runtime-config", config], default));
        }
        finally
        {
            // Restoring in finally means a throwing command still leaves Console.Out as it was for
            // the following tests.
            Console.SetOut(original);
        }
        return output.ToString();
    }

    [Fact]
    public async Task Vault_commands_verify_rotate_reseal_and_erase_a_vault_with_entries()
    {
        var vault = await VaultWithEntriesAsync();
        var reference = await vault.StoreAsync("target.password", "s3cret", default);

        // The same vault object keeps resolving entries between commands, so every verb acts on
        // files that another instance reads. Rotate reports generation 2 and erase reports
        // generation 3.
        Assert.Contains("La auditoría del vault encadena bien", await RunAsync("verify"));
        Assert.Contains("generación 2", await RunAsync("rotate"));
        Assert.Equal("s3cret", await vault.ResolveAsync(reference, default));
        Assert.Contains("custodia ahora 'File'", await RunAsync("reseal", "--to", "file"));
        Assert.Equal("identity", await vault.ResolveAsync("agent.identity.v1", default));
        Assert.Contains("generación 3", await RunAsync("erase", "--confirm", "BORRAR"));
        // After erase, both the stored secret and the named entry are gone, yet the audit chain
        // still verifies.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => vault.ResolveAsync(reference, default));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => vault.ResolveAsync("agent.identity.v1", default));
        Assert.Contains("encadena bien: 10 registros", await RunAsync("verify"));
    }

    [Theory]
    [InlineData("BORRAR", "erase")]
    [InlineData("DPAPI", "reseal", "--to", "os")]
    public async Task Vault_commands_refuse_with_their_own_message_and_leave_the_vault_as_it_was(string message, params string[] args)
    {
        await VaultWithEntriesAsync();
        // Each case is refused by the command. The assertions show that neither the sealed level
        // nor a pending reseal target was changed.
        var failure = await Assert.ThrowsAnyAsync<Exception>(() => RunAsync(args));

        Assert.Contains(message, failure.Message);
        Assert.Equal("File", OrbitVault.ReadSealedProtectionLevel(Vault));
        Assert.Null(OrbitVault.ReadResealTarget(Vault));
    }

    [Fact]
    public async Task Reseal_keeps_key_and_generation_and_only_the_new_custodian_opens_the_vault()
    {
        var vault = await VaultWithEntriesAsync();

        // ResealAsync returns the new level. A fresh instance with the same custodian then reads
        // the old entry at generation 1, which shows that the key and the generation were kept.
        Assert.Equal("Tpm", await vault.ResealAsync(new MaskingProtector(), default));

        var resealed = new OrbitVault(Vault, new MaskingProtector());
        Assert.Equal("identity", await resealed.ResolveAsync("agent.identity.v1", default));
        Assert.Equal(("Tpm", 1L), (resealed.ProtectionLevel, resealed.ReadAnchor()!.Generation));
        // The File custodian now receives a masked blob it cannot use, and fails with
        // CryptographicException.
        await Assert.ThrowsAsync<CryptographicException>(
            () => new OrbitVault(Vault, new FileMasterKeyProtector()).ResolveAsync("agent.identity.v1", default));
    }

    [Fact]
    public async Task A_reseal_interrupted_after_recording_its_target_completes_when_reopened_with_it()
    {
        await VaultWithEntriesAsync();
        // The state a crash leaves between writing the target and rewriting the header: the
        // target's blob recorded, the header still sealed by File (whose blob is the key itself).
        var header = JsonDocument.Parse(File.ReadAllText(Path.Combine(Vault, OrbitVault.HeaderFileName))).RootElement;
        // Under File the header's sealedKey holds the key itself, so masking it gives exactly the
        // blob that MaskingProtector would have recorded.
        var key = Convert.FromBase64String(header.GetProperty("sealedKey").GetString()!);
        File.WriteAllText(Path.Combine(Vault, OrbitVault.ResealFileName), JsonSerializer.Serialize(
            new { target = "Tpm", sealedKey = Convert.ToBase64String(new MaskingProtector().Protect(key)) }));

        Assert.Equal("Tpm", OrbitVault.ReadResealTarget(Vault));
        // Opening the vault with the recorded target's custodian finishes the reseal: the pending
        // target is cleared and the header names Tpm.
        var recovered = new OrbitVault(Vault, new MaskingProtector());
        Assert.Equal("identity", await recovered.ResolveAsync("agent.identity.v1", default));
        Assert.Null(OrbitVault.ReadResealTarget(Vault));
        Assert.Equal("Tpm", OrbitVault.ReadSealedProtectionLevel(Vault));
    }

    [Fact]
    public async Task Verify_reports_an_edited_audit_record()
    {
        await VaultWithEntriesAsync();
        var log = Path.Combine(Vault, VaultAuditLog.FileName);
        // Turning each put record's op into resolve breaks the chain, and the message must name
        // record 2 as the first bad one.
        File.WriteAllText(log, File.ReadAllText(log).Replace("\"op\":\"put\"", "\"op\":\"resolve\""));

        var failure = await Assert.ThrowsAsync<CryptographicException>(() => RunAsync("verify"));
        Assert.Contains("registro 2", failure.Message);
    }
}
