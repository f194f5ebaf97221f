/*
 * Runs the gateway's tool filtering and routing against a fake module that lists three tools,
 * "read" (marked read-only), "write" and "erase", and records which module and bare name a call
 * reached. The policy the gateway reads is a captured local, so each step swaps it and checks
 * listing and calls again.
 */
using System.Text.Json.Nodes;

namespace SaasAiConnector;

/// <summary>
/// The gateway's rules, checked in-process against modules that answer from memory: prefix and
/// routing, the denylist, read-only, and no tools once the policy is cleared or has run out.
/// Returns the failure count, as SelfTest does.
/// </summary>
internal static class GatewayProxyTests
{
    internal static int Check()
    {
        var failures = 0;
        string? routed = null;
        PolicyFile? policy = null;
        var gateway = new Gateway(() => policy, (module, method, parameters) =>
        {
            if (method != "tools/call")
                return JsonNode.Parse("""{"tools":[{"name":"read","annotations":{"readOnlyHint":true}},{"name":"write"},{"name":"erase"}]}""");
            routed = module + ":" + (string?)parameters!["name"];
            return new JsonObject();
        });
        // Only successful answers carry a result; a refused call gets an error instead, which Call
        // reads as false.
        string[] List() => gateway.Handle(Request("tools/list", new JsonObject()))!["result"]!["tools"]!.AsArray()
            .Select(tool => (string)tool!["name"]!).ToArray();
        bool Call(string name) => gateway.Handle(Request("tools/call", new JsonObject { ["name"] = name }))!["result"] != null;

        // The denylist holds the prefixed name, so it should remove only zabbix's erase.
        var open = new GovernancePolicy(false, new ScreenConnectPolicy(false, null!, null!), new ItGluePolicy(false, true), ["zabbix_erase"]);
        var hour = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
        policy = new PolicyFile("licence", "device", hour, ["zabbix"], open);
        // Expects both the module prefix and the denylist: read and write survive, erase does not.
        if (!List().SequenceEqual(["zabbix_read", "zabbix_write"])) { Console.WriteLine("FAIL: gateway prefix or denylist listing"); failures++; }
        if (!Call("zabbix_write") || routed != "zabbix:write") { Console.WriteLine("FAIL: gateway call routing"); failures++; }
        // A denylisted tool must fail even when called by name, since Call in the gateway rebuilds
        // the filtered list.
        if (Call("zabbix_erase")) { Console.WriteLine("FAIL: denylisted tool called"); failures++; }

        // Read-only for itglue alone: it keeps only its hinted tool, while zabbix keeps read and
        // write.
        policy = new PolicyFile("licence", "device", hour, ["itglue", "zabbix"], open with { ItGlue = new ItGluePolicy(true, false) });
        if (!List().SequenceEqual(["itglue_read", "zabbix_read", "zabbix_write"])) { Console.WriteLine("FAIL: ItGlue read-only listing"); failures++; }
        if (Call("itglue_write")) { Console.WriteLine("FAIL: write tool called under read-only"); failures++; }

        // Mirrors what a cleared policy file holds: expiry 0 and no modules.
        policy = new PolicyFile("", "", 0, [], GovernancePolicy.Default);
        if (List().Length != 0) { Console.WriteLine("FAIL: tools served after the policy was cleared"); failures++; }
        // Two hours before an hour from now: a lease that ended an hour ago.
        policy = new PolicyFile("licence", "device", hour - 7200, ["zabbix"], open);
        if (List().Length != 0 || Call("zabbix_read")) { Console.WriteLine("FAIL: tools served after the lease ran out"); failures++; }
        return failures;
    }

    private static JsonObject Request(string method, JsonObject parameters) =>
        new() { ["jsonrpc"] = "2.0", ["id"] = 1, ["method"] = method, ["params"] = parameters };
}
