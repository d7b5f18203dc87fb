/*
 * Finds the pawn the local player is aiming at and sends a kill request for it to the server. Each
 * frame, while the pawn is under local control, a physics ray is cast from the camera out to the
 * kill range. The collider it hits is walked up to its owning pawn. That pawn becomes the focused
 * target only if it belongs to another living player and the local kill rules allow killing.
 * `Initialize` must run before `_Process` or `HandleInput`, since later code dereferences its
 * fields with `!`.
 */
using Godot;
using ButlersMansion.Game.Controls;
using ButlersMansion.Match;
using ButlersMansion.Match.Players;
using ButlersMansion.Match.Rules;
using ButlersMansion.Match.Rules.Policy;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Network.Transport;

namespace ButlersMansion.Game.Pawn;

public static class MurderRaycast
{
    public static MurderRay FromCamera(Camera3D camera, float length)
    {
        Vector3 start = camera.GlobalPosition;
        // Godot cameras look along the negative Z axis of their basis. Normalizing makes `length`
        // the exact ray distance.
        Vector3 end = start + -camera.GlobalTransform.Basis.Z.Normalized() * length;
        return new MurderRay(start, end);
    }

    public static MurderRay FromView(Vector3 origin, Vector3 forward, float length)
    {
        // `forward` is normalized so that `length` is the exact distance, whatever the input
        // vector's magnitude.
        return new MurderRay(origin, origin + forward.Normalized() * length);
    }

    public static Godot.Collections.Dictionary Intersect(
        PhysicsDirectSpaceState3D spaceState,
        MurderRay ray,
        Godot.Collections.Array<Rid>? exclude = null,
        uint collisionMask = uint.MaxValue)
    {
        var query = PhysicsRayQueryParameters3D.Create(ray.From, ray.To);
        // Only physics bodies are tested, so areas such as triggers never block or become the
        // target. The default mask tests every layer.
        query.CollideWithAreas = false;
        query.CollideWithBodies = true;
        query.CollisionMask = collisionMask;
        if (exclude != null) query.Exclude = exclude;
        // `IntersectRay` returns an empty dictionary when nothing is hit.
        return spaceState.IntersectRay(query);
    }

    public static PlayerPawn? FindPawn(Node? node)
    {
        // A hit on a child shape or mesh resolves to the ancestor pawn. The method returns null if
        // no ancestor is a `PlayerPawn`.
        for (Node? current = node; current != null; current = current.GetParent())
        {
            if (current is PlayerPawn pawn) return pawn;
        }
        return null;
    }
}

/// <summary>
/// Local hit detection for the kill action (F while looking at another pawn).
/// Picks the living pawn in front of the local player's camera and sends a kill
/// request for it to the server.
/// </summary>
public partial class MurderController : Node
{
    [Export] public string KillAction { get; set; } = "player_kill";

    /// <summary>
    /// The value -1 means there is no target. It is recomputed every frame.
    /// </summary>
    public int FocusedTargetPeerId { get; private set; } = -1;
    public string FocusedTargetName { get; private set; } = string.Empty;

    public Key KillKey => GameInputActions.FirstPhysicalKey(KillAction, Key.F);

    private PlayerPawn? _pawn;
    private Match.Match? _match;
    private MatchPlayers? _players;
    private MurderRoundRules? _rules;
    private INetTransport? _transport;

    public void Initialize(
        PlayerPawn pawn,
        Match.Match match,
        INetTransport transport)
    {
        _pawn = pawn;
        _match = match;
        _players = match.Players;
        _rules = match.Rules;
        _transport = transport;
    }

    public override void _Process(double delta)
    {
        // Pawns that are not under local authority do no targeting.
        if (_pawn == null || !_pawn.IsLocalAuthority) return;
        UpdateFocus();
    }

    public void HandleInput(InputEvent @event)
    {
        // Key-repeat echoes are ignored, so holding the key sends one request per press.
        if (@event is InputEventKey keyEvent && keyEvent.Echo)
        {
            return;
        }

        if (@event.IsActionPressed(KillAction))
        {
            TryRequestKill();
        }
    }

    private void UpdateFocus()
    {
        // The focus is cleared first so that every early return leaves no target.
        FocusedTargetPeerId = -1;
        FocusedTargetName = string.Empty;
        if (!_pawn!.CanInteract()) return;

        if (_rules!.EvaluateLocalKillAmbient() != KillBlockReason.None) return;

        PlayerPawn? targetPawn = GetFocusedPawn();
        if (targetPawn == null || targetPawn.OwnerPeerId == _pawn.OwnerPeerId) return;

        int targetPeer = targetPawn.OwnerPeerId;
        MatchPlayer? targetRecord = _players!.Find(targetPeer);
        // Unknown or dead players cannot be targeted.
        if (targetRecord == null || !targetRecord.IsAlive) return;

        FocusedTargetPeerId = targetRecord.PeerId;
        // For example, peer 5 with a blank name is shown as "Peer 5".
        FocusedTargetName = string.IsNullOrWhiteSpace(targetRecord.DisplayName)
            ? $"Peer {targetRecord.PeerId}"
            : targetRecord.DisplayName!;
    }

    private PlayerPawn? GetFocusedPawn()
    {
        var world = _pawn!.GetWorld3D();
        var ray = MurderRaycast.FromCamera(_pawn.Camera, KillPolicy.KillRange);
        // Excluding the pawn's own body stops the ray from hitting the shooter's own collider.
        Godot.Collections.Array<Rid> exclude = [_pawn.GetRid()];
        var hit = MurderRaycast.Intersect(world.DirectSpaceState, ray, exclude);
        if (hit.Count == 0) return null;
        return MurderRaycast.FindPawn(hit["collider"].AsGodotObject() as Node);
    }

    private void TryRequestKill()
    {
        // The check `<= 0` rejects the -1 no-target value.
        if (FocusedTargetPeerId <= 0) return;

        // Never send a kill while killing is not allowed locally.
        if (_rules!.EvaluateLocalKillAmbient() != KillBlockReason.None) return;

        var request = new KillRequestPacket
        {
            TargetPeerId = FocusedTargetPeerId,
        };
        // This only sends a request; the server receives the target peer id.
        _transport!.SendPacketToServer(request);
    }
}
