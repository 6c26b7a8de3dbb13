/*
 * Tests the SQL Server installer over FakeSqlOps, which keeps registry values in a dictionary and
 * records restarts and probed ports instead of touching a machine. The theory runs backup,
 * install, reload and rollback with and without a previously configured thumbprint, and checks the
 * backup reference, the registry value and the restarts. The fact shows verify probing again when
 * the first probe still returns the old certificate.
 */
using System.Security.Cryptography.X509Certificates;
using Agent.Installers.SqlServer;
using ControlPlane.Core.Contracts.Models;
using Xunit;
using static Security.Tests.InstallerTestSupport;

namespace Security.Tests.Installers;

/// <summary>SqlServerTargetInstaller with a fake ISqlServerCertOps standing for the registry, store and service.</summary>
public sealed class SqlServerTests
{
    /// <summary>
    /// Must match instanceRegistryKey in the connection JSON, since the fake's registry is keyed by
    /// it.
    /// </summary>
    private const string Instance = "MSSQL15.MSSQLSERVER";

    [Theory]
    [InlineData("0123456789abcdef0123456789abcdef01234567")]
    [InlineData(null)]
    public async Task Backup_reference_round_trips_through_rollback(string? previous)
    {
        var ops = new FakeSqlOps { Served = "SERVED-SHA256" };
        if (previous is not null) ops.Registry[Instance] = previous;
        var vault = new Vault();
        await vault.PutNamedAsync("sqlserver-conn:db1", """{"instanceRegistryKey":"MSSQL15.MSSQLSERVER","serviceName":"MSSQLSERVER"}""", default);
        // Signed by a fresh CA, not TrustedCa; the fake's ImportPfx only loads the PFX and checks
        // it has a key.
        using var leaf = Issue("db1.example.com", Issue("Test CA"));
        await vault.PutNamedAsync("key:db1", KeyPem(leaf), default);
        var installer = new SqlServerTargetInstaller(ops, vault);
        var binding = new TargetBinding("t1", "SqlServer", "db1", "db1.example.com", 0);

        var backup = await installer.BackupAsync(binding, default);
        // The reference encodes the previous registry value, e.g. null gives
        // "sqlserver-cert-v1:none".
        Assert.Equal("sqlserver-cert-v1:" + (previous ?? "none"), backup.BackupReference);
        // PreviousThumbprint comes from the probe of the served certificate, not from the
        // registry.
        Assert.Equal("SERVED-SHA256", backup.PreviousThumbprint);

        await installer.InstallAsync(binding, new CertificateMaterial(leaf.ExportCertificatePem(), null, "key:db1"), default);
        // X509Certificate2.Thumbprint is upper-case SHA-1 hex; the registry must receive it
        // lower-cased.
        Assert.Equal(leaf.Thumbprint.ToLowerInvariant(), ops.Registry[Instance]);
        await installer.ReloadAsync(binding, default);

        await installer.RollbackAsync(binding, backup, default);
        // With no previous value, rollback writes "", which ReadCertificateThumbprint reads back
        // as null.
        Assert.Equal(previous ?? "", ops.Registry[Instance]);
        // One restart from ReloadAsync and one from RollbackAsync.
        Assert.Equal(["MSSQLSERVER", "MSSQLSERVER"], ops.Restarts);
        // Binding port 0 gives probes on 1433, and only one probe happens in this flow.
        Assert.Equal([1433], ops.ProbedPorts);
    }

    [Fact]
    public async Task Verify_probes_again_until_the_restarted_instance_serves_the_new_certificate()
    {
        var ops = new FakeSqlOps { Served = "NEW-SHA256" };
        // The first probe sees the old certificate; once the queue is empty, probes return Served.
        ops.Answers.Enqueue("OLD-SHA256");
        var installer = new SqlServerTargetInstaller(ops, new Vault());

        var result = await installer.VerifyAsync(new TargetBinding("t1", "SqlServer", "db1", "db1.example.com", 1533),
            new ExpectedCertificate("CN=db1.example.com", "new-sha256"), default);

        Assert.True(result.Success);
        // Two probes, both on the binding's explicit port 1533.
        Assert.Equal([1533, 1533], ops.ProbedPorts);
    }

    private sealed class FakeSqlOps : ISqlServerCertOps
    {
        public readonly Dictionary<string, string> Registry = new();
        public readonly List<string> Restarts = new();
        public readonly List<int> ProbedPorts = new();
        public readonly Queue<string?> Answers = new();
        public string? Served;

        public string ImportPfx(byte[] pfxBytes, string password)
        {
            using var cert = X509CertificateLoader.LoadPkcs12(pfxBytes, password);
            Assert.True(cert.HasPrivateKey);
            return cert.Thumbprint;
        }

        /// <summary>
        /// An empty stored value counts as no thumbprint, like a missing key.
        /// </summary>
        public string? ReadCertificateThumbprint(string instanceRegistryKey) =>
            Registry.TryGetValue(instanceRegistryKey, out var v) && v.Length > 0 ? v : null;
        public void WriteCertificateThumbprint(string instanceRegistryKey, string thumbprintLowerHex) => Registry[instanceRegistryKey] = thumbprintLowerHex;
        /// <summary>
        /// Always reports that the grant did not happen.
        /// </summary>
        public bool TryGrantPrivateKeyRead(string storeThumbprint, string serviceName) => false;

        public Task RestartServiceAsync(string serviceName, CancellationToken ct)
        {
            Restarts.Add(serviceName);
            return Task.CompletedTask;
        }

        public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
        {
            ProbedPorts.Add(port);
            // Queued answers are returned first, in order, then Served.
            return Task.FromResult(Answers.Count > 0 ? Answers.Dequeue() : Served);
        }
    }
}
