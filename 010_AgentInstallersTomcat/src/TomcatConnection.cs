namespace Agent.Installers.Tomcat;

/// <summary>Vault "tomcat-conn:&lt;site&gt;": the PKCS#12 keystore the connector reads, and the command that makes Tomcat take it.</summary>
public sealed record TomcatConnection(string KeystorePath, string KeystorePassword, string ReloadCommand);
