namespace Agent.Installers.DigitalOcean;

/// <summary>Vault "digitalocean-conn:&lt;site&gt;": token de la API (Bearer). El SiteName es el nombre del load balancer.</summary>
public sealed record DigitalOceanConnection(string ApiToken);

/// <summary>A load balancer and the certificate its HTTPS forwarding rule uses (null when none).</summary>
public sealed record DigitalOceanLoadBalancer(string Id, string Name, string? HttpsCertificateId);
