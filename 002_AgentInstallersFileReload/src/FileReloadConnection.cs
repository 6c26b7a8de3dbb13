namespace Agent.Installers.FileReload;

/// <summary>Vault "&lt;targettype&gt;-conn:&lt;site&gt;"; ver FileReloadTargetInstaller.</summary>
public sealed record FileReloadConnection(string CertPath, string KeyPath, string? ChainPath, string ReloadCommand);
