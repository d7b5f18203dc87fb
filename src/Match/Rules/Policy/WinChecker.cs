using ButlersMansion.Match.Players;
using ButlersMansion.Match.Roles;
using ButlersMansion.Match.Rules.State;

namespace ButlersMansion.Match.Rules.Policy
{
    /// <summary>
    /// Pure evaluation: given the live peer set + role lookup function, return
    /// the round winner (or None if the round should continue).
    ///
    /// Win conditions:
    ///   Innocents win:  living Murderers <= 0                 (no murderer alive)
    ///   Murderer wins:  living Murderers > living Innocents
    ///   None:           otherwise                             (round continues)
    /// </summary>
    public static class WinChecker
    {
        /// <summary>
        /// Takes the set of players and a role lookup function; only living
        /// players are counted.
        /// </summary>
        public static RoundWinner Evaluate(
            System.Collections.Generic.IEnumerable<Players.MatchPlayer> players,
            System.Func<int, Roles.Role> roleLookup)
        {
            int livingInnocents = 0;
            int livingMurderers = 0;

            foreach (var player in players)
            {
                // Dead players are skipped before the role lookup, so roleLookup is only called
                // for living peers.
                if (!player.IsAlive) continue;

                var role = roleLookup(player.PeerId);
                switch (role)
                {
                    // Roles other than these two add to neither count, so they never hold off a
                    // murderer win.
                    case Roles.Role.Murderer: livingMurderers++; break;
                    case Roles.Role.Innocent:  livingInnocents++; break;
                    // Other roles never count.
                }
            }

            // This is checked first, so a round with no living murderers goes to the innocents
            // even if no innocents are alive either.
            if (livingMurderers <= 0) return RoundWinner.Innocents;
            // The comparison is strict, so equal numbers continue the round. For example, 1
            // murderer against 1 innocent gives None, and 2 against 1 gives Murderer.
            if (livingMurderers > livingInnocents) return RoundWinner.Murderer;
            return RoundWinner.None;
        }
    }
}
