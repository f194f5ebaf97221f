/*
 * Checks rules that need no window: the built-in self test, that a licence token signed with
 * another key is rejected, and how Monitor.Classify weighs exit code, logged-out text and timeout.
 * It also checks that a probe stops at its timeout, and that PolicyBridge keeps only modules that
 * are both leased and installed.
 */
using System.Diagnostics;
using System.Text.Json;

namespace SaasAiConnector.Tests;

public class RuleTests : Sandbox
{
    [Fact]
    public void SelfTestPasses() => Assert.Equal(0, SelfTest.Run());

    [Fact]
    public void TokenFromAnotherKeyIsRefused()
    {
        // A new keypair signs the token, so it verifies against no key but its own and Verify must
        // fail.
        var (otherKey, _) = License.GenerateKeypair();
        var token = License.Mint(otherKey, new LicenseInfo("Acme", "pro", ["all"], null, "x"));
        Assert.False(License.Verify(token, out _));
    }

    [Fact]
    public void LoginTextOutranksExitCodeButNotTimeout()
    {
        var pattern = Config.Load(Path.Combine(AppContext.BaseDirectory, "modules.json")).LoggedOutPattern;
        // Exit code 0 with text that matches the logged-out pattern still counts as Down; when the
        // timeout flag is set, the result is Unknown whatever the text says.
        Assert.Equal(ModuleStatus.Down, Monitor.Classify(0, "Session is missing", pattern, false));
        Assert.Equal(ModuleStatus.Unknown, Monitor.Classify(1, "INVALID_SESSION", pattern, true));
    }

    [Fact]
    public void ProbeStopsAtTimeout()
    {
        File.WriteAllText(Path.Combine(Home, "hang.js"), "setTimeout(() => {}, 60000);");
        var cfg = Config.Load(Path.Combine(AppContext.BaseDirectory, "modules.json"));
        cfg.RepoRoot = Home;
        // The script waits for 60 seconds and the probe gives it 1 second, so Unknown within 20
        // seconds shows that the process was stopped at the timeout.
        cfg.ProbeTimeoutSeconds = 1;
        var clock = Stopwatch.StartNew();
        Assert.Equal(ModuleStatus.Unknown, Monitor.Probe(cfg, new ModuleDef("hang", "Hang", "hang.js", [], [], [])));
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20));
    }

    [Fact]
    public void PolicyFileHoldsLeasedInstalledModulesOnly()
    {
        var lease = new DeviceLease("licence-1", "device-1", 4_000_000_000, new() { ["zabbix"] = 1, ["itglue"] = 1 }, null);
        // Leased zabbix and itglue, installed zabbix and salesforce: only zabbix is in both. The
        // null policy is written as GovernancePolicy.Default.
        PolicyBridge.Write(lease, ["zabbix", "salesforce"]);
        var written = PolicyBridge.Read()!;
        Assert.Equal(["zabbix"], written.Modules);
        Assert.Equal(JsonSerializer.Serialize(GovernancePolicy.Default), JsonSerializer.Serialize(written.Policy));
        // With no lease, the file keeps no modules and an expiry of 0.
        PolicyBridge.Write(null, null);
        Assert.Empty(PolicyBridge.Read()!.Modules);
        Assert.Equal(0, PolicyBridge.Read()!.Expires);
    }
}
