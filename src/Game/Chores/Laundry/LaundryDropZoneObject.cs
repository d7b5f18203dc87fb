using System.Collections.Generic;
using ButlersMansion.Game.World;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Match;
using ButlersMansion.Match.Chores;
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Game.Chores.Laundry;

/// <summary>
/// Scene spot where the clean laundry basket is placed. Offers a tap to a living player who
/// carries the basket and may still progress the laundry chore.
/// </summary>
[Tool, GlobalClass]
public partial class LaundryDropZoneObject : InteractableObject, IChorePartSource
{
    /// <summary>
    /// Capability the carried basket item must have; matches the laundry chore's requirement.
    /// </summary>
    public const string BasketCapability = "basket";

    [ExportGroup("Chore Link")]
    [Export] public string ChoreId { get; set; } = string.Empty;
    public string EffectiveChoreId => ChoreSceneIdentity.ResolveChoreId(this, ChoreId);

    private ChoreSystem? _chores;

    private ChoreInteractionSpec Interaction => ServerLaundryDropZone.BuildInteraction(BasketCapability);

    public override IServerWorldObject CreateServerObject()
    {
        return new ServerLaundryDropZone(EffectiveObjectId, GlobalPosition, EffectiveChoreId, Interaction);
    }

    public override void _Ready()
    {
        base._Ready();
        if (Engine.IsEditorHint()) return;

        // Without a match the prompt stays hidden.
        _chores = MatchNodeLookup.FindMatch(this)?.Chores;
    }

    public override string[] _GetConfigurationWarnings()
    {
        var warnings = new List<string>();
        ChoreNodeWarnings.AddOptionalStableIdWarnings(warnings, nameof(ChoreId), ChoreId);
        ChoreNodeWarnings.AddInteractionAreaWarning(this, warnings);
        return warnings.ToArray();
    }

    public override void _ValidateProperty(Godot.Collections.Dictionary property) =>
        ChoreNodeWarnings.HideInteractionLabelAndRefresh(this, property);

    public override InteractionDescriptor? GetClientDescriptor(in InteractionContext ctx)
    {
        if (!ctx.IsAlive) return null;
        if (!ctx.HasCapability(Interaction.NormalizedRequiredCapability)) return null;
        if (_chores?.CanLocalPeerProgressChore(EffectiveChoreId) != true) return null;
        // A delivered basket hides the prompt.
        if (_chores.TryGetState<ChoreStatePacket>(EffectiveChoreId, out var state) && state.IsComplete) return null;
        return InteractionDescriptor.Tap(Interaction.EffectiveLabel);
    }
}
