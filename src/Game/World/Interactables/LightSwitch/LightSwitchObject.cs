/*
 * Builds a light switch from node paths to lamps set in the Godot editor. When the server object
 * is created, the paths are turned into object ids, and ServerLightSwitch keeps only unique,
 * non-blank ids. On each tap the switch flips every linked ServerLamp it can find, broadcasts that
 * lamp's state and fires a startup or shutdown event. Validate and the editor warnings report bad
 * links but do not block them.
 */
using System.Collections.Generic;
using System.Linq;
using ButlersMansion.Core.Logging;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Match.World;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Game.World.Lamp;
using Godot;

namespace ButlersMansion.Game.World.Interactables.LightSwitch;

[Tool, GlobalClass]
public partial class LightSwitchObject : InteractableObject {
    /// <summary>
    /// Paths are resolved relative to this node with GetNodeOrNull, both for warnings and when the
    /// server object is created.
    /// </summary>
    [ExportGroup("Switch Links")]
    [Export]
    public Godot.Collections.Array<NodePath> LinkedLampPaths { get; set; } = new();

    /// <summary>
    /// Lamp ids are read from the scene at this moment, so the linked nodes must already be in the
    /// tree.
    /// </summary>
    public override IServerWorldObject CreateServerObject() {
        return new ServerLightSwitch(EffectiveObjectId, GlobalPosition, ResolveLinkedLampIds());
    }

    public override string[] _GetConfigurationWarnings() {
        var warnings = new List<string>();

        if (LinkedLampPaths.Count == 0) {
            warnings.Add("LinkedLampPaths is empty; this switch will not control any lamps.");
        }

        for (var i = 0; i < LinkedLampPaths.Count; i++) {
            var path = LinkedLampPaths[i];
            if (string.IsNullOrWhiteSpace(path!.ToString())) {
                warnings.Add($"LinkedLampPaths[{i}] is empty.");
                continue;
            }

            var target = GetNodeOrNull<Node>(path);
            if (target is null) {
                warnings.Add($"LinkedLampPaths[{i}] '{path}' could not be resolved.");
                continue;
            }

            // These two checks are independent, so a node that is not a world object gets both
            // warnings.
            if (target is not IWorldObjectSource) {
                warnings.Add($"LinkedLampPaths[{i}] '{path}' does not point to a world object.");
            }

            if (target is not LampObject) {
                warnings.Add($"LinkedLampPaths[{i}] '{path}' does not point to a LampObject.");
            }
        }

        return warnings.ToArray();
    }

    /// <summary>
    /// Any property change in the editor refreshes the warnings. The property itself is left
    /// unchanged.
    /// </summary>
    public override void _ValidateProperty(Godot.Collections.Dictionary property) {
        if (Engine.IsEditorHint()) {
            UpdateConfigurationWarnings();
        }
    }

    /// <summary>
    /// Blank paths and targets that are not world objects are dropped. A world object that is not a
    /// lamp is still added, with a warning. Example: three paths (one blank, one to a lamp, one to
    /// some other world object) give two ids.
    /// </summary>
    private IReadOnlyList<string> ResolveLinkedLampIds() {
        var ids = new List<string>();

        foreach (var path in LinkedLampPaths) {
            if (string.IsNullOrWhiteSpace(path!.ToString())) {
                continue;
            }

            var target = GetNodeOrNull<Node>(path);
            var source = target as IWorldObjectSource;
            if (source is null) {
                Log.Warn("World", $"Switch '{EffectiveObjectId}' linked path '{path}' does not point to a world object");
                continue;
            }

            if (target is not LampObject) {
                Log.Warn("World", $"Switch '{EffectiveObjectId}' linked path '{path}' points to '{source.ObjectId}', not a lamp");
            }

            ids.Add(source.ObjectId);
        }

        return ids;
    }
}

public class ServerLightSwitch : IServerWorldObject, IInteractableTap, IServerWorldObjectValidator {
    public string Id { get; }
    public Vector3 Position { get; }
    public IReadOnlyList<string> LinkedLampIds { get; }

    public ServerLightSwitch(string id, Vector3 position, IEnumerable<string> linkedLampIds) {
        Id = id;
        Position = position;
        // Duplicates are removed so a lamp linked twice is flipped once per tap; two flips would
        // cancel out.
        LinkedLampIds = linkedLampIds
            .Where(lampId => !string.IsNullOrWhiteSpace(lampId))
            .Distinct()
            .ToArray();
    }

    public InteractionDescriptor? GetDescriptor(in InteractionContext ctx) {
        // Only living interactors are offered the Toggle action.
        if (!ctx.IsAlive) return null;
        return InteractionDescriptor.Tap("Toggle");
    }

    public void OnTap(int peerId, WorldObjects hub) {
        // The click event fires even when nothing is linked.
        hub.FireEvent(Id, "lightswitch.click");
        if (LinkedLampIds.Count == 0) {
            Log.Warn("World", $"Switch '{Id}' has no linked lamps");
            return;
        }

        var toggled = 0;
        foreach (var lampId in LinkedLampIds) {
            // Ids that are missing or not a ServerLamp are skipped but still counted in the log's
            // total. With 3 ids and 1 missing, the log reads 2/3.
            if (!hub.TryGetServerObject(lampId, out var linkedObject) || linkedObject is not ServerLamp lamp) {
                Log.Warn("World", $"Switch '{Id}' has unknown linked lamp '{lampId}'");
                continue;
            }

            // Each lamp is inverted on its own, so lamps that start in mixed states stay mixed.
            lamp.IsOn = !lamp.IsOn;
            toggled++;
            hub.Broadcast(lamp.BuildStatePacket());
            hub.FireEvent(lamp.Id, lamp.IsOn ? "lamp.startup" : "lamp.shutdown");
        }
        Log.Info("World", $"Switch '{Id}' toggled {toggled}/{LinkedLampIds.Count} lamp(s) (peer {peerId})");
    }

    /// <summary>
    /// The switch has no state of its own to send to clients.
    /// </summary>
    public IPacket? BuildStatePacket() => null;

    /// <summary>
    /// Bad ids are only logged, not removed, so OnTap keeps skipping them.
    /// </summary>
    public void Validate(WorldObjects hub) {
        if (LinkedLampIds.Count == 0) {
            Log.Warn("World", $"Switch '{Id}' has no linked lamps");
            return;
        }

        foreach (var lampId in LinkedLampIds) {
            if (!hub.TryGetServerObject(lampId, out var linkedObject) || linkedObject is not ServerLamp) {
                Log.Warn("World", $"Switch '{Id}' links to missing lamp '{lampId}'");
            }
        }
    }
}
