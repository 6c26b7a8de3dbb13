using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Agent.Installers.FileReload;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Xunit;
using static Security.Tests.InstallerTestSupport;

namespace Security.Tests.Installers;

/// <summary>
/// FileReloadTargetInstaller with the real FileReloadOps in a temp dir, driven in DeployCertificateHandler's
/// order. FileReloadOps validates the served chain with default policy, so the certificates are issued
/// by InstallerTestSupport.TrustedCa.
/// </summary>
public sealed class FileReloadTests : IAsyncLifetime
{
    private readonly string _dir = Directory.CreateTempSubdirectory("clm-filereload-").FullName;
    private readonly X509Certificate2 _ca = TrustedCa;
    private readonly X509Certificate2 _old;
    private readonly Vault _vault = new();
    private TlsEndpoint _endpoint = null!;
    private FileReloadTargetInstaller _installer = null!;

    public FileReloadTests() => _old = Issue("localhost", _ca);

    private string P(string name) => Path.Combine(_dir, name);
    private TargetBinding Binding => new("t1", "Nginx", "web1", "localhost", _endpoint.Port);
    private int Reloads => File.Exists(P("reloads")) ? File.ReadAllLines(P("reloads")).Length : 0;

    public async Task InitializeAsync()
    {
        File.WriteAllText(P("site.crt"), _old.ExportCertificatePem());
        File.WriteAllText(P("site.key"), KeyPem(_old));
        _endpoint = new TlsEndpoint(P("site.crt"), P("site.key"), P("reloads"));
        _installer = new FileReloadTargetInstaller("Nginx", new FileReloadOps(), _vault);
        await Connect(chainPath: null);
    }

    public Task DisposeAsync()
    {
        _endpoint.Dispose();
        Directory.Delete(_dir, true);
        return Task.CompletedTask;
    }

    private Task Connect(string? chainPath) => _vault.PutNamedAsync("nginx-conn:web1",
        System.Text.Json.JsonSerializer.Serialize(new
        {
            certPath = P("site.crt"), keyPath = P("site.key"), chainPath,
            reloadCommand = $"echo reload >> '{P("reloads")}'",
        }), default);

    private async Task<CertificateMaterial> Material(X509Certificate2 cert)
    {
        await _vault.PutNamedAsync("key:web1", KeyPem(cert), default);
        return new CertificateMaterial(cert.ExportCertificatePem(), _ca.ExportCertificatePem(), "key:web1");
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Deploy_backs_up_installs_reloads_and_verifies_over_tls(bool separateChain)
    {
        if (separateChain) await Connect(P("chain.pem"));
        var leaf = Issue("localhost", _ca);

        var backup = await _installer.BackupAsync(Binding, default);
        Assert.Equal(Sha256(_old), backup.PreviousThumbprint);
        Assert.Equal(KeyPem(_old), File.ReadAllText(P("site.key.clmbak")));

        await _installer.InstallAsync(Binding, await Material(leaf), default);
        Assert.Equal(KeyPem(leaf), File.ReadAllText(P("site.key")));
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(P("site.key")));
        var certFile = File.ReadAllText(P("site.crt"));
        Assert.StartsWith(leaf.ExportCertificatePem(), certFile);
        Assert.Equal(!separateChain, certFile.Contains(_ca.ExportCertificatePem()));
        Assert.Equal(separateChain, File.Exists(P("chain.pem")));

        await _installer.ReloadAsync(Binding, default);
        Assert.Equal(1, Reloads);

        var verify = await _installer.VerifyAsync(Binding, new ExpectedCertificate("CN=localhost", Sha256(leaf).ToLowerInvariant()), default);
        Assert.True(verify.Success, verify.Error);
        Assert.Equal(Sha256(leaf), verify.ServedThumbprint);
    }

    [Fact]
    public async Task Rollback_of_a_first_deployment_removes_the_files_despite_a_stale_backup()
    {
        File.Move(P("site.crt"), P("site.crt.clmbak"));
        File.Delete(P("site.key"));
        var backup = await _installer.BackupAsync(Binding, default);
        Assert.Null(backup.PreviousThumbprint);

        await _installer.InstallAsync(Binding, await Material(Issue("localhost", _ca)), default);
        await _installer.RollbackAsync(Binding, backup, default);

        Assert.False(File.Exists(P("site.crt")));
        Assert.False(File.Exists(P("site.key")));
        Assert.Equal(1, Reloads);
        Assert.True(await _installer.IsRollbackStateRestoredAsync(Binding, backup, default));
    }

    [Fact]
    public async Task Connection_test_probes_tls_without_reloading()
    {
        var tester = (IConnectionTester)_installer;
        Assert.True((await tester.TestAsync(new ConnectionTestTarget("web1", "localhost", _endpoint.Port), default)).Success);
        var missing = await tester.TestAsync(new ConnectionTestTarget("nope", "localhost", _endpoint.Port), default);
        Assert.Equal("No hay configuración local disponible para este destino.", missing.Message);
        Assert.Equal(0, Reloads);
    }

    /// <summary>A loopback TLS server that, like nginx, picks up the files again only after each reload.</summary>
    internal sealed class TlsEndpoint : IDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly CancellationTokenSource _stop = new();
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public TlsEndpoint(string certPath, string keyPath, string reloadLog)
        {
            _listener.Start();
            _ = ServeAsync(certPath, keyPath, reloadLog);
        }

        private async Task ServeAsync(string certPath, string keyPath, string reloadLog)
        {
            X509Certificate2? cert = null;
            var loadedAt = -1;
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    using var tcp = await _listener.AcceptTcpClientAsync(_stop.Token);
                    var reloads = File.Exists(reloadLog) ? File.ReadAllLines(reloadLog).Length : 0;
                    if (reloads != loadedAt) (cert, loadedAt) = (X509Certificate2.CreateFromPemFile(certPath, keyPath), reloads);
                    await using var ssl = new SslStream(tcp.GetStream());
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = cert }, _stop.Token);
                }
                catch (Exception) { } // a client that rejects the certificate, or the stop
            }
        }

        public void Dispose()
        {
            _stop.Cancel();
            _listener.Stop();
        }
    }
}
