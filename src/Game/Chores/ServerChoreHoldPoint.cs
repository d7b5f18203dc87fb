/*
 * A hold-to-interact point for a chore on the server. It exposes the hold settings taken from its
 * ChoreInteractionSpec and offers a hold prompt only when the context allows it. Hold lifecycle
 * calls from the interaction system are forwarded to callbacks that the owning chore assigns after
 * construction, so those callbacks must be set before the point is used.
 */
using System;
using Godot;
using ButlersMansion.Game.World;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Match.World;
using ButlersMansion.Network.Protocol;
namespace ButlersMansion.Game.Chores
{
public class ServerChoreHoldPoint : IServerWorldObject, IInteractableHold, IInteractable
{
    public string Id { get; }
    public Vector3 Position { get; }
    public string ChoreId { get; }
    public ChoreInteractionSpec Interaction { get; }
    public string PartKey => Interaction.PartKey;
    public string ActionKey => Interaction.ActionKey;
    public string RequiredCapability => Interaction.NormalizedRequiredCapability;
    public float Duration => Interaction.HoldDuration;
    public string Verb => Interaction.EffectiveLabel;
    /// <summary>
    /// If CanPeerHold is left unset, every peer is blocked. If IsAlreadyComplete is left unset, the
    /// point counts as not complete.
    /// </summary>
    public Func<bool>? IsAlreadyComplete { get; set; }
    public Func<int, bool>? CanPeerHold { get; set; }
    public Action<int, WorldObjects>? OnHoldStarted { get; set; }
    public Action<int, WorldObjects>? OnHeld { get; set; }
    public Action<int, HoldCancelReason, WorldObjects>? OnHoldCancelled { get; set; }

    /// <summary>
    /// Builds a hold spec from the loose arguments, passing an empty action key.
    /// </summary>
    public ServerChoreHoldPoint(
        string id,
        Vector3 position,
        string choreId,
        string partKey,
        string requiredCapability,
        float duration,
        string verb)
        : this(id, position, choreId, ChoreInteractionSpec.Hold(partKey, string.Empty, verb, duration, requiredCapability))
    {
    }

    public ServerChoreHoldPoint(string id, Vector3 position, string choreId, ChoreInteractionSpec interaction)
    {
        Id = id;
        Position = position;
        ChoreId = choreId;
        Interaction = interaction;
    }

    public InteractionDescriptor? GetDescriptor(in InteractionContext ctx)
    {
        if (!ctx.IsAlive) return null;
        if (!ctx.HasCapability(RequiredCapability)) return null;
        // The result is compared against true, so a null callback and a false result both hide the
        // prompt.
        if (CanPeerHold?.Invoke(ctx.PeerId) != true) return null;
        if (IsAlreadyComplete?.Invoke() == true) return null;
        return InteractionDescriptor.Hold(Verb, Duration);
    }

    public void OnHoldBegin(int peerId, WorldObjects hub) => OnHoldStarted?.Invoke(peerId, hub);

    public void OnHoldComplete(int peerId, WorldObjects hub) => OnHeld?.Invoke(peerId, hub);

    public void OnHoldCancel(int peerId, HoldCancelReason reason, WorldObjects hub) =>
        OnHoldCancelled?.Invoke(peerId, reason, hub);

    public IPacket? BuildStatePacket() => null;

    /// <summary>
    /// This explicit IInteractable implementation routes to the public method, so both interface
    /// views return the same descriptor.
    /// </summary>
    InteractionDescriptor? IInteractable.GetDescriptor(in InteractionContext ctx) => GetDescriptor(in ctx);
}
}
