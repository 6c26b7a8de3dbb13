using System.Text.Json;
using Agent.Installers.Tomcat;
using ControlPlane.Core.Contracts;

namespace Agent.Installers.Oracle;

/// <summary>
/// Writes certificate, chain and key as the PKCS#12 wallet "ewallet.p12" in the WalletPath of vault
/// "oracle-conn:&lt;site&gt;" (<see cref="OracleWalletConnection"/>), keeping the previous wallet
/// beside it for rollback, and runs ReloadCommand so the listener serves it.
/// </summary>
public sealed class OracleWalletTargetInstaller(IOracleWalletOps ops, ISecretStore vault) : Pkcs12FileTargetInstaller(ops, vault)
{
    public override string TargetType => "Oracle";

    protected override async Task<Pkcs12File> ConnAsync(string siteName, CancellationToken ct)
    {
        var conn = JsonSerializer.Deserialize<OracleWalletConnection>(await Vault.ResolveAsync("oracle-conn:" + siteName, ct), JsonOpts)
                   ?? throw new InvalidOperationException("Conexión Oracle inválida en el vault.");
        return new(Path.Combine(conn.WalletPath, "ewallet.p12"), conn.WalletPassword ?? "", conn.ReloadCommand);
    }
}
