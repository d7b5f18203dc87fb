/*
 * Restarts this particle system whenever the chosen world-object event fires on any of the listed
 * emitter nodes. At runtime, _Ready creates a WorldObjectEventListener that connects to the
 * emitters, and _ExitTree disconnects it. In the editor both methods return early, and the node
 * only refreshes its configuration warnings when a property is validated.
 */
using System.Collections.Generic;
using Godot;

namespace ButlersMansion.Game.World.Responders;

[Tool]
[GlobalClass]
public partial class ParticleResponder : GpuParticles3D
{
    [Export(PropertyHint.Enum, "door.opened,door.closed,lightswitch.click,lamp.startup,lamp.shutdown,chore.sweep.started,chore.sweep.cancelled,chore.sweep.zone_started,chore.sweep.zone_cancelled,chore.sweep.zone_swept,chore.sweep.completed,chore.laundry.placed,chore.laundry.completed,chore.fix_leakage.started,chore.fix_leakage.cancelled,chore.fix_leakage.completed")]
    public string EventKey { get; set; } = string.Empty;

    [Export]
    public Godot.Collections.Array<NodePath> EmitterPaths { get; set; } = new();

    private WorldObjectEventListener? _listener;

    public override void _Ready()
    {
        if (Engine.IsEditorHint())
        {
            return;
        }

        // The listener calls OnEventFired with each event key it receives.
        _listener = new WorldObjectEventListener(this, OnEventFired);
        // EventKey and EmitterPaths are read here, so changing them later does not reconnect the
        // listener.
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

    public override void _ValidateProperty(Godot.Collections.Dictionary property)
    {
        if (Engine.IsEditorHint())
        {
            UpdateConfigurationWarnings();
        }
    }

    private void OnEventFired(string eventKey)
    {
        // Keys other than EventKey are ignored, so only the chosen event triggers the effect.
        if (eventKey != EventKey)
        {
            return;
        }

        Restart();
    }
}
