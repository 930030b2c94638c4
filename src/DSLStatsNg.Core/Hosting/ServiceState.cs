/*
 * Declares the four states a service can be in, including NotInstalled and Unknown.
 */
namespace DSLStatsNg.Core.Hosting;

public enum ServiceState
{
    NotInstalled,
    Stopped,
    Running,
    Unknown
}
