/*
 * Runs the Generic script, Tomcat keystore and Oracle wallet installers through their real ops
 * against an openssl s_server on a loopback port. Every reload command ends by running restart.sh,
 * which records the server's pid in srv.pid so the next restart and Dispose can stop it.
 * DeployThenFailAsync drives each installer through a deploy that verifies and a second that fails
 * verification and is rolled back; each test then reads the first certificate's thumbprint back
 * from the artifact on disk.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Agent.Installers.Generic;
using Agent.Installers.Oracle;
using Agent.Installers.Tomcat;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using Xunit;
using static Security.Tests.InstallerTestSupport;

namespace Security.Tests.Installers;

/// <summary>
/// Generic, Tomcat and Oracle deploys through their real ops against a local openssl s_server that
/// the reload step restarts: a first deploy that verifies, then one that fails verify and is rolled back.
/// </summary>
public sealed class ScriptAndKeystoreInstallerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("clm-fam3-").FullName;
    /// <summary>
    /// FreePort releases the port before returning it, so openssl can bind it later; one port
    /// serves the whole test.
    /// </summary>
    private readonly int _port = FreePort();
    private readonly Vault _vault = new();

    /// <summary>
    /// The $$ raw string interpolates only {{...}}, so the shell's single braces and $ stay
    /// literal.
    /// </summary>
    public ScriptAndKeystoreInstallerTests()
    {
        // restart.sh PEM: stops the server it started before (waiting until the port stops answering),
        // serves PEM (cert + key) and waits until it answers.
        File.WriteAllText(Path.Combine(_dir, "restart.sh"), $$"""
            d=$(dirname "$0")
            up() { openssl s_client -connect localhost:{{_port}} </dev/null >/dev/null 2>&1; }
            if [ -f "$d/srv.pid" ]; then kill "$(cat "$d/srv.pid")"; for i in $(seq 100); do up || break; sleep 0.05; done; fi
            openssl s_server -quiet -accept localhost:{{_port}} -cert "$1" -key "$1" >/dev/null 2>&1 </dev/null &
            echo $! > "$d/srv.pid"
            for i in $(seq 100); do up && exit 0; sleep 0.05; done
            exit 1
            """);
    }

    public void Dispose()
    {
        var pidFile = Path.Combine(_dir, "srv.pid");
        // Stops the last server started; ArgumentException covers a process that has already
        // exited.
        if (File.Exists(pidFile)) try { System.Diagnostics.Process.GetProcessById(int.Parse(File.ReadAllText(pidFile).Trim())).Kill(); } catch (ArgumentException) { }
        Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public async Task Generic_script_deploys_and_rolls_back_through_its_exit_codes()
    {
        // Dispatches on CLM_ACTION: install saves the current live.pem as live.pem.bak before
        // overwriting it, which rollback copies back. set -e makes any failing step fail the
        // script, and unknown actions exit 3.
        File.WriteAllText(Path.Combine(_dir, "deploy.sh"), """
            set -e
            d=$1
            case "$CLM_ACTION" in
              install) if [ -f "$d/live.pem" ]; then cp "$d/live.pem" "$d/live.pem.bak"; fi; cat "$CLM_CERT_FILE" "$CLM_KEY_FILE" > "$d/live.pem" ;;
              reload) sh "$d/restart.sh" "$d/live.pem" ;;
              rollback) cp "$d/live.pem.bak" "$d/live.pem"; sh "$d/restart.sh" "$d/live.pem" ;;
              *) exit 3 ;;
            esac
            """);
        // The directory is passed as the script's $1, so deploy.sh finds restart.sh and live.pem
        // there.
        _vault["generic-conn:web"] = $$"""{"command":"/bin/sh","args":["{{_dir}}/deploy.sh","{{_dir}}"]}""";
        var inst = new GenericScriptTargetInstaller(new GenericScriptOps(), _vault);
        var old = await DeployThenFailAsync(inst);
        // Thumb hashes the first certificate in live.pem, which after rollback must be the first
        // deploy's.
        Assert.Equal(old, Thumb(Path.Combine(_dir, "live.pem")));
        // /bin/false exits non-zero, and a failed reload is expected to surface as
        // InvalidOperationException.
        _vault["generic-conn:web"] = """{"command":"/bin/false","args":[]}""";
        await Assert.ThrowsAsync<InvalidOperationException>(() => inst.ReloadAsync(Binding("Generic"), default));
    }

    [Fact]
    public async Task Tomcat_keystore_is_replaced_and_put_back_on_failed_verify()
    {
        var ks = Path.Combine(_dir, "keystore.p12");
        // The keystore does not exist yet, so the first backup has no previous thumbprint. The
        // reload command extracts cert and key from the PKCS#12 with password "changeit" into
        // live.pem, then restarts the server.
        _vault["tomcat-conn:web"] = $$"""{"KeystorePath":"{{ks}}","KeystorePassword":"changeit","ReloadCommand":"openssl pkcs12 -in {{ks}} -passin pass:changeit -nodes -clcerts -out {{_dir}}/live.pem && sh {{_dir}}/restart.sh {{_dir}}/live.pem"}""";
        var inst = new TomcatTargetInstaller(new TomcatKeystoreOps(), _vault);
        var old = await DeployThenFailAsync(inst);
        Assert.Equal(old, new TomcatKeystoreOps().ReadThumbprint(ks, "changeit"));
        // The backup reference is built here as "tomcat:web" rather than taken from a backup.
        Assert.True(await inst.IsRollbackStateRestoredAsync(Binding("Tomcat"), new InstallBackup("tomcat:web", old), default));
    }

    [Fact]
    public async Task Oracle_wallet_is_replaced_and_put_back_on_failed_verify()
    {
        var wallet = Path.Combine(_dir, "ewallet.p12");
        // walletPath is the directory; the installer is expected to use ewallet.p12 inside it,
        // opened with an empty password ("pass:").
        _vault["oracle-conn:web"] = $$"""{"walletPath":"{{_dir}}","reloadCommand":"openssl pkcs12 -in {{wallet}} -passin pass: -nodes -clcerts -out {{_dir}}/live.pem && sh {{_dir}}/restart.sh {{_dir}}/live.pem"}""";
        var inst = new OracleWalletTargetInstaller(new OracleWalletOps(), _vault);
        var old = await DeployThenFailAsync(inst);
        Assert.Equal(old, new OracleWalletOps().ReadThumbprint(wallet, ""));
        Assert.True(await inst.IsRollbackStateRestoredAsync(Binding("Oracle"), new InstallBackup("oracle:web", old), default));
    }

    /// <summary>
    /// Backup, install, reload, verify as the deploy handler runs them: the first deploy verifies;
    /// the second is checked against another certificate, fails, and its rollback serves the first
    /// again. Returns the first certificate's thumbprint.
    /// </summary>
    private async Task<string> DeployThenFailAsync(ITargetInstaller inst)
    {
        // Target name "web" matches the "-conn:web" vault entries; the binding type is the
        // installer's own TargetType.
        var b = Binding(inst.TargetType);
        // Issue with no issuer makes self-signed certificates with CN=first and CN=second.
        using var firstCert = Issue("first");
        using var secondCert = Issue("second");
        var (firstPem, first) = (firstCert.ExportCertificatePem(), Sha256(firstCert));
        _vault["key:first"] = KeyPem(firstCert);
        _vault["key:second"] = KeyPem(secondCert);

        var backup = await inst.BackupAsync(b, default);
        Assert.Null(backup.PreviousThumbprint);
        // The first install has no chain; the second passes first's PEM as chain, so that slot is
        // filled too.
        await inst.InstallAsync(b, new CertificateMaterial(firstPem, null, "key:first"), default);
        await inst.ReloadAsync(b, default);
        Assert.True((await inst.VerifyAsync(b, new ExpectedCertificate("CN=first", first), default)).Success);

        backup = await inst.BackupAsync(b, default);
        Assert.Equal(first, backup.PreviousThumbprint);
        await inst.InstallAsync(b, new CertificateMaterial(secondCert.ExportCertificatePem(), firstPem, "key:second"), default);
        await inst.ReloadAsync(b, default);
        // Expected is a third certificate, so verify fails even though the second certificate is
        // correctly served.
        var verify = await inst.VerifyAsync(b, new ExpectedCertificate("CN=other", Sha256(Issue("other"))), default);
        Assert.False(verify.Success);
        // The served thumbprint differs from first, so the second install did reach the server.
        Assert.NotEqual(first, verify.ServedThumbprint);

        await inst.RollbackAsync(b, backup, default);
        // Empty subject: only the thumbprint is asserted here.
        Assert.True((await inst.VerifyAsync(b, new ExpectedCertificate("", first), default)).Success);
        return first;
    }

    private TargetBinding Binding(string type) => new("t1", type, "web", "localhost", _port);

    /// <summary>
    /// Same upper-case hex SHA-256 form as Sha256, so values compare directly.
    /// </summary>
    private static string Thumb(string pemFile)
        => Convert.ToHexString(SHA256.HashData(X509Certificate2.CreateFromPemFile(pemFile).RawData));
}
