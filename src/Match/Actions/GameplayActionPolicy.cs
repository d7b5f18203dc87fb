/*
 * Answers whether a server-side gameplay action may go ahead, and if not, why. Each check returns
 * a GameplayActionDecision. Callers combine these with FirstBlocked, or use
 * CanUseDefaultPlayerAction and CanUseActionPhase, which first require a known, living actor.
 * World-interaction outcomes are translated into action block reasons so that they reach the
 * client in one shared reason set.
 */
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.World;

namespace ButlersMansion.Match.Actions;

/// <summary>
/// Pure server-side action checks. This layer centralizes recurring "may this happen, and if
/// not why" decisions while leaking no main/UI state. Specific rules still decide their gameplay
/// meaning.
/// </summary>
public static class GameplayActionPolicy
{
    public static GameplayActionDecision CanUseDefaultPlayerAction(in ServerGameplayActionContext ctx)
    {
        // The known and alive checks run first, so an unknown or dead actor reports that reason
        // instead of a scene or phase block.
        var known = RequireKnownLivingActor(in ctx);
        if (!known.Allowed) return known;

        return FromInteractionAvailability(
            WorldInteractionPolicy.EvaluatePlayerInteraction(ctx.Phase, ctx.Scene, ctx.ActorAlive));
    }

    public static GameplayActionDecision CanUseActionPhase(in ServerGameplayActionContext ctx)
    {
        var known = RequireKnownLivingActor(in ctx);
        if (!known.Allowed) return known;

        return ctx.Phase == MatchPhase.Action
            ? GameplayActionDecision.Allow
            : GameplayActionDecision.Block(GameplayActionBlockReason.Phase);
    }

    public static GameplayActionDecision RequireKnownLivingActor(in ServerGameplayActionContext ctx)
    {
        if (!ctx.ActorKnown) return GameplayActionDecision.Block(GameplayActionBlockReason.UnknownActor);
        if (!ctx.ActorAlive) return GameplayActionDecision.Block(GameplayActionBlockReason.Dead);
        return GameplayActionDecision.Allow;
    }

    /// <summary>
    /// Occupant id 0 counts as empty; any other id blocks, even the actor's own.
    /// </summary>
    public static GameplayActionDecision RequireUnoccupied(int occupantPeerId)
        => occupantPeerId == 0
            ? GameplayActionDecision.Allow
            : GameplayActionDecision.Block(GameplayActionBlockReason.AlreadyOccupied);

    /// <summary>
    /// For example, actor 3 with occupant 3 is allowed, while occupant 0 or 5 is blocked with
    /// NotOccupant.
    /// </summary>
    public static GameplayActionDecision RequireOccupant(int actorPeerId, int occupantPeerId)
        => occupantPeerId == actorPeerId
            ? GameplayActionDecision.Allow
            : GameplayActionDecision.Block(GameplayActionBlockReason.NotOccupant);

    public static GameplayActionDecision RequireCapability(in ServerGameplayActionContext ctx, string capability)
        => ctx.HasCapability(capability)
            ? GameplayActionDecision.Allow
            : GameplayActionDecision.Block(GameplayActionBlockReason.MissingCapability);

    /// <summary>Returns the first non-allowed decision, otherwise Allow.</summary>
    public static GameplayActionDecision FirstBlocked(params GameplayActionDecision[] decisions)
    {
        // Decisions are checked in argument order, so the earliest blocked reason wins. Every
        // argument has already been evaluated before the call, and an empty list allows.
        foreach (var decision in decisions)
        {
            if (!decision.Allowed) return decision;
        }
        return GameplayActionDecision.Allow;
    }

    private static GameplayActionDecision FromInteractionAvailability(InteractionAvailability availability)
    {
        if (availability.IsAllowed) return GameplayActionDecision.Allow;
        // Any interaction reason without a direct counterpart falls back to RejectedByRules.
        var reason = availability.Reason switch
        {
            InteractionBlockReason.Dead => GameplayActionBlockReason.Dead,
            InteractionBlockReason.Scene => GameplayActionBlockReason.Scene,
            InteractionBlockReason.Phase => GameplayActionBlockReason.Phase,
            _ => GameplayActionBlockReason.RejectedByRules,
        };
        return GameplayActionDecision.Block(reason);
    }
}
