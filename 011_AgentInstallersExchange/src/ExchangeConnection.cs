namespace Agent.Installers.Exchange;

/// <summary>Vault "exchange-conn:&lt;site&gt;": the services to enable the certificate for, e.g. ["IIS","SMTP"].</summary>
public sealed record ExchangeConnection(string[] Services);
