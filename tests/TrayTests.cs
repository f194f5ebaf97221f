/*
 * Tests the tray icon's menu, where the first item shows the Zabbix login state. Clicking that
 * item starts a console login, which writes a session file that a later check reports as logged
 * in. An expired licence disables the item and clears the module list in the policy file.
 */
namespace SaasAiConnector.Tests;

public class TrayTests : Sandbox
{
    [Fact]
    public void MonitorShowsLoginAfterConsoleLogin() => OnUiThread(() =>
    {
        var tray = new TrayContext(new LicenseInfo("Acme", "pro", ["zabbix"], null, "id"));
        var items = Field<NotifyIcon>(tray, "_ni").ContextMenuStrip.Items;
        // The first menu item shows a cross while Zabbix has no session; the tray's own check sets
        // it.
        Pump(() => items[0].Text == "❌  Zabbix");
        items[0].PerformClick();
        Pump(() => File.Exists(Path.Combine(Home, ".scc-cli", "zabbix-session.json")));
        items.Cast<ToolStripItem>().Single(item => item.Text == "Check now").PerformClick();
        Pump(() => items[0].Text == "✅  Zabbix");
        items.Cast<ToolStripItem>().Single(item => item.Text == "Exit").PerformClick();
    });

    [Fact]
    public void ExpiredLicenceClearsPolicyAndDisablesItems() => OnUiThread(() =>
    {
        // A lease for zabbix is written first, so that the later empty Read shows the tray cleared
        // it.
        var lease = new DeviceLease("licence-1", "device-1", 4_000_000_000, new() { ["zabbix"] = 1 }, null);
        PolicyBridge.Write(lease, ["zabbix"]);
        // An expiry of 1 is long past, so the tray starts with its module item disabled.
        var tray = new TrayContext(new LicenseInfo("Acme", "pro", ["zabbix"], 1, "id"));
        Assert.False(Field<NotifyIcon>(tray, "_ni").ContextMenuStrip.Items[0].Enabled);
        Assert.Empty(PolicyBridge.Read()!.Modules);
        Field<NotifyIcon>(tray, "_ni").ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == "Exit").PerformClick();
    });
}
