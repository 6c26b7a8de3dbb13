namespace Agent.Installers.NetScaler;

/// <summary>Vault "netscaler-conn:&lt;site&gt;": login de NITRO.</summary>
public sealed record NetScalerConnection(string Host, string Username, string Password);

/// <summary>Archivos de /nsconfig/ssl de un sslcertkey.</summary>
public sealed record NetScalerCertKeyFiles(string Cert, string Key);
