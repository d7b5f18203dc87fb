/*
 * Holds the round data that the rules and its handlers change in place: bodies and their evidence,
 * ballots, winner, meeting stage and timing, status text and the next body id. ResetForPrepare and
 * BeginRound set every field back to its starting value. They differ only in RoundStarted and the
 * status message.
 */
using System.Collections.Generic;
using ButlersMansion.Match.Rules.State;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Match.Rules.State;

/// <summary>
/// Shared mutable state between MurderRoundRules and its server/client handlers.
/// Pure data — no Godot.
/// </summary>
internal sealed class RoundState
{
    public readonly List<BodyStateEntry> Bodies = new();
    /// <summary>
    /// Server-only evidence for each body in <see cref="Bodies"/>, keyed by the same body id.
    /// </summary>
    public readonly Dictionary<int, BodyEvidenceEntry> BodyEvidenceById = new();
    /// <summary>
    /// Maps each voter's peer id to the peer they voted for, or to the skip value.
    /// </summary>
    public readonly Dictionary<int, int> Votes = new();

    public RoundWinner Winner = RoundWinner.None;
    public MeetingState MeetingState = MeetingState.None;
    public bool RoundStarted;
    public string StatusMessage = string.Empty;
    /// <summary>
    /// Restarts at 1 on both resets, so body ids are unique only within one round.
    /// </summary>
    public int NextBodyId = 1;
    /// <summary>
    /// Absolute server deadline in GetTicksMsec milliseconds; 0 when no timed meeting stage is
    /// running.
    /// </summary>
    public ulong StateEndsAtMs;
    /// <summary>
    /// Together with StateReceivedAtClientMs, lets a receiver count down as the remaining time
    /// minus the time elapsed since receipt.
    /// </summary>
    public uint StateRemainingAtReceiveMs;
    public ulong StateReceivedAtClientMs;
    public ulong LocalKillCooldownEndsAtMs;

    public void ResetForPrepare()
    {
        Bodies.Clear();
        BodyEvidenceById.Clear();
        Votes.Clear();
        Winner = RoundWinner.None;
        MeetingState = MeetingState.None;
        RoundStarted = false;
        StatusMessage = string.Empty;
        NextBodyId = 1;
        StateEndsAtMs = 0;
        StateRemainingAtReceiveMs = 0;
        StateReceivedAtClientMs = 0;
        LocalKillCooldownEndsAtMs = 0;
    }

    public void BeginRound()
    {
        Bodies.Clear();
        BodyEvidenceById.Clear();
        Votes.Clear();
        Winner = RoundWinner.None;
        MeetingState = MeetingState.None;
        RoundStarted = true;
        StatusMessage = "Round started.";
        NextBodyId = 1;
        StateEndsAtMs = 0;
        StateRemainingAtReceiveMs = 0;
        StateReceivedAtClientMs = 0;
        LocalKillCooldownEndsAtMs = 0;
    }
}
