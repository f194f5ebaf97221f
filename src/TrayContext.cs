/*
 * Runs the tray icon that shows login health for each licensed module and lets the user start a
 * module's login. The constructor keeps only the modules the licence allows and builds one menu
 * item per module, each starting at Unknown. It then starts a repeating timer and runs a first
 * probe at once. RunProbes probes all modules on a background task and passes the results to Apply
 * on the UI context, which updates the glyphs, tooltip and balloons by comparing each result with
 * the stored state.
 */
using System.Drawing;
using System.Linq;

namespace SaasAiConnector;

internal sealed class TrayContext : ApplicationContext
{
    private readonly Config _cfg;
    private readonly LicenseInfo _license;
    private readonly List<ModuleDef> _modules;
    private readonly NotifyIcon _ni;
    private readonly System.Windows.Forms.Timer _timer = new();
    /// <summary>
    /// Set while a probe batch runs, so timer ticks or "Check now" clicks during a batch are
    /// ignored instead of starting an overlapping one.
    /// </summary>
    private bool _probing;
    private static readonly Dictionary<ModuleStatus, string> Glyph = new()
    {
        [ModuleStatus.Up] = "✅",
        [ModuleStatus.Down] = "❌",
        [ModuleStatus.Unknown] = "❓",
    };
    private readonly Dictionary<string, ToolStripMenuItem> _items = new();
    private readonly Dictionary<string, ModuleStatus> _state = new();

    public TrayContext(LicenseInfo license)
    {
        _license = license;
        var configPath = Path.Combine(AppContext.BaseDirectory, "modules.json");
        _cfg = Config.Load(configPath);
        // Modules the licence does not allow get no menu item and are never probed.
        _modules = _cfg.Modules.Where(m => license.Allows(m.Key)).ToList();

        var menu = new ContextMenuStrip();
        foreach (var m in _modules)
        {
            _state[m.Key] = ModuleStatus.Unknown;
            var item = new ToolStripMenuItem(Glyph[ModuleStatus.Unknown] + "  " + m.Label) { Tag = m };
            item.Click += (_, _) => LaunchLogin((ModuleDef)item.Tag!);
            menu.Items.Add(item);
            _items[m.Key] = item;
        }
        menu.Items.Add(new ToolStripSeparator());
        var refresh = new ToolStripMenuItem("Check now");
        refresh.Click += (_, _) => RunProbes();
        menu.Items.Add(refresh);
        var exit = new ToolStripMenuItem("Exit");
        exit.Click += (_, _) => ExitApp();
        menu.Items.Add(exit);

        _ni = new NotifyIcon
        {
            Icon = LoadIcon(),
            Visible = true,
            Text = "Ralremex",
            ContextMenuStrip = menu
        };
        _ni.ShowBalloonTip(3000, "Ralremex", "Watching your tool logins.", ToolTipIcon.Info);

        // Converts minutes to milliseconds. For example, 5 minutes gives 300000.
        _timer.Interval = _cfg.ProbeIntervalMinutes * 60 * 1000;
        _timer.Tick += (_, _) => RunProbes();
        _timer.Start();
        RunProbes();
    }

    private Icon LoadIcon()
    {
        var p = Path.Combine(AppContext.BaseDirectory, "ralremex.ico");
        // Any failure reading the icon file falls back to the stock application icon.
        try { if (File.Exists(p)) return new Icon(p); } catch { }
        return SystemIcons.Application;
    }

    private void RunProbes()
    {
        // With an expired licence, this writes a null policy, warns the user, stops the timer and
        // disables the module items. "Check now" stays enabled, and each click repeats this
        // branch.
        if (_license.Expired)
        {
            try { PolicyBridge.Write(null, null); }
            catch (Exception ex) { _ni.ShowBalloonTip(6000, "Policy update failed", ex.Message, ToolTipIcon.Error); }
            _ni.ShowBalloonTip(6000, "Licence expired",
                               "Restart Ralremex to activate a new licence.", ToolTipIcon.Warning);
            _timer.Stop();
            foreach (var item in _items.Values) item.Enabled = false;
            return;
        }
        if (_probing) return;
        _probing = true;
        // Captured before Task.Run so the continuation runs on the UI thread, where the menu items
        // and the NotifyIcon can be touched.
        var ui = TaskScheduler.FromCurrentSynchronizationContext();
        Task.Run(() =>
        {
            var results = new Dictionary<string, ModuleStatus>();
            foreach (var m in _modules) results[m.Key] = Monitor.Probe(_cfg, m);
            return results;
        }).ContinueWith(t =>
        {
            // Cleared even when the task faults, so one failed batch does not block later ones. A
            // faulted batch leaves the displayed states unchanged.
            _probing = false;
            if (t.Status == TaskStatus.RanToCompletion) Apply(t.Result);
        }, ui);
    }

    private void Apply(Dictionary<string, ModuleStatus> results)
    {
        var anyDown = false;
        var anyUnknown = false;
        foreach (var m in _modules)
        {
            // A module missing from the results is shown as Unknown.
            var now = results.GetValueOrDefault(m.Key, ModuleStatus.Unknown);
            var before = _state[m.Key];
            // Balloons appear only on transitions. Going Down from any other state warns, Up
            // notifies only when coming back from Down, and repeated results or Unknown to Up stay
            // quiet.
            if (now == ModuleStatus.Down && before != ModuleStatus.Down)
                _ni.ShowBalloonTip(6000, "Logged out", $"{m.Label} session dropped - click the tray to log back in.", ToolTipIcon.Warning);
            if (now == ModuleStatus.Up && before == ModuleStatus.Down)
                _ni.ShowBalloonTip(4000, "Back online", $"{m.Label} is logged in again.", ToolTipIcon.Info);
            _state[m.Key] = now;
            _items[m.Key].Text = Glyph[now] + "  " + m.Label;
            anyDown |= now == ModuleStatus.Down;
            anyUnknown |= now == ModuleStatus.Unknown;
        }
        // Down outranks Unknown, so a single Down module shows the logged-out text even when other
        // modules are still unknown.
        _ni.Text = anyDown ? "Ralremex - a session is logged out"
                 : anyUnknown ? "Ralremex - checking..."
                 : "Ralremex - all sessions OK";
    }

    private void LaunchLogin(ModuleDef m)
    {
        if (_license.Expired) { RunProbes(); return; }
        var script = Path.Combine(_cfg.RepoRoot!, m.Tool);
        // Opens a command window that stays open because of /k, and runs node on the module's tool
        // script under RepoRoot with the module's login arguments joined by spaces.
        var args = $"/k node \"{script}\" " + string.Join(' ', m.Login);
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", args) { UseShellExecute = true });
        }
        catch (Exception ex) { _ni.ShowBalloonTip(4000, "Couldn't launch login", ex.Message, ToolTipIcon.Error); }
    }

    private void ExitApp()
    {
        // The timer stops first so no tick fires during shutdown, and the icon is hidden and
        // disposed so it leaves the tray before the message loop ends.
        _timer.Stop();
        _ni.Visible = false;
        _ni.Dispose();
        ExitThread();
    }
}
