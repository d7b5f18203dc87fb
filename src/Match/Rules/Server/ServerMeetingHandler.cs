/*
 * Runs meetings on the server as a timed state machine stored in RoundState, moving from None to
 * Notice to Voting to VoteResult and back to None. A meeting starts from a bell packet or
 * TryCallBellMeeting. SetMeetingState stores each stage's deadline, and OnTick advances the stage
 * once that deadline passes. Ballots arrive as packets during Voting and are kept per voter.
 * ResolveVote tallies them, may eject a player, and asks the win watcher whether the round is
 * over.
 */
using System;
using ButlersMansion.Core.Logging;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Players;
using ButlersMansion.Match.Roles;
using ButlersMansion.Match.Rules.Policy;
using ButlersMansion.Match.Rules.State;
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Match.Rules.Server;

/// <summary>
/// Server-side handler for meeting lifecycle: calling a meeting, casting votes, and resolving the result.
/// </summary>
internal sealed class ServerMeetingHandler
{
    private readonly MurderRoundRules _rules;

    public ServerMeetingHandler(MurderRoundRules rules)
    {
        _rules = rules;
    }

    public void Subscribe()
    {
        _rules.Services.PacketRouter.OnServer<BellMeetingRequestPacket>(_rules, HandleBellMeeting);
        _rules.Services.PacketRouter.OnServer<VoteCastPacket>(_rules, HandleVoteCast);
    }

    public bool OnPeerDisconnected(int peerId)
    {
        // Drops the peer's ballot entries through VoteTally and hands back its bool result; no
        // broadcast is sent here.
        return VoteTally.RemoveDisconnectedPeerVotes(_rules.State.Votes, peerId);
    }

    public void OnTick()
    {
        RoundState state = _rules.State;
        Match match = _rules.RoundMatch;
        // Outside a started round in the Action phase ticks do nothing, so meeting deadlines are
        // not acted on in other phases.
        if (!state.RoundStarted || match.PhaseMachine.Current.Id != MatchPhase.Action)
        {
            return;
        }

        // StateEndsAtMs is an absolute GetTicksMsec deadline, so each stage ends on the first tick
        // at or after it.
        if (state.MeetingState == MeetingState.None ||
            Time.GetTicksMsec() < state.StateEndsAtMs)
        {
            return;
        }

        switch (state.MeetingState)
        {
            case MeetingState.Notice:
                BeginVote();
                break;
            case MeetingState.Voting:
                ResolveVote();
                break;
            case MeetingState.VoteResult:
                // ClearMeeting does not broadcast, so the end of the meeting is sent from here.
                ClearMeeting();
                _rules.BroadcastState();
                break;
        }
    }

    public void BeginVote()
    {
        RoundState state = _rules.State;
        // Ballots are cleared when voting opens, so only votes cast in this window count.
        state.Votes.Clear();
        state.StatusMessage = "Voting is open.";
        SetMeetingState(MeetingState.Voting, MurderRoundRules.VoteDurationMs);
        _rules.BroadcastState();
    }

    public void ResolveVote()
    {
        RoundState state = _rules.State;
        Match match = _rules.RoundMatch;
        if (match.PhaseMachine.Current.Id != MatchPhase.Action)
        {
            return;
        }

        // Resolves only while Voting, so a second call after the result is set does nothing.
        if (state.MeetingState != MeetingState.Voting)
        {
            return;
        }

        // Resolve returns either a peer id or the SkipVote value passed in, which means no
        // ejection.
        int ejectedPeerId = VoteTally.Resolve(state.Votes, VoteCastPacket.SkipVote);
        if (ejectedPeerId == VoteCastPacket.SkipVote)
        {
            state.StatusMessage = "No one was ejected.";
        }
        else
        {
            string name = _rules.PlayerName(ejectedPeerId);
            // The role is read and shown in the message, so an ejection reveals the ejected
            // player's role.
            Role role = match.Players.ServerGetRole(ejectedPeerId);
            match.Players.ServerSetAlive(ejectedPeerId, isAlive: false);
            state.StatusMessage = $"{name} was ejected. Role: {role}.";
        }

        // If the ejection ends the round, EndRound has already cleared the meeting and broadcast,
        // so VoteResult is never entered.
        if (!_rules.WinWatcher.CheckAndEndRound(state.StatusMessage))
        {
            SetMeetingState(MeetingState.VoteResult, MurderRoundRules.VoteResultDurationMs);
            _rules.BroadcastState();
        }
    }

    public void ClearMeeting()
    {
        RoundState state = _rules.State;
        // The old stage is captured before it is overwritten, so the transition events get both
        // ends.
        MeetingState previousState = state.MeetingState;
        state.MeetingState = MeetingState.None;
        state.StateEndsAtMs = 0;
        state.StateRemainingAtReceiveMs = 0;
        state.StateReceivedAtClientMs = Time.GetTicksMsec();
        state.Votes.Clear();
        state.StatusMessage = string.Empty;
        _rules.EmitMeetingTransitionEvents(previousState, MeetingState.None);
    }

    /// <summary>
    /// The meeting bell in the world: the same caller checks as a bell request, with the gathering
    /// place in the notice. False when refused or a meeting is already running.
    /// </summary>
    public bool TryCallBellMeeting(int peerId, MeetingCallOptions options)
    {
        // This path checks for a running meeting first so it can return false. StartMeeting would
        // otherwise ignore the call silently.
        if (!IsCallerEligible(peerId) || _rules.State.MeetingState != MeetingState.None)
        {
            return false;
        }

        StartMeeting($"Gather in {options.EffectiveLocationName}. Voting opens soon.", clearBodies: false);
        return true;
    }

    private void HandleBellMeeting(int peerId, BellMeetingRequestPacket _)
    {
        if (!IsCallerEligible(peerId))
        {
            return;
        }

        // A bell packet during a running meeting reaches StartMeeting and is ignored there.
        StartMeeting("Voting opens soon.", clearBodies: false);
    }

    private void HandleVoteCast(int peerId, VoteCastPacket vote)
    {
        RoundState state = _rules.State;
        Match match = _rules.RoundMatch;
        if (!state.RoundStarted || match.PhaseMachine.Current.Id != MatchPhase.Action)
        {
            return;
        }

        if (state.MeetingState != MeetingState.Voting)
        {
            return;
        }

        MatchPlayer? voter = match.Players.Find(peerId);
        // Comparing against true rejects both a missing voter and a dead one.
        if (voter?.IsAlive != true)
        {
            return;
        }

        if (vote.TargetPeerId == peerId)
        {
            return;
        }

        // A skip vote needs no target lookup; any other target must exist and be alive.
        if (vote.TargetPeerId != VoteCastPacket.SkipVote)
        {
            MatchPlayer? target = match.Players.Find(vote.TargetPeerId);
            if (target?.IsAlive != true)
            {
                return;
            }
        }

        // A later ballot overwrites the earlier one, so each voter holds at most one vote.
        state.Votes[peerId] = vote.TargetPeerId;
        _rules.BroadcastState();
    }

    private bool IsCallerEligible(int peerId)
    {
        RoundState state = _rules.State;
        Match match = _rules.RoundMatch;
        if (!state.RoundStarted || match.PhaseMachine.Current.Id != MatchPhase.Action)
        {
            return false;
        }

        return match.Players.Find(peerId)?.IsAlive ?? false;
    }

    private void StartMeeting(string message, bool clearBodies)
    {
        RoundState state = _rules.State;
        if (state.MeetingState != MeetingState.None)
        {
            return;
        }

        // Both callers in this class pass false, so bodies stay through meetings.
        if (clearBodies)
        {
            state.Bodies.Clear();
        }

        state.Votes.Clear();
        state.StatusMessage = message;
        SetMeetingState(MeetingState.Notice, MurderRoundRules.MeetingNoticeDurationMs);
        _rules.BroadcastState();
    }

    private void SetMeetingState(MeetingState newState, uint durationMs)
    {
        RoundState state = _rules.State;
        MeetingState previousState = state.MeetingState;
        state.MeetingState = newState;
        // If ticks read 10,000 and the duration is 5,000, the stage ends at 15,000. Clients
        // receive the 5,000 and their own receive time to count down from.
        state.StateEndsAtMs = Time.GetTicksMsec() + durationMs;
        state.StateRemainingAtReceiveMs = durationMs;
        state.StateReceivedAtClientMs = Time.GetTicksMsec();
        _rules.EmitMeetingTransitionEvents(previousState, newState);
    }
}
