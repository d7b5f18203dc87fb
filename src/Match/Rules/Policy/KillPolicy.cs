/*
 * Decides whether a murderer may kill by returning the first reason that blocks the kill, or None.
 * EvaluateAmbient checks the gates that do not depend on a target, which are role, being alive,
 * phase, round state, meeting and cooldown. EvaluateTarget runs those same gates first and then
 * checks the victim, the distance and line of sight. Describe turns any reason into display text.
 * Callers fill the two input record structs with current values, and no state is kept between
 * calls.
 */
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Roles;
using ButlersMansion.Match.Rules.State;

namespace ButlersMansion.Match.Rules.Policy;

public static class KillPolicy
{
    /// <summary>
    /// Maximum kill distance in world units.
    /// </summary>
    public const float KillRange = 2.2f;

    /// <summary>
    /// Authoritative cooldown duration (ms) granted to a murderer after a successful kill.
    /// </summary>
    public const uint KillCooldownMs = 10_000;
    /// <summary>
    /// Cheap "is this even worth showing the kill button?" check.
    /// All non-target-specific gates live here; range/LoS live separately.
    /// </summary>
    public static KillBlockReason EvaluateAmbient(in AmbientInputs ctx)
    {
        // The checks run in a fixed order and return at the first failure, so a dead player who is
        // not the murderer gets NotMurderer rather than Dead. Changing the order changes which
        // reason is shown.
        if (ctx.MyRole != Role.Murderer)
            return KillBlockReason.NotMurderer;
        if (!ctx.IAmAlive)
            return KillBlockReason.Dead;
        if (ctx.Phase != MatchPhase.Action)
            return KillBlockReason.NotInActionPhase;
        if (!ctx.RoundStarted)
            return KillBlockReason.RoundNotStarted;
        if (ctx.Winner != RoundWinner.None)
            return KillBlockReason.RoundEnded;
        if (ctx.MeetingState == MeetingState.Voting)
            return KillBlockReason.VoteInProgress;
        // Any nonzero remaining time blocks the kill.
        if (ctx.CooldownRemainingMs > 0)
            return KillBlockReason.OnCooldown;
        return KillBlockReason.None;
    }

    /// <summary>
    /// Authoritative validation for a kill attempt against an explicit target.
    /// </summary>
    public static KillBlockReason EvaluateTarget(in AmbientInputs ctx, in TargetInputs target)
    {
        var ambient = EvaluateAmbient(in ctx);
        // Because the ambient gates are reused here, a targeted kill can never pass while the
        // ambient check would block the kill button.
        if (ambient != KillBlockReason.None) return ambient;

        if (target.TargetIsSelf) return KillBlockReason.SelfTarget;
        if (!target.TargetIsKnown) return KillBlockReason.UnknownTarget;
        if (!target.TargetIsAlive) return KillBlockReason.TargetDead;
        // Only an Innocent target qualifies, and every other role is rejected.
        if (target.TargetRole != Role.Innocent)
            return KillBlockReason.TargetNotInnocent;
        // This check comes before the range test, so an unknown position reports
        // TransformUnavailable instead of comparing an unreliable Distance.
        if (!target.DistanceKnown)
            return KillBlockReason.TransformUnavailable;
        // The comparison is strict, so a target at exactly 2.2 units is in range, while one at
        // 2.21 is OutOfRange.
        if (target.Distance > KillRange)
            return KillBlockReason.OutOfRange;
        if (!target.HasLineOfSight)
            return KillBlockReason.LineOfSightBlocked;

        return KillBlockReason.None;
    }

    /// <summary>
    /// Any enum value not listed falls through to the generic "Cannot kill" text.
    /// </summary>
    public static string Describe(KillBlockReason reason)
        => reason switch
        {
            KillBlockReason.None => "Ready",
            KillBlockReason.NotMurderer => "Only the murderer can kill",
            KillBlockReason.Dead => "You are dead",
            KillBlockReason.NotInActionPhase => "Round not in play",
            KillBlockReason.RoundNotStarted => "Round hasn't started",
            KillBlockReason.RoundEnded => "Round is over",
            KillBlockReason.VoteInProgress => "Voting in progress — kills disabled",
            KillBlockReason.OnCooldown => "Cooldown",
            KillBlockReason.SelfTarget => "Cannot kill yourself",
            KillBlockReason.UnknownTarget => "Target unknown",
            KillBlockReason.TargetDead => "Target already dead",
            KillBlockReason.TargetNotInnocent => "Target not a valid victim",
            KillBlockReason.TransformUnavailable => "Position not synchronized",
            KillBlockReason.OutOfRange => "Target out of range",
            KillBlockReason.LineOfSightBlocked => "Target not in line of sight",
            _ => "Cannot kill",
        };

    public readonly record struct AmbientInputs(
        Role MyRole,
        bool IAmAlive,
        MatchPhase Phase,
        bool RoundStarted,
        RoundWinner Winner,
        MeetingState MeetingState,
        uint CooldownRemainingMs);

    public readonly record struct TargetInputs(
        bool TargetIsSelf,
        bool TargetIsKnown,
        bool TargetIsAlive,
        Role TargetRole,
        bool DistanceKnown,
        float Distance,
        bool HasLineOfSight);
}
