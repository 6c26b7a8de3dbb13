namespace Agent.Installers.Generic;

/// <summary>Vault "generic-conn:&lt;site&gt;": the program and its arguments, run without a shell.</summary>
public sealed record GenericScriptConnection(string Command, string[] Args);
