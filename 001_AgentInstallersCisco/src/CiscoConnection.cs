namespace Agent.Installers.Cisco;

/// <summary>Vault "cisco-conn:&lt;site&gt;". Sin EnablePassword, el enable usa Password.</summary>
public sealed record CiscoConnection(string Host, string Username, string Password, string? EnablePassword = null);

/// <summary>Vault "cisco-ios-conn:&lt;site&gt;": login del subsistema NETCONF.</summary>
public sealed record CiscoIosConnection(string Host, string Username, string Password);
