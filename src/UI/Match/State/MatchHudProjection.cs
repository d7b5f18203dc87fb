/*
 * Formats plain match values into HUD state records and never reads the match itself. Each Build
 * method takes values already gathered by MatchHudDomainProjection or EscMenuHudProjection and
 * returns the texts, flags and colors for one HUD section. ToCeilSeconds is the shared rounding
 * for every countdown, and VoteTargetName and BuildVoteLedger serve the vote panel. BuildResult is
 * the only method that reads outside state, namely the current UiColorScheme.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Match.Players;
using ButlersMansion.Match.Roles;
using ButlersMansion.Match.Rules.Policy;
using ButlersMansion.Match.Rules.State;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.UI.Theme;
using Godot;

namespace ButlersMansion.UI.Match.State;

public static class MatchHudProjection
{
    public static MeetingHudState BuildMeeting(
        MeetingState state,
        string statusMessage,
        uint remainingMs)
    {
        if (state == MeetingState.None)
        {
            return MeetingHudState.Hidden;
        }

        // A meeting state other than the three listed is still shown, but with an empty title.
        string title = state switch
        {
            MeetingState.Notice => "Meeting Called",
            MeetingState.Voting => "Voting Open",
            MeetingState.VoteResult => "Vote Result",
            _ => string.Empty,
        };

        return new MeetingHudState(
            IsVisible: true,
            State: state,
            Title: title,
            Message: statusMessage ?? string.Empty,
            RemainingSeconds: ToCeilSeconds(remainingMs));
    }

    public static PrepareHudState BuildPrepare(
        IReadOnlyList<MatchPlayer> players,
        int myPeerId,
        int minPlayers,
        bool isLeader,
        bool countdownActive,
        int countdownSeconds,
        bool isStarting)
    {
        // The roster keeps the order in which the players are given.
        var roster = players
            .Select(p => new RosterHudItem(
                p.PeerId,
                p.DisplayName,
                p.IsLeader,
                p.IsReady,
                p.PeerId == myPeerId,
                BuildRosterLabel(p, p.PeerId == myPeerId)))
            .ToArray();

        // A local player who is missing from the list counts as not ready, so the button offers
        // "Ready up".
        bool selfReady = players
            .FirstOrDefault(p => p.PeerId == myPeerId)
            ?.IsReady == true;

        bool canBeginMatch = players.Count >= minPlayers;
        // The Count check is needed because All is true for an empty list, so an empty roster is
        // never "everyone ready".
        bool everyoneReady = players.Count > 0 && players.All(p => p.IsReady);

        // The order of priority is loading, then countdown, then player count, then readiness.
        // Example: 2 players against a minimum of 4 with no countdown gives "Waiting for players
        // (2/4)".
        string statusText = isStarting
            ? "Loading mansion..."
            : countdownActive
                ? $"Starting in {countdownSeconds}s"
                : !canBeginMatch
                    ? $"Waiting for players ({players.Count}/{minPlayers})"
                    : !everyoneReady
                        ? "Waiting for everyone to ready up"
                        : "All ready";

        // The begin-match button is always hidden and disabled here, and NextReadyValue is the
        // inverse of the player's current ready flag.
        return new PrepareHudState(
            IsConnected: true,
            Roster: roster,
            StatusText: statusText,
            ReadyButtonText: selfReady ? "Cancel Ready" : "Ready up",
            ReadyButtonDisabled: isStarting,
            ShowBeginMatchButton: false,
            BeginMatchButtonDisabled: true,
            NextReadyValue: !selfReady,
            CountdownVisible: countdownActive,
            CountdownSeconds: countdownSeconds,
            IsStarting: isStarting);
    }

    /// <summary>
    /// Only the leader sees the Begin Action button; any role other than Innocent or Murderer shows
    /// the assigning text.
    /// </summary>
    public static RoleRevealHudState BuildRoleReveal(Role role, bool isLeader) => new(
        Role: role,
        RoleText: role switch
        {
            Role.Innocent => "You are: Innocent",
            Role.Murderer => "You are: the Murderer",
            _ => "Assigning role...",
        },
        HintText: isLeader
            ? "Press Begin Action when ready"
            : "Waiting for the leader to begin action...",
        ShowBeginActionButton: isLeader,
        BeginActionButtonDisabled: false);

    public static ActionHudState BuildAction(
        Role role,
        bool alive,
        KillBlockReason killReason,
        uint killCooldownRemainingMs,
        InteractionHudState interaction,
        string deathStatusText = "You are dead")
    {
        string roleText = $"Role: {role}";

        // A dead player gets the supplied death text in place of the kill or survival line.
        if (!alive)
        {
            return new ActionHudState(roleText, deathStatusText, interaction);
        }

        if (role == Role.Murderer)
        {
            // Example: on cooldown with 2500 ms left, the text reads "Kill: cooldown 3s". Reasons
            // without their own text use KillPolicy.Describe.
            string killText = killReason switch
            {
                KillBlockReason.None => "Kill: ready",
                KillBlockReason.OnCooldown
                    => $"Kill: cooldown {ToCeilSeconds(killCooldownRemainingMs)}s",
                KillBlockReason.VoteInProgress => "Kill: LOCKED - voting in progress",
                _ => "Kill: " + KillPolicy.Describe(killReason),
            };

            return new ActionHudState(roleText, killText, interaction);
        }

        // Innocents, and any other living role, see the plain "Stay alive" hint.
        return new ActionHudState(roleText, "Stay alive", interaction);
    }

    public static ResultHudState BuildResult(
        Role role,
        RoundWinner winner,
        string statusMessage)
    {
        RoundOutcomeKind outcome = ResolveOutcomeKind(role, winner);
        // The colors are read from the scheme current at build time. With no winner the title
        // falls back to "Vote Result", and the overlay stays inactive.
        UiColorScheme colors = UiColorScheme.Current;
        return new ResultHudState(
            TitleText: winner switch
            {
                RoundWinner.Innocents => "Innocents Win",
                RoundWinner.Murderer => "Murderer Wins",
                _ => "Vote Result",
            },
            StatusText: statusMessage ?? string.Empty)
        {
            // The outcome overlay is up from the moment the round has a winner until the reset to
            // Prepare clears it.
            IsActive = winner != RoundWinner.None,
            AccentColor = outcome switch
            {
                RoundOutcomeKind.Won => colors.StatusSuccess,
                RoundOutcomeKind.Lost => colors.StatusWarning,
                _ => colors.TextPrimary,
            },
            SubtitleText = outcome switch
            {
                RoundOutcomeKind.Won => "Victory",
                RoundOutcomeKind.Lost => "Defeat",
                RoundOutcomeKind.Spectator => "Spectating",
                _ => string.Empty,
            },
            FlavorText = statusMessage ?? string.Empty,
        };
    }

    /// <summary>
    /// The local player's outcome of a round: None while nobody has won, Spectator for a player
    /// without a role, otherwise Won when the winning side is the player's own and Lost when not.
    /// </summary>
    public static RoundOutcomeKind ResolveOutcomeKind(Role role, RoundWinner winner)
    {
        if (winner == RoundWinner.None)
        {
            return RoundOutcomeKind.None;
        }

        // A role other than Innocent or Murderer is treated as spectating whatever side won.
        return role switch
        {
            Role.Innocent => winner == RoundWinner.Innocents ? RoundOutcomeKind.Won : RoundOutcomeKind.Lost,
            Role.Murderer => winner == RoundWinner.Murderer ? RoundOutcomeKind.Won : RoundOutcomeKind.Lost,
            _ => RoundOutcomeKind.Spectator,
        };
    }

    public static TaskListHudState BuildTasks(
        IReadOnlyList<string> assigned,
        IReadOnlyCollection<string> completed,
        Func<string, string> displayNameFor,
        Func<string, IChoreStatePacket?> stateFor)
    {
        // A player with no assigned chores gets the hidden empty list.
        if (assigned.Count == 0)
        {
            return TaskListHudState.Empty;
        }

        var items = new TaskHudItem[assigned.Count];
        for (int i = 0; i < assigned.Count; i++)
        {
            string choreId = assigned[i];
            IChoreStatePacket? state = stateFor(choreId);
            // A chore counts as complete if either the completed set or its state packet says so.
            bool isComplete = completed.Contains(choreId) || state?.IsComplete == true;

            // Without a state packet, a chore has no steps.
            TaskStepHudItem[] steps = state?.Steps
                .Select(step => new TaskStepHudItem(step.Key, step.IsComplete, step.Progress01))
                .ToArray()
                ?? Array.Empty<TaskStepHudItem>();

            // The packet's progress is used when there is one; otherwise progress is 1 when
            // complete and 0 when not.
            items[i] = new TaskHudItem(
                ChoreId: choreId,
                DisplayName: displayNameFor(choreId),
                IsComplete: isComplete,
                Progress01: state?.Progress01 ?? (isComplete ? 1f : 0f),
                Steps: steps);
        }

        return new TaskListHudState(IsVisible: true, Items: items);
    }

    /// <summary>
    /// Example: a Hold interaction with key E and verb "Search" gives "Hold E - Search"; other
    /// kinds drop "Hold".
    /// </summary>
    public static string BuildInteractionPrompt(Key key, InteractionDescriptor descriptor)
    {
        string keyText = key.ToString();
        return descriptor.Kind == InteractionKind.Hold
            ? $"Hold {keyText} - {descriptor.Verb}"
            : $"{keyText} - {descriptor.Verb}";
    }

    public static string BuildVoteLedger(
        IReadOnlyDictionary<int, int> votes,
        Func<int, string> playerName)
    {
        if (votes.Count == 0)
        {
            return "No votes cast.";
        }

        // Writes one line per voter as "voter -> target", sorted by voter name; playerName is
        // called again to build each line.
        return string.Join("\n", votes
            .OrderBy(v => playerName(v.Key))
            .Select(v => $"{playerName(v.Key)} -> {VoteTargetName(v.Value, playerName)}"));
    }

    /// <summary>
    /// The skip id is mapped to "Skip" before any name lookup, so it never reaches playerName.
    /// </summary>
    public static string VoteTargetName(int targetPeerId, Func<int, string> playerName)
        => targetPeerId == VoteCastPacket.SkipVote
            ? "Skip"
            : playerName(targetPeerId);

    /// <summary>
    /// Rounds up, so a countdown shows 1s until it reaches zero: 0 gives 0, 1 and 1000 give 1, and
    /// 1001 gives 2.
    /// </summary>
    public static int ToCeilSeconds(uint ms) => Mathf.CeilToInt(ms / 1000f);

    /// <summary>
    /// Example: a leader who is ready and is the local player reads "Name * ready (you)".
    /// </summary>
    private static string BuildRosterLabel(MatchPlayer player, bool isSelf)
    {
        string leaderMark = player.IsLeader ? " *" : string.Empty;
        string readyText = player.IsReady ? " ready" : string.Empty;
        string selfText = isSelf ? " (you)" : string.Empty;
        return player.DisplayName + leaderMark + readyText + selfText;
    }
}
