namespace ButlersMansion.Game.Chores;

/// <summary>
/// Event keys a <see cref="SingleHoldChore"/> fires on its part and on its chore node when the
/// hold starts, is cancelled, or completes the chore.
/// </summary>
public readonly record struct SingleHoldChoreEventKeys(string Started, string Cancelled, string Completed);
