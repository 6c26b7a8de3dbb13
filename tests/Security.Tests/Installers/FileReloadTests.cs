/*
 * Exercises the file-reload installer against real files in a temp directory and a loopback TLS
 * endpoint. Before each test, site.crt and site.key hold an old certificate, and the vault entry
 * "nginx-conn:web1" names those paths plus a reload command that appends one line to a "reloads"
 * file, so reloads can be counted afterwards. Tests call backup, install, rollback and the
 * connection test in deploy order, then check file contents, permissions and that reload count.
 */
using System.Security.Cryptography.X509Certificates;
using Agent.Installers.FileReload;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Xunit;
using static Security.Tests.InstallerTestSupport;

namespace Security.Tests.Installers;

/// <summary>
/// FileReloadTargetInstaller with the real FileReloadOps in a temp dir. FileReloadOps validates the
/// served chain with default policy, so the certificates are issued by InstallerTestSupport.TrustedCa.
/// </summary>
public sealed class FileReloadTests : IAsyncLifetime
{
    /// <summary>
    /// Each test instance gets its own directory, which DisposeAsync deletes recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("clm-filereload-").FullName;
    private readonly X509Certificate2 _ca = TrustedCa;
    private readonly X509Certificate2 _old;
    private readonly Vault _vault = new();
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit runs before each test; hence the null!
    /// initialisers.
    /// </summary>
    private TlsEndpoint _endpoint = null!;
    private FileReloadTargetInstaller _installer = null!;

    /// <summary>
    /// Issued for "localhost", the host every Binding names, so a served chain checked against that
    /// host can match.
    /// </summary>
    public FileReloadTests() => _old = Issue("localhost", _ca);

    private string P(string name) => Path.Combine(_dir, name);
    /// <summary>
    /// Target name "web1" ties the binding to the "nginx-conn:web1" and "key:web1" vault entries;
    /// the port is the endpoint's ephemeral one.
    /// </summary>
    private TargetBinding Binding => new("t1", "Nginx", "web1", "localhost", _endpoint.Port);
    /// <summary>
    /// Each reload appends one line to the log, so its line count is the number of reloads; with no
    /// file it is 0.
    /// </summary>
    private int Reloads => File.Exists(P("reloads")) ? File.ReadAllLines(P("reloads")).Length : 0;

    public async Task InitializeAsync()
    {
        File.WriteAllText(P("site.crt"), _old.ExportCertificatePem());
        File.WriteAllText(P("site.key"), KeyPem(_old));
        // Built without file paths or a reload log, so the endpoint keeps serving _old whatever
        // the files later hold.
        _endpoint = new TlsEndpoint { Served = _old };
        _installer = new FileReloadTargetInstaller("Nginx", new FileReloadOps(), _vault);
        await Connect(chainPath: null);
    }

    public Task DisposeAsync()
    {
        _endpoint.Dispose();
        Directory.Delete(_dir, true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A later call overwrites this entry, since PutNamedAsync replaces by name. The reload command
    /// single-quotes the log path so paths with spaces still work.
    /// </summary>
    private Task Connect(string? chainPath) => _vault.PutNamedAsync("nginx-conn:web1",
        System.Text.Json.JsonSerializer.Serialize(new
        {
            certPath = P("site.crt"), keyPath = P("site.key"), chainPath,
            reloadCommand = $"echo reload >> '{P("reloads")}'",
        }), default);

    /// <summary>
    /// The key goes to the vault and the material carries only its name "key:web1"; the CA PEM is
    /// passed as the chain.
    /// </summary>
    private async Task<CertificateMaterial> Material(X509Certificate2 cert)
    {
        await _vault.PutNamedAsync("key:web1", KeyPem(cert), default);
        return new CertificateMaterial(cert.ExportCertificatePem(), _ca.ExportCertificatePem(), "key:web1");
    }

    [Fact]
    public async Task Install_keeps_a_backup_and_writes_the_chain_to_the_file_the_connection_names()
    {
        await Connect(P("chain.pem"));
        var leaf = Issue("localhost", _ca);

        var backup = await _installer.BackupAsync(Binding, default);
        // Sha256 is upper-case hex of the DER bytes, so the backup must report the old certificate
        // in that form.
        Assert.Equal(Sha256(_old), backup.PreviousThumbprint);
        Assert.Equal(KeyPem(_old), File.ReadAllText(P("site.key.clmbak")));

        await _installer.InstallAsync(Binding, await Material(leaf), default);
        Assert.Equal(KeyPem(leaf), File.ReadAllText(P("site.key")));
        // The installed key file must be readable and writable only by its owner.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(P("site.key")));
        var certFile = File.ReadAllText(P("site.crt"));
        Assert.StartsWith(leaf.ExportCertificatePem(), certFile);
        // With a chainPath configured, the CA must not be appended to the certificate file; it
        // goes to chain.pem instead.
        Assert.DoesNotContain(_ca.ExportCertificatePem(), certFile);
        Assert.Equal(_ca.ExportCertificatePem(), File.ReadAllText(P("chain.pem")));
    }

    [Fact]
    public async Task Rollback_of_a_first_deployment_removes_the_files_despite_a_stale_backup()
    {
        // Mimics a first deployment: no live cert or key, only a leftover .clmbak from an earlier
        // run.
        File.Move(P("site.crt"), P("site.crt.clmbak"));
        File.Delete(P("site.key"));
        var backup = await _installer.BackupAsync(Binding, default);
        Assert.Null(backup.PreviousThumbprint);

        await _installer.InstallAsync(Binding, await Material(Issue("localhost", _ca)), default);
        await _installer.RollbackAsync(Binding, backup, default);

        Assert.False(File.Exists(P("site.crt")));
        Assert.False(File.Exists(P("site.key")));
        // One reload in total across install and rollback.
        Assert.Equal(1, Reloads);
        Assert.True(await _installer.IsRollbackStateRestoredAsync(Binding, backup, default));
    }

    [Fact]
    public async Task Connection_test_probes_tls_without_reloading()
    {
        var tester = (IConnectionTester)_installer;
        Assert.True((await tester.TestAsync(new ConnectionTestTarget("web1", "localhost", _endpoint.Port), default)).Success);
        var missing = await tester.TestAsync(new ConnectionTestTarget("nope", "localhost", _endpoint.Port), default);
        // "nope" has no connection entry; the message text is compared verbatim.
        Assert.Equal("No hay configuración local disponible para este destino.", missing.Message);
        Assert.Equal(0, Reloads);
    }
}
