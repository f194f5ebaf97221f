namespace SaasAiConnector;

/// <summary>
/// The starts: the module manager (with --hidden, in the tray), the tray-only login monitor
/// (--tray), the MCP gateway on standard input and output (--gateway) and the self-test
/// (--selftest).
/// </summary>
internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        var start = args.FirstOrDefault();
        if (start == "--selftest") return SelfTest.Run();
        if (start == "--gateway") return Gateway.Serve(Console.In, Console.Out);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (start == "--tray")
        {
            if (!License.Verify(SecretVault.Get("license") ?? "", out var license))
            {
                MessageBox.Show("No valid licence is saved on this computer. Open Ralremex and activate your licence first.",
                                "Ralremex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
            Application.Run(new TrayContext(license));
            return 0;
        }
        Application.Run(new ModuleManagerForm(startHidden: start == "--hidden"));
        return 0;
    }
}
