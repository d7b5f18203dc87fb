using System.Collections.Generic;
using Godot;
using MessagePack;
using MessagePack.Resolvers;
using ButlersMansion.Core.Logging;
using ButlersMansion.Game.Pawn;
using ButlersMansion.Game.World;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Game.World.Occupancy;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Sessions;
using ButlersMansion.Match.Players;

namespace ButlersMansion.Match.World
{
    /// <summary>
    /// The world-object registry: turns the match scene's authored IWorldObjectSource nodes into
    /// server objects, fans state and one-shot events to clients, and runs server-authoritative
    /// interaction tracking.
    /// </summary>
    public partial class WorldObjects : MatchSystem, ISnapshotContributor, IServerPrepareResettable
    {
        public const float InteractionRayLength = 2.25f;
        public const float ServerInteractionRayLength = 2.75f;
        public const string InteractablesGroup = "interactables";

        private static readonly MessagePackSerializerOptions MsgPackOpts = StandardResolver.Options;

        private readonly Dictionary<string, IServerWorldObject> _serverObjects = new();
        private readonly Dictionary<string, Node3D> _sceneNodes = new();
        private readonly Dictionary<string, IWorldObjectStatePacket> _clientStates = new();
        private readonly Dictionary<string, int> _clientOccupantByObject = new();
        private readonly Dictionary<int, string> _clientOccupiedObjectByPeer = new();
        private InteractionTracker _tracker;
        private bool _serverSubscribed;

        public string SnapshotKey => "world_objects";
        public int SnapshotOrder => 30;
        public int PrepareResetOrder => 20;

        public event System.Action<string, IWorldObjectStatePacket> StateChanged;
        public event System.Action<string, string> ObjectEventReceived;
        public event System.Action<string, HoldCancelReason> InteractionCancelled;

        public override void _Ready()
        {
            Services.PacketRouter.OnServer<InteractBeginPacket>(this, HandleInteractBegin);
            Services.PacketRouter.OnServer<InteractEndPacket>(this, HandleInteractEnd);
            Services.PacketRouter.OnClientAssignable<IWorldObjectStatePacket>(this, StoreState);
            Services.PacketRouter.OnClient<WorldObjectEventPacket>(this, HandleObjectEvent);
            Services.PacketRouter.OnClient<InteractCancelPacket>(this, HandleInteractCancel);
            // Tick, disconnect and alive subscriptions exist only on the server. _serverSubscribed
            // records them so _ExitTree unsubscribes exactly what was added.
            if (Services.Transport.IsServer)
            {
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

        /// <summary>Latest state received for an object id. Returns false when no state has arrived yet.</summary>
        public bool TryGetState<T>(string objectId, out T state) where T : class, IWorldObjectStatePacket
        {
            if (_clientStates.TryGetValue(objectId, out var found) && found is T typed)
            { state = typed; return true; }
            state = null;
            return false;
        }

        public bool TryGetClientState(string objectId, out IWorldObjectStatePacket state)
        {
            return _clientStates.TryGetValue(objectId, out state);
        }

        public bool TryGetClientOccupiedObjectId(int peerId, out string objectId)
        {
            if (!_clientOccupiedObjectByPeer.TryGetValue(peerId, out objectId))
                return false;
            // A cached occupancy only counts while the object's node is live in the scene. A stale
            // entry is removed from both maps, so the two dictionaries stay in step.
            if (HasLiveSceneObject(objectId))
                return true;
            Log.Warn("World", $"Ignoring stale occupancy for peer {peerId}: object '{objectId}' is not in the active scene");
            _clientOccupiedObjectByPeer.Remove(peerId);
            _clientOccupantByObject.Remove(objectId);
            objectId = string.Empty;
            return false;
        }

        /// <summary>The scene node for an object id on this client, for presentation only.</summary>
        public bool TryGetClientInteractable(string objectId, out IClientInteractable interactable)
        {
            if (TryGetLiveSceneNode(objectId, out var node) && node is IClientInteractable typed)
            { interactable = typed; return true; }
            interactable = null;
            return false;
        }

        public bool TryGetClientOccupancySpot(string objectId, out IClientPlayerOccupancySpot spot)
        {
            if (TryGetLiveSceneNode(objectId, out var node) && node is IClientPlayerOccupancySpot typed)
            { spot = typed; return true; }
            spot = null;
            return false;
        }

        public bool TryGetServerOccupancyPose(int peerId, out PlayerWorldPose pose)
        {
            foreach (var obj in _serverObjects.Values)
            {
                if (obj is IServerPlayerOccupancy occupancy && occupancy.TryGetOccupantPose(peerId, out pose))
                    return true;
            }
            pose = default;
            return false;
        }

        public void ServerReleaseOccupancyForPeer(int peerId, string exceptObjectId = null, bool teleportToExit = true)
        {
            if (!Services.Transport.IsServer)
                return;
            foreach (var obj in _serverObjects.Values)
            {
                // exceptObjectId lets a caller keep the object the peer is moving into, while
                // releasing every other seat or spot that peer holds.
                if (obj.Id == exceptObjectId)
                    continue;
                if (obj is IServerPlayerOccupancy occupancy && occupancy.OccupantPeerId == peerId)
                    occupancy.ServerExitOccupant(peerId, this, teleportToExit);
            }
        }

        public void ServerReleaseOccupancyForSceneSwap()
        {
            if (!Services.Transport.IsServer)
                return;

            // Occupants are gathered into a list first, because ServerExitOccupant may change
            // occupancy while _serverObjects is being iterated.
            var occupancies = new List<IServerPlayerOccupancy>();
            foreach (var obj in _serverObjects.Values)
            {
                if (obj is IServerPlayerOccupancy occupancy && occupancy.OccupantPeerId != 0)
                    occupancies.Add(occupancy);
            }

            // Pawns are released before the world scene is removed.
            foreach (var occupancy in occupancies)
                occupancy.ServerExitOccupant(occupancy.OccupantPeerId, this, teleportToExit: false);
        }

        public bool ServerTryChooseUnblockedPawnPose(IReadOnlyList<PlayerWorldPose> candidates, out PlayerWorldPose pose)
        {
            foreach (var candidate in candidates)
            {
                if (ServerPawnPoseHasClearance(candidate))
                {
                    pose = candidate;
                    return true;
                }
            }

            // When every candidate is blocked, the first candidate is still returned as a
            // fallback. The false result tells the caller the pose was not clear.
            pose = candidates.Count > 0 ? candidates[0] : default;
            return false;
        }

        public bool TryGetServerObject(string id, out IServerWorldObject obj)
        {
            return _serverObjects.TryGetValue(id, out obj);
        }

        public bool HasLiveSceneObject(string objectId)
        {
            return TryGetLiveSceneNode(objectId, out _);
        }

        /// <summary>
        /// Sends a packet to all peers. On the server, state packets are also recorded locally.
        /// </summary>
        public void Broadcast(IPacket packet)
        {
            if (Services.Transport.IsServer)
            {
                // The server records its own state packets, so host-side reads through TryGetState
                // see the same state the clients receive.
                if (packet is IWorldObjectStatePacket statePacket)
                    StoreState(statePacket);
            }
            Services.Transport.BroadcastPacket(packet);
        }

        public void FireEvent(string objectId, string eventKey)
        {
            Broadcast(new WorldObjectEventPacket { ObjectId = objectId, EventKey = eventKey });
        }

        // --- Scene discovery ---

        public void RegisterFromScene(Node root)
        {
            var isAuthoritative = Services.Transport.IsServer;
            var registered = 0;
            var seenObjectIds = new HashSet<string>();
            // Clearing runs first, so objects, nodes and cached client state from the previous
            // scene never mix with the new one.
            ClearSceneState();
            foreach (var node in WalkTree(root))
            {
                if (node is not IWorldObjectSource source)
                    continue;
                if (string.IsNullOrWhiteSpace(source.ObjectId))
                {
                    Log.Warn("World", $"World object at '{node.GetPath()}' has no ObjectId; it will not exist on the server");
                    continue;
                }
                // Ids must be unique within a scene. Only the first node with a given id is cached
                // and registered; later duplicates are skipped.
                if (!seenObjectIds.Add(source.ObjectId))
                {
                    Log.Warn("World", $"Duplicate ObjectId '{source.ObjectId}' at '{node.GetPath()}'; keeping the first object");
                    continue;
                }
                // Sources that are not Node3D still get a server object on the server, but no
                // scene node. Client lookups for them report the object as absent.
                if (node is Node3D node3d)
                    _sceneNodes[source.ObjectId] = node3d;
                // Clients only cache scene nodes. Server objects exist only on the authoritative
                // side.
                if (!isAuthoritative)
                    continue;
                Register(source.CreateServerObject());
                registered++;
            }
            if (isAuthoritative)
            {
                // Validation runs after every object is registered, so validators can look up
                // other objects through this registry.
                ValidateServerObjects();
                Log.Info("World", $"Registered {registered} world object(s) from scene");
            }
        }

        public void ResetForSceneSwap()
        {
            // Holds are cancelled before the objects are cleared, so the tracker never ticks
            // against objects from the old scene.
            if (Services.Transport.IsServer)
                _tracker?.CancelAll(HoldCancelReason.TargetInvalidated);
            ClearSceneState();
        }

        /// <summary>
        /// Clears a pawn's placement lock that points at an object no longer in the active scene.
        /// </summary>
        /// <returns>Count of pawns whose stale lock was cleared.</returns>
        public int ClearInvalidPlacementLocks(SceneTree tree)
        {
            var cleared = 0;
            foreach (var node in tree.GetNodesInGroup("player_pawns"))
            {
                if (node is not PlayerPawn pawn || !pawn.IsPlacementLocked)
                    continue;
                var objectId = pawn.PlacementObjectId;
                // A lock with no object id is left alone. Only locks that name an object missing
                // from the active scene are cleared.
                if (string.IsNullOrWhiteSpace(objectId) || HasLiveSceneObject(objectId))
                    continue;
                pawn.ClearPlacementLock(objectId, null);
                cleared++;
            }
            if (cleared > 0)
                Log.Warn("World", $"Cleared {cleared} stale placement lock(s) after scene load");
            return cleared;
        }

        // --- ISnapshotContributor (server -> client) ---

        public byte[] WriteSnapshot()
        {
            // Each state packet is encoded on its own and the snapshot is an array of those byte
            // blobs. ReadSnapshot decodes them one by one and skips any that are not state
            // packets.
            var packets = new List<byte[]>();
            foreach (var obj in _serverObjects.Values)
            {
                var statePacket = obj.BuildStatePacket();
                if (statePacket != null)
                    packets.Add(PacketCodec.Encode(statePacket));
            }
            return MessagePackSerializer.Serialize(packets.ToArray(), MsgPackOpts);
        }

        public void ReadSnapshot(byte[] data)
        {
            var packets = MessagePackSerializer.Deserialize<byte[][]>(data, MsgPackOpts);
            foreach (var bytes in packets)
            {
                if (PacketCodec.Decode(bytes) is IWorldObjectStatePacket statePacket)
                    StoreState(statePacket);
            }
        }

        // --- Interaction handling (server only) ---

        public InteractionContext BuildInteractionContext(int peerId, Match match)
        {
            var player = match.Players.Find(peerId);
            var caps = match.Inventory.GetEquippedCapabilities(peerId);
            return new InteractionContext(peerId, player?.IsAlive ?? false, caps);
        }

        /// <summary>
        /// The checks run in order: roster, then phase, then alive. The log names the first check
        /// that failed. The phase check is given the target object.
        /// </summary>
        private bool CanPeerUseWorldObjects(int peerId, Match match, string action, IServerWorldObject target = null)
        {
            var player = match.Players.Find(peerId);
            if (player == null)
            {
                Log.Warn("World", $"Peer {peerId} {action} rejected: not in roster");
                return false;
            }
            if (!WorldInteractionPolicy.CanObjectInteractInPhase(target, match.PhaseMachine.Current.Id))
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

        /// <summary>Server re-check of the client's raycast: does the peer's authored view ray still hit this object?</summary>
        public bool ServerRaycastHits(int peerId, IServerWorldObject target, Match match)
        {
            if (!match.Transforms.TryGetServerViewRay(peerId, out var from, out var dir))
                return false;
            // The server ray is longer than the client's InteractionRayLength, 2.75 against 2.25.
            // A request the client made at the edge of its range still passes after small position
            // drift between client and server.
            var to = from + dir * ServerInteractionRayLength;
            var space = GetTree().Root.World3D.DirectSpaceState;
            var query = PhysicsRayQueryParameters3D.Create(from, to);
            query.CollideWithAreas = true;
            query.CollideWithBodies = true;
            // Ray-hit test and pawn clearance test use the same collision mask, so both ignore the
            // same layers.
            query.CollisionMask = 4294934527u;
            var hit = space.IntersectRay(query);
            if (hit.Count == 0)
                return false;
            // Colliders are often child shapes or bodies under the authored node, so the id is
            // found by walking up the parents. A hit on an object with a different id, or on no
            // world object, counts as a miss. A closer blocker therefore stops the interaction.
            var hitId = FindObjectId(hit["collider"].AsGodotObject() as Godot.Node);
            return hitId == target.Id;
        }

        /// <summary>
        /// Match hard-reset hook: clear every object's runtime state, rebuild its state packet on the
        /// server, and re-broadcast — so the next match's clients never see the previous game's state.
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
                // The reset state is broadcast right away. Clients that already joined are
                // overwritten and never keep the previous match's state.
                var packet = obj.BuildStatePacket();
                if (packet != null)
                    Broadcast(packet);
            }
        }

        public void ServerResetForPrepare()
        {
            ServerResetWorldState();
        }

        private void HandleInteractBegin(int peerId, InteractBeginPacket request)
        {
            var match = Match;
            var id = request.ObjectId;
            if (!_serverObjects.TryGetValue(id, out var obj))
            {
                Log.Warn("World", $"Peer {peerId} interact with unknown object '{id}'");
                return;
            }
            if (!CanPeerUseWorldObjects(peerId, match, "interaction", obj))
                return;

            var ctx = BuildInteractionContext(peerId, match);
            // The client's kind is trusted only as a claim. It must match the kind of the
            // descriptor the server builds.
            var requestedKind = (InteractionKind)request.Kind;
            // A non-empty ActionId sends the request down the menu path, which does its own
            // interface and descriptor checks.
            if (!string.IsNullOrWhiteSpace(request.ActionId))
            {
                HandleActionMenuBegin(peerId, request, obj, match, ctx, requestedKind);
                return;
            }

            if (obj is not IInteractable interactable)
            {
                Log.Warn("World", $"Peer {peerId} interact with non-interactable '{id}'");
                return;
            }

            // Source of truth is the object's authored descriptor; the client's packet is advisory.
            var descriptor = interactable.GetDescriptor(ctx);
            if (descriptor == null)
            {
                Log.Warn("World", $"Peer {peerId} interact with '{id}' rejected: no descriptor");
                return;
            }
            var desc = descriptor.Value;
            if (desc.Kind != requestedKind)
            {
                Log.Warn("World", $"Peer {peerId} interact with '{id}' rejected: kind mismatch (req={requestedKind}, actual={desc.Kind})");
                return;
            }
            // The loose-distance fallback is consulted only after the precise ray misses.
            if (!ServerRaycastHits(peerId, obj, match))
            {
                if (!ServerLooseInteractionAllowed(peerId, obj, match, ctx))
                {
                    Log.Warn("World", $"Peer {peerId} interact with '{id}' rejected: raycast miss");
                    return;
                }
            }

            // Accept
            if (desc.Kind == InteractionKind.Tap)
            {
                if (obj is not IInteractableTap tap)
                {
                    Log.Warn("World", $"Peer {peerId} tap on '{id}' has Tap descriptor but no IInteractableTap impl");
                    return;
                }
                tap.OnTap(peerId, this);
            }
            else if (desc.Kind == InteractionKind.Hold)
            {
                if (obj is not IInteractableHold hold)
                {
                    Log.Warn("World", $"Peer {peerId} hold on '{id}' has Hold descriptor but no IInteractableHold impl");
                    return;
                }
                // Holds are not completed here. The tracker advances them each network tick and
                // can cancel them.
                _tracker.Begin(peerId, obj, hold, desc, Services.NetworkTick.CurrentTick);
            }
        }

        private void HandleActionMenuBegin(
            int peerId,
            InteractBeginPacket request,
            IServerWorldObject obj,
            Match match,
            in InteractionContext ctx,
            InteractionKind requestedKind)
        {
            if (obj is not IInteractableActionMenu actionMenu)
            {
                Log.Warn("World", $"Peer {peerId} menu action '{request.ActionId}' on '{obj.Id}' rejected: no action-menu impl");
                return;
            }

            // The client picks the entry, but the object still asks for the current descriptor
            // before mutating state. A stale menu row cannot run after inventory/state changed.
            if (!actionMenu.TryGetMenuEntry(request.ActionId, ctx, out var descriptor))
            {
                Log.Warn("World", $"Peer {peerId} menu action '{request.ActionId}' on '{obj.Id}' rejected: no entry");
                return;
            }
            if (descriptor.Kind != requestedKind)
            {
                Log.Warn("World", $"Peer {peerId} menu action '{request.ActionId}' on '{obj.Id}' rejected: kind mismatch (req={requestedKind}, actual={descriptor.Kind})");
                return;
            }
            // Menu entries can only be taps. A Hold entry is rejected even when its kind matches
            // the request.
            if (descriptor.Kind != InteractionKind.Tap)
            {
                Log.Warn("World", $"Peer {peerId} menu action '{request.ActionId}' on '{obj.Id}' rejected: menu holds are not supported yet");
                return;
            }
            if (!ServerRaycastHits(peerId, obj, match))
            {
                if (!ServerLooseInteractionAllowed(peerId, obj, match, ctx))
                {
                    Log.Warn("World", $"Peer {peerId} menu action '{request.ActionId}' on '{obj.Id}' rejected: raycast miss");
                    return;
                }
            }

            actionMenu.OnMenuTap(peerId, request.ActionId, this);
        }

        private void HandleInteractEnd(int peerId, InteractEndPacket request)
        {
            // End is safe to call on clients, where _tracker is null.
            _tracker?.End(peerId, HoldCancelReason.ClientReleased);
        }

        private bool ServerLooseInteractionAllowed(
            int peerId,
            IServerWorldObject obj,
            Match match,
            in InteractionContext ctx)
        {
            if (obj is not IServerWorldObjectLooseInteraction looseInteraction)
                return false;

            // The gate is optional. Objects that allow loose interaction but have no gate accept
            // any peer that passes the distance check.
            if (obj is IServerWorldObjectLooseInteractionGate gate && !gate.CanUseLooseInteraction(peerId, ctx))
                return false;

            if (!match.Transforms.TryGetServerViewRay(peerId, out var from, out _))
                return false;

            // The live scene node's position is preferred. The server object's own Position is
            // used only when no node was cached for the id.
            var objectPosition = _sceneNodes.TryGetValue(obj.Id, out var node)
                ? node.GlobalPosition
                : obj.Position;
            // Loose interaction is a distance check from the view-ray origin and needs no line of
            // sight. With a radius of 0.5 the limit is 2.75 + 0.5 = 3.25. A negative radius is
            // clamped to 0, so it can never shrink the limit below the ray length.
            return from.DistanceTo(objectPosition) <= ServerInteractionRayLength + Mathf.Max(0.0f, looseInteraction.LooseInteractionRadius);
        }

        private void HandleInteractCancel(InteractCancelPacket packet)
        {
            InteractionCancelled?.Invoke(packet.ObjectId, (HoldCancelReason)packet.Reason);
        }

        private void OnServerTick()
        {
            if (_tracker == null)
                return;
            var match = Match;
            _tracker.Tick(Services.NetworkTick.CurrentTick, match);
        }

        /// <summary>
        /// A disconnected peer's holds are cancelled and their seats freed without a teleport,
        /// since their pawn is going away.
        /// </summary>
        private void OnPeerDisconnected(int peerId)
        {
            _tracker?.CancelForPeer(peerId, HoldCancelReason.PlayerDisconnected);
            ServerReleaseOccupancyForPeer(peerId, teleportToExit: false);
        }

        private void OnServerAliveChanged(int peerId, bool isAlive)
        {
            // Only deaths are handled. A revive changes nothing here.
            if (isAlive)
                return;
            _tracker?.CancelForPeer(peerId, HoldCancelReason.PlayerDied);
            ServerReleaseOccupancyForPeer(peerId, teleportToExit: false);
        }

        // --- Client-side reception ---

        private void StoreState(IWorldObjectStatePacket statePacket)
        {
            _clientStates[statePacket.ObjectId] = statePacket;
            if (statePacket is IPlayerOccupancyStatePacket occupancy)
                StoreClientOccupancy(occupancy);
            StateChanged?.Invoke(statePacket.ObjectId, statePacket);
        }

        private void StoreClientOccupancy(IPlayerOccupancyStatePacket occupancy)
        {
            // The old occupant's reverse entry is dropped first. Otherwise a peer who left this
            // seat would still map to it after another peer takes it, or after it is emptied.
            if (_clientOccupantByObject.TryGetValue(occupancy.ObjectId, out var oldPeerId) && oldPeerId != 0)
                _clientOccupiedObjectByPeer.Remove(oldPeerId);

            // Peer id 0 means the object is unoccupied. It is never stored as an occupant.
            if (occupancy.OccupantPeerId == 0)
            {
                _clientOccupantByObject.Remove(occupancy.ObjectId);
                return;
            }

            _clientOccupantByObject[occupancy.ObjectId] = occupancy.OccupantPeerId;
            _clientOccupiedObjectByPeer[occupancy.OccupantPeerId] = occupancy.ObjectId;
        }

        private void HandleObjectEvent(WorldObjectEventPacket packet)
        {
            ObjectEventReceived?.Invoke(packet.ObjectId, packet.EventKey);
        }

        private void Register(IServerWorldObject obj)
        {
            _serverObjects[obj.Id] = obj;
        }

        private void ClearSceneState()
        {
            _serverObjects.Clear();
            _sceneNodes.Clear();
            _clientStates.Clear();
            _clientOccupantByObject.Clear();
            _clientOccupiedObjectByPeer.Clear();
        }

        /// <summary>
        /// Returns only a cached node that is still a live node inside the current scene tree.
        /// Scene swaps and stale snapshots can leave the registry pointing at a node the engine has
        /// already deleted; those misses must look like a normal "object absent" case.
        /// </summary>
        private bool TryGetLiveSceneNode(string objectId, out Node3D node)
        {
            if (!_sceneNodes.TryGetValue(objectId, out node))
                return false;
            // Nodes that were freed or taken out of the tree are evicted from the cache on first
            // lookup.
            if (GodotObject.IsInstanceValid(node) && node.IsInsideTree())
                return true;
            Log.Warn("World", $"Dropping stale scene node for world object '{objectId}'");
            _sceneNodes.Remove(objectId);
            node = null;
            return false;
        }

        private void ValidateServerObjects()
        {
            foreach (var obj in _serverObjects.Values)
            {
                if (obj is IServerWorldObjectValidator validator)
                    validator.Validate(this);
            }
        }

        /// <summary>
        /// Depth-first, with the parent before its children, so the first duplicate id kept is the
        /// one highest and earliest in the tree.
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

        private static string FindObjectId(Node node)
        {
            var current = node;
            while (current != null)
            {
                if (current is IWorldObjectSource source && !string.IsNullOrWhiteSpace(source.ObjectId))
                    return source.ObjectId;
                current = current.GetParent();
            }
            return null;
        }

        private bool ServerPawnPoseHasClearance(PlayerWorldPose pose)
        {
            var dimensions = PawnDimensions.Default;
            // The box height follows the crouch state, and it is lifted by half its height so its
            // bottom sits at the pose position. The footprint is a fixed 1 by 1.
            var height = pose.IsCrouching ? dimensions.CrouchHeight : dimensions.StandingHeight;
            var shape = new BoxShape3D
            {
                Size = new Vector3(1.0f, height, 1.0f),
            };
            var query = new PhysicsShapeQueryParameters3D
            {
                Shape = shape,
                Transform = new Transform3D(new Basis(Vector3.Up, pose.Yaw), pose.Position + new Vector3(0.0f, height * 0.5f, 0.0f)),
                CollisionMask = 4294934527u,
                CollideWithAreas = false,
                CollideWithBodies = true,
            };
            // One result is enough to prove the pose is blocked.
            var hits = GetTree().Root.World3D.DirectSpaceState.IntersectShape(query, 1);
            return hits.Count == 0;
        }
    }
}
