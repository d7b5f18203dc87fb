/*
 * Plays this 3D audio player's stream in response to world-object events, routing it to a
 * settings-resolved SFX bus when no bus has been authored. At runtime _Ready builds a
 * WorldObjectEventListener with OnEventFired as its callback and connects it to EventKey across
 * EmitterPaths, and _ExitTree disconnects it. In the editor, the lifecycle hooks only refresh
 * configuration warnings.
 */
using Godot;
using Godot.Collections;
using System;

using ButlersMansion.Core.Settings;

namespace ButlersMansion.Game.World.Responders;

/// <summary>
/// Plays the node's own AudioStreamPlayer3D when ANY emitter fires EventKey.
/// Does nothing in the editor. Never autoplays — only responds to the event.
/// </summary>
[Tool]
[GlobalClass]
public partial class SoundResponder : AudioStreamPlayer3D
{
    [Export(PropertyHint.Enum,
        "door.opened,door.closed,lightswitch.click,lamp.startup,lamp.shutdown,chore.sweep.started,chore.sweep.cancelled,chore.sweep.zone_started,chore.sweep.zone_cancelled,chore.sweep.zone_swept,chore.sweep.completed,chore.laundry.placed,chore.laundry.completed,chore.fix_leakage.started,chore.fix_leakage.cancelled,chore.fix_leakage.completed"
    )]
    public string EventKey { get; set; } = string.Empty;

    [Export] public Array<NodePath> EmitterPaths { get; set; } = new Array<NodePath>();

    /// <summary>
    /// Assigned only in _Ready at runtime; the null-conditional in _ExitTree covers the case where
    /// it was never assigned.
    /// </summary>
    private WorldObjectEventListener _listener = null!;

    public override void _Ready()
    {
        if (Engine.IsEditorHint())
        {
            return;
        }

        // No authored bus: default to the SFX bus.
        if (string.IsNullOrWhiteSpace(Bus) || Bus == "Master")
        {
            // A bus named "Master" counts as unauthored too, so players left on Godot's default
            // bus are also moved.
            Bus = SettingsService.ResolveBus("Sfx");
        }

        _listener = new WorldObjectEventListener(this, OnEventFired);
        _listener.ConnectAll(EventKey, EmitterPaths);
    }

    public override void _ExitTree()
    {
        if (Engine.IsEditorHint())
        {
            return;
        }

        _listener?.DisconnectAll();
    }

    public override string[] _GetConfigurationWarnings() =>
        WorldObjectEventListener.ComputeWarnings(this, EventKey, EmitterPaths);

    /// <summary>
    /// Runs as the inspector validates each property, so warnings refresh while EmitterPaths or
    /// EventKey are edited.
    /// </summary>
    public override void _ValidateProperty(Dictionary property)
    {
        if (Engine.IsEditorHint())
        {
            UpdateConfigurationWarnings();
        }
    }

    private void OnEventFired(string eventKey)
    {
        if (eventKey != EventKey)
        {
            return;
        }

        // With no stream assigned, the event is ignored rather than calling Play.
        if (Stream is null)
        {
            return;
        }

        Play();
    }
}
