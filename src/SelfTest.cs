/*
 * Runs offline checks of the secret vault, the probe-output classifier, licence minting and
 * verification, and the gateway proxy. Each failed check prints a FAIL line and adds one to a
 * shared failure count, and the gateway proxy check adds its own count. The method prints a
 * summary and returns 0 when nothing failed and 1 otherwise, so the result can serve as a process
 * exit code.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace SaasAiConnector;

internal static class SelfTest
{
    /// <summary>Verifies the vault, probe classification and license system
    /// without touching any real tenant.</summary>
    public static int Run()
    {
        // Attaching to the parent process's console lets the Console output show up when the test
        // is started from a command prompt.
        AttachConsole(ATTACH_PARENT_PROCESS);
        var failures = 0;

        // --- vault round-trip, and prove bytes on disk aren't the secret ---
        SecretVault.Set("selftest/session", "super-secret-cookie=abc123");
        if (SecretVault.Get("selftest/session") != "super-secret-cookie=abc123")
        { Console.WriteLine("FAIL: vault round-trip"); failures++; }
        // Reads every .bin file in the vault folder, not just this entry's, and fails if any of
        // them holds the secret as UTF-8 text, which proves that ciphertext is what gets written.
        var raw = Directory.GetFiles(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralremex", "vault"), "*.bin")
            .Select(File.ReadAllBytes).ToList();
        if (raw.Any(b => Encoding.UTF8.GetString(b).Contains("super-secret-cookie")))
        { Console.WriteLine("FAIL: plaintext found on disk"); failures++; }
        if (SecretVault.Get("does-not-exist") != null)
        { Console.WriteLine("FAIL: missing key not null"); failures++; }
        // The delete check passes only if Get returns null after Delete.
        SecretVault.Delete("selftest/session");
        if (SecretVault.Get("selftest/session") != null) { Console.WriteLine("FAIL: delete"); failures++; }

        // --- probe classification ---
        var pattern = @"Not logged in|Session (expired|is missing)|session.*(stale|expired)|Re-?run .*login|INVALID_SESSION";
        var cases = new (int code, string output, bool timedOut, ModuleStatus want)[]
        {
            (0, "[{\"id\":1}]", false, ModuleStatus.Up),
            (1, "Not logged in. Run 'node cli.js login' first.", false, ModuleStatus.Down),
            (1, "ScreenConnect session expired. Run: node cli.js login", false, ModuleStatus.Down),
            (0, "", true, ModuleStatus.Unknown),
            (2, "ECONNRESET network blip", false, ModuleStatus.Unknown),
        };
        foreach (var (code, output, timedOut, want) in cases)
        {
            var got = Monitor.Classify(code, output, pattern, timedOut);
            if (got != want) { Console.WriteLine($"FAIL: want {want} got {got} for '{output}'"); failures++; }
        }

        // --- licence system ---
        var (priv, pub) = License.GenerateKeypair();
        var good = License.Mint(priv, new LicenseInfo("Test", "pro", new[] { "screenconnect" }, null, "t1"));
        if (!License.Verify(good, pub, out var lic) || lic is null)
        { Console.WriteLine("FAIL: valid licence rejected"); failures++; }
        else
        {
            // The licence was minted with only "screenconnect", so that module must be allowed and
            // any other module, such as "itglue", denied.
            if (!lic.Allows("screenconnect")) { Console.WriteLine("FAIL: licensed module denied"); failures++; }
            if (lic.Allows("itglue"))         { Console.WriteLine("FAIL: unlicensed module allowed"); failures++; }
        }
        // Replaces the last two characters with different ones: "bb" if the key ends in "a",
        // otherwise "aa". The key always changes, so Verify must reject it.
        var tampered = good[..^2] + (good.EndsWith("a") ? "bb" : "aa");
        if (License.Verify(tampered, pub, out _)) { Console.WriteLine("FAIL: tampered licence accepted"); failures++; }
        var expired = License.Mint(priv, new LicenseInfo("Old", "pro", new[] { "all" },
            DateTimeOffset.UtcNow.AddDays(-1).ToUnixTimeSeconds(), "t2"));
        // The boolean result is ignored. The check needs only the out value to be filled and to
        // report Expired for an expiry one day in the past.
        License.Verify(expired, pub, out var old);
        if (old is null || !old.Expired)
        { Console.WriteLine("FAIL: expired licence not detected"); failures++; }
        // Uses the overload without an explicit public key, which must reject a string that is not
        // a minted key.
        if (License.Verify("not-a-key", out _)) { Console.WriteLine("FAIL: garbage licence accepted"); failures++; }

        // --- gateway proxy ---
        failures += GatewayProxyTests.Check();

        Console.WriteLine(failures == 0 ? "self-test OK" : $"{failures} failed");
        return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// With AttachConsole, -1 means attach to the parent process's console.
    /// </summary>
    private const int ATTACH_PARENT_PROCESS = -1;
    [DllImport("kernel32.dll")] private static extern bool AttachConsole(int pid);
}
