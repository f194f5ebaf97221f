/*
 * Three health states a module probe can report.
 */
namespace SaasAiConnector;

public enum ModuleStatus
{
    Up = 0,
    Down = 1,
    Unknown = 2,
}
