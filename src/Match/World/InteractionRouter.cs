/*
 * Checks a peer's interaction request on the server and either dispatches it to the target object
 * or answers with a rejection. A request with a non-blank action id takes the action-menu path;
 * otherwise the object's descriptor decides between tap and hold. Both paths share one reach test:
 * the server raycast, or a distance test against a loose radius when the raycast misses. Every
 * rejection goes through RejectInteraction, which counts it in the diagnostics sink and sends an
 * InteractRejectedPacket back to the requesting peer. Accepts are counted before the tap handler
 * runs or the hold begins.
 */
using System;
using ButlersMansion.Core.Logging;
using ButlersMansion.Game.World;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Match.Replication;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Match.World;

/// <summary>
/// Holds no state of its own; match, scene views, diagnostics, hold tracking and transport are all
/// reached through the hub.
/// </summary>
internal sealed class InteractionRouter
{
    private readonly WorldObjects _hub;

    public InteractionRouter(WorldObjects hub)
    {
        _hub = hub;
    }

    // Server-side dispatch. Gates, in order: object lookup, peer authorization,
    // movement sample resolution, descriptor, raycast (with loose-radius fallback),
    // then dispatch. Every rejection path writes the structured reason through the
    // diagnostics sink and logs with enough context (peer, object id, reason) to trace
    // a specific failed click in the log.
    public void HandleInteractBegin(int peerId, InteractBeginPacket request)
    {
        // Read once so that authorization and movement resolution both work against the same match
        // instance.
        var match = _hub.Match;
        var id = request.ObjectId;
        if (!_hub.ServerObjectsView.TryGetValue(id, out var obj))
        {
            Log.Warn("World", $"Peer {peerId} interact with unknown object '{id}'");
            RejectInteraction(peerId, request, InteractionRejectReason.UnknownObject);
            return;
        }

        // The reason chosen by the hub is passed on unchanged, so the client sees exactly why
        // presence or authorization failed.
        if (!_hub.TryAuthorizePeerWorldObjectUse(peerId, match, "interaction", obj, out var presenceRejectReason))
        {
            RejectInteraction(peerId, request, presenceRejectReason);
            return;
        }

        // Built before the branch because the menu path, the descriptor lookup and the
        // loose-interaction gate all use it.
        var context = _hub.BuildInteractionContext(peerId);
        // The wire value is cast without a range check; it is only ever compared against a
        // descriptor or menu entry kind.
        var requestedKind = (InteractionKind)request.Kind;
        // On failure the helper has already logged and sent the rejection, so this only returns.
        if (!TryResolveActionTransform(peerId, request, match, out var actionTransform))
        {
            return;
        }

        // Whitespace-only action ids fall through to the normal path. Menu objects are dispatched
        // before the IInteractable check, so they need not implement it.
        if (!string.IsNullOrWhiteSpace(request.ActionId))
        {
            HandleActionMenuBegin(peerId, request, obj, in context, requestedKind, actionTransform);
            return;
        }

        if (obj is not IInteractable interactable)
        {
            Log.Warn("World", $"Peer {peerId} interact with non-interactable '{id}'");
            RejectInteraction(peerId, request, InteractionRejectReason.NonInteractable);
            return;
        }

        var maybeDescriptor = interactable.GetDescriptor(in context);
        if (!maybeDescriptor.HasValue)
        {
            // Interactable impl legitimately bows out for this peer.
            Log.Warn("World", $"Peer {peerId} interact with '{id}' rejected: no descriptor");
            RejectInteraction(peerId, request, InteractionRejectReason.NoDescriptor);
            return;
        }

        var descriptor = maybeDescriptor.Value;
        // For example, a client that sends Hold for an object whose descriptor says Tap is
        // rejected here with KindMismatch.
        if (descriptor.Kind != requestedKind)
        {
            Log.Warn(
                "World",
                $"Peer {peerId} interact with '{id}' rejected: kind mismatch (req={requestedKind}, actual={descriptor.Kind})");
            RejectInteraction(peerId, request, InteractionRejectReason.KindMismatch);
            return;
        }

        // The loose fallback is evaluated only when the raycast misses, because of the
        // short-circuit &&.
        if (!_hub.ServerRaycastHits(obj, actionTransform) &&
            !ServerLooseInteractionAllowed(obj, actionTransform, in context))
        {
            Log.Warn("World", $"Peer {peerId} interact with '{id}' rejected: raycast miss");
            RejectInteraction(peerId, request, InteractionRejectReason.RaycastMiss);
            return;
        }

        // Only Tap and Hold descriptors are dispatched below.
        if (descriptor.Kind == InteractionKind.Tap)
        {
            if (interactable is not IInteractableTap tapTarget)
            {
                Log.Warn(
                    "World",
                    $"Peer {peerId} tap on '{id}' has Tap descriptor but no IInteractableTap impl");
                RejectInteraction(peerId, request, InteractionRejectReason.MissingImplementation);
                return;
            }

            // The accept is counted before OnTap runs.
            _hub.DiagnosticsSink.RecordAccepted(InteractionKind.Tap, false);
            tapTarget.OnTap(peerId, _hub);
        }
        else if (descriptor.Kind == InteractionKind.Hold)
        {
            if (interactable is not IInteractableHold holdTarget)
            {
                Log.Warn(
                    "World",
                    $"Peer {peerId} hold on '{id}' has Hold descriptor but no IInteractableHold impl");
                RejectInteraction(peerId, request, InteractionRejectReason.MissingImplementation);
                return;
            }

            _hub.DiagnosticsSink.RecordAccepted(InteractionKind.Hold, false);
            // The current network tick is passed as the hold's starting point. Any later
            // completion or cancellation is handled by HoldTracker.
            _hub.HoldTracker.Begin(peerId, obj, holdTarget, in descriptor, _hub.Services.NetworkTick.CurrentTick);
        }
    }

    public void HandleInteractEnd(int peerId, InteractEndPacket request)
    {
        // The release is not checked against the object lookup. If there is no hold tracker, the
        // null-conditional call skips it.
        _hub.HoldTracker?.End(peerId, request.ObjectId, HoldCancelReason.ClientReleased);
    }

    private void HandleActionMenuBegin(
        int peerId,
        InteractBeginPacket request,
        IServerWorldObject obj,
        in InteractionContext ctx,
        InteractionKind requestedKind,
        TransformEntry actionTransform)
    {
        if (obj is not IInteractableActionMenu menu)
        {
            Log.Warn("World", $"Peer {peerId} menu action '{request.ActionId}' on '{obj.Id}' rejected: no action-menu impl");
            RejectInteraction(peerId, request, InteractionRejectReason.MissingActionMenu);
            return;
        }

        if (!menu.TryGetMenuEntry(request.ActionId, in ctx, out var entry))
        {
            Log.Warn("World", $"Peer {peerId} menu action '{request.ActionId}' on '{obj.Id}' rejected: no entry");
            RejectInteraction(peerId, request, InteractionRejectReason.UnknownAction);
            return;
        }

        if (entry.Kind != requestedKind)
        {
            Log.Warn(
                "World",
                $"Peer {peerId} menu action '{request.ActionId}' on '{obj.Id}' rejected: kind mismatch (req={requestedKind}, actual={entry.Kind})");
            RejectInteraction(peerId, request, InteractionRejectReason.KindMismatch);
            return;
        }

        // This check runs after the kind match. A Hold request that matches a Hold entry is
        // therefore rejected with UnsupportedMenuHold rather than KindMismatch.
        if (entry.Kind != InteractionKind.Tap)
        {
            Log.Warn("World", $"Peer {peerId} menu action '{request.ActionId}' on '{obj.Id}' rejected: menu holds are not supported yet");
            RejectInteraction(peerId, request, InteractionRejectReason.UnsupportedMenuHold);
            return;
        }

        // The same reach test as the normal path, applied only after every menu-entry check has
        // passed.
        if (!_hub.ServerRaycastHits(obj, actionTransform) &&
            !ServerLooseInteractionAllowed(obj, actionTransform, in ctx))
        {
            Log.Warn("World", $"Peer {peerId} menu action '{request.ActionId}' on '{obj.Id}' rejected: raycast miss");
            RejectInteraction(peerId, request, InteractionRejectReason.RaycastMiss);
            return;
        }

        // Passing true sends this accept to the menu-tap counter instead of the plain tap counter.
        _hub.DiagnosticsSink.RecordAccepted(InteractionKind.Tap, true);
        menu.OnMenuTap(peerId, request.ActionId, _hub);
    }

    private bool TryResolveActionTransform(
        int peerId,
        InteractBeginPacket request,
        Match match,
        out TransformEntry actionTransform)
    {
        // The resolution path and rejection reason are read only when resolution fails.
        if (match.Transforms.TryResolveActionTransform(
                peerId,
                request.Movement,
                out actionTransform,
                out var rejectionReason,
                out var resolutionPath))
        {
            return true;
        }

        // A request without a movement sample is reported with sequence 0.
        var sequence = request.Movement?.Sequence ?? 0;
        Log.Warn(
            "World",
            $"Peer {peerId} interact with '{request.ObjectId}' rejected: movement sample {sequence} was not accepted ({rejectionReason})");
        // This is the only rejection that fills the movement path and reason strings; every other
        // reason leaves them empty.
        RejectInteraction(
            peerId,
            request,
            InteractionRejectReason.MovementSampleRejected,
            resolutionPath.ToString(),
            rejectionReason.ToString());
        return false;
    }

    private bool ServerLooseInteractionAllowed(
        IServerWorldObject obj,
        TransformEntry actionTransform,
        in InteractionContext ctx)
    {
        // Objects without the loose-interaction interface get no fallback, so a raycast miss is
        // final for them.
        if (obj is not IServerWorldObjectLooseInteraction looseInteraction)
            return false;

        // The gate is optional. A loose-interaction object that does not implement it always
        // reaches the distance test.
        if (obj is IServerWorldObjectLooseInteractionGate gate &&
            !gate.CanUseLooseInteraction(ctx.PeerId, in ctx))
        {
            return false;
        }

        // Only the ray origin is used and the direction is discarded, so the test is a sphere
        // around the view origin.
        TransformReplication.GetViewRay(actionTransform, out var rayOrigin, out _);
        // The scene node's global position is preferred; if the object has no node, its own
        // Position is used.
        var targetPosition = _hub.SceneNodesView.TryGetValue(obj.Id, out var node)
            ? node.GlobalPosition
            : obj.Position;
        // A negative radius is clamped to 0. For example, a radius of 0.5 allows targets within
        // the ray length plus 0.5, while a radius of -2 allows only the ray length.
        return rayOrigin.DistanceTo(targetPosition) <= WorldObjects.ServerInteractionRayLength + MathF.Max(0f, looseInteraction.LooseInteractionRadius);
    }

    private void RejectInteraction(
        int peerId,
        InteractBeginPacket request,
        InteractionRejectReason reason,
        string movementResolutionPath = "",
        string movementRejectionReason = "")
    {
        // A null object id is stored as an empty string by the sink.
        _hub.DiagnosticsSink.RecordServerRejected(request.ObjectId, reason);
        // The packet echoes the request's kind, action id and movement sequence, so each rejection
        // carries the request's identifying fields.
        _hub.Services.Transport.SendPacket(
            peerId,
            new InteractRejectedPacket
            {
                ObjectId = request.ObjectId,
                Kind = request.Kind,
                ActionId = request.ActionId,
                Reason = reason,
                MovementSequence = request.Movement?.Sequence ?? 0,
                MovementResolutionPath = movementResolutionPath,
                MovementRejectionReason = movementRejectionReason
            });
    }
}
