/*
 * Server-side tap target where a peer places the laundry basket for a chore, using a
 * ChoreInteractionSpec that is given directly or built as a "drop_zone"/"place" tap. Callers set
 * three callbacks: GetDescriptor offers the tap only when CanPeerPlace allows the peer and
 * IsAlreadyComplete does not block, and OnTap forwards to OnPlaced.
 */
using System;
using ButlersMansion.Game.World;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Match.World;
using ButlersMansion.Network.Protocol;
using Godot;

namespace ButlersMansion.Game.Chores.Laundry;

public class ServerLaundryDropZone : IServerWorldObject, IInteractableTap
{
    public string Id { get; }
    public Vector3 Position { get; }
    public string ChoreId { get; }
    public ChoreInteractionSpec Interaction { get; }
    public string PartKey => Interaction.PartKey;
    public string ActionKey => Interaction.ActionKey;
    public string RequiredCapability => Interaction.NormalizedRequiredCapability;

    /// <summary>Returns true when placement is currently blocked.</summary>
    public Func<bool>? IsAlreadyComplete { get; set; }

    /// <summary>Returns true if the requesting peer may place the basket.</summary>
    public Func<int, bool>? CanPeerPlace { get; set; }

    /// <summary>Called server-side when a peer's place request succeeds.</summary>
    public Action<int, WorldObjects>? OnPlaced { get; set; }

    public ServerLaundryDropZone(string id, Vector3 position, string choreId,
        string requiredCapability)
        : this(id, position, choreId, BuildInteraction(requiredCapability))
    {
    }

    public ServerLaundryDropZone(string id, Vector3 position, string choreId,
        ChoreInteractionSpec interaction)
    {
        Id = id;
        Position = position;
        ChoreId = choreId;
        Interaction = interaction;
    }

    public static ChoreInteractionSpec BuildInteraction(string requiredCapability)
        => ChoreInteractionSpec.Tap(
            partKey: "drop_zone",
            actionKey: "place",
            label: "Place basket",
            requiredCapability: requiredCapability);

    public InteractionDescriptor? GetDescriptor(in InteractionContext ctx)
    {
        if (!ctx.IsAlive) return null;
        if (!ctx.HasCapability(RequiredCapability)) return null;
        // An unset CanPeerPlace hides the tap, since null is not true, while an unset
        // IsAlreadyComplete below never blocks.
        if (CanPeerPlace?.Invoke(ctx.PeerId) != true) return null;
        if (IsAlreadyComplete?.Invoke() == true) return null;
        return InteractionDescriptor.Tap(Interaction.EffectiveLabel);
    }

    /// <summary>
    /// The descriptor conditions are not rechecked here, and an unset OnPlaced makes the tap do
    /// nothing.
    /// </summary>
    public void OnTap(int peerId, WorldObjects hub) => OnPlaced?.Invoke(peerId, hub);

    public IPacket? BuildStatePacket() => null;
}
