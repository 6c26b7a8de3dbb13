using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Renci.SshNet;

namespace Agent.Installers.Cisco;

/// <summary>
/// Drives the ASA CLI through an interactive shell, reading the device's answer to each line.
/// </summary>
public sealed class CiscoSshClient : ICiscoSshClient
{
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(30);
    // The device waits for input at its prompt ("asa# ", "asa(config)# "), the enable password's or
    // the paste's.
    private static readonly Regex Waiting = new(@"([>#]|Password:) \z|on a line by itself:\s*\z");
    private static readonly Regex Refusal = new(@"(Invalid password|ERROR: |% Invalid input)[^\r\n]*");

    public Task ImportPkcs12Async(CiscoConnection conn, string trustpoint, string pkcs12Base64,
        string passphrase, CancellationToken ct)
    {
        EnsureCliToken(trustpoint, nameof(trustpoint));
        EnsureCliToken(passphrase, nameof(passphrase));
        using var client = new SshClient(conn.Host, conn.Username, conn.Password);
        client.Connect();
        try
        {
            // The shell's dimensions and buffer sizes are fixed values.
            using var shell = client.CreateShellStream("clm", 200, 50, 1600, 1200, 8192);
            string Answer() => shell.Expect(Waiting, AnswerTimeout)
                ?? throw new TimeoutException($"The device did not answer within {AnswerTimeout.TotalSeconds} s.");
            // Throws with the device's line when it refuses, or when the answer lacks the expected text.
            void Send(string line, string? expected = null)
            {
                ct.ThrowIfCancellationRequested();
                shell.WriteLine(line);
                var answer = Answer();
                var refusal = Refusal.Match(answer);
                if (refusal.Success) throw new InvalidOperationException(refusal.Value);
                if (expected is not null && !answer.Contains(expected))
                    throw new InvalidOperationException($"The device did not answer \"{expected}\": {answer.Trim()}");
            }
            Answer(); // the login banner, up to the first prompt
            Send("enable");
            // Falls back to the login password when no separate enable password is set.
            Send(conn.EnablePassword ?? conn.Password);
            Send("configure terminal");
            Send($"crypto ca trustpoint {trustpoint}");
            Send("enrollment terminal");
            Send("exit");
            Send($"crypto ca import {trustpoint} pkcs12 {passphrase}");
            // The base64 is pasted in 64-character lines, which get no prompt, and "quit" ends the
            // paste.
            foreach (var chunk in Chunk(pkcs12Base64, 64)) shell.WriteLine(chunk);
            Send("quit", "Import PKCS12 operation completed successfully");
            Send("end");
            Send("write memory", "[OK]");
        }
        finally
        {
            client.Disconnect();
        }
        return Task.CompletedTask;
    }

    private static void EnsureCliToken(string? value, string name)
    {
        // Rejects spaces and control characters so that each value stays a single token on its CLI
        // line.
        if (value is not null && value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            throw new ArgumentException("Value must not contain whitespace or control characters.", name);
    }

    private static IEnumerable<string> Chunk(string s, int size)
    {
        // The final chunk may be shorter; an empty string yields no lines.
        for (var i = 0; i < s.Length; i += size) yield return s.Substring(i, Math.Min(size, s.Length - i));
    }

    public async Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, port, ct);
        // Validation is bypassed on purpose: only the served certificate's hash matters here.
        await using var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct);
        var cert = ssl.RemoteCertificate;
        return cert is null ? null : Convert.ToHexString(SHA256.HashData(cert.GetRawCertData()));
    }

    public Task TestConnectionAsync(CiscoConnection conn, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        using var client = new SshClient(conn.Host, conn.Username, conn.Password);
        client.Connect();
        try
        {
            // Running a harmless command proves both authentication and command execution.
            using var cmd = client.RunCommand("show clock");
        }
        finally
        {
            client.Disconnect();
        }
        return Task.CompletedTask;
    }
}
