namespace ButlersMansion.Game.Chores;

public enum ChoreAssignmentPolicy : byte
{
    // Reserved for later live-chore suggestions; only Exclusive is authored so far.
    Shared,
    /// <summary>
    /// Shared is declared but not yet authored; keep the byte order stable.
    /// </summary>
    Exclusive
}
