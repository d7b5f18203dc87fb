/*
 * Validates kill requests on the server and, when one passes, turns the victim into a body plus a
 * matching evidence record. Each request goes through two KillPolicy checks. The first uses inputs
 * about the killer: role, alive flag, phase, round, winner, meeting state and remaining cooldown
 * from a per-peer ready-at time. The second uses target inputs: existence, alive flag and role,
 * plus distance and line of sight from server transforms and a raycast against invisible
 * per-player boxes that SyncKillTargets moves just before the ray. On success the target dies, the
 * killer's cooldown restarts and is sent to them, and the win watcher either ends the round or the
 * state is rebroadcast.
 */
using System;
using System.Collections.Generic;
using ButlersMansion.Core.Logging;
using ButlersMansion.Game.Pawn;
using ButlersMansion.Match.Evidence;
using ButlersMansion.Match.Players;
using ButlersMansion.Match.Roles;
using ButlersMansion.Match.Rules.Policy;
using ButlersMansion.Match.Rules.State;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using Godot;
using ButlersMansion.Game.Physics;

namespace ButlersMansion.Match.Rules.Server;

/// <summary>
/// Server-side handler for murderer kill requests and their associated cooldown timer.
/// </summary>
internal sealed class ServerKillHandler
{
    /// <summary>
    /// Metadata key stamped on each hit box with its peer id; TryGetKillPeerId reads it back from
    /// whatever the ray hit.
    /// </summary>
    private const string KillPeerMetaKey = "kill_peer_id";

    private readonly MurderRoundRules _rules;
    private readonly ServerBodyService _bodies;
    /// <summary>
    /// Per killer, the Time.GetTicksMsec value at which the next kill is allowed; a missing entry
    /// means no cooldown.
    /// </summary>
    private readonly Dictionary<int, ulong> _nextKillReadyAt = new();
    /// <summary>
    /// One hit box per player, keyed by peer id, created on demand by EnsureKillTarget and parented
    /// under the rules node.
    /// </summary>
    private readonly Dictionary<int, StaticBody3D> _killTargets = new();

    public ServerKillHandler(MurderRoundRules rules)
    {
        _rules = rules;
        _bodies = new ServerBodyService(rules.State);
    }

    public void Subscribe()
    {
        _rules.Services.PacketRouter.OnServer<KillRequestPacket>(_rules, HandleKillRequest);
    }

    public void OnPeerDisconnected(int peerId)
    {
        _nextKillReadyAt.Remove(peerId);
        // Queues the peer's hit box for freeing so later rays cannot strike a player who has left.
        RemoveKillTarget(peerId);
    }

    public void Reset()
    {
        _nextKillReadyAt.Clear();
        // Boxes are kept but taken off every collision layer; the next SyncKillTargets gives
        // layers back to living players that have a transform.
        DisableKillTargets();
    }

    private void HandleKillRequest(int peerId, KillRequestPacket request)
    {
        Match match = _rules.RoundMatch;
        KillPolicy.AmbientInputs ambient = BuildAmbient(peerId);
        // The cheap checks on the killer run first, so a blocked request never costs a transform
        // lookup or raycast.
        KillBlockReason ambientBlock = KillPolicy.EvaluateAmbient(ambient);
        if (ambientBlock != KillBlockReason.None)
        {
            Log.Warn("Rules", $"Peer {peerId} kill rejected: {ambientBlock}");
            // Only a cooldown refusal is reported to the client, with the remaining time so its
            // timer can resync; every other reason is just logged.
            if (ambientBlock == KillBlockReason.OnCooldown)
            {
                SendCooldown(peerId, ambient.CooldownRemainingMs);
            }

            return;
        }

        bool hasKillerTransform = match.Transforms.TryGetServerLatest(peerId, out Vector3 killerPos);
        bool hasTargetTransform = match.Transforms.TryGetServerLatest(
            request.TargetPeerId,
            out Vector3 targetPos,
            out float targetYaw,
            out _,
            out _);
        // If either transform is missing, the distance is infinity and distanceKnown is false,
        // which leaves the policy to decide the case.
        float distance = hasKillerTransform && hasTargetTransform
            ? killerPos.DistanceTo(targetPos)
            : float.PositiveInfinity;
        // The && short-circuits, so without both transforms no raycast or hit-box sync happens.
        bool hasLineOfSight = hasKillerTransform &&
                              hasTargetTransform &&
                              RaycastHitsRequestedTarget(peerId, request.TargetPeerId);

        KillPolicy.TargetInputs target = BuildTarget(
            peerId,
            request.TargetPeerId,
            hasKillerTransform && hasTargetTransform,
            distance,
            hasLineOfSight);
        KillBlockReason targetBlock = KillPolicy.EvaluateTarget(ambient, target);
        if (targetBlock != KillBlockReason.None)
        {
            Log.Warn("Rules", $"Peer {peerId} kill rejected: {targetBlock}");
            if (targetBlock == KillBlockReason.OnCooldown)
            {
                SendCooldown(peerId, ambient.CooldownRemainingMs);
            }

            return;
        }

        RoundState state = _rules.State;
        // The victim is marked dead before CheckAndEndRound runs below, so the win check already
        // counts them as dead.
        match.Players.ServerSetAlive(request.TargetPeerId, isAlive: false);
        StartCooldown(peerId);

        // The body lies where the victim stood, facing their way and dressed as they were; the
        // same facts go to the evidence ledger that body inspection reads.
        ulong serverTick = match.Services.NetworkTick.CurrentTick;
        // Round time comes from the evidence clock, so the body and its ledger entry carry the
        // same tick and elapsed time.
        uint roundMs = match.Evidence.ServerRoundElapsedMs(Time.GetTicksMsec());
        BodyStateEntry body = _bodies.CreateBody(new ServerDeathContext(
            request.TargetPeerId,
            peerId,
            DeathCause.Murder,
            targetPos,
            targetYaw,
            match.Wardrobe.BuildPeerGarments(request.TargetPeerId),
            serverTick,
            roundMs));
        // Keyed by the new body's id, so body inspection can find this record from the body.
        match.Evidence.ServerRecordDeath(new DeathEvidenceRecord(
            body.BodyId,
            peerId,
            request.TargetPeerId,
            targetPos,
            targetYaw,
            DeathCause.Murder,
            serverTick,
            roundMs));
        // This message is also the context that CheckAndEndRound puts before the win reason if the
        // round ends.
        state.StatusMessage = $"{_rules.PlayerName(request.TargetPeerId)} was killed.";

        Log.Info("Rules", $"Peer {peerId} killed peer {request.TargetPeerId}");

        // When the round ends, EndRound has already broadcast, so broadcasting only on false
        // avoids a second send.
        if (!_rules.WinWatcher.CheckAndEndRound(state.StatusMessage))
        {
            _rules.BroadcastState();
        }
    }

    private void StartCooldown(int peerId)
    {
        // The ready time is absolute. If ticks read 50,000 and the cooldown were 30,000, kills
        // reopen at 80,000, while the client is sent the 30,000 duration.
        _nextKillReadyAt[peerId] = Time.GetTicksMsec() + KillPolicy.KillCooldownMs;
        SendCooldown(peerId, KillPolicy.KillCooldownMs);
    }

    private void SendCooldown(int peerId, uint remainingMs)
    {
        _rules.Services.Transport.SendPacket(
            peerId,
            new KillCooldownPacket { RemainingMs = remainingMs });
    }

    /// <summary>
    /// The peer's kill gates as the server sees them: its granted role, alive flag, the round and
    /// meeting state, and its own remaining cooldown.
    /// </summary>
    internal KillPolicy.AmbientInputs BuildAmbient(int peerId)
    {
        Match match = _rules.RoundMatch;
        RoundState state = _rules.State;
        MatchPlayer? player = match.Players.Find(peerId);
        Role role = match.Players.ServerGetRole(peerId);
        uint cooldownRemainingMs = 0;
        // With readyAt 80,000 and now 65,500 this yields 14,500. Once now reaches readyAt the
        // entry stays but yields 0.
        if (_nextKillReadyAt.TryGetValue(peerId, out ulong readyAt))
        {
            ulong now = Time.GetTicksMsec();
            if (now < readyAt)
            {
                cooldownRemainingMs = (uint)(readyAt - now);
            }
        }

        // A peer missing from the player list counts as not alive.
        return new KillPolicy.AmbientInputs(
            role,
            player?.IsAlive ?? false,
            match.PhaseMachine.Current.Id,
            state.RoundStarted,
            state.Winner,
            state.MeetingState,
            cooldownRemainingMs);
    }

    private KillPolicy.TargetInputs BuildTarget(
        int killerPeerId,
        int targetPeerId,
        bool distanceKnown,
        float distance,
        bool hasLineOfSight)
    {
        Match match = _rules.RoundMatch;
        MatchPlayer? target = match.Players.Find(targetPeerId);
        // An unknown target is passed as Unassigned, not existing and not alive, so the policy can
        // refuse it without a role lookup.
        Role targetRole = target == null
            ? Role.Unassigned
            : match.Players.ServerGetRole(targetPeerId);

        return new KillPolicy.TargetInputs(
            killerPeerId == targetPeerId,
            target != null,
            target?.IsAlive ?? false,
            targetRole,
            distanceKnown,
            distance,
            hasLineOfSight);
    }

    private bool RaycastHitsRequestedTarget(int killerPeerId, int targetPeerId)
    {
        // Boxes are moved to the latest server transforms right before the ray, so the hit test
        // uses the same positions as the distance check.
        SyncKillTargets();
        Godot.Collections.Array<Rid> exclude = new();
        // The killer's own box is excluded, since the view ray starts inside it and would
        // otherwise hit the shooter.
        if (_killTargets.TryGetValue(killerPeerId, out StaticBody3D? localTarget) &&
            GodotObject.IsInstanceValid(localTarget))
        {
            exclude.Add(localTarget.GetRid());
        }

        if (!_rules.RoundMatch.Transforms.TryGetServerViewRay(
                killerPeerId,
                out Vector3 origin,
                out Vector3 direction))
        {
            return false;
        }

        // The ray is only KillRange long, so targets beyond it give no hit and no line of sight.
        MurderRay ray = MurderRaycast.FromView(origin, direction, KillPolicy.KillRange);
        PhysicsDirectSpaceState3D space = Physics.MatchPhysicsSpace.GetDirectSpaceState(_rules);
        Godot.Collections.Dictionary hit = MurderRaycast.Intersect(space, ray, exclude);
        if (hit.Count == 0)
        {
            return false;
        }

        // A wall or other collider without the key in its ancestry fails the lookup. Line of sight
        // holds only when the reported collider belongs to the requested target.
        Node? collider = hit["collider"].AsGodotObject() as Node;
        return TryGetKillPeerId(collider, out int hitPeerId) && hitPeerId == targetPeerId;
    }

    private void SyncKillTargets()
    {
        Match match = _rules.RoundMatch;
        // Every player still in the match is collected, dead ones too, so only boxes of players
        // who have left are removed below.
        HashSet<int> livePeers = new();
        foreach (MatchPlayer player in match.Players.Players)
        {
            livePeers.Add(player.PeerId);
            StaticBody3D targetBody = EnsureKillTarget(player.PeerId);
            bool hasTransform = match.Transforms.TryGetServerLatest(
                player.PeerId,
                out Vector3 position,
                out _,
                out _,
                out bool crouching);
            // Dead players and players with no transform get layer 0, so the ray passes through
            // their boxes.
            targetBody.CollisionLayer = player.IsAlive && hasTransform ? PhysicsLayers.MurderTargets : 0u;
            if (!hasTransform)
            {
                continue;
            }

            UpdateKillTargetShape(targetBody, crouching);
            targetBody.GlobalPosition = position;
            // Forces the new transform through now, so the raycast later in this same call sees
            // the moved box.
            targetBody.ForceUpdateTransform();
        }

        // Stale ids are gathered first because removing entries while enumerating the dictionary
        // would throw.
        List<int> stalePeers = new();
        foreach (int peerId in _killTargets.Keys)
        {
            if (!livePeers.Contains(peerId))
            {
                stalePeers.Add(peerId);
            }
        }

        foreach (int peerId in stalePeers)
        {
            RemoveKillTarget(peerId);
        }
    }

    private StaticBody3D EnsureKillTarget(int peerId)
    {
        // A box freed elsewhere fails IsInstanceValid and is replaced with a fresh one.
        if (_killTargets.TryGetValue(peerId, out StaticBody3D? existing) &&
            GodotObject.IsInstanceValid(existing))
        {
            return existing;
        }

        // It starts with no layer, so it cannot be hit until SyncKillTargets sets one. A zero mask
        // means it never detects anything itself.
        StaticBody3D body = new()
        {
            Name = $"KillTarget_{peerId}",
            CollisionLayer = 0,
            CollisionMask = 0,
        };
        body.SetMeta(KillPeerMetaKey, peerId);
        body.AddChild(new CollisionShape3D
        {
            Name = "Shape",
            Shape = new BoxShape3D(),
        });
        _rules.AddChild(body);
        _killTargets[peerId] = body;
        return body;
    }

    private static void UpdateKillTargetShape(StaticBody3D body, bool crouching)
    {
        CollisionShape3D? collisionShape = body.GetNodeOrNull<CollisionShape3D>("Shape");
        if (collisionShape?.Shape is not BoxShape3D shape)
        {
            return;
        }

        // The box is 1 × height × 1 and raised by half its height. For height h its centre sits at
        // h/2, so the box rests on the body's origin, the player's position, instead of being
        // centred on it.
        float height = crouching
            ? PawnDimensions.Default.CrouchHeight
            : PawnDimensions.Default.StandingHeight;
        shape.Size = new Vector3(1.0f, height, 1.0f);
        collisionShape.Position = new Vector3(0.0f, height * 0.5f, 0.0f);
    }

    private void RemoveKillTarget(int peerId)
    {
        if (!_killTargets.Remove(peerId, out StaticBody3D? body))
        {
            return;
        }

        if (GodotObject.IsInstanceValid(body))
        {
            // QueueFree defers deletion, so the node stays valid until the engine frees it.
            body.QueueFree();
        }
    }

    private void DisableKillTargets()
    {
        foreach (StaticBody3D body in _killTargets.Values)
        {
            if (GodotObject.IsInstanceValid(body))
            {
                body.CollisionLayer = 0;
            }
        }
    }

    /// <summary>
    /// Walks up the parents because the collider may be the tagged body's child shape. When no
    /// ancestor has the key, it returns false and -1.
    /// </summary>
    private static bool TryGetKillPeerId(Node? node, out int peerId)
    {
        while (node != null)
        {
            if (node.HasMeta(KillPeerMetaKey))
            {
                peerId = node.GetMeta(KillPeerMetaKey).AsInt32();
                return true;
            }

            node = node.GetParent();
        }

        peerId = -1;
        return false;
    }
}
