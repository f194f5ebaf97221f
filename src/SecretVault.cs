/*
 * Stores named strings encrypted with Windows DPAPI under the current user's scope, one file per
 * name in a per-user local application data folder. Each name is hashed into a file name, so Set,
 * Get and Delete for the same name reach the same file. Set overwrites any earlier value, and Get
 * returns null when no file exists.
 */
using System.Security.Cryptography;
using System.Text;

namespace SaasAiConnector;

public static class SecretVault
{
    // Domain-separation string baked into the exe (it isn't a secret - the
    // secrecy comes from DPAPI's CurrentUser scope).
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ralremex/v1");

    private static string VaultDir
    {
        get
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Ralremex", "vault");
            // CreateDirectory does nothing when the folder already exists, so every path lookup
            // makes sure the folder is there.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static string PathFor(string name)
    {
        // Hashing turns any name into a flat hex file name, including names with slashes such as
        // "selftest/session", and the same name always maps to the same file.
        var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)));
        return Path.Combine(VaultDir, digest + ".bin");
    }

    public static void Set(string name, string plaintext)
    {
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), Entropy,
                                           DataProtectionScope.CurrentUser);
        File.WriteAllBytes(PathFor(name), cipher);
    }

    /// <summary>Null if the entry is missing.</summary>
    public static string? Get(string name)
    {
        var path = PathFor(name);
        if (!File.Exists(path)) return null;
        // Unprotect must use the same entropy and CurrentUser scope as Set, and data written by
        // another Windows user fails to decrypt and throws instead of returning null.
        var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy,
                                            DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plain);
    }

    public static bool Delete(string name)
    {
        var path = PathFor(name);
        if (!File.Exists(path)) return false;
        File.Delete(path);
        return true;
    }
}
