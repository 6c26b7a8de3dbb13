using Agent.Installers.Tomcat;

namespace Agent.Installers.Oracle;

/// <summary>The wallet is a PKCS#12 file like a Tomcat keystore, so the same file, process and TLS operations serve it.</summary>
public interface IOracleWalletOps : ITomcatKeystoreOps;

public sealed class OracleWalletOps : TomcatKeystoreOps, IOracleWalletOps;
