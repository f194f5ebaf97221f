/*
 * Drives the module manager form on the shared UI thread, reaching its private controls and
 * methods by reflection. Clicks that open modal dialogs go through BeginInvoke, so Pump can answer
 * the dialogs while the click is still running. One test activates against a node licence service
 * and restarts the form. Another downloads modules that are checked against SHA-256 hashes and
 * then runs module sign-in. A third checks what Compose puts in a folder.
 */
using System.Diagnostics;

namespace SaasAiConnector.Tests;

public class ManagerTests : Sandbox
{
    /// <summary>
    /// startHidden lets a test reopen the form the way it would start in the background, then check
    /// that it stays invisible.
    /// </summary>
    private static ModuleManagerForm Open(bool startHidden = false)
    {
        var form = new ModuleManagerForm(startHidden);
        form.Show();
        return form;
    }

    /// <summary>
    /// Closing the form only hides it, so the Exit Ralremex tray item is the way to dispose it
    /// before a new form opens.
    /// </summary>
    private static void Exit(ModuleManagerForm form)
    {
        Field<ContextMenuStrip>(form, "trayMenu").Items.Cast<ToolStripItem>().Single(item => item.Text == "Exit Ralremex").PerformClick();
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void ActivationWaitsForOwnerAndIsRestored() => OnUiThread(() =>
    {
        // Reading one line of output waits until the service is up, before the form tries to reach
        // it on port 8750.
        using var service = Process.Start(new ProcessStartInfo("node", $"{Stubs}/licence-service.js 8750") { UseShellExecute = false, RedirectStandardOutput = true })!;
        service.StandardOutput.ReadLine();
        try
        {
            var form = Open();
            var status = Field<Label>(form, "status");
            Pump(() => status.Text.StartsWith("Activate to request"));
            string? caption = null;
            // Calling PerformClick directly would block this thread inside the modal dialog;
            // BeginInvoke queues the click, and Pump can then record the dialog's caption and
            // close it.
            form.BeginInvoke(() => Field<Button>(form, "chatgpt").PerformClick());
            Pump(() => caption != null, dialog => { caption = dialog.Text; dialog.Close(); });
            Assert.Equal("ChatGPT connection requirements", caption);
            form.BeginInvoke(() => Field<Button>(form, "wireClaude").PerformClick());
            Pump(() => status.Text.StartsWith("Activate your licence first"));
            // An empty key is refused without contacting the service, and nothing goes into the
            // vault.
            Field<TextBox>(form, "key").Text = "";
            Field<Button>(form, "connect").PerformClick();
            Pump(() => status.Text == "Enter your company licence key.");
            Assert.Null(SecretVault.Get("license"));

            Field<TextBox>(form, "key").Text = "ACME-KEY";
            Field<Button>(form, "connect").PerformClick();
            Pump(() => status.Text.StartsWith("Waiting for your licence owner to approve this computer."));
            // The status shows a device id that matches one worked out again from the same key, so
            // the id depends only on the key.
            Assert.Contains(new OnlineLicensing("ACME-KEY").DeviceId, status.Text);
            Assert.Equal("ACME-KEY", SecretVault.Get("license"));
            Field<ContextMenuStrip>(form, "trayMenu").Items.Cast<ToolStripItem>().Single(item => item.Text == "Refresh permissions now").PerformClick();
            Pump(() => status.Text.StartsWith("This computer is not approved yet"));
            form.Close();
            // Close leaves the form alive and hidden, which is why Exit still finds the tray menu.
            Assert.False(form.Visible);
            Exit(form);

            // The new form reads the saved key from the vault and picks up the pending approval
            // again, without being shown.
            var restarted = Open(startHidden: true);
            Pump(() => Field<Label>(restarted, "status").Text.StartsWith("Waiting for your licence owner"));
            Assert.Equal("ACME-KEY", Field<TextBox>(restarted, "key").Text);
            Assert.False(restarted.Visible);
            Exit(restarted);
        }
        finally
        {
            // Killed in finally, so the service is stopped even when an assertion fails.
            service.Kill();
        }
    });

    [Fact]
    public void DownloadVerifiesThenSignInRunsModuleLogin() => OnUiThread(() =>
    {
        using var packages = new PackageServer(Stubs);
        // A null policy, with three modules leased; the itglue release is then swapped for one
        // whose hash does not match its package.
        var client = packages.Client(null, "screenconnect", "itglue", "o365");
        client.Releases["itglue"] = packages.Release("itglue", tampered: true);
        var form = Open();
        var status = Field<Label>(form, "status");
        // The lease and releases set up here replace the form's own client, and Render rebuilds
        // the module rows from it.
        typeof(ModuleManagerForm).GetField("client", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(form, client);
        Invoke(form, "Render");
        // A row is matched on the module name followed by a newline in its first control, so that
        // a name that starts another name cannot match that row.
        Button Row(string module, string text) => All(Field<FlowLayoutPanel>(form, "modules")).OfType<Button>()
            .Single(button => button.Parent!.Controls[0].Text.StartsWith(module + "\n") && button.Text == text);

        Row("itglue", "Download").PerformClick();
        Pump(() => status.Text == "The itglue download failed verification and was not installed.");
        Assert.Empty(ModuleStore.Installed);
        Row("screenconnect", "Download").PerformClick();
        Pump(() => status.Text.StartsWith("Download verified."));
        // Only screenconnect was clicked, yet the runtime is now installed as well.
        Assert.True(ModuleStore.HasRuntime);
        Assert.Equal(["screenconnect"], ModuleStore.Installed);
        Assert.NotNull(Row("screenconnect", "Update download"));

        // Login returns a Task; each modal dialog that opens gets the answer typed into its first
        // text box, and its Save and sign in button is clicked.
        Task SignIn(string module, string answer)
        {
            Task? login = null;
            form.BeginInvoke(() => login = (Task)Invoke(form, "Login", module)!);
            Pump(() => login?.IsCompleted == true, dialog =>
            {
                All(dialog).OfType<TextBox>().First().Text = answer;
                All(dialog).OfType<Button>().Single(button => button.Text == "Save and sign in").PerformClick();
            });
            return login!;
        }
        Assert.Null(SignIn("screenconnect", "acme.screenconnect.com").Exception);
        Assert.Equal("Logged in. You can connect your MCP client.", status.Text);
        // The host typed at sign-in ends up in the module's session file as an https URL.
        Assert.Contains("https://acme.screenconnect.com/", File.ReadAllText(Path.Combine(Home, ".scc-cli", "screenconnect-session.json")));

        // The Task holds its failure wrapped in an AggregateException, so the message is read from
        // InnerException.
        Assert.Contains("requires an installed, licensed IT Glue module", SignIn("o365", "Acme").Exception!.InnerException!.Message);
        client.Releases["itglue"] = packages.Release("itglue");
        // The install runs off this UI thread; waiting here for continuations posted back to this
        // same thread would block forever.
        Task.Run(() => ModuleStore.Install(client, "itglue")).Wait();
        Assert.Contains("O365 needs Microsoft ExchangeOnlineManagement", SignIn("o365", "Acme").Exception!.InnerException!.Message);
        Exit(form);
    });

    [Fact]
    public async Task ComposeHoldsRuntimeAndTheGivenModules()
    {
        using var packages = new PackageServer(Stubs);
        var client = packages.Client(null, "zabbix", "salesforce", "itglue");
        foreach (var key in new[] { "runtime", "zabbix", "salesforce", "itglue" }) await ModuleStore.Install(client, key);
        var root = ModuleStore.Compose(["zabbix", "salesforce"], "licence-1/" + client.DeviceId);
        Assert.True(File.Exists(Path.Combine(root, "runtime", "node.exe")));
        Assert.True(Directory.Exists(Path.Combine(root, "runtime", "browsers")));
        Assert.True(File.Exists(Path.Combine(root, "scc-cli", "zabbix", "cli.js")));
        Assert.True(File.Exists(Path.Combine(root, "scc-cli", "salesforce", "cli.js")));
        Assert.False(Directory.Exists(Path.Combine(root, "scc-cli", "itglue")));
    }
}
