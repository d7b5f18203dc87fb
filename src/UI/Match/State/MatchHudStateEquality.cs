/*
 * Compares HUD section states member by member, so callers can tell whether a rebuilt state
 * differs from the one on screen. Array members are compared element by element with
 * SequenceEqual, and task progress is compared with a small tolerance.
 */
using System;
using System.Linq;

namespace ButlersMansion.UI.Match.State;

internal static class MatchHudStateEquality
{
    /// <summary>
    /// Every member takes part, and roster items are compared through their own Equals.
    /// </summary>
    public static bool PrepareEquals(PrepareHudState a, PrepareHudState b)
        => a.IsConnected == b.IsConnected &&
           a.StatusText == b.StatusText &&
           a.ReadyButtonText == b.ReadyButtonText &&
           a.ReadyButtonDisabled == b.ReadyButtonDisabled &&
           a.ShowBeginMatchButton == b.ShowBeginMatchButton &&
           a.BeginMatchButtonDisabled == b.BeginMatchButtonDisabled &&
           a.NextReadyValue == b.NextReadyValue &&
           a.CountdownVisible == b.CountdownVisible &&
           a.CountdownSeconds == b.CountdownSeconds &&
           a.IsStarting == b.IsStarting &&
           a.Roster.SequenceEqual(b.Roster);

    /// <summary>
    /// The lengths are checked first because Zip stops at the shorter array and would otherwise
    /// miss extra items.
    /// </summary>
    public static bool TasksEqual(TaskListHudState a, TaskListHudState b)
    {
        if (a.IsVisible != b.IsVisible || a.Items.Length != b.Items.Length)
        {
            return false;
        }

        // Progress goes through NearlyEqual, so a change under 0.001 does not count as a
        // difference; steps are compared element by element.
        return a.Items.Zip(b.Items).All(pair =>
            pair.First.ChoreId == pair.Second.ChoreId &&
            pair.First.DisplayName == pair.Second.DisplayName &&
            pair.First.IsComplete == pair.Second.IsComplete &&
            NearlyEqual(pair.First.Progress01, pair.Second.Progress01) &&
            pair.First.Steps.SequenceEqual(pair.Second.Steps));
    }

    /// <summary>
    /// Every member takes part, and vote options are compared element by element.
    /// </summary>
    public static bool EscMenuEquals(EscMenuHudState a, EscMenuHudState b)
        => a.StatusText == b.StatusText &&
           a.CanCallMeeting == b.CanCallMeeting &&
           a.ShowVoting == b.ShowVoting &&
           a.VoteLabelText == b.VoteLabelText &&
           a.VoteLedgerText == b.VoteLedgerText &&
           a.ShowReset == b.ShowReset &&
           a.VoteOptions.SequenceEqual(b.VoteOptions);

    /// <summary>
    /// Slots are compared element by element; each slot's Available list is compared by reference,
    /// as the projection reuses one list per slot.
    /// </summary>
    public static bool WardrobeEquals(WardrobeHudState a, WardrobeHudState b)
        => a.IsActive == b.IsActive &&
           a.Slots.SequenceEqual(b.Slots);

    /// <summary>
    /// Example: 0.5 and 0.5004 count as equal, while 0.5 and 0.502 do not.
    /// </summary>
    private static bool NearlyEqual(float a, float b) => Math.Abs(a - b) < 0.001f;
}
