/*
 * Covers the IIS and Exchange installers' own branches over in-memory fakes that record the bound
 * or enabled thumbprint and return "IMPORTED" from every import. The IIS theory binds a new
 * certificate and rolls back to a previous one or to none; a connection test on a missing site
 * must leave the binding alone. The Exchange facts enable the new certificate for the services the
 * vault lists and check rollback re-enables the previous one, or throws and leaves things
 * unchanged when there was none.
 */
using Agent.Installers.Exchange;
using Agent.Installers.Iis;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Xunit;
using static Security.Tests.InstallerTestSupport;

namespace Security.Tests.Installers;

/// <summary>IIS and Exchange installers' own branches over fakes of their PowerShell-backed ops.</summary>
public sealed class WindowsInstallerTests
{
    private static readonly TargetBinding IisBinding = new("t1", "IIS", "Default Web Site", "localhost", 443);
    private static readonly TargetBinding ExBinding = new("t2", "Exchange", "mail", "localhost", 443);

    /// <summary>
    /// Stores the key under "key:new" in the given vault; the fakes ignore the PFX bytes they
    /// receive.
    /// </summary>
    private static CertificateMaterial Material(Vault vault)
    {
        using var cert = Issue("new");
        vault["key:new"] = KeyPem(cert);
        return new CertificateMaterial(cert.ExportCertificatePem(), null, "key:new");
    }

    [Theory]
    [InlineData("OLDTHUMB")]
    [InlineData(null)]
    public async Task Iis_binds_the_imported_certificate_and_rollback_restores_the_previous_binding(string? previous)
    {
        var vault = new Vault();
        var sites = new FakeIis { Bound = previous };
        var inst = new IisTargetInstaller(sites, vault);

        var backup = await inst.BackupAsync(IisBinding, default);
        await inst.InstallAsync(IisBinding, Material(vault), default);
        Assert.Equal("IMPORTED", sites.Bound);
        // While the new certificate is bound, the rollback state must not count as restored.
        Assert.False(await inst.IsRollbackStateRestoredAsync(IisBinding, backup, default));

        await inst.RollbackAsync(IisBinding, backup, default);
        // With no previous certificate the binding's certificate is removed, not left on the new one.
        Assert.Equal(previous, sites.Bound);
        // Restored once the bound thumbprint equals the backed-up one, including null.
        Assert.True(await inst.IsRollbackStateRestoredAsync(IisBinding, backup, default));
    }

    [Fact]
    public async Task Iis_connection_test_reports_a_missing_site_without_binding_anything()
    {
        // The site is missing and "OLD" is bound, so any bind during the test would change Bound.
        var sites = new FakeIis { Exists = false, Bound = "OLD" };
        var result = await ((IConnectionTester)new IisTargetInstaller(sites, new Vault())).TestAsync(new("Nope", "localhost", 443), default);
        Assert.False(result.Success);
        Assert.Equal("OLD", sites.Bound);
    }

    [Fact]
    public async Task Exchange_enables_the_imported_certificate_for_the_vault_services_and_rollback_reenables_the_previous()
    {
        var vault = new Vault();
        // Install must pass these services, which the fake joins as "IIS,SMTP".
        vault["exchange-conn:mail"] = """{"services":["IIS","SMTP"]}""";
        var ex = new FakeExchange { Enabled = "OLDTHUMB" };
        var inst = new ExchangeTargetInstaller(ex, vault);

        var backup = await inst.BackupAsync(ExBinding, default);
        await inst.InstallAsync(ExBinding, Material(vault), default);
        Assert.Equal(("IMPORTED", "IIS,SMTP"), (ex.Enabled, ex.Services));

        await inst.RollbackAsync(ExBinding, backup, default);
        Assert.Equal("OLDTHUMB", ex.Enabled);
        Assert.True(await inst.IsRollbackStateRestoredAsync(ExBinding, backup, default));
    }

    [Fact]
    public async Task Exchange_rollback_without_a_previous_certificate_fails_and_changes_nothing()
    {
        var vault = new Vault();
        vault["exchange-conn:mail"] = """{"Services":["SMTP"]}""";
        // Enabled starts null, so the backup has no previous thumbprint to re-enable.
        var ex = new FakeExchange();
        var inst = new ExchangeTargetInstaller(ex, vault);
        var backup = await inst.BackupAsync(ExBinding, default);
        await inst.InstallAsync(ExBinding, Material(vault), default);

        // Rollback must throw rather than disable the new certificate, leaving "IMPORTED" enabled.
        await Assert.ThrowsAsync<InvalidOperationException>(() => inst.RollbackAsync(ExBinding, backup, default));
        Assert.Equal("IMPORTED", ex.Enabled);
    }

    private sealed class FakeIis : IIisSiteManager
    {
        public string? Bound;
        public bool Exists = true;
        public Task<bool> SiteExistsAsync(string siteName, CancellationToken ct) => Task.FromResult(Exists);
        public Task<string?> GetBoundThumbprintAsync(string siteName, CancellationToken ct) => Task.FromResult(Bound);
        public string ImportPfx(byte[] pfxBytes, string password) => "IMPORTED";
        /// <summary>
        /// A null thumbprint clears the binding, which the null theory case relies on.
        /// </summary>
        public Task BindAsync(string siteName, string? storeThumbprint, CancellationToken ct) { Bound = storeThumbprint; return Task.CompletedTask; }
        public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct) => Task.FromResult<string?>("SERVED");
    }

    private sealed class FakeExchange : IExchangePowerShellOps
    {
        public string? Enabled, Services;
        public Task<string?> GetEnabledThumbprintAsync(IReadOnlyList<string> services, CancellationToken ct) => Task.FromResult(Enabled);
        public Task<string> ImportAsync(byte[] pfxBytes, string password, CancellationToken ct) => Task.FromResult("IMPORTED");
        public Task EnableAsync(string thumbprint, IReadOnlyList<string> services, CancellationToken ct)
        { (Enabled, Services) = (thumbprint, string.Join(',', services)); return Task.CompletedTask; }
        /// <summary>
        /// A fixed served thumbprint, so no test here depends on it matching.
        /// </summary>
        public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct) => Task.FromResult<string?>("SERVED");
    }
}
