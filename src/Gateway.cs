/*
 * Serves an MCP gateway over newline-delimited JSON-RPC: Serve reads one request per line and
 * passes it to Handle, which lists or calls tools through the _send delegate. In Serve, that
 * delegate starts one ModuleServer child per module key on first use and keeps it until input
 * ends. The tool list is rebuilt from the policy file on every request, so a cleared or expired
 * policy hides tools at once. The static helpers write this program's gateway command into two
 * client config files and can launch that command to check which tools it lists.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Tomlyn;
using Tomlyn.Model;

namespace SaasAiConnector;

/// <summary>
/// The MCP gateway (newline-delimited JSON-RPC 2.0): serves the tools of the modules that the
/// policy file allows, named "&lt;key&gt;_&lt;tool&gt;", under its governance policy, and routes
/// their calls to the module's CLI. Also registers itself with Codex and Claude Desktop.
/// </summary>
internal sealed class Gateway
{
    /// <summary>
    /// Read again on every tools/list and tools/call, so changes to the policy file take effect
    /// without a restart.
    /// </summary>
    private readonly Func<PolicyFile?> _policy;
    /// <summary>Sends a request to a module's MCP server (module key, method, params) and returns its result.</summary>
    private readonly Func<string, string, JsonNode?, JsonNode?> _send;

    internal Gateway(Func<PolicyFile?> policy, Func<string, string, JsonNode?, JsonNode?> send)
    {
        _policy = policy;
        _send = send;
    }

    internal static string LogPath => Path.Combine(PolicyBridge.Folder, "gateway.log");

    internal static string CodexPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex", "config.toml");

    /// <summary>Answers one request; a notification gets no answer (null).</summary>
    internal JsonObject? Handle(JsonObject request)
    {
        // A missing or JSON-null id marks a notification, which JSON-RPC never answers.
        if (request["id"] is not { } id) return null;
        var response = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone() };
        var method = (string?)request["method"];
        try
        {
            // Any exception below becomes an error object instead of a result, so one bad call
            // never ends the session.
            response["result"] = method switch
            {
                "initialize" => new JsonObject
                {
                    ["protocolVersion"] = request["params"]?["protocolVersion"]?.DeepClone() ?? "2024-11-05",
                    ["capabilities"] = new JsonObject { ["tools"] = new JsonObject() },
                    ["serverInfo"] = new JsonObject { ["name"] = "ralremex", ["version"] = "1.0" },
                },
                "ping" => new JsonObject(),
                "tools/list" => new JsonObject { ["tools"] = new JsonArray(Tools().Select(tool => (JsonNode?)tool.Tool).ToArray()) },
                "tools/call" => Call(request["params"]!),
                _ => throw new NotSupportedException($"Method not found: {method}"),
            };
        }
        catch (Exception ex)
        {
            Log($"{method}: {ex.Message}");
            // -32601 is JSON-RPC's "method not found", used only for the NotSupportedException
            // thrown for unknown methods; every other failure uses the server-error code -32000.
            response["error"] = new JsonObject { ["code"] = ex is NotSupportedException ? -32601 : -32000, ["message"] = ex.Message };
        }
        return response;
    }

    /// <summary>
    /// The tools that the policy allows, renamed with their module's prefix; none once the policy
    /// is cleared or the lease has run out.
    /// </summary>
    private IEnumerable<(string Module, JsonObject Tool)> Tools()
    {
        // Compared in Unix seconds, so a lease expiring in the same second already counts as
        // expired.
        var policy = _policy();
        if (policy == null || policy.Expires <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) yield break;
        // Lazy: each enumeration asks every listed module for its tools in order, and a caller
        // that stops early, as Call's FirstOrDefault does, skips the remaining modules.
        foreach (var module in policy.Modules)
        {
            foreach (var tool in _send(module, "tools/list", new JsonObject())!["tools"]!.AsArray())
            {
                if (!Allowed(policy.Policy, module, tool!)) continue;
                // Cloned so renaming never changes the node that the module returned.
                var renamed = tool!.DeepClone().AsObject();
                renamed["name"] = module + "_" + (string?)tool["name"];
                yield return (module, renamed);
            }
        }
    }

    private JsonNode? Call(JsonNode parameters)
    {
        var name = (string?)parameters["name"];
        // The listing is rebuilt here, so a tool the policy no longer allows cannot be called even
        // if the client saw it earlier; a miss yields the default tuple with a null Tool.
        var (module, tool) = Tools().FirstOrDefault(entry => (string?)entry.Tool["name"] == name);
        if (tool == null)
            throw new InvalidOperationException($"The tool {name} is unknown or not allowed by your organisation's governance policy.");
        // The module's own name is recovered by dropping "key_", e.g. "zabbix_write" with module
        // "zabbix" sends "write".
        return _send(module, "tools/call", new JsonObject
        {
            ["name"] = name!.Substring(module.Length + 1),
            ["arguments"] = parameters["arguments"]?.DeepClone(),
        });
    }

    /// <summary>
    /// Read-only (global, or ScreenConnect's or ItGlue's for that module) allows only the tools
    /// marked readOnlyHint; DenylistExtra names tools with or without their prefix. The rest of
    /// the policy is for the CLIs, which read the policy file.
    /// </summary>
    private static bool Allowed(GovernancePolicy policy, string module, JsonNode tool)
    {
        var name = (string?)tool["name"];
        // && binds tighter than ||, so this is true when the global flag is set or when the flag
        // for the current module is set.
        var readOnly = policy.ReadOnly || module == "screenconnect" && policy.ScreenConnect.ReadOnly || module == "itglue" && policy.ItGlue.ReadOnly;
        // Under read-only, a tool passes only when readOnlyHint is literally true; a missing
        // annotation or hint excludes it.
        return (!readOnly || (bool?)tool["annotations"]?["readOnlyHint"] == true)
            && !policy.DenylistExtra.Contains(name) && !policy.DenylistExtra.Contains(module + "_" + name);
    }

    /// <summary>The --gateway start: serves the input's requests until it ends.</summary>
    internal static int Serve(TextReader input, TextWriter output)
    {
        // Shared with the send delegate below and disposed in finally, so every started module
        // process is shut down however serving ends.
        var modules = new Dictionary<string, ModuleServer>();
        try
        {
            var cfg = Config.Load(Path.Combine(AppContext.BaseDirectory, "modules.json"));
            var gateway = new Gateway(PolicyBridge.Read, (key, method, parameters) =>
            {
                // The first call for a key composes the folder and starts the process, using the
                // policy as read at that moment; Single throws when the key is absent or repeated
                // in modules.json, and Handle reports that as an error.
                if (!modules.TryGetValue(key, out var server))
                    modules[key] = server = new ModuleServer(cfg.Modules.Single(m => m.Key == key), PolicyBridge.Read()!);
                return server.Send(method, parameters);
            });
            Log("Gateway started.");
            for (string? line; (line = input.ReadLine()) != null;)
            {
                // A line that is not a JSON object throws outside Handle, reaching the outer catch
                // and ending the gateway with exit code 1.
                if (string.IsNullOrWhiteSpace(line) || gateway.Handle(JsonNode.Parse(line)!.AsObject()) is not { } response) continue;
                output.WriteLine(response.ToJsonString());
                // Flushed after each answer so the client gets it without waiting for more output.
                output.Flush();
            }
            return 0;
        }
        catch (Exception ex)
        {
            Log(ex.ToString());
            return 1;
        }
        finally
        {
            foreach (var server in modules.Values) server.Dispose();
        }
    }

    /// <summary>
    /// What a module CLI needs from the composed folder: the runtime on PATH, its browsers, and the
    /// settings and policy files.
    /// </summary>
    internal static void SetEnvironment(ProcessStartInfo psi, string snapshot)
    {
        var runtime = Path.Combine(snapshot, "runtime");
        // The runtime folder goes first so its node is found before any node already on PATH.
        psi.EnvironmentVariables["PATH"] = runtime + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
        psi.EnvironmentVariables["PLAYWRIGHT_BROWSERS_PATH"] = Path.Combine(runtime, "browsers");
        psi.EnvironmentVariables["RALREMEX_SETTINGS"] = Path.Combine(snapshot, "scc-cli", "ralremex-settings.json");
        psi.EnvironmentVariables["RALREMEX_POLICY"] = PolicyBridge.DefaultPath;
    }

    /// <summary>Adds or updates mcp_servers.ralremex in Codex's config.toml, keeping the rest.</summary>
    internal static async Task RegisterCodex()
    {
        var path = CodexPath();
        var config = File.Exists(path) ? TomlSerializer.Deserialize<TomlTable>(File.ReadAllText(path))! : new TomlTable();
        if (!config.TryGetValue("mcp_servers", out var servers)) config["mcp_servers"] = servers = new TomlTable();
        // An existing entry is reused, so any other keys in it survive; only command and args are
        // replaced.
        var entry = ((TomlTable)servers).TryGetValue("ralremex", out var existing) ? (TomlTable)existing : new TomlTable();
        var (command, args) = Command();
        var list = new TomlArray();
        foreach (var arg in args) list.Add(arg);
        entry["command"] = command;
        entry["args"] = list;
        ((TomlTable)servers)["ralremex"] = entry;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await Task.Run(() => File.WriteAllText(path, TomlSerializer.Serialize(config)));
    }

    /// <summary>
    /// Adds or updates mcpServers.ralremex in Claude Desktop's configuration (created when missing)
    /// and in a packaged app's copy where one is present; returns how many files it wrote.
    /// </summary>
    internal static async Task<int> RegisterClaude()
    {
        // The roaming config file is always written, created if missing; packaged installs are
        // added only where their Claude folder already exists.
        var paths = new List<string>
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude", "claude_desktop_config.json")
        };
        var packages = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Packages");
        if (Directory.Exists(packages))
            paths.AddRange(Directory.GetDirectories(packages, "Claude_*")
                .Select(package => Path.Combine(package, "LocalCache", "Roaming", "Claude"))
                .Where(Directory.Exists)
                .Select(folder => Path.Combine(folder, "claude_desktop_config.json")));
        var (command, args) = Command();
        foreach (var path in paths)
        {
            var config = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsObject() : new JsonObject();
            if (config["mcpServers"] is not JsonObject servers) config["mcpServers"] = servers = new JsonObject();
            // Unlike the TOML entry, this replaces the whole ralremex object, so other keys in it
            // are dropped.
            servers["ralremex"] = new JsonObject
            {
                ["command"] = command,
                ["args"] = new JsonArray(args.Select(arg => (JsonNode?)arg).ToArray()),
            };
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await Task.Run(() => File.WriteAllText(path, config.ToJsonString(new JsonSerializerOptions { WriteIndented = true })));
        }
        // Counts every path written, so the result is at least 1.
        return paths.Count;
    }

    /// <summary>Starts the registered command, initializes it and returns the names of the tools it lists.</summary>
    internal static async Task<string[]> ProbeTools()
    {
        var (command, args) = Command();
        var psi = new ProcessStartInfo(command)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        // Uses the same handshake as ModuleServer: initialize, the initialized notification, then
        // the request.
        await process.StandardInput.WriteLineAsync(Message(1, "initialize", Initialize()));
        await process.StandardInput.WriteLineAsync(Message(null, "notifications/initialized", null));
        await process.StandardInput.WriteLineAsync(Message(2, "tools/list", new JsonObject()));
        // Closing input ends Serve's read loop in the child, so it exits and the read below can
        // finish.
        process.StandardInput.Close();
        // Reading to the end before waiting for exit keeps a full output pipe from blocking the
        // child; blank lines are dropped.
        var answers = (await process.StandardOutput.ReadToEndAsync()).Split('\n').Where(line => line.Trim().Length > 0);
        await process.WaitForExitAsync();
        // Only the answer with id 2, the tools/list reply, is used; the notification sent without
        // an id gets no line back.
        var tools = answers.Select(line => JsonNode.Parse(line)).FirstOrDefault(answer => (int?)answer?["id"] == 2)?["result"]?["tools"];
        return tools?.AsArray().Select(tool => (string)tool!["name"]!).ToArray()
            ?? throw new InvalidOperationException($"The Ralremex gateway did not list its tools. See its diagnostic log: {LogPath}");
    }

    /// <summary>This program's --gateway start as it runs here: under Mono, mono with the exe first.</summary>
    private static (string Command, string[] Args) Command()
    {
        var exe = typeof(Gateway).Assembly.Location;
        // Detecting the Mono.Runtime type tells whether this is a Mono process, where the exe is
        // passed to mono instead of run directly.
        return Type.GetType("Mono.Runtime") != null ? ("mono", [exe, "--gateway"]) : (exe, ["--gateway"]);
    }

    internal static string Message(int? id, string method, JsonNode? parameters)
    {
        var message = new JsonObject { ["jsonrpc"] = "2.0" };
        // Omitted for notifications, which are how Handle tells them apart from requests.
        if (id != null) message["id"] = id;
        message["method"] = method;
        if (parameters != null) message["params"] = parameters;
        return message.ToJsonString();
    }

    private static JsonObject Initialize() => new()
    {
        ["protocolVersion"] = "2024-11-05",
        ["capabilities"] = new JsonObject(),
        ["clientInfo"] = new JsonObject { ["name"] = "ralremex", ["version"] = "1.0" },
    };

    private static void Log(string line) =>
        File.AppendAllText(LogPath, $"{DateTime.Now:u} {line}{Environment.NewLine}");

    /// <summary>A module CLI in its MCP mode, started from the folder composed for the policy's licence and device.</summary>
    private sealed class ModuleServer : IDisposable
    {
        private readonly Process _process;
        private int _lastId;

        internal ModuleServer(ModuleDef module, PolicyFile policy)
        {
            // Each licence and device pair gets its own folder holding the runtime and this one
            // module.
            var root = ModuleStore.Compose([module.Key], policy.Licence + "/" + policy.Device);
            TenantSetup.Apply(root);
            var psi = new ProcessStartInfo(Path.Combine(root, "runtime", "node.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.Combine(root, "scc-cli"),
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            psi.ArgumentList.Add(Path.Combine(psi.WorkingDirectory, module.Tool));
            foreach (var arg in module.Gateway) psi.ArgumentList.Add(arg);
            SetEnvironment(psi, root);
            _process = Process.Start(psi)!;
            Log($"Started the {module.Key} module.");
            // Waits for the initialize answer before sending the notification, following the MCP
            // handshake order.
            Send("initialize", Initialize());
            _process.StandardInput.WriteLine(Message(null, "notifications/initialized", null));
        }

        internal JsonNode? Send(string method, JsonNode? parameters)
        {
            // Ids rise by one per request on this process, so each answer can be matched to its
            // request.
            var id = ++_lastId;
            _process.StandardInput.WriteLine(Message(id, method, parameters));
            _process.StandardInput.Flush();
            while (_process.StandardOutput.ReadLine() is { } line)
            {
                var answer = JsonNode.Parse(line);
                // Lines with other ids, or none, such as the module's notifications, are skipped.
                if ((int?)answer?["id"] != id) continue;
                if (answer!["error"] is { } error) throw new InvalidOperationException((string?)error["message"]);
                return answer["result"]?.DeepClone();
            }
            // Reached when the module's output ends before the matching answer arrives.
            throw new IOException("The module stopped answering.");
        }

        public void Dispose()
        {
            _process.StandardInput.Close();
            // Closing input above lets the module end on its own; after five seconds it is killed.
            if (!_process.WaitForExit(5000)) _process.Kill();
            _process.Dispose();
        }
    }
}
