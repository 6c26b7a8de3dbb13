/*
 * Checks CiscoAsaTargetInstaller and CiscoIosTargetInstaller with one FakeDevice that implements
 * both client interfaces and records what each call receives. Each theory runs once per installer.
 * StoreConnection writes the connection JSON under the prefix that installer reads, and Expected
 * builds the typed connection it should parse from that JSON, compared with what the fake
 * recorded.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Agent.Installers.Cisco;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Xunit;
using static Security.Tests.InstallerTestSupport;

namespace Security.Tests.Installers;

/// <summary>Cisco ASA (SSH) and IOS (NETCONF) installers against a fake device client; only the type differs.</summary>
public sealed class CiscoTests
{
    private readonly FakeDevice _device = new();
    private readonly Vault _vault = new();
    private readonly X509Certificate2 _leaf = Issue("fw1.example.com", Issue("Test CA"));
    /// <summary>
    /// The type in the binding does not pick the installer; Installer(ios) does.
    /// </summary>
    private static readonly TargetBinding Binding = new("t1", "Cisco", "web1", "fw1.example.com", 443);

    private ITargetInstaller Installer(bool ios) =>
        ios ? new CiscoIosTargetInstaller(_device, _vault) : new CiscoAsaTargetInstaller(_device, _vault);

    /// <summary>
    /// The property names here are lower-case; the equality with Expected holds only if the
    /// installer still reads them into the connection's values.
    /// </summary>
    private Task StoreConnection(bool ios) => _vault.PutNamedAsync((ios ? "cisco-ios-conn:" : "cisco-conn:") + "web1",
        """{"host":"fw1.example.com","username":"admin","password":"pw"}""", default);

    /// <summary>
    /// Returning object lets one assertion cover both connection types: equality needs both the
    /// type and the values to match.
    /// </summary>
    private static object Expected(bool ios) => ios
        ? new CiscoIosConnection("fw1.example.com", "admin", "pw")
        : new CiscoConnection("fw1.example.com", "admin", "pw");

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Install_hands_the_device_a_pkcs12_that_opens_with_the_passphrase_and_holds_the_key(bool ios)
    {
        await StoreConnection(ios);
        await _vault.PutNamedAsync("key:web1", KeyPem(_leaf), default);

        await Installer(ios).InstallAsync(Binding, new CertificateMaterial(_leaf.ExportCertificatePem(), null, "key:web1"), default);

        Assert.Equal(Expected(ios), _device.Conn);
        // The trustpoint is named after the binding's site name, "web1".
        Assert.Equal("web1", _device.Trustpoint);
        var bytes = Convert.FromBase64String(_device.Pkcs12!);
        // A wrong password must fail, which shows the bundle is really protected by the passphrase
        // handed to the device.
        Assert.ThrowsAny<CryptographicException>(() => X509CertificateLoader.LoadPkcs12(bytes, "wrong"));
        using var opened = X509CertificateLoader.LoadPkcs12(bytes, _device.Passphrase);
        Assert.Equal(_leaf.RawData, opened.RawData);
        // Signing with the imported private key and verifying with the leaf's public key proves
        // the bundle carries the matching key, not just the certificate.
        var data = "challenge"u8.ToArray();
        var signature = opened.GetECDsaPrivateKey()!.SignData(data, HashAlgorithmName.SHA256);
        Assert.True(_leaf.GetECDsaPublicKey()!.VerifyData(data, signature, HashAlgorithmName.SHA256));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Verify_compares_thumbprints_ignoring_case_and_fails_when_nothing_is_served(bool ios)
    {
        // The expected thumbprint is lower-cased while the served one stays as Sha256 returns it,
        // so a pass shows that case is ignored.
        var expected = new ExpectedCertificate("CN=fw1.example.com", Sha256(_leaf).ToLowerInvariant());

        _device.Served = Sha256(_leaf);
        Assert.True((await Installer(ios).VerifyAsync(Binding, expected, default)).Success);

        _device.Served = Sha256(Issue("Other CA"));
        Assert.False((await Installer(ios).VerifyAsync(Binding, expected, default)).Success);

        // Null models a device serving nothing: verify then fails and reports no served
        // thumbprint.
        _device.Served = null;
        var none = await Installer(ios).VerifyAsync(Binding, expected, default);
        Assert.False(none.Success);
        Assert.Null(none.ServedThumbprint);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Connection_test_reports_a_missing_vault_entry(bool ios)
    {
        var tester = (IConnectionTester)Installer(ios);
        var target = new ConnectionTestTarget("web1", "fw1.example.com", 443);

        // With no connection stored, the test fails with the fixed message before reaching the
        // device, which is why Conn stays null.
        var missing = await tester.TestAsync(target, default);
        Assert.False(missing.Success);
        Assert.Equal("No hay conexión configurada para este destino.", missing.Message);
        Assert.Null(_device.Conn);

        await StoreConnection(ios);
        Assert.True((await tester.TestAsync(target, default)).Success);
        Assert.Equal(Expected(ios), _device.Conn);
    }

    private sealed class FakeDevice : ICiscoSshClient, ICiscoIosNetconfClient
    {
        /// <summary>
        /// Holds the connection from whichever import or test call came last.
        /// </summary>
        public object? Conn;
        public string? Trustpoint, Pkcs12, Passphrase, Served;

        public Task ImportPkcs12Async(CiscoConnection conn, string trustpoint, string pkcs12Base64, string passphrase, CancellationToken ct) =>
            Import(conn, trustpoint, pkcs12Base64, passphrase);
        public Task ImportPkcs12Async(CiscoIosConnection conn, string trustpoint, string pkcs12Base64, string passphrase, CancellationToken ct) =>
            Import(conn, trustpoint, pkcs12Base64, passphrase);

        /// <summary>
        /// Both overloads funnel here, so the assertions do not depend on which client interface
        /// the installer used.
        /// </summary>
        private Task Import(object conn, string trustpoint, string pkcs12, string passphrase)
        {
            (Conn, Trustpoint, Pkcs12, Passphrase) = (conn, trustpoint, pkcs12, passphrase);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Ignores host and port and returns whatever the test set in Served.
        /// </summary>
        public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct) => Task.FromResult(Served);
        public Task TestConnectionAsync(CiscoConnection conn, CancellationToken ct) { Conn = conn; return Task.CompletedTask; }
        public Task TestConnectionAsync(CiscoIosConnection conn, CancellationToken ct) { Conn = conn; return Task.CompletedTask; }
    }
}
