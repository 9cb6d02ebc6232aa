/*
 * Enum with exactly two values, Server and Desktop, selecting a host mode.
 */
namespace Talvetro.Host;

public enum TalvetroHostMode
{
    Server,
    Desktop
}
