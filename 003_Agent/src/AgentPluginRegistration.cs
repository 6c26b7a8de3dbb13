/*
 * Builds the agent's dependency-injection graph, registering one installer per target kind as a
 * singleton along with the client or operations helper it depends on. Most installers are
 * registered once by concrete type and then exposed as ITargetInstaller and IConnectionTester
 * through factories that resolve that same concrete singleton, so both roles share one object per
 * target. The Apache, Nginx and HAProxy installers are instead constructed directly with a
 * target-type string, and their testers are found by searching the ITargetInstaller list.
 * Consumers enumerate either interface to reach every registered target.
 */
using ControlPlane.Core.Contracts;
using Microsoft.Extensions.DependencyInjection;
using Agent.Installers.Generic;
using Agent.Installers.Iis;
using Agent.Installers.Kubernetes;

namespace Agent;

public static class AgentPluginRegistration
{
    /// <summary>
    /// Returns the same collection so calls can be chained; registration order is the order
    /// GetServices yields implementations, and a single GetRequiredService of ITargetInstaller or
    /// IConnectionTester yields the last one registered, the Oracle wallet installer.
    /// </summary>
    public static IServiceCollection AddSelectedAgentPlugins(this IServiceCollection services)
    {
        // IIS
        services.AddSingleton<Agent.Installers.Iis.IIisSiteManager, Agent.Installers.Iis.IisSiteManager>();
        // Registering the concrete type first gives one shared instance that the next two
        // factories hand out, whereas AddSingleton<ITargetInstaller, IisTargetInstaller>() would
        // build a separate object for each interface.
        services.AddSingleton<Agent.Installers.Iis.IisTargetInstaller>();
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<Agent.Installers.Iis.IisTargetInstaller>());
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<Agent.Installers.Iis.IisTargetInstaller>());

        // F5 BIG-IP
        services.AddSingleton<Agent.Installers.F5.IF5IControlClient, Agent.Installers.F5.F5IControlClient>();
        services.AddSingleton<Agent.Installers.F5.F5TargetInstaller>();
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<Agent.Installers.F5.F5TargetInstaller>());
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<Agent.Installers.F5.F5TargetInstaller>());

        // File-based reload targets
        services.AddSingleton<Agent.Installers.FileReload.IFileReloadOps, Agent.Installers.FileReload.FileReloadOps>();
        // These three installers differ only by the target-type string passed in and share the one
        // IFileReloadOps singleton and the ISecretStore; none is registered under its concrete
        // type, so a given one can only be reached through the ITargetInstaller list.
        services.AddSingleton<ITargetInstaller>(sp =>
            new Agent.Installers.FileReload.FileReloadTargetInstaller(
                "Apache", sp.GetRequiredService<Agent.Installers.FileReload.IFileReloadOps>(),
                sp.GetRequiredService<ISecretStore>()));
        services.AddSingleton<ITargetInstaller>(sp =>
            new Agent.Installers.FileReload.FileReloadTargetInstaller(
                "Nginx", sp.GetRequiredService<Agent.Installers.FileReload.IFileReloadOps>(),
                sp.GetRequiredService<ISecretStore>()));
        services.AddSingleton<ITargetInstaller>(sp =>
            new Agent.Installers.FileReload.FileReloadTargetInstaller(
                "HAProxy", sp.GetRequiredService<Agent.Installers.FileReload.IFileReloadOps>(),
                sp.GetRequiredService<ISecretStore>()));

        // Connection testers for all FileReload targets (Apache, Nginx, HAProxy)
        services.AddSingleton<IConnectionTester>(sp =>
            (IConnectionTester)sp.GetServices<ITargetInstaller>()
                .Single(i => i.TargetType == "Apache"));
        // Each tester factory enumerates every ITargetInstaller, which constructs all installer
        // singletons on first use, and picks the one whose TargetType matches; Single throws if no
        // installer or more than one reports that name, and the cast throws if the match does not
        // implement IConnectionTester. This relies on each FileReloadTargetInstaller reporting the
        // name given to its constructor as its TargetType.
        services.AddSingleton<IConnectionTester>(sp =>
            (IConnectionTester)sp.GetServices<ITargetInstaller>()
                .Single(i => i.TargetType == "Nginx"));
        services.AddSingleton<IConnectionTester>(sp =>
            (IConnectionTester)sp.GetServices<ITargetInstaller>()
                .Single(i => i.TargetType == "HAProxy"));

        // Generic script target
        services.AddSingleton<IGenericScriptOps, GenericScriptOps>();
        // Resolved with the IGenericScriptOps registered just above; the two factories below
        // return this same instance.
        services.AddSingleton<GenericScriptTargetInstaller>();
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<GenericScriptTargetInstaller>());
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<GenericScriptTargetInstaller>());

        // NetScaler ADC
        services.AddSingleton<Agent.Installers.NetScaler.INetScalerNitroClient, Agent.Installers.NetScaler.NetScalerNitroClient>();
        services.AddSingleton<Agent.Installers.NetScaler.NetScalerTargetInstaller>();
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<Agent.Installers.NetScaler.NetScalerTargetInstaller>());
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<Agent.Installers.NetScaler.NetScalerTargetInstaller>());

        // Cisco ASA
        services.AddSingleton<Agent.Installers.Cisco.ICiscoSshClient, Agent.Installers.Cisco.CiscoSshClient>();
        services.AddSingleton<Agent.Installers.Cisco.CiscoAsaTargetInstaller>();
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<Agent.Installers.Cisco.CiscoAsaTargetInstaller>());

        // Cisco IOS
        services.AddSingleton<Agent.Installers.Cisco.ICiscoIosNetconfClient, Agent.Installers.Cisco.CiscoIosNetconfClient>();
        services.AddSingleton<Agent.Installers.Cisco.CiscoIosTargetInstaller>();
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<Agent.Installers.Cisco.CiscoIosTargetInstaller>());

        // Connection testers for Cisco ASA and Cisco IOS
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<Agent.Installers.Cisco.CiscoAsaTargetInstaller>());
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<Agent.Installers.Cisco.CiscoIosTargetInstaller>());

        // Apache Tomcat
        services.AddSingleton<Agent.Installers.Tomcat.ITomcatKeystoreOps, Agent.Installers.Tomcat.TomcatKeystoreOps>();
        services.AddSingleton<Agent.Installers.Tomcat.TomcatTargetInstaller>();
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<Agent.Installers.Tomcat.TomcatTargetInstaller>());
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<Agent.Installers.Tomcat.TomcatTargetInstaller>());

        // SQL Server TDS cert
        services.AddSingleton<Agent.Installers.SqlServer.ISqlServerCertOps, Agent.Installers.SqlServer.SqlServerCertOps>();
        services.AddSingleton<Agent.Installers.SqlServer.SqlServerTargetInstaller>();
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<Agent.Installers.SqlServer.SqlServerTargetInstaller>());
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<Agent.Installers.SqlServer.SqlServerTargetInstaller>());

        // Microsoft Exchange
        services.AddSingleton<Agent.Installers.Exchange.IExchangePowerShellOps, Agent.Installers.Exchange.ExchangePowerShellOps>();
        services.AddSingleton<Agent.Installers.Exchange.ExchangeTargetInstaller>();
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<Agent.Installers.Exchange.ExchangeTargetInstaller>());
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<Agent.Installers.Exchange.ExchangeTargetInstaller>());

        // AWS Certificate Manager (ACM)
        services.AddSingleton<Agent.Installers.AwsAcm.IAcmClient, Agent.Installers.AwsAcm.AcmClient>();
        services.AddSingleton<Agent.Installers.AwsAcm.AwsAcmTargetInstaller>();
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<Agent.Installers.AwsAcm.AwsAcmTargetInstaller>());
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<Agent.Installers.AwsAcm.AwsAcmTargetInstaller>());

        // DigitalOcean Certificate Management
        services.AddSingleton<Agent.Installers.DigitalOcean.IDigitalOceanClient, Agent.Installers.DigitalOcean.DigitalOceanClient>();
        services.AddSingleton<Agent.Installers.DigitalOcean.DigitalOceanTargetInstaller>();
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<Agent.Installers.DigitalOcean.DigitalOceanTargetInstaller>());
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<Agent.Installers.DigitalOcean.DigitalOceanTargetInstaller>());

        // Kubernetes TLS Secret
        services.AddSingleton<Agent.Installers.Kubernetes.IKubernetesClient>(_ =>
            new Agent.Installers.Kubernetes.KubernetesClient());
        // The IKubernetesClient above is built by a factory calling the parameterless
        // KubernetesClient constructor rather than by container activation, so the container
        // injects nothing into it; this installer then receives it like the other concrete
        // installers receive their clients.
        services.AddSingleton<Agent.Installers.Kubernetes.KubernetesTargetInstaller>();
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<Agent.Installers.Kubernetes.KubernetesTargetInstaller>());
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<Agent.Installers.Kubernetes.KubernetesTargetInstaller>());

        // Palo Alto PAN-OS
        services.AddSingleton<Agent.Installers.PaloAlto.IPanOsClient, Agent.Installers.PaloAlto.PanOsClient>();
        services.AddSingleton<Agent.Installers.PaloAlto.PaloAltoTargetInstaller>();
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<Agent.Installers.PaloAlto.PaloAltoTargetInstaller>());
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<Agent.Installers.PaloAlto.PaloAltoTargetInstaller>());

        // Oracle Wallet (PKCS#12)
        services.AddSingleton<Agent.Installers.Oracle.IOracleWalletOps, Agent.Installers.Oracle.OracleWalletOps>();
        services.AddSingleton<Agent.Installers.Oracle.OracleWalletTargetInstaller>();
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<Agent.Installers.Oracle.OracleWalletTargetInstaller>());
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<Agent.Installers.Oracle.OracleWalletTargetInstaller>());

        // Seventeen installers and seventeen testers are registered, in the same order in both
        // lists: IIS, F5, Apache, Nginx, HAProxy, Generic, NetScaler, Cisco ASA, Cisco IOS,
        // Tomcat, SQL Server, Exchange, ACM, DigitalOcean, Kubernetes, Palo Alto and Oracle.
        return services;
    }
}
