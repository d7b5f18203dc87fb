/*
 * Server-side wardrobe occupancy spot where players can hide only during the Prepare phase. The
 * occupant's tap tries to exit, and any other peer's tap tries to enter. The resulting action
 * result is always reported to the tapping peer. Unlike the keyhole spot, there is no extra
 * precondition before entry and no logging of rejections.
 */
using System.Collections.Generic;
using ButlersMansion.Game.World.Occupancy;
using ButlersMansion.Match.Actions;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Wardrobe;
using Godot;

namespace ButlersMansion.Game.World.Props.Wardrobe;

/// <summary>
/// Server-authoritative wardrobe spot. Tap to enter while the lobby is in Prepare phase.
/// </summary>
public sealed class ServerWardrobe : ServerOccupancySpot, IServerWorldObjectPhaseGate, IWardrobeOccupancy {
    public static readonly GameplayActionId EnterWardrobeActionId = new("wardrobe.enter");
    public static readonly GameplayActionId ExitWardrobeActionId = new("wardrobe.exit");

    public ServerWardrobe(
        string id,
        Vector3 position,
        PlayerWorldPose occupiedPose,
        IReadOnlyList<PlayerWorldPose> exitPoses,
        string enterVerb,
        string exitVerb,
        float looseInteractionRadius)
        : base(id, position, occupiedPose, exitPoses, enterVerb, exitVerb, looseInteractionRadius) {
    }

    public bool CanInteractInPhase(MatchPhase phase) => phase == MatchPhase.Prepare;

    public override void OnTap(int peerId, IServerWorldRuntime hub) {
        // Whether the tapping peer is the occupant decides both the operation and the action id
        // carried in the reported result.
        GameplayActionResult result = OccupantPeerId == peerId
            ? ServerTryExitOccupancy(peerId, hub, allowElevatedAction: true, exitActionId: ExitWardrobeActionId)
            : ServerTryEnterOccupancy(peerId, hub, enterActionId: EnterWardrobeActionId);
        hub.ReportActionResult(peerId, result);
    }
}
