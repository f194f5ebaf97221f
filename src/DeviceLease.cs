using System.Collections.Generic;

namespace SaasAiConnector;

/// <summary>
/// Represents a device-bound license lease.
/// </summary>
internal sealed record DeviceLease(
    string LicenceId,
    string DeviceId,
    long Expires,
    Dictionary<string, long> Modules,
    GovernancePolicy? Policy);
