using System.Diagnostics;
using System.Security.Cryptography;

namespace Agent.Crypto;

/// <summary>
/// The outcome of one <c>systemd-creds</c> invocation, captured whole rather than streamed — the
/// payloads here are 32 bytes of key material, nowhere near a size worth a streaming contract.
/// </summary>
/// <param name="ExitCode">The process exit code; zero is success.</param>
/// <param name="Output">The bytes the command wrote on standard output.</param>
/// <param name="Error">Everything the command wrote on standard error, as text.</param>
public readonly record struct SystemdCredsResult(int ExitCode, byte[] Output, string Error);

/// <summary>
/// Runs <c>systemd-creds</c>. Injectable so the cipher's argument construction and its handling of
/// a host that cannot provide a TPM are both testable without a TPM.
/// </summary>
public interface ISystemdCredsRunner
{
    /// <summary>Invokes <c>systemd-creds</c> with the given arguments, feeding <paramref name="input"/> to standard input.</summary>
    /// <returns>The exit code, the captured standard output, and the captured standard error.</returns>
    SystemdCredsResult Run(IReadOnlyList<string> arguments, byte[] input);
}

/// <summary>
/// Seals the vault's master key to a host's TPM 2.0 through <c>systemd-creds encrypt --with-key=tpm2</c>,
/// so the sealed blob is decryptable only on the host whose TPM produced it.
/// </summary>
/// <remarks>
/// <para>
/// The command line that does the sealing is exactly:
/// <c>systemd-creds encrypt --with-key=tpm2 --name=clm-agent.vault-master-key - -</c>.
/// The credential name is bound into the ciphertext, so decryption presents the same
/// <c>--name</c>; the agent never passes <c>--with-key</c> on the way back out.
/// </para>
/// <para>
/// The returned bytes are the ciphertext, opaque and safe to store beside the vault. The plaintext
/// master key is handed to <c>systemd-creds</c> over standard input and read back the same way,
/// never written to a temporary file. A failed decryption surfaces as a
/// <see cref="CryptographicException"/>.
/// </para>
/// </remarks>
public sealed class Tpm2SystemdCredsProtector : IMasterKeyProtector
{
    /// <summary>The credential name the sealed key is bound to: <c>systemd-creds</c> refuses the other name, so the ciphertext cannot be replayed under a different one.</summary>
    public const string CredentialName = "clm-agent.vault-master-key";

    private readonly string credentialName;
    private readonly ISystemdCredsRunner runner;

    /// <summary>Name and runner injection; both default to the production values.</summary>
    /// <param name="credentialName">Defaults to <see cref="CredentialName"/>; the name is bound into the blob, so a mismatch fails decryption.</param>
    /// <param name="runner">The process boundary; injected in tests so no TPM is required.</param>
    public Tpm2SystemdCredsProtector(string? credentialName = null, ISystemdCredsRunner? runner = null)
    {
        // Blobs sealed under one name open only under that name. Changing it for an existing vault
        // makes its sealed key unreadable.
        this.credentialName = credentialName ?? CredentialName;
        this.runner = runner ?? new SystemdCredsProcessRunner();
    }

    /// <summary>This cipher's protection level.</summary>
    /// <inheritdoc />
    public string ProtectionLevel => "Tpm";

    /// <summary>
    /// Proves the TPM sealing works on THIS host — <c>systemd-creds encrypt</c>, <c>decrypt</c>,
    /// compare — and returns a working protector, or <c>null</c> when it does not.
    /// </summary>
    /// <param name="credentialName">Overrides the credential name; defaults to <see cref="CredentialName"/>.</param>
    /// <param name="runner">The process boundary; defaults to running the real binary.</param>
    public static Tpm2SystemdCredsProtector? TryCreate(string? credentialName = null, ISystemdCredsRunner? runner = null)
    {
        var protector = new Tpm2SystemdCredsProtector(credentialName, runner);
        // Same 32-byte length as a master key, so the probe exercises the payload size the real
        // key will have.
        var sample = RandomNumberGenerator.GetBytes(32);
        try
        {
            // A random token rather than the real key: the round trip is over bytes, not over keys.
            var returned = protector.Unprotect(protector.Protect(sample));

            // The result is a security decision, so the comparison is the fixed-time one.
            return CryptographicOperations.FixedTimeEquals(returned, sample) ? protector : null;
        }
        // The cipher's failure surface, named: anything else is not a "this host cannot do tpm2"
        // verdict and is left to propagate.
        catch (Exception exception) when (exception is CryptographicException
                                              or IOException
                                              or System.ComponentModel.Win32Exception
                                              or PlatformNotSupportedException
                                              or ArgumentOutOfRangeException)
        {
            // A null return means this host cannot seal. Every other exception type still
            // propagates.
            return null;
        }
        finally
        {
            // Runs on success, mismatch and every caught failure alike.
            CryptographicOperations.ZeroMemory(sample);
        }
    }

    /// <summary>Seals the master key to this host's TPM with <c>systemd-creds encrypt</c>.</summary>
    /// <inheritdoc />
    public byte[] Protect(ReadOnlySpan<byte> masterKey) => Run(
        new[] { "encrypt", "--with-key=tpm2", "--name=" + credentialName, "-", "-" },
        masterKey.ToArray(),
        verb: "sellar");

    /// <summary>Opens a blob this host's TPM sealed under this cipher's credential name.</summary>
    /// <inheritdoc />
    public byte[] Unprotect(ReadOnlySpan<byte> blob) => Run(
        new[] { "decrypt", "--name=" + credentialName, "-", "-" },
        blob.ToArray(),
        verb: "abrir");

    /// <summary>
    /// Any nonzero exit becomes a CryptographicException with the command's stderr text, which
    /// TryCreate treats as "no TPM sealing on this host". The verb only shapes the message.
    /// </summary>
    private byte[] Run(IReadOnlyList<string> arguments, byte[] input, string verb)
    {
        var result = runner.Run(arguments, input);
        if (result.ExitCode != 0)
        {
            throw new CryptographicException(
                $"systemd-creds no pudo {verb} la llave maestra del vault contra el TPM " +
                $"(salida {result.ExitCode}): {result.Error.Trim()}");
        }

        // Standard output goes back unchecked. An empty result with exit code zero reaches
        // TryCreate, where the length mismatch makes FixedTimeEquals false and the verdict null.
        return result.Output;
    }
}

/// <summary>The real process boundary: runs the <c>systemd-creds</c> binary on this host.</summary>
internal sealed class SystemdCredsProcessRunner : ISystemdCredsRunner
{
    private const string Executable = "systemd-creds";

    public SystemdCredsResult Run(IReadOnlyList<string> arguments, byte[] input)
    {
        // Redirecting the standard streams requires UseShellExecute to be false.
        var startInfo = new ProcessStartInfo(Executable)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };

        // ArgumentList, not a concatenated string: the credential name is a caller-supplied value
        // and must not become one space away from injection.
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        // With UseShellExecute off, a binary missing from PATH throws Win32Exception. That is why
        // TryCreate lists that exception among its "cannot" verdicts.
        using var process = Process.Start(startInfo)
            ?? throw new CryptographicException($"No se pudo ejecutar '{Executable}' en este host.");

        // Both output pipes start draining before the write: writing standard input first could
        // deadlock once the child filled a pipe buffer that nobody was reading yet.
        using var output = new MemoryStream();
        // BaseStream, not a StreamReader, because both directions carry raw key or ciphertext
        // bytes that must not pass through a text decoder.
        var stdout = Task.Run(() => process.StandardOutput.BaseStream.CopyTo(output));
        var stderr = process.StandardError.ReadToEndAsync();

        process.StandardInput.BaseStream.Write(input);
        process.StandardInput.BaseStream.Flush();
        // Closing standard input sends end-of-file. The "-" input argument makes systemd-creds
        // read until that point, so skipping this would leave the child waiting forever.
        process.StandardInput.Close();

        process.WaitForExit();
        // Process exit alone does not prove the copy task has drained the pipe. Awaiting it
        // guarantees the output is complete before ToArray.
        stdout.GetAwaiter().GetResult();

        return new SystemdCredsResult(process.ExitCode, output.ToArray(), stderr.GetAwaiter().GetResult());
    }
}
