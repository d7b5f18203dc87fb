using ButlersMansion.Match.Players;

namespace ButlersMansion.Match.PlayerEntities
{
    /// <summary>
    /// Pure ruleset for the dead-players-become-spectators contract.
    ///
    /// The match stays authoritative about who is alive
    /// (<see cref="MatchPlayer.IsAlive"/>); this policy stays
    /// authoritative about which entity, if any, represents a given peer
    /// inside the simulation. Keeping this as a side-effect-free class lets
    /// every code path that needs to ask "should this peer have
    /// a pawn?" call into here instead of re-deriving the rule.
    /// </summary>
    public static class SpectatorPolicy
    {
        /// <summary>
        /// The kind of entity a peer should currently own inside the
        /// simulation, given its match-side state.
        /// </summary>
        public static PlayerEntityKind EntityKindFor(MatchPlayer player, int localPeerId)
        {
            // Alive always takes precedence, so a living local player gets a pawn, not the
            // spectator view.
            if (player.IsAlive) return PlayerEntityKind.AlivePawn;
            if (IsLocalSpectator(player, localPeerId)) return PlayerEntityKind.LocalSpectator;
            // Dead remote peers have no entity at all in this simulation.
            return PlayerEntityKind.None;
        }

        /// <summary>
        /// True iff the given player is the local peer and is dead, i.e. it
        /// should act as a local spectator instead of owning a pawn.
        /// </summary>
        public static bool IsLocalSpectator(MatchPlayer player, int localPeerId)
        {
            // Both conditions are needed: a dead remote peer is not a local spectator.
            return !player.IsAlive && player.PeerId == localPeerId;
        }

        /// <summary>
        /// True iff a peer is allowed to send its own character transform to
        /// the server. Dead players must not have a transform path.
        /// </summary>
        public static bool HasReplicatedPawnTransform(MatchPlayer player)
        {
            // Tied to IsAlive alone, so a peer stops sending transforms the moment it dies.
            return player.IsAlive;
        }

        /// <summary>
        /// True iff a peer should publish live proximity voice (encode +
        /// transmit).
        /// </summary>
        public static bool CanSendLiveProximityVoice(MatchPlayer player)
        {
            return player.IsAlive;
        }

        /// <summary>
        /// True iff a peer should mix in remote proximity voice.
        /// </summary>
        public static bool CanReceiveLiveProximityVoice(MatchPlayer player)
        {
            // Dead players neither send nor hear proximity voice.
            return player.IsAlive;
        }
    }
}
