/*
 * Server-side logic for a keyhole peek spot that is linked by id to one door. The current
 * occupant's tap tries to exit, and any other peer's tap tries to enter. Entry is refused while
 * the spot is empty and the door reports open. A "door.opened" event from that door removes
 * whoever is inside. The door's state is looked up through the world runtime on each tap, not
 * cached, and the phase gate allows interaction only in the Action phase.
 */
using System.Collections.Generic;
using ButlersMansion.Core.Logging;
using ButlersMansion.Game.World.Occupancy;
using ButlersMansion.Match.Actions;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.World;
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Game.World.Interactables.Door;

/// <summary>
/// Server-authoritative keyhole peek spot. Tap to enter and view through the matching door's keyhole.
/// Automatically ejects the occupant when their door is opened.
/// </summary>
public sealed class ServerKeyholePeek : ServerOccupancySpot, IServerWorldObjectPhaseGate, IServerWorldObjectEventListener {
    public static readonly GameplayActionId EnterKeyholePeekActionId = new("keyhole_peek.enter");
    public static readonly GameplayActionId ExitKeyholePeekActionId = new("keyhole_peek.exit");

    /// <summary>
    /// A null door id is stored as empty. IsDoorOpen then reports closed, so no door can block
    /// entry.
    /// </summary>
    private readonly string _doorId;

    public ServerKeyholePeek(
        string id,
        Vector3 position,
        PlayerWorldPose occupiedPose,
        IReadOnlyList<PlayerWorldPose> exitPoses,
        string enterVerb,
        string exitVerb,
        float looseInteractionRadius,
        string doorId)
        : base(id, position, occupiedPose, exitPoses, enterVerb, exitVerb, looseInteractionRadius) {
        _doorId = doorId ?? string.Empty;
    }

    public string DoorId => _doorId;

    public bool CanInteractInPhase(MatchPhase phase) => phase == MatchPhase.Action;

    public override void OnTap(int peerId, IServerWorldRuntime hub) {
        // The open-door check runs only when the spot is empty, so a current occupant can still
        // tap out while the door is open.
        if (OccupantPeerId == 0 && IsDoorOpen(hub)) {
            GameplayActionResult result = GameplayActionResult.Blocked(
                EnterKeyholePeekActionId,
                GameplayActionBlockReason.TargetUnavailable,
                "door is open");
            hub.ReportActionResult(peerId, result);
            Log.Info("World", $"Peer {peerId} keyhole peek on '{Id}' rejected: door '{_doorId}' is open");
            return;
        }

        // Direction depends on who taps. The occupant exits with the exit action id, and every
        // other peer attempts entry with the enter action id.
        GameplayActionResult actionResult = OccupantPeerId == peerId
            ? ServerTryExitOccupancy(peerId, hub, allowElevatedAction: true, exitActionId: ExitKeyholePeekActionId)
            : ServerTryEnterOccupancy(peerId, hub, enterActionId: EnterKeyholePeekActionId);
        // Every outcome, success or rejection, goes back to the tapping peer. Only rejections are
        // logged.
        hub.ReportActionResult(peerId, actionResult);
        if (!actionResult.Succeeded) {
            Log.Warn("World", $"Peer {peerId} keyhole peek action '{actionResult.ActionId}' on '{Id}' rejected: {actionResult.BlockReason}");
        }
    }
    /// <summary>
    /// Events from other objects are ignored, and so are other event keys from this door. Nothing
    /// happens when the spot is empty.
    /// </summary>
    public void OnServerWorldObjectEvent(string sourceObjectId, string eventKey, IServerWorldRuntime hub) {
        if (sourceObjectId != _doorId) {
            return;
        }

        if (eventKey != "door.opened") {
            return;
        }

        if (OccupantPeerId == 0) {
            return;
        }

        Log.Info("World", $"Door '{_doorId}' opened — ejecting peeker {OccupantPeerId} from '{Id}'");
        // The forced ejection passes recordCooldown: false, so being pushed out by the door does
        // not record a cooldown.
        ServerExitOccupant(OccupantPeerId, hub, recordCooldown: false);
    }

    /// <summary>
    /// Returns false when the id is empty, when the object is not found, or when it is not a
    /// ServerDoor. Only a found ServerDoor with IsOpen set reports open.
    /// </summary>
    private bool IsDoorOpen(IServerWorldRuntime hub) {
        if (string.IsNullOrEmpty(_doorId)) {
            return false;
        }

        if (hub.TryGetServerObject(_doorId, out IServerWorldObject? obj) && obj is ServerDoor serverDoor) {
            return serverDoor.IsOpen;
        }

        return false;
    }
}
