using System.Text.Json;

namespace SaasAiConnector;

/// <summary>
/// The policy file that the gateway enforces and the module CLIs read: the licence and device, the
/// lease's expiry, the modules both leased and installed, and the governance policy.
/// </summary>
internal static class PolicyBridge
{
    /// <summary>The data folder, LocalApplicationData/Ralremex; created when missing.</summary>
    internal static string Folder
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralremex");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    internal static string DefaultPath => Path.Combine(Folder, "policy.json");

    /// <summary>Write(null, null) allows nothing.</summary>
    internal static void Write(DeviceLease? lease, IEnumerable<string>? installed) =>
        File.WriteAllText(DefaultPath, JsonSerializer.Serialize(new PolicyFile(
            lease?.LicenceId ?? "", lease?.DeviceId ?? "", lease?.Expires ?? 0,
            installed?.Where(module => lease?.Modules.ContainsKey(module) == true).ToArray() ?? [],
            lease?.Policy ?? GovernancePolicy.Default)));

    /// <summary>Null when no policy has been written.</summary>
    internal static PolicyFile? Read() =>
        File.Exists(DefaultPath) ? JsonSerializer.Deserialize<PolicyFile>(File.ReadAllText(DefaultPath)) : null;
}

internal sealed record PolicyFile(string Licence, string Device, long Expires, string[] Modules, GovernancePolicy Policy);
