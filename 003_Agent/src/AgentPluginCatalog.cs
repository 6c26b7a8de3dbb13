/*
 * Holds a fixed profile name and a list of 17 target-type names, and formats both as a two-line
 * text summary.
 */
namespace Agent;

public static class AgentPluginCatalog
{
    public static string Profile => "full";

    public static IReadOnlyList<string> TargetTypes { get; } =
    [
        "IIS",
        "Apache", "Nginx", "HAProxy",
        "F5-BIGIP",
        "NetScaler",
        "Cisco-ASA",
        "Cisco-IOS",
        "Tomcat",
        "Generic",
        "SqlServer",
        "Exchange",
        "AWS-ACM",
        "DigitalOcean",
        "Kubernetes",
        "PaloAlto",
        "Oracle",
    ];

    /// <summary>
    /// With the values shown this yields "profile=full", a platform newline, then
    /// "targetTypes=IIS,Apache,Nginx,…" joined by commas with no spaces.
    /// </summary>
    public static string Describe()
        => $"profile={Profile}{Environment.NewLine}targetTypes={string.Join(',', TargetTypes)}";
}
