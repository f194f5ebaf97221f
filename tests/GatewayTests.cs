/*
 * Tests the gateway, which reads newline-separated JSON requests and writes one JSON reply per
 * line. It also tests how the gateway registers itself in the Codex TOML and Claude desktop JSON
 * configs. Installed builds a leased client from PackageServer, installs the runtime and then
 * screenconnect, and writes the policy file. Serve then runs Gateway.Serve over in-memory text, so
 * no process or socket is involved.
 */
using System.Text.Json.Nodes;
using Tomlyn;
using Tomlyn.Model;

namespace SaasAiConnector.Tests;

public class GatewayTests : Sandbox
{
    /// <summary>
    /// A policy whose ScreenConnect flag is false; the routing test later sets that flag to true
    /// and expects the add-note call to come back as an error.
    /// </summary>
    private static readonly GovernancePolicy Open = new(false, new ScreenConnectPolicy(false, null!, null!), new ItGluePolicy(false, true), []);

    /// <summary>
    /// The runtime is installed before the module, and the policy is written last, so it lists the
    /// modules now present in ModuleStore.Installed.
    /// </summary>
    private static async Task<OnlineLicensing> Installed(PackageServer packages, GovernancePolicy policy)
    {
        var client = packages.Client(policy, "screenconnect");
        await ModuleStore.Install(client, "runtime");
        await ModuleStore.Install(client, "screenconnect");
        client.WritePolicy(ModuleStore.Installed);
        return client;
    }

    /// <summary>
    /// Empty lines are dropped, so for three requests that each get a reply, answers[0..2] line up
    /// with the requests in order; a nonzero exit code fails the test before anything is parsed.
    /// </summary>
    private static JsonNode?[] Serve(params string[] requests)
    {
        var output = new StringWriter();
        Assert.Equal(0, Gateway.Serve(new StringReader(string.Join("\n", requests)), output));
        return output.ToString().Split('\n').Where(line => line.Length > 0).Select(line => JsonNode.Parse(line)).ToArray();
    }

    private static string AddNote(int id) =>
        Gateway.Message(id, "tools/call", new JsonObject { ["name"] = "screenconnect_add_note", ["arguments"] = new JsonObject { ["text"] = "reboot" } });

    [Fact]
    public async Task GatewayListsAndRoutesToolsAndRefusesWritesWhenReadOnly()
    {
        using var packages = new PackageServer(Stubs);
        var client = await Installed(packages, Open);
        // The replies are, in order, initialize, tools/list and the add-note call.
        var answers = Serve(Gateway.Message(1, "initialize", new JsonObject()), Gateway.Message(2, "tools/list", new JsonObject()), AddNote(3));
        Assert.Equal(["screenconnect_list_notes", "screenconnect_add_note"],
                     answers[1]!["result"]!["tools"]!.AsArray().Select(tool => (string)tool!["name"]!));
        // The call succeeds and the returned text is the notes as a JSON array holding the note
        // just added.
        Assert.Equal("[\"reboot\"]", (string?)answers[2]!["result"]!["content"]![0]!["text"]);

        // The lease is a record, so with builds a changed copy; the policy file is rewritten next
        // so that the following Serve sees the read-only flag.
        client.Lease = client.Lease! with { Policy = Open with { ScreenConnect = new ScreenConnectPolicy(true, null!, null!) } };
        client.WritePolicy(ModuleStore.Installed);
        // This new Serve gets no initialize request and still answers the call, with an error
        // instead of a result.
        Assert.NotNull(Serve(AddNote(1))[0]!["error"]);
    }

    [Fact]
    public async Task RegistrationKeepsOtherEntriesAndProbeFindsTools()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Gateway.CodexPath())!);
        // An unrelated top-level key and another server entry are put in first, to check that
        // registration keeps them.
        File.WriteAllText(Gateway.CodexPath(), "model = \"o4\"\n[mcp_servers.other]\ncommand = \"other\"\n");
        var claude = Path.Combine(Home, ".config", "Claude", "claude_desktop_config.json");
        Directory.CreateDirectory(Path.GetDirectoryName(claude)!);
        File.WriteAllText(claude, """{"theme":"dark","mcpServers":{"other":{"command":"other"}}}""");

        await Gateway.RegisterCodex();
        // The test expects RegisterClaude to return 1 here.
        Assert.Equal(1, await Gateway.RegisterClaude());

        var codex = TomlSerializer.Deserialize<TomlTable>(File.ReadAllText(Gateway.CodexPath()))!;
        var servers = (TomlTable)codex["mcp_servers"];
        Assert.Equal("o4", codex["model"]);
        Assert.True(servers.ContainsKey("other"));
        // The added ralremex entry runs under mono, and the Claude entry passes --gateway as its
        // second argument.
        Assert.Equal("mono", ((TomlTable)servers["ralremex"])["command"]);
        var desktop = JsonNode.Parse(File.ReadAllText(claude))!;
        Assert.Equal("dark", (string?)desktop["theme"]);
        Assert.NotNull(desktop["mcpServers"]!["other"]);
        Assert.Equal("--gateway", (string?)desktop["mcpServers"]!["ralremex"]!["args"]![1]);

        using var packages = new PackageServer(Stubs);
        await Installed(packages, Open);
        // ProbeTools, with the module installed, reports the same two tool names in the same order
        // as tools/list.
        Assert.Equal(["screenconnect_list_notes", "screenconnect_add_note"], await Gateway.ProbeTools());
    }
}
