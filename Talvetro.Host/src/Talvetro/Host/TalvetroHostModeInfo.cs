/*
 * Holds one TalvetroHostMode in a record with value-based equality.
 */
namespace Talvetro.Host;

public sealed record TalvetroHostModeInfo(TalvetroHostMode Mode);
