/*
 * Immutable record of the Esc menu: status, meeting availability, voting panel contents and reset
 * visibility.
 */
using System;

namespace ButlersMansion.UI.Match.State;

public sealed record EscMenuHudState(
    string StatusText,
    bool CanCallMeeting,
    bool ShowVoting,
    string VoteLabelText,
    VoteOptionHudItem[] VoteOptions,
    string VoteLedgerText,
    bool ShowReset)
{
    /// <summary>
    /// Default: no active pawn, everything off, and an empty, non-null vote option array.
    /// </summary>
    public static EscMenuHudState Empty { get; } =
        new(
            StatusText: "No active pawn.",
            CanCallMeeting: false,
            ShowVoting: false,
            VoteLabelText: string.Empty,
            VoteOptions: Array.Empty<VoteOptionHudItem>(),
            VoteLedgerText: string.Empty,
            ShowReset: false);
}
