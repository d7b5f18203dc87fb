/*
 * Turns the current match and the local player's pawn into what the Esc menu shows: a status
 * block, whether a meeting can be called, the voting panel, and whether the reset is offered.
 * Build reads the phase, roster and rules. When there is no live tracked pawn, it returns the
 * empty state and keeps only the reset flag. Otherwise it works out whether match actions are
 * allowed and passes that to BuildVoting, which fills the vote panel only while a vote is open.
 * Seconds and vote names come from MatchHudProjection's ToCeilSeconds, VoteTargetName and
 * BuildVoteLedger.
 */
using System;
using System.Linq;
using ButlersMansion.Game.Pawn;
using ButlersMansion.Match;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Roles;
using ButlersMansion.Match.Rules.State;
using Godot;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.UI.Match.State;

internal static class EscMenuHudProjection
{
    public static EscMenuHudState Build(
        ButlersMansion.Match.Match match,
        int myPeerId,
        PlayerPawn? trackedPawn)
    {
        MatchPhase phase = match.PhaseMachine.Current.Id;
        // The leader gets the reset only while the phase is known; in the Unknown phase it stays
        // hidden.
        bool isLeader = match.Players.LeaderPeerId == myPeerId && phase != MatchPhase.Unknown;

        // IsInstanceValid also catches a pawn whose Godot object was freed while this reference
        // still exists. In both cases only the reset flag is carried over.
        if (trackedPawn is null || !GodotObject.IsInstanceValid(trackedPawn))
        {
            return EscMenuHudState.Empty with
            {
                ShowReset = isLeader
            };
        }

        // A local player who is not found in the roster counts as alive.
        bool alive = match.Players.Find(myPeerId)?.IsAlive ?? true;
        Role role = match.Players.MyRole;
        var rules = match.Rules;
        // Example: a Voting meeting with 4200 ms left reads "Voting (5s)", because ToCeilSeconds
        // rounds 4.2 up.
        string meetingText = rules.MeetingState == MeetingState.None
            ? "none"
            : $"{rules.MeetingState} ({MatchHudProjection.ToCeilSeconds(rules.StateRemainingMs)}s)";

        string statusText = $"Phase: {phase}\nMeeting: {meetingText}\nRole: {role}\nAlive: {alive}";
        // Match actions need the Action phase and a living player. Calling a meeting also needs no
        // meeting in progress, and the vote panel depends on the same action rule.
        bool canUseMatchActions = phase == MatchPhase.Action && alive;
        bool canCallMeeting = canUseMatchActions && rules.MeetingState == MeetingState.None;
        (bool showVoting, string voteLabelText, VoteOptionHudItem[] voteOptions, string voteLedgerText) voting =
            BuildVoting(match, myPeerId, canUseMatchActions);

        return new EscMenuHudState(
            statusText,
            canCallMeeting,
            voting.showVoting,
            voting.voteLabelText,
            voting.voteOptions,
            voting.voteLedgerText,
            isLeader);
    }

    private static (bool ShowVoting, string VoteLabelText, VoteOptionHudItem[] VoteOptions, string VoteLedgerText)
        BuildVoting(ButlersMansion.Match.Match match, int myPeerId, bool canUseVote)
    {
        var rules = match.Rules;
        // A dead player, or any meeting state other than Voting, gets a hidden panel with no
        // options and empty texts.
        if (rules.MeetingState != MeetingState.Voting || !canUseVote)
        {
            return (false, string.Empty, Array.Empty<VoteOptionHudItem>(), string.Empty);
        }

        // Ids missing from the roster fall back to "Peer N", so every ledger entry has a label.
        string PlayerName(int peerId) => match.Players.Find(peerId)?.DisplayName ?? $"Peer {peerId}";

        // The local vote shows the target's name, "Skip" for the skip id, or "not cast" when the
        // player has no entry yet.
        string yourVote = rules.Votes.TryGetValue(myPeerId, out int targetPeerId)
            ? MatchHudProjection.VoteTargetName(targetPeerId, PlayerName)
            : "not cast";

        // The options are the other living players followed by Skip. Skip uses VoteCastPacket.SkipVote, which
        // VoteTargetName turns back into "Skip".
        VoteOptionHudItem[] options = match.Players.Players
            .Where(player => player.IsAlive && player.PeerId != myPeerId)
            .Select(player => new VoteOptionHudItem(player.PeerId, player.DisplayName))
            .Append(new VoteOptionHudItem(VoteCastPacket.SkipVote, "Skip"))
            .ToArray();

        // Example: 12000 ms left and a skip vote give the label "Vote (12s) - yours: Skip".
        return (
            true,
            $"Vote ({MatchHudProjection.ToCeilSeconds(rules.StateRemainingMs)}s) - yours: {yourVote}",
            options,
            MatchHudProjection.BuildVoteLedger(rules.Votes, PlayerName));
    }
}
