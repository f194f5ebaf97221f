using System.Text.Json;

namespace SaasAiConnector;

/// <summary>
/// The settings in modules.json beside the exe: the modules, where their CLIs and runtime are,
/// how their sessions are probed, and the licence service's address.
/// </summary>
internal sealed class Config
{
    public List<ModuleDef> Modules { get; set; } = [];
    /// <summary>The scc-cli folder; a relative path is taken from the working folder.</summary>
    public string? RepoRoot { get; set; }
    /// <summary>Null runs node from PATH.</summary>
    public string? NodePath { get; set; }
    public string? BrowserPath { get; set; }
    public int ProbeIntervalMinutes { get; set; }
    public int ProbeTimeoutSeconds { get; set; }
    public string LoggedOutPattern { get; set; } = "";
    public string LicenceService { get; set; } = "";

    internal static Config Load(string path) => JsonSerializer.Deserialize<Config>(File.ReadAllText(path))!;
}

/// <summary>
/// One module: its CLI under scc-cli, and the arguments for its login, its session probe and its
/// MCP mode.
/// </summary>
internal sealed record ModuleDef(string Key, string Label, string Tool, string[] Login, string[] Probe, string[] Gateway);
