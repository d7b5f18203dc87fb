using System.Collections.Generic;
using System.Linq;
using ButlersMansion.Game.World;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Match;
using ButlersMansion.Match.Chores;
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Game.Chores.SweepFloor;

/// <summary>
/// One patch of floor of a sweep chore. Offers a hold to a living player who carries a broom and
/// may still progress the chore, until the zone is swept.
/// </summary>
[Tool, GlobalClass]
public partial class SweepZoneObject : InteractableObject, IChorePartSource
{
    /// <summary>
    /// Capability the carried item must have to sweep; matches the sweep chore's requirement.
    /// </summary>
    public const string BroomCapability = "broom";

    [ExportGroup("Chore Link")]
    [Export] public string ChoreId { get; set; } = string.Empty;
    public string EffectiveChoreId => ChoreSceneIdentity.ResolveChoreId(this, ChoreId);

    /// <summary>
    /// Key of this zone within its chore; unique per chore, also the step key in chore state.
    /// </summary>
    [Export] public string ZoneKey { get; set; } = string.Empty;

    [ExportGroup("Interaction")]
    [Export] public float HoldDuration { get; set; } = 3.0f;

    private ChoreSystem? _chores;

    private ChoreInteractionSpec Interaction => ServerSweepZone.BuildInteraction(ZoneKey, BroomCapability, HoldDuration);

    public override IServerWorldObject CreateServerObject()
    {
        return new ServerSweepZone(EffectiveObjectId, GlobalPosition, EffectiveChoreId, Interaction);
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
        if (string.IsNullOrWhiteSpace(ZoneKey))
            warnings.Add("ZoneKey is empty; the zone will be skipped.");
        if (HoldDuration <= 0)
            warnings.Add("HoldDuration should be greater than zero.");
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
        if (IsSwept()) return null;
        return InteractionDescriptor.Hold(Interaction.EffectiveLabel, Interaction.HoldDuration);
    }

    /// <summary>
    /// An unknown chore state reads as not swept.
    /// </summary>
    private bool IsSwept()
    {
        if (_chores == null) return false;
        if (!_chores.TryGetState<ChoreStatePacket>(EffectiveChoreId, out var state)) return false;
        return state.IsComplete || state.Steps.Any(step => step.Key == ZoneKey && step.IsComplete);
    }
}
