using System.IO.Compression;
using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SaasAiConnector.Tests;

/// <summary>
/// Each test gets its own HOME and XDG folders and runs from stubs/, where the Windows stand-ins
/// are, with stubs/ on PATH.
/// </summary>
public abstract class Sandbox : IDisposable
{
    protected static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
    protected readonly string Home = Path.Combine(Path.GetTempPath(), "ralremex-test-" + Guid.NewGuid().ToString("N"));

    static Sandbox() =>
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

    protected Sandbox()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Environment.CurrentDirectory = Stubs;
    }

    public virtual void Dispose() => Directory.Delete(Home, true);

    private static readonly BlockingCollection<Action> UiWork = StartUiThread();

    /// <summary>
    /// Mono's Windows Forms posts async continuations to the first thread that used them, so every
    /// test that opens a window or tray icon runs on this one thread.
    /// </summary>
    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var action in work.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    protected void OnUiThread(Action test)
    {
        Exception? failure = null;
        using var finished = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            try { test(); }
            catch (Exception ex) { failure = ex; }
            finally { finished.Set(); }
        });
        finished.Wait();
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    protected static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    protected static object? Invoke(object owner, string name, params object[] args) =>
        owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(owner, args);

    /// <summary>
    /// Runs the UI until the condition holds, handing each modal dialog that opens to answer
    /// (closing it when there is none).
    /// </summary>
    protected static void Pump(Func<bool> done, Action<Form>? answer = null)
    {
        using var timer = new System.Windows.Forms.Timer { Interval = 200 };
        timer.Tick += (_, _) =>
        {
            foreach (var dialog in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToArray())
                (answer ?? (form => form.Close()))(dialog);
        };
        timer.Start();
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!done() && DateTime.UtcNow < deadline)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        Assert.True(done(), string.Join(" / ", Application.OpenForms.Cast<Form>().SelectMany(All).OfType<Label>().Select(label => label.Text)));
    }

    protected static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));
}

/// <summary>
/// Serves the stand-in packages from stubs/ as zips on 127.0.0.1, and builds a client whose lease
/// and releases test code sets, behind the licence service's refusal.
/// </summary>
public sealed class PackageServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, byte[]> _packages = new();
    private readonly string _prefix;

    public PackageServer(string stubs)
    {
        var port = new Random().Next(20000, 40000);
        _prefix = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(_prefix);
        _listener.Start();
        _packages["runtime"] = Zip(zip =>
        {
            zip.CreateEntryFromFile(Path.Combine(AppContext.BaseDirectory, "node.exe"), "runtime/node.exe");
            zip.CreateEntry("runtime/browsers/");
        });
        foreach (var key in new[] { "screenconnect", "salesforce", "itglue", "zabbix", "o365" })
            _packages[key] = Zip(zip =>
            {
                zip.CreateEntryFromFile(Path.Combine(stubs, "scc-cli", "module-cli.js"), "scc-cli/module-cli.js");
                zip.CreateEntryFromFile(Path.Combine(stubs, "scc-cli", key, "cli.js"), $"scc-cli/{key}/cli.js");
            });
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var package = _packages[context.Request.Url!.AbsolutePath.Trim('/')];
                await context.Response.OutputStream.WriteAsync(package, 0, package.Length);
                context.Response.Close();
            }
        });
    }

    /// <summary>A release of the key; a tampered one names a hash that its package does not have.</summary>
    internal Release Release(string key, bool tampered = false) =>
        new(_prefix + key, tampered ? new string('0', 64) : BitConverter.ToString(SHA256.Create().ComputeHash(_packages[key])).Replace("-", ""));

    internal OnlineLicensing Client(GovernancePolicy? policy, params string[] leased)
    {
        var expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
        var client = new OnlineLicensing("ACME-KEY");
        client.Lease = new DeviceLease("licence-1", client.DeviceId, expires, leased.ToDictionary(key => key, _ => expires), policy);
        client.Releases = _packages.Keys.ToDictionary(key => key, key => Release(key));
        return client;
    }

    private static byte[] Zip(Action<ZipArchive> fill)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create)) fill(zip);
        return stream.ToArray();
    }

    public void Dispose() => _listener.Close();
}
