/*
 * Collects per-module tenant addresses through a small WinForms dialog, validates and normalises
 * them, and keeps them in one JSON dictionary in the same folder as the policy file. Configure
 * chooses the fields for a module and pre-fills them from saved values. It saves only after every
 * field passes TryNormalizeValue, then Apply copies the whole saved dictionary into a settings
 * file under the given snapshot folder. Get reads single values back and returns an empty string
 * for unset keys.
 */
using System.Text.Json;

namespace SaasAiConnector;

internal static class TenantSetup
{
    internal static bool Configure(IWin32Window? owner, string module, string snapshot)
    {
        // An unrecognised module gets no fields, so Configure skips the dialog, only reapplies the
        // saved settings and returns true.
        var fields = module switch
        {
            "screenconnect" => new[]
            {
                ("screenconnect.baseUrl", "ScreenConnect HTTPS address"),
                ("screenconnect.sessionGroupRoot", "Session group name"),
            },
            "salesforce" => new[]
            {
                ("salesforce.baseUrl", "Salesforce Lightning HTTPS address"),
                ("salesforce.instanceUrl", "Salesforce API HTTPS address"),
                ("salesforce.podACasesUrl", "Case list view HTTPS URL"),
            },
            "itglue" => new[]
            {
                ("itglue.baseUrl", "IT Glue tenant HTTPS address"),
                ("itglue.apiHost", "Regional API hostname (EU: api.eu.itglue.com)"),
            },
            "zabbix" => new[] { ("zabbix.baseUrl", "Zabbix HTTPS address") },
            "o365" => new[] { ("o365.customer", "Customer name in IT Glue") },
            _ => Array.Empty<(string, string)>(),
        };

        // The dictionary holds the keys of all modules, so saving writes every module's values
        // back, not just this one's.
        var values = Read();
        if (fields.Length > 0)
        {
            // The height grows 75 pixels per field, matching the y step below. For example, two
            // fields give 120 + 150 = 270.
            using var form = new Form
            {
                Text = $"Set up {module}", Width = 560, Height = 120 + fields.Length * 75,
                StartPosition = FormStartPosition.CenterParent
            };
            var boxes = new Dictionary<string, TextBox>();
            var y = 15;
            foreach (var (key, label) in fields)
            {
                form.Controls.Add(new Label { Text = label, Left = 20, Top = y, Width = 500 });
                var box = new TextBox
                {
                    Left = 20, Top = y + 25, Width = 500,
                    Text = values.GetValueOrDefault(key, key.EndsWith("sessionGroupRoot") ? "All Machines by Site" : "")
                };
                form.Controls.Add(box);
                boxes[key] = box;
                y += 75;
            }
            var save = new Button { Text = "Save and sign in", Left = 340, Top = y, Width = 180 };
            save.Click += (_, _) =>
            {
                // Validation stops at the first bad field and keeps the dialog open. Fields before
                // it are already updated in memory, but nothing reaches disk unless the dialog
                // ends with OK.
                foreach (var (key, box) in boxes)
                {
                    if (!TryNormalizeValue(key, box.Text, out var normalized, out var error))
                    {
                        MessageBox.Show(form, error);
                        return;
                    }
                    values[key] = normalized;
                }
                form.DialogResult = DialogResult.OK; form.Close();
            };
            form.Controls.Add(save);
            // Cancelling or closing the window returns false without writing the file or calling
            // Apply.
            if (form.ShowDialog(owner) != DialogResult.OK) return false;
            File.WriteAllText(PathName, JsonSerializer.Serialize(values));
        }
        Apply(snapshot);
        return true;
    }

    internal static bool TryNormalizeValue(string key, string input, out string value, out string error)
    {
        value = input.Trim();
        error = "";
        if (string.IsNullOrEmpty(value)) { error = "This field is required."; return false; }
        if (key.EndsWith("Url", StringComparison.Ordinal))
        {
            if (!value.Contains("://", StringComparison.Ordinal)) value = "https://" + value;
            if (!Uri.TryCreate(value, UriKind.Absolute, out var u) ||
                u.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(u.UserInfo) ||
                Uri.CheckHostName(u.Host) == UriHostNameType.Unknown)
            {
                error = "Enter a valid HTTPS address, for example https://company.example.com";
                return false;
            }
            value = u.AbsoluteUri;
        }
        else if (key.EndsWith("apiHost", StringComparison.Ordinal))
        {
            if (value.Contains("://", StringComparison.Ordinal))
            {
                if (!Uri.TryCreate(value, UriKind.Absolute, out var u) ||
                    u.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(u.UserInfo) ||
                    u.AbsolutePath != "/" || !string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment))
                {
                    error = "Enter the regional API hostname, for example api.eu.itglue.com";
                    return false;
                }
                value = u.Host;
            }
            if (Uri.CheckHostName(value) == UriHostNameType.Unknown)
            {
                error = "Enter the regional API hostname, for example api.eu.itglue.com";
                return false;
            }
        }
        return true;
    }

    /// <summary>Rewrites the per-user override the CLIs read.</summary>
    internal static void Apply(string snapshot)
    {
        // Rereads the saved file, so the output reflects what Configure just wrote. If nothing was
        // ever saved, an empty JSON object is written.
        var dir = Path.Combine(snapshot, "scc-cli");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "ralremex-settings.json"), JsonSerializer.Serialize(Read()));
    }

    internal static string Get(string key) => Read().GetValueOrDefault(key, "");

    private static string PathName => Path.Combine(Path.GetDirectoryName(PolicyBridge.DefaultPath)!, "tenant-settings.json");

    /// <summary>
    /// A missing file yields an empty dictionary, and each call reads the file again because
    /// nothing is cached.
    /// </summary>
    private static Dictionary<string, string> Read() =>
        File.Exists(PathName) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(PathName))! : new();
}
