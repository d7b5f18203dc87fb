/*
 * A server-side hiding barrel that a living peer enters by holding, then controls from a two-entry
 * action menu while inside. Entering by tap or by a completed hold first checks that no one
 * occupies the barrel, clears the peek flag, and hands off to the base spot's tap handling. While
 * the barrel is occupied, only the occupant can toggle peeking, which broadcasts a fresh state
 * packet, or leave through the base exit routine. Peek state is cleared on every entry, exit and
 * world reset, and the state packet reports it only while someone is inside.
 */
using ButlersMansion.Core.Logging;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Game.World.Occupancy;
using ButlersMansion.Match.World;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Game.World.Props.Hiding;

public class ServerBarrel : ServerOccupancySpot, IInteractableActionMenu, IInteractable, IInteractableHold
{
    public const string PeekActionId = "peek";
    public const string ExitActionId = "exit";

    public string PeekVerb { get; }
    public string HideVerb { get; }
    public float EnterHoldDurationSec { get; }
    public bool IsPeeking { get; private set; }

    public ServerBarrel(
        string id,
        Vector3 position,
        PlayerWorldPose occupiedPose,
        PlayerWorldPose[] exitPoses,
        string enterVerb,
        string exitVerb,
        string peekVerb,
        string hideVerb,
        float enterHoldDurationSec,
        float looseInteractionRadius)
        : base(id, position, occupiedPose, exitPoses, enterVerb, exitVerb, looseInteractionRadius)
    {
        // Blank or whitespace verbs fall back to built-in labels, so menu text is never empty.
        PeekVerb = string.IsNullOrWhiteSpace(peekVerb) ? "Peek" : peekVerb;
        HideVerb = string.IsNullOrWhiteSpace(hideVerb) ? "Hide back" : hideVerb;
        // Clamped to at least 0.1 seconds, so a configured 0 or negative duration still needs a
        // short hold.
        EnterHoldDurationSec = Mathf.Max(0.1f, enterHoldDurationSec);
    }

    public override InteractionDescriptor? GetDescriptor(in InteractionContext ctx)
    {
        if (!ctx.IsAlive) return null;

        // An occupied barrel offers no primary interaction; the occupant uses the menu entries
        // instead.
        if (OccupantPeerId != 0) return null;

        return InteractionDescriptor.Hold(EnterVerb, EnterHoldDurationSec);
    }

    public override void OnTap(int peerId, WorldObjects hub)
    {
        if (OccupantPeerId != 0)
        {
            Log.Warn("World", $"Peer {peerId} tried a primary tap on occupied barrel '{Id}'");
            return;
        }

        // Cleared before entering, so a new occupant starts hidden rather than inheriting an old
        // peek.
        IsPeeking = false;
        base.OnTap(peerId, hub);
    }

    public void OnHoldBegin(int peerId, WorldObjects hub)
    {
    }

    public void OnHoldComplete(int peerId, WorldObjects hub)
    {
        if (OccupantPeerId != 0)
        {
            Log.Warn("World", $"Peer {peerId} completed barrel enter hold on occupied barrel '{Id}'");
            return;
        }

        IsPeeking = false;
        // base.OnTap runs the base implementation directly, not the override above, so the
        // occupied check done here is what guards this path.
        base.OnTap(peerId, hub);
    }

    public void OnHoldCancel(int peerId, HoldCancelReason reason, WorldObjects hub)
    {
    }

    public bool TryGetMenuEntry(string actionId, in InteractionContext ctx, out InteractionDescriptor descriptor)
    {
        // Menu entries exist only for the living occupant; anyone else gets false with a default
        // descriptor.
        if (!ctx.IsAlive || OccupantPeerId != ctx.PeerId)
        {
            descriptor = default;
            return false;
        }

        switch (actionId)
        {
            case PeekActionId:
                // The label follows the state: the peek verb while hidden, the hide verb while
                // peeking.
                descriptor = InteractionDescriptor.Tap(IsPeeking ? HideVerb : PeekVerb);
                return true;
            case ExitActionId:
                descriptor = InteractionDescriptor.Tap(ExitVerb);
                return true;
            default:
                descriptor = default;
                return false;
        }
    }

    public void OnMenuTap(int peerId, string actionId, WorldObjects hub)
    {
        if (OccupantPeerId != peerId)
        {
            Log.Warn("World", $"Peer {peerId} tried barrel action '{actionId}' on '{Id}' without occupying it");
            return;
        }

        switch (actionId)
        {
            case PeekActionId:
                // The toggle is broadcast at once, so clients learn the new peek state without
                // waiting for another change.
                IsPeeking = !IsPeeking;
                hub.Broadcast(BuildStatePacket());
                break;
            case ExitActionId:
                ServerExitOccupant(peerId, hub, teleportToExit: true);
                break;
        }
    }

    public override void ServerExitOccupant(int peerId, WorldObjects hub, bool teleportToExit)
    {
        // Exit requests from a peer who is not the occupant are ignored, leaving the peek state
        // and the base untouched.
        if (OccupantPeerId != peerId) return;
        IsPeeking = false;
        base.ServerExitOccupant(peerId, hub, teleportToExit);
    }

    public override IPacket BuildStatePacket()
    {
        bool occupied = OccupantPeerId != 0;
        var packet = new BarrelStatePacket
        {
            ObjectId = Id,
            OccupantPeerId = OccupantPeerId,
            IsPeeking = occupied && IsPeeking,
        };

        // The exit pose is attached only while the barrel is empty, and only if the base has
        // recorded one.
        if (!occupied && LastExitPose is { } exit)
        {
            packet.HasExitPose = true;
            packet.ExitX = exit.Position.X;
            packet.ExitY = exit.Position.Y;
            packet.ExitZ = exit.Position.Z;
            packet.ExitYaw = exit.Yaw;
            packet.ExitPitch = exit.Pitch;
            packet.ExitIsCrouching = exit.IsCrouching;
        }

        return packet;
    }

    public override void ResetWorldObjectState()
    {
        // Cleared before the base reset, so a reset barrel never reports a stale peek.
        IsPeeking = false;
        base.ResetWorldObjectState();
    }
}
