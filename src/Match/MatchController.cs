/*
 * Keeps a client's pawn scene in step with the match's player list, and does nothing on a server.
 * _Ready finds the owning Match, binds the HUD, and subscribes to the player list's Changed event.
 * Each change calls SyncPlayerEntities, which compares the PlayerPawn and SpectatorPawn children
 * under PawnRoot with the kind that PlayerEntityProjection wants for each peer. It frees the ones
 * that no longer fit and spawns the missing ones at a pose from CaptureSpawnPose. UpdateHudState
 * then points the HUD at the local peer's live pawn.
 */
using System;
using System.Collections.Generic;
using Godot;
using ButlersMansion.Game.Pawn;
using ButlersMansion.UI.Match;
using ButlersMansion.Match.Players;
using ButlersMansion.Match.PlayerEntities;
using ButlersMansion.Core.Logging;
using ButlersMansion.Game.Voice;

namespace ButlersMansion.Match;

public partial class MatchController : Node3D
{
    private const string PlayerPawnScene = "res://src/Game/Pawn/player_pawn.tscn";
    private const string SpectatorPawnScene = "res://src/Game/Pawn/spectator_pawn.tscn";
    private const float SpawnRadius = 3.0f;
    private const float SpawnHeight = 0.0f;

    private Node3D _pawnRoot = null!;
    private Node3D? _spawnPoints;
    /// <summary>
    /// Stays -1 on a server or when no Match ancestor exists, because _Ready returns before
    /// assigning it.
    /// </summary>
    private int _localPeerId = -1;
    private MatchPlayers? _players;
    private Match? _match;
    /// <summary>
    /// Set only once client setup has run, so _ExitTree skips unsubscribing when _Ready returned
    /// early.
    /// </summary>
    private bool _clientActive;

    public override void _Ready()
    {
        var match = MatchNodeLookup.FindMatch(this);
        if (match == null || match.Services.Transport.IsServer)
        {
            // No fields are set on this path, so the later handlers' null checks on _match keep
            // them inert.
            return;
        }

        _match = match;
        _localPeerId = match.Services.Runtime.LocalPeerId;
        _clientActive = true;

        _pawnRoot = GetNode<Node3D>("PawnRoot");
        // The nested Gameplay/SpawnPoints path is tried first, then a direct child; if neither
        // exists, spawns fall back to a ring around the origin.
        _spawnPoints = GetNodeOrNull<Node3D>("Gameplay/SpawnPoints") ?? GetNodeOrNull<Node3D>("SpawnPoints");

        match.Ui.BindSceneHud(GetNodeOrNull<MatchHud>("UI"));

        AddChild(new VoiceDebugDraw
        {
            Name = "VoiceDebugDraw",
            PawnRoot = _pawnRoot,
            LocalPeerId = _localPeerId,
        });

        _players = match.Players;
        if (_players != null)
        {
            _players.Changed += OnPlayersChanged;
        }

        SyncPlayerEntities();
        UpdateHudState();
    }

    public override void _ExitTree()
    {
        if (!_clientActive)
        {
            return;
        }

        // The instance-validity check avoids touching a player list that has already been freed
        // during teardown.
        if (_players != null && GodotObject.IsInstanceValid(_players))
        {
            _players.Changed -= OnPlayersChanged;
        }
    }

    private void OnPlayersChanged()
    {
        SyncPlayerEntities();
        UpdateHudState();
    }

    private void SyncPlayerEntities()
    {
        if (_match == null)
        {
            return;
        }

        var players = _match.Players.Players;
        var transforms = _match.Transforms;
        var localPeerId = _localPeerId;

        // Existing entities are keyed by owner peer; if two children share a peer id, the later
        // child in tree order wins.
        var current = new Dictionary<int, Node3D>();
        foreach (var child in _pawnRoot.GetChildren())
        {
            if (child is PlayerPawn pawn)
            {
                current[pawn.OwnerPeerId] = pawn;
            }
            else if (child is SpectatorPawn spectator)
            {
                current[spectator.OwnerPeerId] = spectator;
            }
        }

        var desired = new Dictionary<int, PlayerEntityKind>();
        for (var i = 0; i < players.Count; i++)
        {
            desired[players[i].PeerId] = PlayerEntityProjection.For(players[i], localPeerId);
        }

        foreach (var (peerId, pawn) in current)
        {
            if (!desired.TryGetValue(peerId, out var expected) || expected != KindOf(pawn))
            {
                Log.Info("Match", $"Despawning {KindOf(pawn)} for peer {peerId}");
                // QueueFree defers deletion, so the node still sits under PawnRoot for the rest of
                // this pass; FindLocalPawn has to skip such nodes.
                pawn.QueueFree();
            }
        }

        for (var i = 0; i < players.Count; i++)
        {
            var player = players[i];
            var kind = desired[player.PeerId];
            if (kind == PlayerEntityKind.None)
            {
                continue;
            }

            // existing can be a node that was just queued for freeing, for example a pawn being
            // replaced by a spectator. It is still passed to CaptureSpawnPose so the new entity
            // appears where the old one stood.
            if (current.TryGetValue(player.PeerId, out var existing) && kind == KindOf(existing))
            {
                continue;
            }

            var pose = CaptureSpawnPose(existing, player, i, players.Count, transforms);
            SpawnEntity(kind, player, _match, localPeerId, pose);
        }

        UpdateHudState();
    }

    private void SpawnEntity(
        PlayerEntityKind kind,
        MatchPlayer player,
        Match match,
        int localPeerId,
        EntitySpawnPose pose)
    {
        // Kinds other than AlivePawn and LocalSpectator, including None, spawn nothing.
        switch (kind)
        {
            case PlayerEntityKind.AlivePawn:
                SpawnPawn(player, match, localPeerId, pose);
                break;
            case PlayerEntityKind.LocalSpectator:
                SpawnSpectator(player, match, localPeerId, pose);
                break;
        }
    }

    private void SpawnPawn(MatchPlayer player, Match match, int localPeerId, EntitySpawnPose pose)
    {
        var scene = GD.Load<PackedScene>(PlayerPawnScene);
        var pawn = scene.Instantiate<PlayerPawn>();
        // Owner, name and configuration are set before AddChild, so they are already in place when
        // the pawn enters the tree.
        pawn.OwnerPeerId = player.PeerId;
        pawn.DisplayName = player.DisplayName;
        pawn.Name = $"Pawn_{player.PeerId}";
        pawn.Configure(match, localPeerId);

        pawn.Position = pose.Position;
        pawn.Rotation = new Vector3(0, pose.Yaw, 0);

        _pawnRoot.AddChild(pawn);
        Log.Info("Match", $"Spawned pawn for peer {player.PeerId} ({player.DisplayName})");
    }

    private void SpawnSpectator(MatchPlayer player, Match match, int localPeerId, EntitySpawnPose pose)
    {
        var scene = GD.Load<PackedScene>(SpectatorPawnScene);
        var spectator = scene.Instantiate<SpectatorPawn>();
        spectator.OwnerPeerId = player.PeerId;
        spectator.DisplayName = player.DisplayName;
        spectator.Name = $"Spectator_{player.PeerId}";
        spectator.Configure(localPeerId, match.Services.ClientRuntime);
        spectator.Position = pose.Position;
        spectator.Rotation = new Vector3(0, pose.Yaw, 0);

        _pawnRoot.AddChild(spectator);
        // Yaw goes on the spectator body and pitch on its Camera3D child, mirroring how a pawn's
        // pose is read back in CaptureSpawnPose.
        var camera = spectator.GetNode<Camera3D>("Camera3D");
        camera.Rotation = new Vector3(pose.Pitch, 0, 0);
        Log.Info("Match", $"Spawned spectator for peer {player.PeerId} ({player.DisplayName})");
    }

    private static PlayerEntityKind KindOf(Node node) => node switch
    {
        PlayerPawn => PlayerEntityKind.AlivePawn,
        SpectatorPawn => PlayerEntityKind.LocalSpectator,
        _ => PlayerEntityKind.None,
    };

    private EntitySpawnPose CaptureSpawnPose(
        Node3D? previous,
        MatchPlayer player,
        int index,
        int totalCount,
        Replication.TransformReplication transforms)
    {
        // The pose is chosen in priority order: the replaced entity, then the latest replicated
        // client transform, then a spawn point, then a point on a ring.
        switch (previous)
        {
            case PlayerPawn pawn:
                return new EntitySpawnPose(
                    pawn.GlobalPosition,
                    pawn.Rotation.Y,
                    pawn.Camera.Rotation.X);
            case SpectatorPawn spectator:
                return new EntitySpawnPose(spectator.GlobalPosition, spectator.Rotation.Y, 0f);
        }

        if (transforms.TryGetClientLatest(player.PeerId, out var pos, out var yaw, out var pitch))
        {
            return new EntitySpawnPose(pos, yaw, pitch);
        }

        if (_spawnPoints != null && _spawnPoints.GetChildCount() > 0)
        {
            // Spawn points are reused round-robin by player index; for example, with 3 points,
            // index 4 uses point 1.
            var point = _spawnPoints.GetChild<Node3D>(index % _spawnPoints.GetChildCount());
            return new EntitySpawnPose(point.GlobalPosition, point.Rotation.Y, 0f);
        }

        // Clamping to 1 keeps the division below defined when the player list is empty.
        var count = Math.Max(totalCount, 1);
        // With 4 players, index 1 gives angle π/2, position (0, 0, 3) and yaw 3π/2, since the yaw
        // is the ring angle plus π.
        var angle = index / (float)count * MathF.PI * 2.0f;
        var fallback = new Vector3(
            MathF.Cos(angle) * SpawnRadius,
            SpawnHeight,
            MathF.Sin(angle) * SpawnRadius);
        return new EntitySpawnPose(fallback, angle + MathF.PI, 0f);
    }

    private readonly record struct EntitySpawnPose(Vector3 Position, float Yaw, float Pitch);

    private void UpdateHudState()
    {
        if (_match == null)
        {
            return;
        }

        // A null result, when no live local pawn exists, is passed through as is.
        _match.Ui.SetTrackedPawn(FindLocalPawn(_localPeerId));
    }

    /// <summary>
    /// A pawn queued for freeing (e.g. despawned on death in the same sync) is skipped, so the HUD
    /// never tracks a dying pawn.
    /// </summary>
    private PlayerPawn? FindLocalPawn(int peerId)
    {
        foreach (var child in _pawnRoot.GetChildren())
        {
            if (child is PlayerPawn pawn && pawn.OwnerPeerId == peerId && !pawn.IsQueuedForDeletion())
            {
                return pawn;
            }
        }

        return null;
    }
}
