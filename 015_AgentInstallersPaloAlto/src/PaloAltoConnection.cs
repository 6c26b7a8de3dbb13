namespace Agent.Installers.PaloAlto;

/// <summary>Vault "paloalto-conn:&lt;site&gt;": clave de la XML API.</summary>
public sealed record PaloAltoConnection(string Host, string ApiKey);
