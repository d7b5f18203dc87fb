using ButlersMansion.Core;
using ButlersMansion.Core.Logging;
using Godot;

namespace ButlersMansion.Game.World.Responders;

/// <summary>
/// Shared event-listening behavior for world responders. Holds a configured event key
/// and a set of NodePath emitters. ConnectAll wires every emitter's EventFired signal
/// to the responder's handler through a Callable built from the supplied delegate. DisconnectAll
/// reverses those connects in _ExitTree. ComputeWarnings returns human-readable strings
/// that the host should forward to listener.ConfigurationWarning so the editor flags
/// misconfigured wiring before runtime.
/// </summary>
public sealed class WorldObjectEventListener
{
    /// <summary>
    /// Must match the signal name declared by emitters. ComputeWarnings flags nodes that lack it.
    /// </summary>
    private const string EventFiredSignalName = "EventFired";

    /// <summary>
    /// Comma-separated runtime event keys accepted by world responders. These strings are intentionally
    /// persisted in scenes rather than hard-coded at each emitter call site.
    /// </summary>
    public const string EventKeyHint =
        "door.opened,door.closed,lightswitch.click,lamp.startup,lamp.shutdown," +
        "chore.sweep.started,chore.sweep.cancelled,chore.sweep.zone_started,chore.sweep.zone_cancelled," +
        "chore.sweep.zone_swept,chore.sweep.completed,chore.laundry.placed,chore.laundry.completed," +
        "chore.fix_leakage.started,chore.fix_leakage.cancelled,chore.fix_leakage.completed";

    private readonly Node _owner;
    private readonly System.Action<string> _onEvent;
    private Callable _callable;
    private readonly System.Collections.Generic.List<IWorldObjectEventEmitter> _connected = new();

    public WorldObjectEventListener(Node owner, System.Action<string> onEvent)
    {
        _owner = owner;
        _onEvent = onEvent;
    }

    /// <summary>
    /// Resolves every NodePath against _owner and connects the responder's handler to that
    /// emitter's EventFired signal when it is an IWorldObjectEventEmitter. Paths that resolve to
    /// non-emitter nodes are skipped with a Warn log; empty paths are silently skipped (they
    /// occur when the inspector has an unset slot).
    /// </summary>
    public void ConnectAll(string eventKey, Godot.Collections.Array<NodePath> emitterPaths)
    {
        // A whitespace-only key counts as empty. Nothing is connected, so this responder stays
        // inert.
        if (string.IsNullOrWhiteSpace(eventKey))
        {
            Log.Warn("World", $"{_owner.GetType().Name} at '{_owner.GetPath()}' has empty EventKey; will never trigger");
            return;
        }
        // Returns before any Callable is built, so nothing is left to disconnect.
        if (emitterPaths.Count == 0)
        {
            Log.Warn("World", $"{_owner.GetType().Name} at '{_owner.GetPath()}' has no emitters wired; will never trigger");
            return;
        }

        // Built once and reused for every emitter so that DisconnectAll passes the same Callable
        // it connected with. On an early return it stays default, but _connected stays empty, so
        // DisconnectAll has nothing to disconnect.
        _callable = Callable.From<string>(_onEvent);

        foreach (var path in emitterPaths)
        {
            // A blank slot is skipped without a log. The editor warnings still report it by index.
            if (string.IsNullOrWhiteSpace(path.ToString()))
                continue;
            var emitter = _owner.GetNodeOrNull<Node>(path) as IWorldObjectEventEmitter;
            if (emitter is null)
            {
                Log.Warn("World", $"{_owner.GetType().Name} at '{_owner.GetPath()}' emitter path '{path}' does not point to an IWorldObjectEventEmitter");
                continue;
            }
            emitter.ConnectEventFired(_callable);
            _connected.Add(emitter);
        }
    }

    /// <summary>
    /// Reverses every connect that ConnectAll performed. Safe to call from _ExitTree even if a
    /// connected emitter has already been freed (validity is checked before disconnecting).
    /// </summary>
    public void DisconnectAll()
    {
        foreach (var emitter in _connected)
        {
            // An emitter freed before this listener leaves the tree would fail on disconnect, so
            // freed instances are skipped.
            if (emitter is GodotObject go && GodotObject.IsInstanceValid(go))
                emitter.DisconnectEventFired(_callable);
        }
        // Clearing makes a second DisconnectAll a no-op.
        _connected.Clear();
    }

    /// <summary>
    /// Editor-facing validation of the event key and emitter paths. Returns one message per problem.
    /// </summary>
    public static string[] ComputeWarnings(Node owner, string eventKey, Godot.Collections.Array<NodePath> emitterPaths)
    {
        var warnings = new System.Collections.Generic.List<string>();
        if (string.IsNullOrWhiteSpace(eventKey))
            warnings.Add("EventKey is empty — this responder will never trigger.");

        if (emitterPaths.Count == 0)
        {
            warnings.Add("EmitterPaths is empty — wire at least one InteractableObject or WorldObjectNode root.");
        }
        else
        {
            for (int i = 0; i < emitterPaths.Count; i++)
            {
                var path = emitterPaths[i];
                if (string.IsNullOrWhiteSpace(path.ToString()))
                {
                    // The index is included so the faulty inspector slot can be found even when
                    // its path text is blank.
                    warnings.Add($"EmitterPaths[{i}] is empty.");
                    continue;
                }
                var node = owner.GetNodeOrNull<Node>(path);
                if (node is null)
                    warnings.Add($"EmitterPaths[{i}] '{path}' could not be resolved.");
                else if (!node.HasSignal(EventFiredSignalName))
                    warnings.Add($"EmitterPaths[{i}] '{path}' is not a gameplay event emitter (no EventFired signal; got {node.GetType().Name}).");
            }
        }
        return warnings.ToArray();
    }
}
