/*
 * Ends the round when WinChecker finds a winner among the current players and roles, or when
 * chores are complete. Ending writes the winner and message into RoundState and clears the
 * meeting, bodies and votes. It then raises the round-ended event, broadcasts, and moves the phase
 * machine to Result. CheckAndEndRound reports whether it ended the round, so callers broadcast
 * only when it did not.
 */
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Players;
using ButlersMansion.Match.Roles;
using ButlersMansion.Match.Rules.Policy;
using ButlersMansion.Match.Rules.State;
using ButlersMansion.Network.Protocol;
using Godot;

namespace ButlersMansion.Match.Rules.Server;

/// <summary>
/// Server-side handler that checks the win conditions and ends the round when triggered.
/// </summary>
internal sealed class ServerWinWatcher
{
    private readonly MurderRoundRules _rules;

    public ServerWinWatcher(MurderRoundRules rules)
    {
        _rules = rules;
    }

    public bool CheckAndEndRound(string contextMessage)
    {
        Match match = _rules.RoundMatch;
        // ServerGetRole is passed as a delegate, so the checker resolves each player's role from
        // server data.
        RoundWinner winner = WinChecker.Evaluate(match.Players.Players, match.Players.ServerGetRole);
        if (winner == RoundWinner.None)
        {
            return false;
        }

        string reason = winner switch
        {
            RoundWinner.Innocents => "Innocents win.",
            RoundWinner.Murderer => "Murderer wins.",
            _ => string.Empty,
        };
        // For example, "X was killed." and "Murderer wins." become two lines joined by a newline.
        EndRound(winner, CombineMessage(contextMessage, reason));
        return true;
    }

    public void EndRoundForChoresComplete()
    {
        RoundState state = _rules.State;
        // A round that already has a winner is not ended a second time by chores.
        if (state.Winner != RoundWinner.None)
        {
            return;
        }

        EndRound(RoundWinner.Innocents, "All chores complete. Innocents win.");
    }

    private void EndRound(RoundWinner winner, string message)
    {
        RoundState state = _rules.State;
        state.Winner = winner;
        state.StatusMessage = message;
        state.MeetingState = MeetingState.None;
        state.StateEndsAtMs = 0;
        state.Bodies.Clear();
        state.Votes.Clear();
        _rules.RaiseRoundEnded(winner);
        _rules.BroadcastState();
        // The transition is skipped when already in Result, so a repeated end does not re-enter
        // that phase.
        if (_rules.RoundMatch.PhaseMachine.Current.Id != MatchPhase.Result)
        {
            _rules.RoundMatch.PhaseMachine.TransitionTo(MatchPhase.Result);
        }
    }

    private static string CombineMessage(string prefix, string suffix)
    {
        // A blank or whitespace-only context gives the win reason alone.
        return string.IsNullOrWhiteSpace(prefix) ? suffix : prefix + "\n" + suffix;
    }
}
