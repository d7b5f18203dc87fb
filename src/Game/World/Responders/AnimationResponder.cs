/*
 * Plays a configured animation on an AnimationPlayer whenever a chosen event fires on any of the
 * listed emitter nodes. At runtime, _Ready resolves the player and has a WorldObjectEventListener
 * connect OnEventFired to those emitters, and _ExitTree disconnects them. In the editor that
 * wiring is skipped; the class only reports configuration warnings about its exported settings.
 */
using Godot;
using Godot.Collections;

namespace ButlersMansion.Game.World.Responders;

/// <summary>
/// Starts a named animation from an AnimationPlayer in response to any listed event.
/// </summary>
[Tool]
[GlobalClass]
public partial class AnimationResponder : Node
{
    /// <summary>
    /// OnEventFired compares incoming keys to this value exactly, so it must match the emitted
    /// event key.
    /// </summary>
    [Export(PropertyHint.Enum, "door.opened,door.closed,lightswitch.click,lamp.startup,lamp.shutdown,chore.sweep.started,chore.sweep.cancelled,chore.sweep.zone_started,chore.sweep.zone_cancelled,chore.sweep.zone_swept,chore.sweep.completed,chore.laundry.placed,chore.laundry.completed,chore.fix_leakage.started,chore.fix_leakage.cancelled,chore.fix_leakage.completed")]
    public string EventKey { get; set; } = string.Empty;

    [Export]
    public Array<NodePath> EmitterPaths { get; set; } = new();

    [Export]
    public NodePath AnimationPlayerPath { get; set; } = new NodePath();

    [Export]
    public string AnimationName { get; set; } = string.Empty;

    private WorldObjectEventListener? _listener;
    private AnimationPlayer? _player;

    public override void _Ready()
    {
        // The class runs as a tool script, so this guard keeps event connections from being made
        // inside the editor.
        if (Engine.IsEditorHint()) return;
        // If nothing at this path is an AnimationPlayer, this stays null and every event is
        // ignored.
        _player = GetNodeOrNull<AnimationPlayer>(AnimationPlayerPath);
        _listener = new WorldObjectEventListener(this, OnEventFired);
        _listener.ConnectAll(EventKey, EmitterPaths);
    }

    public override void _ExitTree()
    {
        if (Engine.IsEditorHint()) return;
        // The listener exists only if _Ready ran outside the editor, hence the null-conditional
        // call.
        _listener?.DisconnectAll();
    }

    public override string[] _GetConfigurationWarnings()
    {
        // The listener's warnings about the event key and emitters come first, followed by this
        // node's own checks.
        var warnings = new System.Collections.Generic.List<string>(WorldObjectEventListener.ComputeWarnings(this, EventKey, EmitterPaths));

        if (string.IsNullOrWhiteSpace(AnimationPlayerPath.ToString()))
        {
            warnings.Add("AnimationPlayerPath is empty.");
        }
        else
        {
            var node = GetNodeOrNull(AnimationPlayerPath);
            if (node == null) warnings.Add($"AnimationPlayerPath '{AnimationPlayerPath}' could not be resolved.");
            else if (node is not AnimationPlayer) warnings.Add($"AnimationPlayerPath '{AnimationPlayerPath}' is not an AnimationPlayer (got {node.GetType().Name}).");
        }

        if (string.IsNullOrWhiteSpace(AnimationName))
        {
            warnings.Add("AnimationName is empty.");
        }

        return warnings.ToArray();
    }

    public override void _ValidateProperty(Dictionary property)
    {
        // Recomputes the warnings on each property change, so the inspector reflects edits
        // immediately.
        if (Engine.IsEditorHint()) UpdateConfigurationWarnings();
    }

    private void OnEventFired(string eventKey)
    {
        if (eventKey != EventKey) return;
        if (_player == null) return;
        if (string.IsNullOrWhiteSpace(AnimationName)) return;

        _player.Play(new StringName(AnimationName));
    }
}
