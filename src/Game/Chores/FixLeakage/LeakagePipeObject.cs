/*
 * A Godot scene node for a leaking pipe. The client offers it as a hold-to-fix interaction and
 * recolors it once its chore is complete. CreateServerObject builds the server-side pipe from the
 * same ChoreInteractionSpec that drives the client prompt, so both sides agree on the hold. At
 * runtime, _Ready copies the material and subscribes to the match's chore state changes, and
 * _ExitTree undoes the subscription. Configuration warnings flag bad exported values.
 */
using System.Collections.Generic;
using Godot;
using ButlersMansion.Game.World;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Match;
using ButlersMansion.Game.Chores.FixLeakage;
using ButlersMansion.Match.Chores;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Game.Chores.FixLeakage;

[Tool, GlobalClass]
public partial class LeakagePipeObject : InteractableObject, IChorePartSource
{
    [ExportGroup("Chore Link")]
    [Export] public string ChoreId { get; set; } = string.Empty;
    public string EffectiveChoreId => ChoreSceneIdentity.ResolveChoreId(this, ChoreId);

    [ExportGroup("Interaction")]
    [Export] public float HoldDuration { get; set; } = 2.5f;

    [ExportGroup("Visuals")]
    [Export] public Color LeakingColor { get; set; } = new(0.2f, 0.6f, 0.9f, 1f);
    [Export] public Color FixedColor { get; set; } = new(0.35f, 0.75f, 0.4f, 1f);

    private MeshInstance3D _mesh = null!;
    private StandardMaterial3D _material = null!;
    private ChoreSystem? _chores;

    /// <summary>
    /// Rebuilt on every access from the current HoldDuration, so a changed duration reaches both
    /// the prompt and the server object.
    /// </summary>
    private ChoreInteractionSpec Interaction => ServerLeakagePipe.BuildInteraction(HoldDuration);

    public override IServerWorldObject CreateServerObject()
    {
        return new ServerLeakagePipe(
            EffectiveObjectId,
            GlobalPosition,
            EffectiveChoreId,
            Interaction
        );
    }

    public override void _Ready()
    {
        base._Ready();
        // As a Tool class this also runs in the editor, where mesh and match lookups are skipped.
        if (Engine.IsEditorHint()) return;

        _mesh = GetNode<MeshInstance3D>("Mesh");
        if (_mesh.MaterialOverride is StandardMaterial3D existingMaterial)
        {
            // Duplicating keeps the color change local to this pipe when the material resource is
            // shared. If the override is not a StandardMaterial3D, _material stays null and the
            // pipe is never recolored.
            _material = (StandardMaterial3D)existingMaterial.Duplicate();
            _mesh.MaterialOverride = _material;
        }

        _chores = MatchNodeLookup.FindMatch(this)?.Chores;
        if (_chores != null)
        {
            _chores.StateChanged += OnChoreStateChanged;
            // Applies the current state at once, because the chore may already be complete before
            // the subscription exists.
            UpdateVisualFromState();
        }
    }

    public override void _ExitTree()
    {
        if (Engine.IsEditorHint()) return;

        // The chore system may already be freed when this node leaves the tree.
        if (_chores != null && GodotObject.IsInstanceValid(_chores))
        {
            _chores.StateChanged -= OnChoreStateChanged;
        }
        base._ExitTree();
    }

    public override string[] _GetConfigurationWarnings()
    {
        var warnings = new List<string>();
        ChoreNodeWarnings.AddOptionalStableIdWarnings(warnings, nameof(ChoreId), ChoreId);
        if (HoldDuration <= 0)
            warnings.Add("HoldDuration should be greater than zero.");
        ChoreNodeWarnings.AddMeshWarning(this, warnings);
        ChoreNodeWarnings.AddInteractionAreaWarning(this, warnings);
        return warnings.ToArray();
    }

    public override void _ValidateProperty(Godot.Collections.Dictionary property) =>
        ChoreNodeWarnings.HideInteractionLabelAndRefresh(this, property);

    public override InteractionDescriptor? GetClientDescriptor(in InteractionContext ctx)
    {
        if (!ctx.IsAlive) return null;
        // Comparing with true also hides the prompt when no chore system was found.
        if (_chores?.CanLocalPeerProgressChore(EffectiveChoreId) != true) return null;
        if (IsFixed()) return null;
        return InteractionDescriptor.Hold(Interaction.EffectiveLabel, Interaction.HoldDuration);
    }

    private bool IsFixed()
    {
        if (_chores == null) return false;
        // A chore with no recorded state counts as not fixed, so the pipe keeps its leaking color.
        if (!_chores.TryGetState<ChoreStatePacket>(EffectiveChoreId, out var state)) return false;
        return state.IsComplete;
    }

    private void OnChoreStateChanged(string choreId)
    {
        // React specifically to this object's chore changing
        if (choreId != EffectiveChoreId) return; 
        UpdateVisualFromState();
    }

    private void UpdateVisualFromState()
    {
        if (_material == null) return;
        _material.AlbedoColor = IsFixed() ? FixedColor : LeakingColor;
    }
}
