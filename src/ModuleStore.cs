using System.IO.Compression;
using System.Security.Cryptography;

namespace SaasAiConnector;

/// <summary>
/// The downloaded packages ("runtime" and one per module) under the data folder, and the folders
/// composed from them that login, the probes and the gateway run from.
/// </summary>
internal static class ModuleStore
{
    private static string Packages => Path.Combine(PolicyBridge.Folder, "packages");

    internal static bool HasRuntime => Directory.Exists(Path.Combine(Packages, "runtime"));

    /// <summary>The installed module keys, "runtime" aside.</summary>
    internal static string[] Installed => Directory.Exists(Packages)
        ? Directory.GetDirectories(Packages).Select(Path.GetFileName).Where(key => key != "runtime").OrderBy(key => key).ToArray()
        : [];

    /// <summary>
    /// Downloads the release, refuses it unless its SHA-256 is the release's, and only then
    /// replaces an earlier download of the same key.
    /// </summary>
    internal static async Task Install(OnlineLicensing client, string key)
    {
        var package = await client.Download(key);
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(package)), client.Releases[key].Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException($"The {key} download failed verification and was not installed.");
        var staging = Path.Combine(PolicyBridge.Folder, "staging", key);
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        using (var zip = new ZipArchive(new MemoryStream(package))) zip.ExtractToDirectory(staging);
        var target = Path.Combine(Packages, key);
        if (Directory.Exists(target)) Directory.Delete(target, true);
        Directory.CreateDirectory(Packages);
        Directory.Move(staging, target);
    }

    /// <summary>
    /// Copies the runtime and the modules' packages into the owner's folder ("licence/device"),
    /// over what an earlier call left there, and returns its path.
    /// </summary>
    internal static string Compose(IEnumerable<string> keys, string owner)
    {
        var root = Path.Combine(PolicyBridge.Folder, "snapshots", owner);
        foreach (var key in keys.Prepend("runtime"))
        {
            var from = Path.Combine(Packages, key);
            foreach (var dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories).Prepend(from))
                Directory.CreateDirectory(dir.Replace(from, root));
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(file, file.Replace(from, root), true);
        }
        return root;
    }
}
