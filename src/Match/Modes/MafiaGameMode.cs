/*
 * Sets up the mafia mode. It uses the mansion scene, runs the phases Prepare, RoleReveal and
 * Action, and needs at least two players. Its role assignment picks one random player as Murderer
 * and makes every other player Innocent.
 */
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Players;
using ButlersMansion.Match.Roles;

namespace ButlersMansion.Match.Modes;

public class MafiaGameMode : IGameMode
{
    public string Id => "mafia";
    public string DisplayName => "Mafia";
    public string WorldScenePath => "res://scenes/levels/mansion.tscn";

    public MatchPhase[] PhaseSequence => new[]
    {
        MatchPhase.Prepare,
        MatchPhase.RoleReveal,
        MatchPhase.Action,
    };

    public int MinPlayers => 2;

    public void AssignRoles(IReadOnlyList<MatchPlayer> players, System.Random rng, Action<int, Role> grantRole)
    {
        if (players.Count == 0)
        {
            return;
        }
        // rng.Next(Count) returns a value from 0 to Count-1, so exactly one index matches. With 4
        // players and a draw of 2, player 2 becomes Murderer and players 0, 1 and 3 become
        // Innocent.
        var murdererIdx = rng.Next(players.Count);
        for (var i = 0; i < players.Count; i++)
        {
            var role = i == murdererIdx ? Role.Murderer : Role.Innocent;
            grantRole(players[i].PeerId, role);
        }
    }
}
