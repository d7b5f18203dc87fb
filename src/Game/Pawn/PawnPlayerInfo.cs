namespace ButlersMansion.Game.Pawn;

/// <summary>
/// Read-only pawn-facing projection of one player's roster entry. Carries only the fields the
/// pawn domain agent surfaces on <see cref="PawnSnapshot.Occupants"/>; the gameplay autoload
/// builds these between ticks. Order/identity comes from the roster, not this snapshot.
/// </summary>
public readonly record struct PawnPlayerInfo(int PeerId, string DisplayName, bool IsAlive);
