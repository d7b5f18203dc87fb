/*
 * Keeps the chore catalogue for the loaded scene and, on the server, tracks which peer is assigned
 * which chore and who has finished it. RegisterFromScene walks the Godot node tree and records a
 * normalized definition for each chore source. Only on the server does it also validate the source
 * and build a runtime that handles player actions. Actions and completions pass the assignment
 * ledger check, are credited, and then each affected peer is sent a fresh ChoreAssignmentPacket.
 * Clients copy those packets into MyAssignedChores and MyCompletedChores, and cache per-chore
 * state packets that arrive live or inside snapshots. Most Server-prefixed members return early or
 * report false when the transport is not the server.
 */
namespace ButlersMansion.Match.Chores;

using System;
using System.Collections.Generic;
using System.Linq;
using Actions;
using Core.Logging;
using Game.Chores;
using MessagePack;
using MessagePack.Resolvers;
using Network.Protocol;
using Network.Protocol.Packets;
using Sessions;

/// <summary>
/// Coordinates scene-authored chores and their server-side assignments and completion credit.
/// Clients only render chore state and mirror server assignments.
/// </summary>
public partial class ChoreSystem : MatchSystem, ISnapshotContributor, IServerPrepareResettable {
    /// <summary>
    /// Applied both ways to the outer array of encoded packets in snapshots, with untrusted-data
    /// limits, since the bytes come over the network.
    /// </summary>
    private static readonly MessagePackSerializerOptions MsgPackOpts = StandardResolver.Options.WithSecurity(MessagePackSecurity.UntrustedData);

    /// <summary>
    /// One peer's chore ids (assigned or completed), as the client assignment mirror reads them.
    /// </summary>
    public readonly record struct PeerChoreEntry(int PeerId, IReadOnlyList<string>? Chores);

    /// <summary>
    /// Read again from the transport in _Ready, RegisterFromScene and ResetForSceneSwap, so it
    /// follows whatever role the transport has at those points.
    /// </summary>
    private bool _isServer;
    /// <summary>
    /// Filled only on the server by RegisterFromScene; stays empty on clients, so server-side
    /// queries there find nothing.
    /// </summary>
    private readonly Dictionary<string, IServerChore> _serverChores = new();
    /// <summary>
    /// Holds the latest state packet per chore id; a newer packet, live or from a snapshot,
    /// replaces the older one.
    /// </summary>
    private readonly Dictionary<string, IChoreStatePacket> _clientStates = new();
    /// <summary>
    /// Keyed by ChoreId; on the server the entry is overwritten with the runtime's own Definition
    /// once a server chore is built.
    /// </summary>
    private readonly Dictionary<string, ChoreDefinition> _definitions = new();
    /// <summary>
    /// Server-side record of per-peer assignments and completions; it is the source of every
    /// ChoreAssignmentPacket.
    /// </summary>
    private readonly ChoreAssignmentLedger _assignmentLedger = new();
    private readonly Dictionary<string, string> _displayNames = new();

    /// <summary>
    /// Replaced as a whole by each assignment packet, never edited in place.
    /// </summary>
    public IReadOnlyList<string> MyAssignedChores { get; private set; } = Array.Empty<string>();
    /// <summary>
    /// Stored as a HashSet by HandleChoreAssignment, so Contains is a set lookup.
    /// </summary>
    public IReadOnlyCollection<string> MyCompletedChores { get; private set; } = Array.Empty<string>();

    public event Action<string>? StateChanged;
    public event Action? MyChoresChanged;
    public event Action<string, int>? ChoreCompleted;
    public event Action? ServerAllInnocentsChoresComplete;

    public string SnapshotKey => "chores";
    public int SnapshotOrder => 40;
    public int PrepareResetOrder => MatchLifecycleResetOrder.PrepareChores;
    public IReadOnlyCollection<string> ServerChoreIds => _serverChores.Keys;
    /// <summary>
    /// Builds a new array on each access from runtimes whose definition is assignable.
    /// </summary>
    public IReadOnlyCollection<string> ServerAssignableChoreIds => _serverChores.Values
        .Where(c => c.Definition.IsAssignable).Select(c => c.Id).ToArray();

    public IReadOnlyCollection<ChoreDefinition> Definitions => _definitions.Values;

    /// <summary>
    /// Both roles cache chore state packets. Only the server tracks disconnects, and only clients
    /// apply assignment packets, so the server never handles its own ChoreAssignmentPacket.
    /// </summary>
    public override void _Ready() {
        _isServer = Services.Transport.IsServer;
        Services.PacketRouter.OnClientAssignable<IChoreStatePacket>(this, StoreChoreState);

        if (_isServer) {
            Services.Transport.PeerDisconnected += OnPeerDisconnected;
        } else {
            Services.PacketRouter.OnClient<ChoreAssignmentPacket>(this, HandleChoreAssignment);
        }
    }

    /// <summary>
    /// Detaches along the same server/client split as _Ready; UnsubscribeOwner removes the router
    /// handlers registered with this object as owner.
    /// </summary>
    public override void _ExitTree() {
        if (_isServer) Services.Transport.PeerDisconnected -= OnPeerDisconnected;
        Services.PacketRouter.UnsubscribeOwner(this);
    }

    /// <summary>
    /// Returns false when the id is unknown or when the runtime is not of type T; on failure the
    /// out value is null.
    /// </summary>
    public bool TryGetServerChore<T>(string id, out T chore) where T : class, IServerChore {
        if (_serverChores.TryGetValue(id, out var serverChore) && serverChore is T typed) {
            chore = typed;
            return true;
        }
        chore = null!;
        return false;
    }

    public bool TryGetState<T>(string choreId, out T state) where T : class, IChoreStatePacket {
        if (_clientStates.TryGetValue(choreId, out var clientState) && clientState is T typed) {
            state = typed;
            return true;
        }
        state = null!;
        return false;
    }

    public bool TryGetDefinition(string choreId, out ChoreDefinition definition) =>
        _definitions.TryGetValue(choreId, out definition);

    public bool IsMyAssignedChore(string choreId) => MyAssignedChores.Contains(choreId);

    public bool IsMyCompletedChore(string choreId) => MyCompletedChores.Contains(choreId);

    /// <summary>
    /// Local check against the mirrored lists: assigned and not yet completed.
    /// </summary>
    public bool CanLocalPeerProgressChore(string choreId) =>
        IsMyAssignedChore(choreId) && !IsMyCompletedChore(choreId);

    /// <summary>
    /// Always false on a client, whatever the ledger holds.
    /// </summary>
    public bool ServerCanPeerProgressChore(string choreId, int peerId) =>
        _isServer && _assignmentLedger.IsAssigned(peerId, choreId) &&
        !_assignmentLedger.IsCompleted(peerId, choreId);

    /// <summary>
    /// Assignment is checked first, then the chore's own rule gets a fresh context built from the
    /// given keys.
    /// </summary>
    public bool ServerCanPeerPerformAction(string choreId, string partKey, string actionKey, int peerId) {
        if (!ServerCanPeerProgressChore(choreId, peerId)) return false;
        return _serverChores.TryGetValue(choreId, out var chore) &&
            chore.ServerCanPerformAction(new ChoreActionContext(choreId, partKey, actionKey, peerId));
    }

    /// <summary>
    /// Hands a peer's action to its chore and reports the outcome to that peer under the chore's
    /// action id.
    /// </summary>
    public bool ServerTryPerformAction(ChoreActionContext action, World.WorldObjects worldObjects) {
        // Computed before any check, so blocked reports also carry the chore's action id.
        GameplayActionId actionId = ChoreActionIds.From(action);
        if (!ServerCanPeerProgressChore(action.ChoreId, action.PeerId)) {
            // If the peer is assigned but cannot progress, the only remaining cause is that they
            // already completed it, hence AlreadyComplete; otherwise NotAssigned.
            GameplayActionBlockReason reason = _assignmentLedger.IsAssigned(action.PeerId, action.ChoreId)
                ? GameplayActionBlockReason.AlreadyComplete
                : GameplayActionBlockReason.NotAssigned;
            Match.ActionFeedback.ServerReport(action.PeerId, GameplayActionResult.Blocked(actionId, reason));
            return false;
        }
        // An unknown chore yields false with chore left null, so the report below picks
        // InvalidAction; a known chore that refuses the action reports AlreadyComplete only if it
        // is complete.
        bool performed = _serverChores.TryGetValue(action.ChoreId, out var chore) &&
            chore.ServerTryPerformAction(action, worldObjects);
        Match.ActionFeedback.ServerReport(action.PeerId, performed
            ? GameplayActionResult.Success(actionId, GameplayActionEffects.Chore)
            : GameplayActionResult.Blocked(actionId, chore?.IsComplete == true
                ? GameplayActionBlockReason.AlreadyComplete
                : GameplayActionBlockReason.InvalidAction));
        return performed;
    }

    /// <summary>
    /// ChoreCompleted fires only after the credit step has sent packets and possibly raised
    /// ServerAllInnocentsChoresComplete.
    /// </summary>
    public bool ServerNotifyChoreCompleted(string choreId, int peerId) {
        if (!_isServer) return false;
        if (!ServerCanPeerProgressChore(choreId, peerId)) {
            Log.Warn("Chores", $"Peer {peerId} cannot complete unassigned or completed chore '{choreId}'");
            return false;
        }

        Log.Info("Chores", $"Chore '{choreId}' completed (peer {peerId})");
        ServerCreditChoreCompletion(choreId, peerId);
        ChoreCompleted?.Invoke(choreId, peerId);
        return true;
    }

    /// <summary>
    /// A missing or empty display name falls back to the id, so "sink_1" with no name shows as
    /// "sink_1".
    /// </summary>
    public string GetDisplayName(string choreId) =>
        _displayNames.TryGetValue(choreId, out var d) && !string.IsNullOrEmpty(d) ? d : choreId;

    /// <summary>
    /// Each chore's fresh state is broadcast so clients replace their cached packets; chores whose
    /// BuildStatePacket returns null send nothing.
    /// </summary>
    public void ServerResetAllChores() {
        if (!_isServer) return;
        foreach (var chore in _serverChores.Values) {
            chore.ServerReset();
            IPacket? packet = chore.BuildStatePacket();
            if (packet is not null) Services.Transport.BroadcastPacket(packet);
        }
    }


    /// <summary>
    /// Uses the shared generator; the overload below accepts a caller-supplied Random.
    /// </summary>
    public void ServerAssignChoresToInnocents(int choresPerPlayer) {
        ServerAssignChoresToInnocents(choresPerPlayer, Random.Shared);
    }

    public void ServerAssignChoresToInnocents(int choresPerPlayer, Random rng) {
        if (!_isServer) return;
        Match match = Match;
        // Sorting by InstanceId gives the strategy an input order that does not depend on
        // dictionary enumeration order.
        List<ChoreDefinition> assignable = _serverChores.Values
            .Where(c => c.Definition.IsAssignable)
            .Select(c => c.Definition)
            .OrderBy(c => c.InstanceId)
            .ToList();
        if (assignable.Count == 0) {
            Log.Info("Chores", "No assignable chores registered; skipping chore assignment");
            return;
        }
        Dictionary<int, List<string>> plan = ChoreAssignmentStrategy.BuildForInnocents(
            assignable,
            match.Players.Players,
            match.Players.ServerGetRole,
            choresPerPlayer,
            rng);
        // Each planned list goes through ServerAssignChores, so it is filtered again there.
        foreach (var (peerId, ids) in plan) ServerAssignChores(peerId, ids);
    }

    /// <summary>
    /// Filters the requested ids, then passes the result to the ledger and sends the peer their
    /// packet, even when nothing passed.
    /// </summary>
    public void ServerAssignChores(int peerId, IEnumerable<string> choreIds) {
        if (!_isServer) return;
        var normalized = new List<string>();
        var seen = new HashSet<string>();
        foreach (string id in choreIds) {
            string normalizedId = id?.Trim() ?? string.Empty;
            // Ids are trimmed before the duplicate check, so " a" and "a" count once. A repeated
            // bad id is skipped before lookup and warned about only once. Example: [" a", "a", "",
            // "b"] with b unknown gives [a].
            if (string.IsNullOrWhiteSpace(normalizedId) || !seen.Add(normalizedId)) continue;
            if (!_serverChores.TryGetValue(normalizedId, out var chore) || !chore.Definition.IsAssignable) {
                Log.Warn("Chores", $"Cannot assign unknown or unassignable chore '{normalizedId}' to peer {peerId}");
                continue;
            }
            // An exclusive chore already held by another peer is refused here.
            if (chore.Definition.AssignmentPolicy == ChoreAssignmentPolicy.Exclusive &&
                _assignmentLedger.IsAssignedToOtherPeer(peerId, normalizedId)) {
                Log.Warn("Chores", $"Cannot assign exclusive chore '{normalizedId}' to peer {peerId}; it is already assigned");
                continue;
            }
            normalized.Add(normalizedId);
        }
        IReadOnlyList<string> assigned = _assignmentLedger.Assign(peerId, normalized);
        Log.Info("Chores", $"Peer {peerId} assigned chores: [{string.Join(",", assigned)}]");
        SendChoreAssignment(peerId);
    }

    /// <summary>
    /// Every current player gets a packet built from the emptied ledger, so client mirrors empty
    /// too.
    /// </summary>
    public void ServerClearChoreAssignments() {
        if (!_isServer) return;
        _assignmentLedger.Clear();
        foreach (Players.MatchPlayer player in Match.Players.Players) {
            SendChoreAssignment(player.PeerId);
        }
    }

    /// <summary>
    /// Chore state is reset and broadcast before the assignments are cleared.
    /// </summary>
    public void ServerResetForPrepare() {
        ServerResetAllChores();
        ServerClearChoreAssignments();
    }

    /// <summary>
    /// Builds the server runtimes and client definitions + displays authored in the scene.
    /// Markers without an <see cref="IChoreSource"/> are skipped.
    /// </summary>
    public void RegisterFromScene(Godot.Node root, World.WorldObjects worldObjects) {
        // Clears the previous scene first; the ledger is emptied only on the server.
        _isServer = Services.Transport.IsServer;
        int registered = 0;
        // Accepted ids in tree walk order; the first node using an id wins.
        var ownerIds = new HashSet<string>();
        ClearSceneState(_isServer);
        ChorePartRegistry parts = ChorePartRegistry.FromScene(root, worldObjects);

        foreach (Godot.Node node in WalkTree(root)) {
            if (node is not IChoreSource source) continue;
            // The part registry is handed to every ChoreSourceNode3D, including ones skipped
            // below.
            if (node is ChoreSourceNode3D choreNode) choreNode.SetChorePartRegistry(parts);
            if (string.IsNullOrWhiteSpace(source.ChoreId)) {
                Log.Warn("Chores", $"Chore at '{node.GetPath()}' has no ChoreId; skipping");
                continue;
            }
            IReadOnlyList<string> idErrors = ChoreAuthoringValidation.ValidateStableId("ChoreId", source.ChoreId);
            if (idErrors.Count > 0) {
                foreach (string error in idErrors) Log.Warn("Chores", $"{source.ChoreId}: {error}");
                Log.Warn("Chores", $"Chore '{source.ChoreId}' has an invalid id and will not be assignable");
                continue;
            }

            ChoreDefinition definition = NormalizeDefinition(source);
            // Sources with an invalid id never reach this set, so they cannot block a later valid
            // duplicate.
            if (!ownerIds.Add(source.ChoreId)) {
                Log.Warn("Chores", $"Duplicate ChoreId '{source.ChoreId}' at '{node.GetPath()}'; keeping the first");
                continue;
            }

            // Written before server validation, so on the server a chore that fails validation
            // keeps its definition and display name but gets no runtime, and so cannot be
            // assigned.
            _definitions[source.ChoreId] = definition;
            _displayNames[source.ChoreId] = definition.DisplayName;

            // Clients stop here with definitions and display names only.
            if (!_isServer) continue;

            ChoreValidationResult validation = source.ValidateChore(worldObjects);
            foreach (string warning in validation.Warnings) Log.Warn("Chores", $"{source.ChoreId}: {warning}");
            if (!validation.IsValid) {
                foreach (string error in validation.Errors) Log.Warn("Chores", $"{source.ChoreId}: {error}");
                Log.Warn("Chores", $"Chore '{source.ChoreId}' is invalid and will not be assignable");
                continue;
            }

            // Stored under the runtime's own Id, and its Definition replaces the normalized one
            // recorded above.
            IServerChore serverChore = source.CreateServerChore(worldObjects, this);
            _serverChores[serverChore.Id] = serverChore;
            _definitions[serverChore.Id] = serverChore.Definition;
            _displayNames[serverChore.Id] = serverChore.Definition.DisplayName;
            registered++;
        }

        if (_isServer) Log.Info("Chores", $"Registered {registered} chore(s) from scene");
    }

    /// <summary>
    /// Empties the local mirror and raises MyChoresChanged so listeners see the cleared lists; the
    /// ledger is cleared only on the server.
    /// </summary>
    public void ResetForSceneSwap() {
        _isServer = Services.Transport.IsServer;
        ClearSceneState(_isServer);
        MyAssignedChores = Array.Empty<string>();
        MyCompletedChores = Array.Empty<string>();
        MyChoresChanged?.Invoke();
    }

    /// <summary>
    /// Each state packet is encoded on its own, then the list is serialized as one array; chores
    /// with no packet are left out. A client has no runtimes and writes an empty array.
    /// </summary>
    public byte[] WriteSnapshot() {
        var buffers = new List<byte[]>();
        foreach (var chore in _serverChores.Values) {
            IPacket? packet = chore.BuildStatePacket();
            if (packet is not null) buffers.Add(PacketCodec.Encode(packet));
        }
        return MessagePackSerializer.Serialize(buffers.ToArray(), MsgPackOpts);
    }

    /// <summary>
    /// Buffers that decode to something other than a chore state packet are ignored; the rest go
    /// through StoreChoreState and raise StateChanged like live packets.
    /// </summary>
    public void ReadSnapshot(byte[] data) {
        byte[][] buffers = MessagePackSerializer.Deserialize<byte[][]>(data, MsgPackOpts);
        foreach (var buffer in buffers) {
            if (PacketCodec.Decode(buffer) is IChoreStatePacket packet) StoreChoreState(packet);
        }
    }

    /// <summary>
    /// InstanceId always becomes the source's ChoreId. Example: ChoreId "sink_1" with blank
    /// DefinitionId and DisplayName gives "sink_1" for all three fields.
    /// </summary>
    private static ChoreDefinition NormalizeDefinition(IChoreSource source) {
        ChoreDefinition definition = source.Definition;
        return definition with {
            InstanceId = source.ChoreId,
            DefinitionId = string.IsNullOrWhiteSpace(definition.DefinitionId) ? source.ChoreId : definition.DefinitionId,
            DisplayName = string.IsNullOrWhiteSpace(definition.DisplayName) ? source.ChoreId : definition.DisplayName,
        };
    }

    /// <summary>
    /// The ledger returns one result per credited peer, and each such peer gets a fresh packet. The
    /// all-innocents check runs only when at least one credit was given.
    /// </summary>
    private void ServerCreditChoreCompletion(string choreId, int actorPeerId) {
        if (!_serverChores.TryGetValue(choreId, out var chore)) {
            Log.Warn("Chores", $"Completion for unknown chore '{choreId}' ignored");
            return;
        }

        IReadOnlyList<ChoreCreditResult> credits = _assignmentLedger.CreditCompletion(chore.Definition, actorPeerId);
        foreach (ChoreCreditResult credit in credits) {
            Log.Info("Chores", $"Peer {credit.PeerId} credited '{choreId}' ({credit.CompletedCount}/{credit.AssignedCount})");
            SendChoreAssignment(credit.PeerId);
        }
        if (credits.Count > 0 && ServerAllInnocentsCompletedAssigned())
            ServerAllInnocentsChoresComplete?.Invoke();
    }

    private bool ServerAllInnocentsCompletedAssigned() {
        Match match = Match;
        return _assignmentLedger.AreAllInnocentsCompletedAssigned(match.Players.Players, match.Players.ServerGetRole);
    }

    private void SendChoreAssignment(int peerId) {
        Services.Transport.SendPacket(peerId, _assignmentLedger.BuildPacket(peerId));
    }

    /// <summary>
    /// Assigned is kept as sent; Completed is copied into a set.
    /// </summary>
    private void HandleChoreAssignment(ChoreAssignmentPacket packet) {
        MyAssignedChores = packet.Assigned;
        MyCompletedChores = new HashSet<string>(packet.Completed);
        MyChoresChanged?.Invoke();
    }

    private void StoreChoreState(IChoreStatePacket packet) {
        _clientStates[packet.ChoreId] = packet;
        StateChanged?.Invoke(packet.ChoreId);
    }

    /// <summary>
    /// Client state is cleared too, so a scene swap drops any cached state packets.
    /// </summary>
    private void ClearSceneState(bool clearAssignments) {
        _serverChores.Clear();
        _clientStates.Clear();
        _definitions.Clear();
        _displayNames.Clear();
        if (clearAssignments) _assignmentLedger.Clear();
    }

    /// <summary>
    /// Removing a peer can leave only innocents who are done, so the check runs again here without
    /// any credit; it fires on each disconnect while that holds.
    /// </summary>
    private void OnPeerDisconnected(int peerId) {
        _assignmentLedger.RemovePeer(peerId);
        if (ServerAllInnocentsCompletedAssigned()) ServerAllInnocentsChoresComplete?.Invoke();
    }

    /// <summary>
    /// Depth-first pre-order walk: a parent comes before its children, and internal children are
    /// skipped.
    /// </summary>
    private static IEnumerable<Godot.Node> WalkTree(Godot.Node root) {
        yield return root;
        foreach (Godot.Node child in root.GetChildren(includeInternal: false))
            foreach (Godot.Node node in WalkTree(child)) yield return node;
    }
}
