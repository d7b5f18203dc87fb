/*
 * On the server, entering RoleReveal starts a round. It begins the round's random source, lets the
 * match mode assign a role to each player, gives each innocent two chores, begins the round rules
 * and spawns loot. The phase has no tick behavior or state, and clients do nothing here.
 */
using ButlersMansion.Core.Logging;
using ButlersMansion.Match.Players;
using ButlersMansion.Match.Roles;

namespace ButlersMansion.Match.Phases;

public class RoleRevealPhase : IMatchPhase
{
    public const int ChoresPerInnocent = 2;

    public MatchPhase Id => MatchPhase.RoleReveal;

    public void Enter(Match match)
    {
        if (!match.Services.Transport.IsServer)
        {
            return;
        }

        var players = match.Players.Players;
        Log.Info("RoleReveal", $"Assigning roles for {players.Count} player(s) using mode '{match.Mode.Id}'");

        // The round random is begun before role and chore assignment, which both draw from
        // match.RoundRandom in that order.
        match.ServerBeginRoundRandom();
        match.Mode.AssignRoles(players, match.RoundRandom, (peerId, role) =>
        {
            match.Players.ServerAssignRole(peerId, role);
            Log.Info("RoleReveal", $"Peer {peerId} -> {role}");
        });
        match.Chores.ServerAssignChoresToInnocents(ChoresPerInnocent, match.RoundRandom);
        match.Rules.ServerBeginRound();
        match.LootSpawns.ServerSpawnForRound();
    }

    public void Exit(Match match) { }

    public void OnTick(Match match) { }

    public byte[] WriteState() => System.Array.Empty<byte>();

    public void ReadState(byte[] data) { }
}
