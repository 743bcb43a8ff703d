/*
 * Picks the agent's data folder: the Agent:DataDir setting when it is non-empty, otherwise a fixed
 * subfolder of the user's local application data.
 */
namespace PrintAgent;

/// <summary>Where the agent keeps its own data.</summary>
public static class AgentPaths
{
    public static string Data(Microsoft.Extensions.Configuration.IConfiguration config)
        => string.IsNullOrEmpty(config["Agent:DataDir"])
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelveRiaPrintAgent")
            : config["Agent:DataDir"]!;
}
