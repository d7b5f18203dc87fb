/*
 * Maps a player to an entity kind: every living player gets a pawn, the dead local player becomes
 * a spectator, and other dead players get none.
 */
using ButlersMansion.Match.Players;

namespace ButlersMansion.Match.PlayerEntities;

public static class PlayerEntityProjection
{
    public static PlayerEntityKind For(MatchPlayer player, int localPeerId) =>
        player.IsAlive       ? PlayerEntityKind.AlivePawn
            : player.PeerId == localPeerId ? PlayerEntityKind.LocalSpectator
            : PlayerEntityKind.None;
}
