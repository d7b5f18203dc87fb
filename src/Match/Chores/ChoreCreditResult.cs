namespace ButlersMansion.Match.Chores;

/// <summary>
/// Public view of the round's chore credit tally.
/// </summary>
internal readonly record struct ChoreCreditResult(
    int PeerId,
    int CompletedCount,
    int AssignedCount);
