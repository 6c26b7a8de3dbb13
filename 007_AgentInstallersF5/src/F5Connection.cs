namespace Agent.Installers.F5;

/// <summary>Vault "f5-conn:&lt;site&gt;": login de iControl REST y partición de los objetos.</summary>
public sealed record F5Connection(string Host, string Username, string Password, string Partition);

/// <summary>Objetos cert y key (rutas completas, "/Common/x.crt") a los que apunta un perfil client-ssl.</summary>
public sealed record F5CertKey(string Cert, string Key);
