/*
 * Runs CiscoAsaTargetInstaller and CiscoIosTargetInstaller, resolved from the agent's plugin
 * registration over a shared in-memory vault, against the Node server in stubs/Cisco. The server
 * is started per test on a random loopback address. StartDevice launches it with the test's
 * credentials and state directory and waits until both of its listeners are up. InstallFails then
 * backs up the binding, stores the key, and expects Install to throw with the device's refusal
 * text. Dispose kills the server and deletes its state directory.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Agent;
using Agent.Installers.Cisco;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Security.Tests.InstallerTestSupport;

namespace Security.Tests.Installers;

/// <summary>
/// The Cisco installers with their real clients, joined as the agent joins them, against stubs/Cisco
/// on a loopback address of its own (the clients dial SSH port 22): a refusal fails Install with the
/// device's words.
/// </summary>
public sealed class CiscoStandInTests : IDisposable
{
    private readonly string _state = Directory.CreateTempSubdirectory("clm-cisco-").FullName;
    /// <summary>
    /// Next's upper bound is exclusive, so each octet is at most 254 and the last one is never 0 or
    /// 1. A separate address per instance keeps tests from colliding on the fixed ports.
    /// </summary>
    private readonly string _host = $"127.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(2, 255)}";
    private readonly Vault _vault = new();
    private Process? _device;

    public void Dispose()
    {
        // The process is killed and awaited so that it is gone before its state directory is
        // deleted.
        if (_device is not null) { _device.Kill(); _device.WaitForExit(); }
        Directory.Delete(_state, true);
    }

    [Fact]
    public async Task Asa_deploy_with_a_wrong_enable_password_fails_at_install_with_the_devices_answer()
    {
        await StartDevice("--enable-password", "asa-enable");
        // The enable password stored here differs from the one the device was started with, so the
        // device answers "Invalid password".
        await _vault.PutNamedAsync("cisco-conn:web1", $$"""{"Host":"{{_host}}","Username":"admin","Password":"pw","EnablePassword":"wrong"}""", default);
        var leaf = Issue("fw1.example.com", Issue("Test CA"));

        var e = await InstallFails(Installer<CiscoAsaTargetInstaller>(), leaf, KeyPem(leaf));
        Assert.Equal("Invalid password", e.Message);
    }

    [Fact]
    public async Task Ios_import_the_device_refuses_fails_at_install_with_the_rpc_errors_message()
    {
        await StartDevice();
        await _vault.PutNamedAsync("cisco-ios-conn:web1", $$"""{"Host":"{{_host}}","Username":"admin","Password":"pw"}""", default);
        // The device's OpenSSL refuses a 512-bit RSA key ("ee key too small").
        using var rsa = RSA.Create(512);
        // The certificate is backdated five minutes so that it is already valid when the device
        // checks it.
        using var weak = new CertificateRequest("CN=fw1.example.com", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));

        var e = await InstallFails(Installer<CiscoIosTargetInstaller>(), weak, rsa.ExportPkcs8PrivateKeyPem());
        Assert.Equal("% PKCS #12 import failed.", e.Message);
    }

    /// <summary>
    /// Builds a container with the agent's selected plugins and this test's vault as ISecretStore,
    /// so the installer gets the same clients the agent wires up.
    /// </summary>
    private T Installer<T>() where T : notnull =>
        new ServiceCollection().AddSingleton<ISecretStore>(_vault).AddSelectedAgentPlugins().BuildServiceProvider().GetRequiredService<T>();

    /// <summary>Backup (the device's first certificate is served), then Install, which must throw.</summary>
    private async Task<InvalidOperationException> InstallFails(ITargetInstaller installer, X509Certificate2 cert, string keyPem)
    {
        // Port 8443 matches the --tls-port given to the server, which serves the certificate that
        // Backup reads.
        var binding = new TargetBinding("t1", installer.TargetType, "web1", _host, 8443);
        // A non-null previous thumbprint shows that Backup reached the device before the failing
        // Install.
        Assert.NotNull((await installer.BackupAsync(binding, default)).PreviousThumbprint);
        // Stored under the name that the CertificateMaterial below refers to.
        await _vault.PutNamedAsync("key:web1", keyPem, default);
        return await Assert.ThrowsAsync<InvalidOperationException>(() =>
            installer.InstallAsync(binding, new CertificateMaterial(cert.ExportCertificatePem(), null, "key:web1"), default));
    }

    private async Task StartDevice(params string[] args)
    {
        var psi = new ProcessStartInfo("node") { RedirectStandardOutput = true };
        // The per-test arguments are spread after the common ones.
        foreach (var a in (string[])[ServerJs(), "--host", _host, "--tls-port", "8443", "--user", "admin", "--password", "pw", "--state", _state, .. args])
            psi.ArgumentList.Add(a);
        _device = Process.Start(psi)!;
        // It prints a line "... on <host>:<port>" once each of its two listeners is up.
        for (var up = 0; up < 2;)
            if ((await _device.StandardOutput.ReadLineAsync() ?? throw new InvalidOperationException("stubs/Cisco exited (npm ci there?)")).Contains(" on " + _host)) up++;
    }

    /// <summary>
    /// CallerFilePath gives this source file's path, so the script is found relative to the source
    /// tree rather than the build output.
    /// </summary>
    private static string ServerJs([CallerFilePath] string self = "") => Path.GetFullPath(Path.Combine(self, "../../../../stubs/Cisco/server.js"));
}
