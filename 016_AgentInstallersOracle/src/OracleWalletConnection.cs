namespace Agent.Installers.Oracle;

/// <summary>
/// Vault "oracle-conn:&lt;site&gt;": the wallet directory (ewallet.p12 inside) and the command that
/// makes the listener take it (it may also refresh cwallet.sso). WalletPassword is
/// optional; without it the wallet is written with an empty password.
/// </summary>
public sealed record OracleWalletConnection(string WalletPath, string ReloadCommand, string? WalletPassword = null);
