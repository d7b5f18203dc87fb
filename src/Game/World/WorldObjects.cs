/*
 * Builds the world-object registry from a scene tree and serves both network sides. On the server,
 * each scene source yields a server object keyed by id. Interaction requests are checked for
 * roster, phase, life, descriptor kind and reach, then either tapped at once or handed to an
 * InteractionTracker. The tracker advances only during the Action phase and is cancelled on phase
 * exit, disconnect or death. On clients, incoming state packets are cached, occupancy is mirrored
 * in two maps, and events are raised. Snapshots carry every server object's current state packet
 * so a late joiner can rebuild the same cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ButlersMansion.Core.Logging;
using ButlersMansion.Game.Pawn;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Game.World.Occupancy;
using ButlersMansion.Match;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Players;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Sessions;
using Godot;
using MessagePack;
using MessagePack.Resolvers;
using ButlersMansion.Game.Physics;

namespace ButlersMansion.Game.World;

public partial class WorldObjects : MatchSystem, ISnapshotContributor
{
    public const float InteractionRayLength = 2.25f;
    /// <summary>
    /// Reach used on the server: the end of the ServerRaycastHits ray and the base distance for
    /// loose interaction. For example, a loose radius of 0.5 gives a reach of 3.25.
    /// </summary>
    public const float ServerInteractionRayLength = 2.75f;
    public const string InteractablesGroup = "interactables";

    /// <summary>
    /// The UntrustedData setting makes MessagePack apply its protections for untrusted input when
    /// ReadSnapshot deserializes snapshot bytes.
    /// </summary>
    private static readonly MessagePackSerializerOptions MsgPackOpts =
        StandardResolver.Options.WithSecurity(MessagePackSecurity.UntrustedData);

    /// <summary>
    /// Filled only when this instance is the server, during RegisterFromScene. Each id maps to the
    /// object created from its scene source.
    /// </summary>
    private readonly Dictionary<string, IServerWorldObject> _serverObjects = new();
    /// <summary>
    /// Filled on both sides for sources that are Node3D. Used for client-side lookups and as the
    /// live position in the loose-interaction check.
    /// </summary>
    private readonly Dictionary<string, Node3D> _sceneNodes = new();
    /// <summary>
    /// Latest state packet per object id; each StoreState call overwrites the previous entry.
    /// </summary>
    private readonly Dictionary<string, IWorldObjectStatePacket> _clientStates = new();

    /// <summary>
    /// Object id to occupant peer. Together with the next map this forms a two-way index kept in
    /// step by StoreClientOccupancy, where peer 0 means the object is empty.
    /// </summary>
    private readonly Dictionary<string, int> _clientOccupantByObject = new();
    private readonly Dictionary<int, string> _clientOccupiedObjectByPeer = new();

    private InteractionTracker? _tracker;
    /// <summary>
    /// Phase seen on the previous server tick, used to detect the moment the match leaves Action.
    /// </summary>
    private MatchPhase _lastTickPhase;
    /// <summary>
    /// Records that the server-only subscriptions were made, so _ExitTree removes only what _Ready
    /// added.
    /// </summary>
    private bool _serverSubscribed;

    public event Action<string, IWorldObjectStatePacket>? StateChanged;
    public event Action<string, string>? ObjectEventReceived;

    public event Action<string, HoldCancelReason>? InteractionCancelled;

    public string SnapshotKey => "world_objects";
    public int SnapshotOrder => 30;

    /// <summary>
    /// Packet handlers for both sides are registered on every instance. The tracker and the tick,
    /// disconnect and alive-change subscriptions are created only on the server.
    /// </summary>
    public override void _Ready()
    {
        Services.PacketRouter.OnServer<InteractBeginPacket>(this, HandleInteractBegin);
        Services.PacketRouter.OnServer<InteractEndPacket>(this, HandleInteractEnd);
        Services.PacketRouter.OnClientAssignable<IWorldObjectStatePacket>(this, StoreState);
        Services.PacketRouter.OnClient<WorldObjectEventPacket>(this, HandleObjectEvent);
        Services.PacketRouter.OnClient<InteractCancelPacket>(this, HandleInteractCancel);

        if (Services.Transport.IsServer)
        {
            // The tracker exists only on the server. Client-reachable paths use _tracker?. and the
            // hold path uses _tracker!, which is reached only from a server handler.
            _tracker = new InteractionTracker(this);
            Services.NetworkTick.Tick += OnServerTick;
            Services.Transport.PeerDisconnected += OnPeerDisconnected;
            Match.Players.ServerAliveChanged += OnServerAliveChanged;
            _serverSubscribed = true;
        }
    }

    public override void _ExitTree()
    {
        Services.PacketRouter.UnsubscribeOwner(this);
        if (_serverSubscribed)
        {
            Services.NetworkTick.Tick -= OnServerTick;
            Services.Transport.PeerDisconnected -= OnPeerDisconnected;
            Match.Players.ServerAliveChanged -= OnServerAliveChanged;
            _serverSubscribed = false;
        }
    }

    /// <summary>
    /// Returns false both when no state is cached for the id and when the cached packet is a
    /// different packet type than T.
    /// </summary>
    public bool TryGetState<T>(string objectId, out T state)
        where T : class, IWorldObjectStatePacket
    {
        if (_clientStates.TryGetValue(objectId, out var rawState)
            && rawState is T typedState)
        {
            state = typedState;
            return true;
        }

        state = default!;
        return false;
    }

    /// <summary>
    /// Client-side lookup built from occupancy state packets, not from server objects.
    /// </summary>
    public bool TryGetClientOccupiedObjectId(int peerId, out string objectId) =>
        _clientOccupiedObjectByPeer.TryGetValue(peerId, out objectId!);

    public bool TryGetClientInteractable(
        string objectId,
        out IClientInteractable interactable)
    {
        if (_sceneNodes.TryGetValue(objectId, out var node)
            && node is IClientInteractable typedInteractable)
        {
            interactable = typedInteractable;
            return true;
        }

        interactable = null!;
        return false;
    }

    public bool TryGetClientOccupancySpot(
        string objectId,
        out IClientPlayerOccupancySpot spot)
    {
        if (_sceneNodes.TryGetValue(objectId, out var node)
            && node is IClientPlayerOccupancySpot typedSpot)
        {
            spot = typedSpot;
            return true;
        }

        spot = null!;
        return false;
    }

    /// <summary>
    /// Asks each occupancy object in turn and returns the first pose reported for the peer.
    /// </summary>
    public bool TryGetServerOccupancyPose(int peerId, out PlayerWorldPose pose)
    {
        foreach (var obj in _serverObjects.Values)
        {
            if (obj is IServerPlayerOccupancy occ && occ.TryGetOccupantPose(peerId, out pose))
                return true;
        }

        pose = default;
        return false;
    }

    /// <summary>
    /// Does nothing on clients. exceptObjectId lets a caller keep the peer in one object while
    /// releasing every other spot the peer occupies.
    /// </summary>
    public void ServerReleaseOccupancyForPeer(
        int peerId,
        string? exceptObjectId = null,
        bool teleportToExit = true)
    {
        if (!Services.Transport.IsServer)
            return;
        foreach (var obj in _serverObjects.Values)
        {
            if (obj.Id == exceptObjectId)
                continue;
            if (obj is IServerPlayerOccupancy occ && occ.OccupantPeerId == peerId)
                occ.ServerExitOccupant(peerId, this, teleportToExit);
        }
    }

    /// <summary>
    /// Returns true with the first candidate whose box has clearance. If none is clear, pose still
    /// falls back to the first candidate, or default for an empty list, and the method returns
    /// false.
    /// </summary>
    public bool ServerTryChooseUnblockedPawnPose(
        IReadOnlyList<PlayerWorldPose> candidates,
        out PlayerWorldPose pose)
    {
        foreach (var candidate in candidates)
        {
            if (ServerPawnPoseHasClearance(candidate))
            {
                pose = candidate;
                return true;
            }
        }

        pose = candidates.Count > 0 ? candidates[0] : default;
        return false;
    }

    public bool TryGetServerObject(string id, out IServerWorldObject obj) =>
        _serverObjects.TryGetValue(id, out obj!);

    public void Broadcast(IPacket packet) => Services.Transport.BroadcastPacket(packet);

    /// <summary>
    /// Sends a one-shot event for an object. Never stored
    /// or replayed to late joiners; late joiners catch up from the next state packet.
    /// </summary>
    public void FireEvent(string objectId, string eventKey) =>
        Broadcast(new WorldObjectEventPacket { ObjectId = objectId, EventKey = eventKey });

    /// <summary>
    /// Clears every cache, including client state and occupancy, so a repeated call fully replaces
    /// the previous scene's registry.
    /// </summary>
    public void RegisterFromScene(Node root)
    {
        var server = Services.Transport.IsServer;
        var count = 0;
        var ids = new HashSet<string>();
        _serverObjects.Clear();
        _sceneNodes.Clear();
        _clientStates.Clear();
        _clientOccupantByObject.Clear();
        _clientOccupiedObjectByPeer.Clear();

        foreach (var node in WalkTree(root))
        {
            if (node is not IWorldObjectSource source)
                continue;
            // Objects with a blank id are skipped on both sides, so they get neither a scene-node
            // entry nor a server object.
            if (string.IsNullOrWhiteSpace(source.ObjectId))
            {
                Log.Warn("World",
                    $"World object at '{node.GetPath()}' has no ObjectId; it will not exist on the server");
                continue;
            }

            // ids tracks ids seen in this pass only; first-come order follows the pre-order walk
            // of the tree.
            if (!ids.Add(source.ObjectId))
            {
                Log.Warn("World",
                    $"Duplicate ObjectId '{source.ObjectId}' at '{node.GetPath()}'; keeping the first object");
                continue;
            }

            // A source that is not a Node3D still gets a server object but no scene-node entry.
            // The loose check then falls back to obj.Position.
            if (node is Node3D spatialNode)
                _sceneNodes[source.ObjectId] = spatialNode;

            if (server)
            {
                Register(source.CreateServerObject());
                count++;
            }
        }

        if (server)
        {
            // Validation runs only after every object is registered, so validators given this
            // instance can look up other objects.
            ValidateServerObjects();
            Log.Info("World", $"Registered {count} world object(s) from scene");
        }
    }

    /// <summary>
    /// Objects returning a null packet are left out. Each packet is encoded on its own, then the
    /// byte arrays are serialized as one MessagePack array.
    /// </summary>
    public byte[] WriteSnapshot()
    {
        var packets = new List<byte[]>();
        foreach (var obj in _serverObjects.Values)
        {
            var packet = obj.BuildStatePacket();
            if (packet == null)
                continue;

            packets.Add(PacketCodec.Encode(packet));
        }

        return MessagePackSerializer.Serialize(packets.ToArray(), MsgPackOpts);
    }

    /// <summary>
    /// Decoded packets that are not state packets are ignored. Each valid one goes through
    /// StoreState, so occupancy maps and StateChanged listeners update as for live packets.
    /// </summary>
    public void ReadSnapshot(byte[] data)
    {
        var packets = MessagePackSerializer.Deserialize<byte[][]>(data, MsgPackOpts);
        foreach (var bytes in packets)
        {
            if (PacketCodec.Decode(bytes) is IWorldObjectStatePacket statePacket)
                StoreState(statePacket);
        }
    }

    public InteractionContext BuildInteractionContext(int peerId, Match.Match match)
    {
        var player = match.Players.Find(peerId);
        var isAlive = player?.IsAlive ?? false;
        var capabilities = match.Inventory.GetEquippedCapabilities(peerId);
        return new InteractionContext(peerId, isAlive, capabilities);
    }

    /// <summary>
    /// Checks run in order: roster membership, then phase, then alive. The first failure is logged
    /// with the given action name and returns false.
    /// </summary>
    private bool CanPeerUseWorldObjects(
        int peerId,
        Match.Match match,
        string action,
        IServerWorldObject? target = null)
    {
        var player = match.Players.Find(peerId);
        if (player == null)
        {
            Log.Warn("World", $"Peer {peerId} {action} rejected: not in roster");
            return false;
        }

        if (!CanObjectInteractInPhase(target, match.PhaseMachine.Current.Id))
        {
            Log.Warn("World", $"Peer {peerId} {action} rejected: phase={match.PhaseMachine.Current.Id}");
            return false;
        }

        if (!player.IsAlive)
        {
            Log.Warn("World", $"Peer {peerId} {action} rejected: dead");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Objects without a phase gate, including a null target, allow interaction only in Action or
    /// Prepare. A gate replaces that default entirely.
    /// </summary>
    private static bool CanObjectInteractInPhase(
        IServerWorldObject? target,
        MatchPhase phase) =>
        target is not IServerWorldObjectPhaseGate gate
            ? phase is MatchPhase.Action or MatchPhase.Prepare
            : gate.CanInteractInPhase(phase);

    /// <summary>
    /// Casts from the server's copy of the peer's view ray and takes the nearest hit only. Anything
    /// closer on the mask blocks the target.
    /// </summary>
    public bool ServerRaycastHits(int peerId, IServerWorldObject target, Match.Match match)
    {
        if (!match.Transforms.TryGetServerViewRay(peerId, out var origin, out var dir))
            return false;

        // For example, an origin at (0,1.6,0) looking along -Z ends the ray at (0,1.6,-2.75).
        var to = origin + dir * ServerInteractionRayLength;
        var space = GetTree().Root.World3D.DirectSpaceState;

        var query = PhysicsRayQueryParameters3D.Create(origin, to);
        query.CollideWithAreas = true;
        query.CollideWithBodies = true;
        query.CollisionMask = PhysicsLayers.All3DExceptMurderTargets;

        var hit = space.IntersectRay(query);
        if (hit.Count == 0)
            return false;

        // The collider may be a child of the object's node. FindObjectId walks up to the owning
        // source, so hitting any part of an object counts.
        var collider = hit["collider"].AsGodotObject() as Node;
        return FindObjectId(collider) == target.Id;
    }

    /// <summary>
    /// Only resettable objects are reset, and each one's fresh state is broadcast at once so
    /// clients replace their cached state.
    /// </summary>
    public void ServerResetWorldState()
    {
        if (!Services.Transport.IsServer)
            return;

        foreach (var obj in _serverObjects.Values)
        {
            if (obj is not IServerWorldObjectResettable resettable)
                continue;

            resettable.ResetWorldObjectState();
            var packet = obj.BuildStatePacket();
            if (packet != null)
                Broadcast(packet);
        }
    }

    /// <summary>
    /// Rejections are logged and dropped without a reply to the peer. A request must pass every
    /// check before the tap runs or a hold starts.
    /// </summary>
    private void HandleInteractBegin(int peerId, InteractBeginPacket request)
    {
        var match = Match;
        var objectId = request.ObjectId;
        if (!_serverObjects.TryGetValue(objectId, out var obj))
        {
            Log.Warn("World", $"Peer {peerId} interact with unknown object '{objectId}'");
            return;
        }

        if (!CanObjectInteractInPhase(obj, match.PhaseMachine.Current.Id))
        {
            Log.Warn(
                "World",
                $"Peer {peerId} interaction with '{objectId}' rejected: phase={match.PhaseMachine.Current.Id}");
            return;
        }

        if (!CanPeerUseWorldObjects(peerId, match, "interaction", obj))
            return;

        if (obj is not IInteractable interactable)
        {
            Log.Warn("World", $"Peer {peerId} interact with non-interactable '{objectId}'");
            return;
        }

        var context = BuildInteractionContext(peerId, match);
        if (interactable.GetDescriptor(context) is not { } descriptor)
        {
            Log.Warn("World", $"Peer {peerId} interact with '{objectId}' rejected: no descriptor");
            return;
        }

        // The wire value is cast directly. An undefined value fails the descriptor kind comparison
        // unless the descriptor carries the same value.
        var requestedKind = (InteractionKind)request.Kind;
        if (descriptor.Kind != requestedKind)
        {
            Log.Warn(
                "World",
                $"Peer {peerId} interact with '{objectId}' rejected: kind mismatch (req={requestedKind}, actual={descriptor.Kind})");
            return;
        }

        // Line of sight is tried first; the distance-only loose rule is the fallback for objects
        // that opt in.
        if (!ServerRaycastHits(peerId, obj, match) &&
            !ServerLooseInteractionAllowed(peerId, obj, match, context))
        {
            Log.Warn("World", $"Peer {peerId} interact with '{objectId}' rejected: raycast miss");
            return;
        }

        // Kinds other than Tap and Hold pass validation but trigger nothing here.
        switch (requestedKind)
        {
            case InteractionKind.Tap:
                if (obj is not IInteractableTap tapTarget)
                {
                    Log.Warn(
                        "World",
                        $"Peer {peerId} tap on '{objectId}' has Tap descriptor but no IInteractableTap impl");
                    return;
                }

                tapTarget.OnTap(peerId, this);
                break;
            case InteractionKind.Hold:
                if (obj is not IInteractableHold holdTarget)
                {
                    Log.Warn(
                        "World",
                        $"Peer {peerId} hold on '{objectId}' has Hold descriptor but no IInteractableHold impl");
                    return;
                }

                // The hold starts at the current network tick; its progress is advanced from
                // OnServerTick while the phase is Action.
                _tracker!.Begin(
                    peerId,
                    obj,
                    holdTarget,
                    descriptor,
                    Services.NetworkTick.CurrentTick);
                break;
        }
    }

    /// <summary>
    /// On a client _tracker is null, so this is a no-op.
    /// </summary>
    private void HandleInteractEnd(int peerId, InteractEndPacket _) =>
        _tracker?.End(peerId, HoldCancelReason.ClientReleased);

    private bool ServerLooseInteractionAllowed(
        int peerId,
        IServerWorldObject obj,
        Match.Match match,
        in InteractionContext ctx)
    {
        // Only objects implementing the loose interface qualify. An optional gate can then refuse
        // specific peers or contexts.
        if (obj is not IServerWorldObjectLooseInteraction loose)
            return false;

        if (obj is IServerWorldObjectLooseInteractionGate gate
            && !gate.CanUseLooseInteraction(peerId, ctx))
            return false;

        if (!match.Transforms.TryGetServerViewRay(peerId, out var origin, out _))
            return false;

        // The live node position is preferred so moved nodes are measured where they are now.
        var objectPosition = _sceneNodes.TryGetValue(obj.Id, out var node)
            ? node.GlobalPosition
            : obj.Position;
        // A negative radius is clamped to zero, so reach never drops below the plain ray length.
        var reach = ServerInteractionRayLength + MathF.Max(0f, loose.LooseInteractionRadius);
        return origin.DistanceTo(objectPosition) <= reach;
    }

    private void HandleInteractCancel(InteractCancelPacket packet) =>
        InteractionCancelled?.Invoke(packet.ObjectId, (HoldCancelReason)packet.Reason);

    /// <summary>
    /// Holds are cancelled exactly once, on the first tick after leaving Action; for example Action
    /// then Prepare cancels all holds, and later Prepare ticks do nothing.
    /// </summary>
    private void OnServerTick()
    {
        if (_tracker == null)
            return;
        var match = Match;
        var current = match.PhaseMachine.Current.Id;
        if (_lastTickPhase == MatchPhase.Action && current != MatchPhase.Action)
            _tracker.CancelAll(HoldCancelReason.PhaseEnded);
        _lastTickPhase = current;
        if (current != MatchPhase.Action)
            return;
        _tracker.Tick(Services.NetworkTick.CurrentTick, match);
    }

    /// <summary>
    /// Holds are cancelled and occupancy released without teleporting the peer to an exit.
    /// </summary>
    private void OnPeerDisconnected(int peerId)
    {
        _tracker?.CancelForPeer(peerId, HoldCancelReason.PlayerDisconnected);
        ServerReleaseOccupancyForPeer(peerId, teleportToExit: false);
    }

    /// <summary>
    /// Only a change to dead is handled; revivals need no cleanup here.
    /// </summary>
    private void OnServerAliveChanged(int peerId, bool isAlive)
    {
        if (isAlive)
            return;
        _tracker?.CancelForPeer(peerId, HoldCancelReason.PlayerDied);
        ServerReleaseOccupancyForPeer(peerId, teleportToExit: false);
    }

    /// <summary>
    /// Maps are updated before StateChanged fires, so listeners already see the new occupancy
    /// through TryGetClientOccupiedObjectId.
    /// </summary>
    private void StoreState(IWorldObjectStatePacket statePacket)
    {
        _clientStates[statePacket.ObjectId] = statePacket;
        if (statePacket is IPlayerOccupancyStatePacket occupancy)
            StoreClientOccupancy(occupancy);
        StateChanged?.Invoke(statePacket.ObjectId, statePacket);
    }

    /// <summary>
    /// Example: object A held by peer 5 receives a state naming peer 7. Peer 5's entry is removed
    /// only if it still points to A, then A maps to 7 and 7 to A. A state with peer 0 removes A's
    /// entry.
    /// </summary>
    private void StoreClientOccupancy(IPlayerOccupancyStatePacket occupancy)
    {
        if (_clientOccupantByObject.TryGetValue(occupancy.ObjectId, out var previousPeer)
            && previousPeer != 0
            && _clientOccupiedObjectByPeer.TryGetValue(previousPeer, out var previousObject)
            && previousObject == occupancy.ObjectId)
            _clientOccupiedObjectByPeer.Remove(previousPeer);

        if (occupancy.OccupantPeerId == 0)
        {
            _clientOccupantByObject.Remove(occupancy.ObjectId);
            return;
        }

        _clientOccupantByObject[occupancy.ObjectId] = occupancy.OccupantPeerId;
        _clientOccupiedObjectByPeer[occupancy.OccupantPeerId] = occupancy.ObjectId;
    }

    private void HandleObjectEvent(WorldObjectEventPacket packet) =>
        ObjectEventReceived?.Invoke(packet.ObjectId, packet.EventKey);

    private void Register(IServerWorldObject obj) =>
        _serverObjects[obj.Id] = obj;

    private void ValidateServerObjects()
    {
        foreach (var obj in _serverObjects.Values)
        {
            if (obj is IServerWorldObjectValidator validator)
                validator.Validate(this);
        }
    }

    /// <summary>
    /// Recursive pre-order walk that yields the root first, then each subtree in child order.
    /// </summary>
    private static IEnumerable<Node> WalkTree(Node root)
    {
        yield return root;

        foreach (var child in root.GetChildren())
        {
            foreach (var node in WalkTree(child))
                yield return node;
        }
    }

    /// <summary>
    /// Walks from the hit node up through its parents and returns the nearest non-blank ObjectId,
    /// or null at the tree root.
    /// </summary>
    private static string? FindObjectId(Node? node)
    {
        while (node != null)
        {
            if (node is IWorldObjectSource { ObjectId: not null } source &&
                !string.IsNullOrWhiteSpace(source.ObjectId))
            {
                return source.ObjectId;
            }

            node = node.GetParent();
        }

        return null;
    }

    /// <summary>
    /// Tests a 1 by height by 1 box rotated by the pose yaw and raised by half its height so its
    /// base sits at the pose position. Crouching uses the shorter height. Only bodies are checked,
    /// and one overlap is enough to fail.
    /// </summary>
    private bool ServerPawnPoseHasClearance(PlayerWorldPose pose)
    {
        var dimensions = PawnDimensions.Default;
        var height = pose.IsCrouching ? dimensions.CrouchHeight : dimensions.StandingHeight;
        var shape = new BoxShape3D
        {
            Size = new Vector3(1f, height, 1f),
        };
        var queryParams = new PhysicsShapeQueryParameters3D
        {
            Shape = shape,
            Transform = new Transform3D(
                new Basis(Vector3.Up, pose.Yaw),
                pose.Position + new Vector3(0f, height * 0.5f, 0f)),
            CollisionMask = PhysicsLayers.All3DExceptMurderTargets,
            CollideWithAreas = false,
            CollideWithBodies = true,
        };
        var space = GetTree().Root.World3D.DirectSpaceState;
        return space.IntersectShape(queryParams, 1).Count == 0;
    }
}
