using System.Diagnostics;
using System.Text.RegularExpressions;

namespace SaasAiConnector;

/// <summary>
/// Checks a module's login by running its CLI's session probe.
/// </summary>
internal static class Monitor
{
    internal static ModuleStatus Probe(Config cfg, ModuleDef module)
    {
        var root = Path.GetFullPath(cfg.RepoRoot!);
        var psi = new ProcessStartInfo(cfg.NodePath ?? "node")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = root,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add(Path.Combine(root, module.Tool));
        foreach (var arg in module.Probe) psi.ArgumentList.Add(arg);
        if (cfg.BrowserPath != null) psi.EnvironmentVariables["PLAYWRIGHT_BROWSERS_PATH"] = cfg.BrowserPath;
        using var process = Process.Start(psi)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        if (!process.WaitForExit(cfg.ProbeTimeoutSeconds * 1000))
        {
            process.Kill();
            return Classify(-1, "", cfg.LoggedOutPattern, true);
        }
        return Classify(process.ExitCode, output.Result + errors.Result, cfg.LoggedOutPattern, false);
    }

    /// <summary>
    /// A timeout is Unknown whatever the exit code; login-required text is Down; otherwise a clean
    /// exit is Up and any other exit Unknown.
    /// </summary>
    internal static ModuleStatus Classify(int code, string output, string pattern, bool timedOut) =>
        timedOut ? ModuleStatus.Unknown
        : Regex.IsMatch(output, pattern) ? ModuleStatus.Down
        : code == 0 ? ModuleStatus.Up
        : ModuleStatus.Unknown;
}
