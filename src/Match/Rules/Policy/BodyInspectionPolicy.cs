/*
 * Decides whether a body inspection is allowed by running checks in a fixed order: action phase,
 * body existence, evidence, the inspector's transform, then range. The first failing check's
 * reason is returned.
 */
using ButlersMansion.Match.Actions;

namespace ButlersMansion.Match.Rules.Policy;

internal static class BodyInspectionPolicy
{
    public const float MaxInspectionDistanceMeters = 2.75f;
    public const uint BasicDeathTimeUncertaintyMs = 15_000;

    public static GameplayActionDecision Evaluate(in ServerGameplayActionContext ctx, bool bodyExists, bool evidenceExists, bool hasInspectorTransform, float distanceMeters)
    {
        var phase = GameplayActionPolicy.CanUseActionPhase(ctx);
        if (!phase.Allowed) return phase;
        if (!bodyExists) return GameplayActionDecision.Block(GameplayActionBlockReason.UnknownTarget);
        if (!evidenceExists) return GameplayActionDecision.Block(GameplayActionBlockReason.TargetUnavailable);
        if (!hasInspectorTransform) return GameplayActionDecision.Block(GameplayActionBlockReason.TransformUnavailable);
        // The comparison is strict, so a distance of exactly 2.75 meters is still allowed.
        if (distanceMeters > MaxInspectionDistanceMeters) return GameplayActionDecision.Block(GameplayActionBlockReason.OutOfRange);
        return GameplayActionDecision.Allow;
    }
}
