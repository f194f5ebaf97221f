using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace SaasAiConnector;

/// <summary>
/// Decoded contents of a license: holder name, tier, licensed modules
/// (a module key or "all"), optional expiry as unix seconds, and an id.
/// </summary>
public sealed record LicenseInfo(
    string  Name,
    string  Tier,
    string[] Modules,
    long?   Exp,
    string  Id)
{
    /// <summary>
    /// A null Exp never expires; otherwise the license expires at the exact second Exp is reached.
    /// </summary>
    public bool Expired => Exp is long e && DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= e;

    /// <summary>
    /// An "all" entry grants every module; matching ignores case.
    /// </summary>
    public bool Allows(string moduleKey) =>
        Modules.Contains("all", StringComparer.OrdinalIgnoreCase)
        || Modules.Contains(moduleKey, StringComparer.OrdinalIgnoreCase);
}
