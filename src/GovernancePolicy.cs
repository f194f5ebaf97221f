using Tomlyn;

namespace SaasAiConnector;

/// <summary>Politique de gouvernance appliquée côté connecteur : lecture seule
/// globale, restrictions ScreenConnect et ItGlue, liste de refus supplémentaire.</summary>
internal sealed record GovernancePolicy(bool ReadOnly, ScreenConnectPolicy ScreenConnect, ItGluePolicy ItGlue, string[] DenylistExtra)
{
    /// <summary>Défauts stricts : tout en lecture seule, mots de passe ItGlue
    /// masqués, aucune liste de refus supplémentaire.</summary>
    internal static GovernancePolicy Default { get; } = new(
        ReadOnly: true,
        ScreenConnect: new ScreenConnectPolicy(true, null, null),
        ItGlue: new ItGluePolicy(true, false),
        DenylistExtra: []);
}

/// <summary>
/// Default builds this with null for AllowedOS and MachineAllowlist, so code reading these arrays
/// must handle null.
/// </summary>
internal sealed record ScreenConnectPolicy(bool ReadOnly, string[] AllowedOS, string[] MachineAllowlist);

/// <summary>
/// Default sets ReadOnly true and ViewPasswords false, the strictest combination.
/// </summary>
internal sealed record ItGluePolicy(bool ReadOnly, bool ViewPasswords);
