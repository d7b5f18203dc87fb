/*
 * Lets a player lock or unlock another lockable node in the same scene, with LockTargetPath
 * pointing at that node. The target is looked up again on every call and never cached. On the
 * server side, CreateServerObject hands the target's ObjectId, the authority mode, the capability
 * id and both labels to a ServerLockControl. On the client side, GetClientDescriptor decides
 * whether to offer a tap interaction and which label to show, based on the target's current lock
 * state. In the editor, Inspector validation refreshes the configuration warnings, so mistakes in
 * the path, the capability or the labels show up while editing.
 */
using System.Collections.Generic;
using ButlersMansion.Game.Items;
using ButlersMansion.Game.World.Interactions;
using Godot;

namespace ButlersMansion.Game.World.Locking;

/// <summary>
/// Interactable control that locks/unlocks another <see cref="ILockableSceneRoot"/> (e.g. a
/// <see cref="DoorObject"/>) in the same scene.
/// </summary>
[Tool]
[GlobalClass]
public partial class LockControlObject : InteractableObject
{
    /// <summary>
    /// Path to the lockable this control toggles, relative to this control's own node. Default
    /// <c>..</c> (the parent).
    /// </summary>
    [ExportGroup("Lock Control")]
    [Export] public NodePath LockTargetPath { get; set; } = new("..");

    /// <summary>
    /// Only RequiresCapability changes client behaviour: it adds a check that the player holds
    /// RequiredCapability. Manual controls skip that check.
    /// </summary>
    [Export] public LockControlAuthority Authority { get; set; } = LockControlAuthority.Manual;

    /// <summary>
    /// Required only when <see cref="Authority"/> is
    /// <see cref="LockControlAuthority.RequiresCapability"/>. Ignored for
    /// <see cref="LockControlAuthority.Manual"/> controls.
    /// </summary>
    [Export] public Capability? RequiredCapability { get; set; }

    /// <summary>
    /// Shown when the target is currently unlocked, because the action offered is the opposite of
    /// the target's current state.
    /// </summary>
    [Export] public string LockLabel { get; set; } = "Lock";
    [Export] public string UnlockLabel { get; set; } = "Unlock";

    /// <summary>
    /// The target id is resolved once, when the server object is built. If the path does not reach
    /// an IWorldObjectSource, an empty id is passed, which the configuration warnings flag.
    /// </summary>
    public override IServerWorldObject CreateServerObject()
    {
        var targetObjectId = ResolveTargetObjectId();
        return new ServerLockControl(
            EffectiveObjectId,
            GlobalPosition,
            targetObjectId,
            Authority,
            RequiredCapability?.EffectiveId,
            LockLabel,
            UnlockLabel);
    }

    /// <summary>
    /// Returns null, meaning no interaction is offered, when the player is not alive, lacks the
    /// required capability, or the path does not resolve to an ILockableSceneRoot.
    /// </summary>
    public override InteractionDescriptor? GetClientDescriptor(in InteractionContext ctx)
    {
        if (!ctx.IsAlive)
            return null;

        if (Authority == LockControlAuthority.RequiresCapability)
        {
            var cap = RequiredCapability?.EffectiveId;
            // A blank capability id counts as unmet, so the control stays hidden from every player
            // rather than open to all.
            if (string.IsNullOrWhiteSpace(cap) || !ctx.HasCapability(cap))
                return null;
        }

        var target = ResolveTargetSceneRoot();
        if (target is null)
            return null;

        // For example, a locked target gives a tap labelled with UnlockLabel ("Unlock" by
        // default).
        return InteractionDescriptor.Tap(target.IsLocked ? UnlockLabel : LockLabel, DisplayName);
    }

    public override string[] _GetConfigurationWarnings()
    {
        var warnings = new List<string>();

        // Path resolution is tried only when the path is non-blank, so a blank path reports just
        // one warning.
        if (string.IsNullOrWhiteSpace(LockTargetPath.ToString()))
        {
            warnings.Add("LockTargetPath is empty.");
        }
        else
        {
            var target = GetNodeOrNull<Node>(LockTargetPath);
            if (target is null)
            {
                warnings.Add($"LockTargetPath '{LockTargetPath}' could not be resolved.");
            }
            else
            {
                // The lockable check and the ObjectId check are independent, so one node can
                // trigger both warnings.
                if (target is not ILockableSceneRoot)
                    warnings.Add($"LockTargetPath '{LockTargetPath}' does not point to an ILockableSceneRoot (e.g. DoorObject).");

                if (target is not IWorldObjectSource source || string.IsNullOrWhiteSpace(source.ObjectId))
                    warnings.Add($"LockTargetPath '{LockTargetPath}' has no ObjectId; the server cannot link the lock.");
            }
        }

        if (Authority == LockControlAuthority.RequiresCapability && RequiredCapability is null)
            warnings.Add("Authority is RequiresCapability but RequiredCapability is unset; no player will be able to use this control.");

        if (string.IsNullOrWhiteSpace(LockLabel))
            warnings.Add("LockLabel is empty.");
        if (string.IsNullOrWhiteSpace(UnlockLabel))
            warnings.Add("UnlockLabel is empty.");

        return warnings.ToArray();
    }

    /// <summary>
    /// Runs for every property, so in the editor each Inspector refresh also recomputes the
    /// warnings.
    /// </summary>
    public override void _ValidateProperty(Godot.Collections.Dictionary property)
    {
        // Hide the inherited InteractionLabel from the Inspector; LockLabel/UnlockLabel are used instead.
        if (property.TryGetValue("name", out var nameVariant) && nameVariant.AsString() == "InteractionLabel")
            property["usage"] = (long)PropertyUsageFlags.NoEditor;

        if (Godot.Engine.IsEditorHint())
            UpdateConfigurationWarnings();
    }

    /// <summary>
    /// Falls back to an empty string when the node is missing or is not an IWorldObjectSource.
    /// </summary>
    private string ResolveTargetObjectId() =>
        GetNodeOrNull<Node>(LockTargetPath) is IWorldObjectSource source ? source.ObjectId : string.Empty;

    private ILockableSceneRoot? ResolveTargetSceneRoot() =>
        GetNodeOrNull<Node>(LockTargetPath) as ILockableSceneRoot;
}
