/*
 * Keeps one registry of world objects per match scene, on both server and clients. The server
 * fills it by walking the scene tree for IWorldObjectSource nodes, and interaction packets reach
 * those objects through the router. The hold tracker advances on each network tick, and a
 * disconnect or death cancels that peer's holds and releases any seat it occupies. Clients keep
 * only scene nodes plus the state packets received live or from a snapshot, and raise StateChanged
 * for each one. _Ready must run before scene registration works fully, because the router,
 * broadcaster and server hooks are created there; each registration starts by clearing everything
 * from the previous scene.
 */
using System.Collections.Generic;
using Godot;
using MessagePack;
using MessagePack.Resolvers;
using ButlersMansion.Core.Logging;
using ButlersMansion.Game.Pawn;
using ButlersMansion.Game.World;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Game.World.Occupancy;
using ButlersMansion.Match.Actions;
using ButlersMansion.Match.Replication;
using ButlersMansion.Match.Rules;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Sessions;
using ButlersMansion.Match.Players;
using ButlersMansion.Game.Physics;

namespace ButlersMansion.Match.World
{
    /// <summary>
    /// The world-object registry: turns the match scene's authored IWorldObjectSource nodes into
    /// server objects, fans state and one-shot events to clients, and runs server-authoritative
    /// interaction tracking. It is the world runtime the objects see: server objects act on the
    /// match through <see cref="IServerWorldRuntime"/>, scene nodes read replicated state through
    /// <see cref="IClientWorldRuntime"/>.
    /// </summary>
    public partial class WorldObjects : MatchSystem, ISnapshotContributor, IServerPrepareResettable, IServerWorldRuntime, IClientWorldRuntime
    {
        /// <summary>
        /// The server re-check ray reaches 0.5 units further than this constant, so ViewRayHits
        /// uses ServerInteractionRayLength rather than this value.
        /// </summary>
        public const float InteractionRayLength = 2.25f;
        public const float ServerInteractionRayLength = 2.75f;
        public const string InteractablesGroup = "interactables";

        /// <summary>
        /// These ids tag the Success or Blocked results returned by the pickup and drop actions
        /// below.
        /// </summary>
        public static readonly GameplayActionId PickupItemActionId = new("item.pickup");
        public static readonly GameplayActionId DropItemActionId = new("item.drop");

        /// <summary>
        /// Standard resolver with untrusted-data security; it serializes and deserializes only the
        /// outer byte[][] envelope of the snapshot, and ReadSnapshot applies it to bytes that
        /// arrive from the network.
        /// </summary>
        private static readonly MessagePackSerializerOptions MsgPackOpts = StandardResolver.Options.WithSecurity(MessagePackSecurity.UntrustedData);

        /// <summary>
        /// Keyed by object id and filled only on the server. Register overwrites an existing id,
        /// and ClearSceneState empties the dictionary.
        /// </summary>
        private readonly Dictionary<string, IServerWorldObject> _serverObjects = new();
        /// <summary>
        /// Filled on both sides. Entries can outlive their engine node; TryGetLiveSceneNode prunes
        /// them on first access.
        /// </summary>
        private readonly Dictionary<string, Node3D> _sceneNodes = new();
        /// <summary>
        /// Holds the latest state per object and the peer-to-object occupancy index. The server
        /// writes here too through StoreClientStateMirror.
        /// </summary>
        private readonly WorldObjectClientStateStore _clientStore = new();
        private InteractionRouter _router;
        private WorldObjectStateBroadcaster _stateBroadcaster;
        /// <summary>
        /// Set only when _Ready hooked the server-only events, so _ExitTree unhooks exactly those.
        /// </summary>
        private bool _serverSubscribed;

        public string SnapshotKey => "world_objects";
        public int SnapshotOrder => 30;
        public int PrepareResetOrder => MatchLifecycleResetOrder.PrepareWorldObjects;

        /// <summary>
        /// Raised after every stored state: live packets, snapshot entries and the server's own
        /// mirror.
        /// </summary>
        public event System.Action<string, IWorldObjectStatePacket> StateChanged;
        public event System.Action<string, string> ObjectEventReceived;
        /// <summary>
        /// The reason is cast directly from the packet's field, so its numbering must match
        /// HoldCancelReason on both sides.
        /// </summary>
        public event System.Action<string, HoldCancelReason> InteractionCancelled;

        /// <summary>Raised on a client when the server refused one of its interactions.</summary>
        public event System.Action<InteractRejectedPacket> InteractionRejected;

        /// <summary>Accept/reject counters of this side's interaction pipeline.</summary>
        public InteractionDiagnostics DiagnosticsSink { get; } = new();

        /// <summary>Server holds in progress; null on clients.</summary>
        internal InteractionTracker HoldTracker { get; private set; }

        /// <summary>Server objects of the current scene by id (empty on clients).</summary>
        public IReadOnlyDictionary<string, IServerWorldObject> ServerObjectsView => _serverObjects;

        /// <summary>Scene nodes of the current scene's world objects by id.</summary>
        public IReadOnlyDictionary<string, Node3D> SceneNodesView => _sceneNodes;

        /// <summary>
        /// The router and broadcaster are created first because the handler registrations below
        /// take their methods as delegates.
        /// </summary>
        public override void _Ready()
        {
            _router = new InteractionRouter(this);
            _stateBroadcaster = new WorldObjectStateBroadcaster(this);
            Services.PacketRouter.OnServer<InteractBeginPacket>(this, _router.HandleInteractBegin);
            Services.PacketRouter.OnServer<InteractEndPacket>(this, _router.HandleInteractEnd);
            // Registered for the state interface, so every concrete world-object state packet type
            // lands in StoreState.
            Services.PacketRouter.OnClientAssignable<IWorldObjectStatePacket>(this, StoreState);
            Services.PacketRouter.OnClient<WorldObjectEventPacket>(this, HandleObjectEvent);
            Services.PacketRouter.OnClient<InteractCancelPacket>(this, HandleInteractCancel);
            Services.PacketRouter.OnClient<InteractRejectedPacket>(this, HandleInteractRejected);
            if (Services.Transport.IsServer)
            {
                HoldTracker = new InteractionTracker(this);
                // State broadcast inside a rule transaction is sent once, when the transaction ends.
                Match.ServerStatePublisher.Register(ServerStateChannel.WorldObjects, _stateBroadcaster.FlushDeferred);
                // Each network tick advances the hold tracker, and disconnect and death events end
                // that peer's holds and seats.
                Services.NetworkTick.Tick += OnServerTick;
                Services.Transport.PeerDisconnected += OnPeerDisconnected;
                Match.Players.ServerAliveChanged += OnServerAliveChanged;
                _serverSubscribed = true;
            }
        }

        public override void _ExitTree()
        {
            // Removes every packet handler registered with this node as owner, on both server and
            // client.
            Services.PacketRouter.UnsubscribeOwner(this);
            if (_serverSubscribed)
            {
                Match.ServerStatePublisher.Unregister(ServerStateChannel.WorldObjects);
                Services.NetworkTick.Tick -= OnServerTick;
                Services.Transport.PeerDisconnected -= OnPeerDisconnected;
                Match.Players.ServerAliveChanged -= OnServerAliveChanged;
                _serverSubscribed = false;
            }
        }

        /// <summary>Latest state received for an object id. Returns false when no state has arrived yet.</summary>
        public bool TryGetState<T>(string objectId, out T state) where T : class, IWorldObjectStatePacket
        {
            return _clientStore.TryGetState(objectId, out state);
        }

        public bool TryGetClientState(string objectId, out IWorldObjectStatePacket state)
        {
            return _clientStore.TryGetState(objectId, out state);
        }

        /// <summary>
        /// Occupancy from the store is trusted only while its object still has a live scene node. A
        /// stale entry is removed from the store so later calls miss quietly, and objectId is
        /// returned empty.
        /// </summary>
        public bool TryGetClientOccupiedObjectId(int peerId, out string objectId)
        {
            if (!_clientStore.TryGetOccupiedObjectId(peerId, out objectId))
                return false;
            if (HasLiveSceneObject(objectId))
                return true;
            Log.Warn("World", $"Ignoring stale occupancy for peer {peerId}: object '{objectId}' is not in the active scene");
            _clientStore.RemoveOccupancyForObject(objectId);
            objectId = string.Empty;
            return false;
        }

        /// <summary>The scene node for an object id on this client, for presentation only.</summary>
        public bool TryGetClientInteractable(string objectId, out IClientInteractable interactable)
        {
            // Deleted nodes read as absent here. A live node that does not implement the interface
            // also returns false.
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
            // A linear scan in which the first occupancy reporting a pose wins. On clients the
            // dictionary is empty, so the result is always false.
            foreach (var obj in _serverObjects.Values)
            {
                if (obj is IServerPlayerOccupancy occupancy && occupancy.TryGetOccupantPose(peerId, out pose))
                    return true;
            }
            pose = default;
            return false;
        }

        /// <summary>The server occupancy the peer holds, if any.</summary>
        public bool TryGetServerOccupancyForPeer(int peerId, out IServerPlayerOccupancy occupancy)
        {
            foreach (var obj in _serverObjects.Values)
            {
                // Peer 0 never matches, because the code treats an OccupantPeerId of 0 as an empty
                // spot, as in ServerReleaseOccupancyForSceneSwap.
                if (obj is IServerPlayerOccupancy candidate && peerId != 0 && candidate.OccupantPeerId == peerId)
                {
                    occupancy = candidate;
                    return true;
                }
            }
            occupancy = null;
            return false;
        }

        /// <returns>True when the peer held an occupancy that was released.</returns>
        public bool ServerReleaseOccupancyForPeer(int peerId, string exceptObjectId = null, bool teleportToExit = true)
        {
            if (!Services.Transport.IsServer)
                return false;
            var released = false;
            // Every matching occupancy is released, not only the first, and the object named by
            // exceptObjectId is skipped. The result is true if at least one exit ran.
            foreach (var obj in _serverObjects.Values)
            {
                if (obj.Id == exceptObjectId)
                    continue;
                if (obj is IServerPlayerOccupancy occupancy && occupancy.OccupantPeerId == peerId)
                {
                    occupancy.ServerExitOccupant(peerId, this, teleportToExit);
                    released = true;
                }
            }
            return released;
        }

        public void ServerReleaseOccupancyForSceneSwap()
        {
            if (!Services.Transport.IsServer)
                return;

            // Occupied spots are gathered first, so the exits, which receive this runtime and may
            // call back into it, run outside the dictionary enumeration.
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

        /// <summary>
        /// Candidates are tried in list order. With [A blocked, B clear] the method returns B and
        /// true; with [A blocked] it returns A and false; with an empty list it returns default and
        /// false. Callers therefore always get a pose and must check the result.
        /// </summary>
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

            pose = candidates.Count > 0 ? candidates[0] : default;
            return false;
        }

        public bool TryGetServerObject(string id, out IServerWorldObject obj)
        {
            return _serverObjects.TryGetValue(id, out obj);
        }

        public bool HasLiveSceneObject(string objectId)
        {
            // This also prunes a stale cached node as a side effect.
            return TryGetLiveSceneNode(objectId, out _);
        }

        /// <summary>
        /// Sends a packet to all peers. On the server, state packets are also recorded locally, and
        /// inside a rule transaction they are sent once when it ends.
        /// </summary>
        public void Broadcast(IPacket packet)
        {
            _stateBroadcaster.Broadcast(packet);
        }

        /// <summary>
        /// Sends a one-shot event for an object to all peers; on the server, objects listening for
        /// world events (e.g. a keyhole watching its door) hear it too.
        /// </summary>
        public void FireEvent(string objectId, string eventKey)
        {
            // The packet is sent first, then server-side listeners are called. The values are
            // copied to a list so a listener that adds or removes objects during its callback does
            // not break the enumeration.
            Broadcast(new WorldObjectEventPacket { ObjectId = objectId, EventKey = eventKey });
            if (!Services.Transport.IsServer)
                return;
            foreach (var obj in new List<IServerWorldObject>(_serverObjects.Values))
            {
                if (obj is IServerWorldObjectEventListener listener)
                    listener.OnServerWorldObjectEvent(objectId, eventKey, this);
            }
        }

        /// <summary>The server's own record of a state packet, so host-side reads see what clients receive.</summary>
        internal void StoreClientStateMirror(IWorldObjectStatePacket statePacket)
        {
            // Routing through StoreState raises StateChanged on the host as well.
            StoreState(statePacket);
        }

        // --- Scene discovery ---

        public void RegisterFromScene(Node root)
        {
            // All prior state is cleared first, including the client store and the broadcaster.
            // Nodes are visited in pre-order (root, then each child's subtree), so for two nodes
            // both claiming "door_a" the one met earlier wins. Blank ids are skipped on every
            // side.
            var isAuthoritative = Services.Transport.IsServer;
            var registered = 0;
            var seenObjectIds = new HashSet<string>();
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
                if (!seenObjectIds.Add(source.ObjectId))
                {
                    Log.Warn("World", $"Duplicate ObjectId '{source.ObjectId}' at '{node.GetPath()}'; keeping the first object");
                    continue;
                }
                // A source that is not a Node3D still gets a server object, but no scene node, so
                // live-node lookups for it return false.
                if (node is Node3D node3d)
                    _sceneNodes[source.ObjectId] = node3d;
                if (!isAuthoritative)
                    continue;
                Register(source.CreateServerObject());
                registered++;
            }
            // Validation runs only after every object is registered, so a validator can look up
            // other objects in the same scene.
            if (isAuthoritative)
            {
                ValidateServerObjects();
                Log.Info("World", $"Registered {registered} world object(s) from scene");
            }
        }

        /// <summary>Registers the server object of a world object spawned after the scene loaded
        /// (runtime items such as loot), so taps reach it as they reach the scene's own objects.</summary>
        public void ServerRegisterRuntimeObject(IWorldObjectSource source)
        {
            // On clients this returns before caching the node. There is no duplicate check, so an
            // id already registered is replaced.
            if (!Services.Transport.IsServer)
                return;
            if (source is Node3D node)
                _sceneNodes[source.ObjectId] = node;
            Register(source.CreateServerObject());
        }

        public void ResetForSceneSwap()
        {
            // Holds are cancelled before the clear, so no hold is left pointing at an object that
            // ClearSceneState removes.
            if (Services.Transport.IsServer)
                HoldTracker?.CancelAll(HoldCancelReason.TargetInvalidated);
            ClearSceneState();
        }

        /// <summary>
        /// Clears a pawn's placement lock that points at an object no longer in the active scene.
        /// </summary>
        /// <returns>Count of pawns whose stale lock was cleared.</returns>
        public int ClearInvalidPlacementLocks(SceneTree tree)
        {
            // Checks every node in the "player_pawns" group. A lock is cleared only when its
            // object id is non-blank and has no live scene node; a blank id is left alone.
            var cleared = 0;
            foreach (var node in tree.GetNodesInGroup("player_pawns"))
            {
                if (node is not PlayerPawn pawn || !pawn.IsPlacementLocked)
                    continue;
                var objectId = pawn.PlacementObjectId;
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
            // Each server object's current state is encoded separately with PacketCodec, and
            // objects returning null are left out. The list of encodings is then packed as one
            // MessagePack array.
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
            // Each entry is decoded on its own. Entries that decode to anything but a world-object
            // state packet are dropped, and each stored entry raises StateChanged.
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
            // A peer missing from the roster gets a context marked not alive, but still carries
            // whatever capabilities the inventory reports for that id.
            return new InteractionContext(peerId, player?.IsAlive ?? false, caps);
        }

        /// <summary>The interaction context of a peer in this match.</summary>
        public InteractionContext BuildInteractionContext(int peerId)
        {
            return BuildInteractionContext(peerId, Match);
        }

        internal bool TryAuthorizePeerWorldObjectUse(
            int peerId,
            Match match,
            string action,
            IServerWorldObject target,
            out InteractionRejectReason rejectReason)
        {
            // The reason is preset, so every false path reports BlockedByPolicy. Checks run in the
            // order roster, phase, alive, and only the first failure is logged.
            rejectReason = InteractionRejectReason.BlockedByPolicy;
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
            rejectReason = InteractionRejectReason.None;
            return true;
        }

        /// <summary>Server re-check of the client's raycast: does the peer's authored view ray still hit this object?</summary>
        public bool ServerRaycastHits(int peerId, IServerWorldObject target, Match match)
        {
            // Without a server view ray for the peer, the re-check fails rather than trusting the
            // client.
            if (!match.Transforms.TryGetServerViewRay(peerId, out var from, out var dir))
                return false;
            return ViewRayHits(from, dir, target);
        }

        /// <summary>Does the view ray of the transform the action was taken from hit this object?</summary>
        public bool ServerRaycastHits(IServerWorldObject target, TransformEntry actionTransform)
        {
            TransformReplication.GetViewRay(actionTransform, out var from, out var dir);
            return ViewRayHits(from, dir, target);
        }

        private bool ViewRayHits(Vector3 from, Vector3 dir, IServerWorldObject target)
        {
            // The direction is scaled by 2.75, so a unit direction yields a ray 2.75 units long.
            var to = from + dir * ServerInteractionRayLength;
            var space = GetViewport().FindWorld3D().DirectSpaceState;
            var query = PhysicsRayQueryParameters3D.Create(from, to);
            query.CollideWithAreas = true;
            query.CollideWithBodies = true;
            query.CollisionMask = PhysicsLayers.All3DExceptMurderTargets;
            // Only the nearest hit is returned, so another collider in front of the target makes
            // the check fail.
            var hit = space.IntersectRay(query);
            if (hit.Count == 0)
                return false;
            // The collider is often a child of the authored node. FindObjectId climbs to the
            // nearest ancestor carrying an id, and a collider with no such ancestor yields null,
            // which never equals target.Id.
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
            // Only resettable objects are reset and re-broadcast; other objects keep their state.
            // Inside a rule transaction, these broadcasts are sent when the transaction ends.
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

        public void ServerResetForPrepare()
        {
            ServerResetWorldState();
        }

        /// <summary>Counters of this side's interaction pipeline for the diagnostics panel.</summary>
        public InteractionDiagnosticsSnapshot GetDiagnosticsSnapshot()
        {
            var isServer = Services.Transport.IsServer;
            // The flags mark which side the snapshot describes; exactly one of them is true.
            return DiagnosticsSink.CreateSnapshot(isServer, !isServer);
        }

        // --- IServerWorldRuntime: match actions the world objects ask for ---

        public ServerGameplayActionContext BuildGameplayActionContext(int peerId, string targetId)
        {
            return ServerGameplayActionContext.FromMatch(peerId, targetId, Match);
        }

        public void ReportActionResult(int peerId, GameplayActionResult result)
        {
            Match.ActionFeedback.ServerReport(peerId, result);
        }

        public GameplayActionResult ServerTryPickupWorldItemAction(int peerId, string worldObjectId)
        {
            return Match.Inventory.ServerTryPickupWorldItem(peerId, worldObjectId)
                ? GameplayActionResult.Success(PickupItemActionId, GameplayActionEffects.Inventory | GameplayActionEffects.WorldState)
                : GameplayActionResult.Blocked(PickupItemActionId, GameplayActionBlockReason.RejectedByRules);
        }

        public GameplayActionResult ServerDropEquippedItemAction(int peerId, string requiredCapability)
        {
            return Match.Inventory.ServerDropEquippedItem(peerId, requiredCapability)
                ? GameplayActionResult.Success(DropItemActionId, GameplayActionEffects.Inventory | GameplayActionEffects.WorldState)
                : GameplayActionResult.Blocked(DropItemActionId, GameplayActionBlockReason.RejectedByRules);
        }

        public bool ServerCallMeetingBell(int peerId, MeetingCallOptions options)
        {
            return Match.Rules.ServerCallMeetingBell(peerId, options);
        }

        public bool ServerToggleReady(int peerId)
        {
            var player = Match.Players.Find(peerId);
            // Flips the current ready flag; a peer not in the roster gets false with no change.
            return player != null && Match.Players.ServerSetReady(peerId, !player.IsReady);
        }

        public bool ServerSelectMap(int peerId, string mapId)
        {
            return Match.MapSelection.ServerTrySelect(peerId, mapId);
        }

        public void ServerForceTransform(int peerId, PlayerWorldPose pose)
        {
            Match.Transforms.ServerForceTransform(peerId, pose);
        }

        private void HandleInteractCancel(InteractCancelPacket packet)
        {
            InteractionCancelled?.Invoke(packet.ObjectId, (HoldCancelReason)packet.Reason);
        }

        private void HandleInteractRejected(InteractRejectedPacket packet)
        {
            // Recorded before listeners run, so the counters include rejections that a handler
            // reacts to.
            DiagnosticsSink.RecordClientRejected(packet);
            InteractionRejected?.Invoke(packet);
        }

        private void OnServerTick()
        {
            if (HoldTracker == null)
                return;
            // The current network tick number is passed so the tracker can measure hold progress
            // in ticks.
            HoldTracker.Tick(Services.NetworkTick.CurrentTick, Match);
        }

        private void OnPeerDisconnected(int peerId)
        {
            // The hold is cancelled before the seat is released. No exit teleport is done, since
            // the pawn is leaving.
            HoldTracker?.CancelForPeer(peerId, HoldCancelReason.PlayerDisconnected);
            ServerReleaseOccupancyForPeer(peerId, teleportToExit: false);
        }

        private void OnServerAliveChanged(int peerId, bool isAlive)
        {
            // Only a transition to dead matters; a revival leaves holds and seats as they are.
            if (isAlive)
                return;
            HoldTracker?.CancelForPeer(peerId, HoldCancelReason.PlayerDied);
            ServerReleaseOccupancyForPeer(peerId, teleportToExit: false);
        }

        // --- Client-side reception ---

        private void StoreState(IWorldObjectStatePacket statePacket)
        {
            // The store keeps the latest state and the two-way occupancy index together.
            _clientStore.Store(statePacket);
            // Raised after the store write, so handlers reading TryGetState see the new value.
            StateChanged?.Invoke(statePacket.ObjectId, statePacket);
        }

        private void HandleObjectEvent(WorldObjectEventPacket packet)
        {
            ObjectEventReceived?.Invoke(packet.ObjectId, packet.EventKey);
        }

        private void Register(IServerWorldObject obj)
        {
            // A later object with the same id replaces the earlier one.
            _serverObjects[obj.Id] = obj;
        }

        private void ClearSceneState()
        {
            _serverObjects.Clear();
            _sceneNodes.Clear();
            _clientStore.Clear();
            // The broadcaster is null if this runs before _Ready, hence the null-conditional call.
            _stateBroadcaster?.Clear();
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
            // Validity is checked first because a freed node cannot be queried for IsInsideTree.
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
                // Each validator receives this runtime, so it can inspect the other registered
                // objects.
                if (obj is IServerWorldObjectValidator validator)
                    validator.Validate(this);
            }
        }

        /// <summary>
        /// Recursive pre-order generator, so the walk order decides which duplicate id wins in
        /// RegisterFromScene.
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
            // Walks from the hit node up through its parents and returns the first non-blank id,
            // or null at the root.
            while (current != null)
            {
                if (current is IWorldObjectSource source && !string.IsNullOrWhiteSpace(source.ObjectId))
                    return source.ObjectId;
                current = current.GetParent();
            }
            return null;
        }

        /// <summary>
        /// Tests a 1 x height x 1 box rotated by yaw about Up, with its centre lifted half the
        /// height so it rests on the pose position. With a height of 2, the centre sits 1 unit
        /// above the feet. Only bodies count, and one result is enough to mark the pose blocked.
        /// </summary>
        private bool ServerPawnPoseHasClearance(PlayerWorldPose pose)
        {
            var dimensions = PawnDimensions.Default;
            var height = pose.IsCrouching ? dimensions.CrouchHeight : dimensions.StandingHeight;
            var shape = new BoxShape3D
            {
                Size = new Vector3(1.0f, height, 1.0f),
            };
            var query = new PhysicsShapeQueryParameters3D
            {
                Shape = shape,
                Transform = new Transform3D(new Basis(Vector3.Up, pose.Yaw), pose.Position + new Vector3(0.0f, height * 0.5f, 0.0f)),
                CollisionMask = PhysicsLayers.All3DExceptMurderTargets,
                CollideWithAreas = false,
                CollideWithBodies = true,
            };
            var hits = GetViewport().FindWorld3D().DirectSpaceState.IntersectShape(query, 1);
            return hits.Count == 0;
        }
    }
}
