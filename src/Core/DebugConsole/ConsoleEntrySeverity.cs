namespace ButlersMansion.Core.DebugConsole;

/// <summary>
/// Traffic-light severity tiers. Bytes are stable so console wire formats never depend on enum order.
/// </summary>
public enum ConsoleEntrySeverity : byte
{
    /// <summary>
    /// Explicit byte values are part of the wire format; never renumber existing members.
    /// </summary>
    Info = 0,
    Warning = 1,
    Error = 2,
    Command = 3,
    Chat = 4,
    System = 5
}
