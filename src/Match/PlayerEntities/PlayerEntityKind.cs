/*
 * What kind of entity a player currently has: none, a living pawn, or a local spectator.
 */
namespace ButlersMansion.Match.PlayerEntities;

public enum PlayerEntityKind
{
    None,
    AlivePawn,
    LocalSpectator
}
