/*
 * Holds the server-side state of one sweep zone and hands its hold interaction to callbacks that
 * the owner sets after construction. The zone's key, action, required capability and duration are
 * all read from one ChoreInteractionSpec. GetDescriptor decides whether a player is offered the
 * sweep prompt. The begin, complete and cancel hooks forward to the matching callbacks, which may
 * be null.
 */
using System;
using Godot;
using ButlersMansion.Game.World;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Match.World;
using ButlersMansion.Match.Chores;
using ButlersMansion.Network.Protocol;

namespace ButlersMansion.Game.Chores.SweepFloor;

/// <summary>
/// Server-side state for a single sweep zone. Not a Node — just plain C#.
/// Implements IInteractableHold.
/// </summary>
public class ServerSweepZone : IServerWorldObject, IInteractableHold
{
    public string Id { get; }
    public Vector3 Position { get; }
    public string ChoreId { get; }
    public ChoreInteractionSpec Interaction { get; }
    /// <summary>
    /// These read through to Interaction on every access, so they always match the spec given to
    /// the constructor.
    /// </summary>
    public string ZoneKey => Interaction.PartKey;
    public string ActionKey => Interaction.ActionKey;
    public string RequiredCapability => Interaction.NormalizedRequiredCapability;
    public float Duration => Interaction.HoldDuration;

    // Injected callbacks
    public Func<bool>? IsAlreadySwept { get; set; }
    /// <summary>
    /// GetDescriptor treats a null CanPeerSweep as a refusal, but treats a null IsAlreadySwept as
    /// "not swept yet".
    /// </summary>
    public Func<int, bool>? CanPeerSweep { get; set; }
    public Action<int, WorldObjects>? OnSweepStarted { get; set; }
    public Action<int, WorldObjects>? OnSwept { get; set; }
    public Action<int, HoldCancelReason, WorldObjects>? OnSweepCancelled { get; set; }

    public ServerSweepZone(string id, Vector3 position, string choreId, string zoneKey, string requiredCapability, float duration)
        : this(id, position, choreId, BuildInteraction(zoneKey, requiredCapability, duration))
    {
    }

    public ServerSweepZone(string id, Vector3 position, string choreId, ChoreInteractionSpec interaction)
    {
        Id = id;
        Position = position;
        ChoreId = choreId;
        Interaction = interaction;
    }

    /// <summary>
    /// The action key "sweep" and label "Sweep" are fixed here; only the zone key, capability and
    /// duration vary.
    /// </summary>
    public static ChoreInteractionSpec BuildInteraction(string zoneKey, string requiredCapability, float duration)
    {
        return ChoreInteractionSpec.Hold(
            partKey: zoneKey,
            actionKey: "sweep",
            actionLabel: "Sweep",
            holdDuration: duration,
            requiredCapability: requiredCapability);
    }

    /// <summary>
    /// Checks run in order and any failure returns null, so no prompt is shown; only a live peer
    /// with the capability, permitted and facing an unswept zone gets a hold.
    /// </summary>
    public InteractionDescriptor? GetDescriptor(in InteractionContext ctx)
    {
        if (!ctx.IsAlive) return null;
        if (!ctx.HasCapability(this.RequiredCapability)) return null;
        // Comparing with true makes a missing callback deny the sweep rather than allow it.
        if (CanPeerSweep?.Invoke(ctx.PeerId) != true) return null;
        if (IsAlreadySwept?.Invoke() == true) return null;

        return InteractionDescriptor.Hold(Interaction.EffectiveLabel, Interaction.HoldDuration);
    }

    public void OnHoldBegin(int peerId, WorldObjects hub) => OnSweepStarted?.Invoke(peerId, hub);

    public void OnHoldComplete(int peerId, WorldObjects hub) => OnSwept?.Invoke(peerId, hub);

    public void OnHoldCancel(int peerId, HoldCancelReason reason, WorldObjects hub)
        => OnSweepCancelled?.Invoke(peerId, reason, hub);

    /// <summary>
    /// The zone sends no state packet of its own.
    /// </summary>
    public IPacket? BuildStatePacket() => null;
}
