/*
 * Keeps late-joining clients in step with the server by sending them a world snapshot once their
 * handshake completes, and applies such snapshots on the client. Configure links it to a packet
 * router (client handler for WorldSnapshotPacket), a transport and a session registry. Each
 * session start subscribes to the current match's player handshake event, and each session end
 * removes that subscription. A snapshot is built by walking the match's node tree for
 * ISnapshotContributor nodes, sorted by SnapshotOrder then SnapshotKey, with each contributor
 * writing bytes under its key. The client reads them back in the same order.
 * ClearConfiguredServices undoes every subscription and runs both on reconfiguration and when the
 * node leaves the tree.
 */
using ButlersMansion.Match.Players;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Log = ButlersMansion.Core.Logging.Log;

namespace ButlersMansion.Network.Snapshot
{
    public partial class SnapshotService : Node
    {
        /// <summary>
        /// When false, the node never sets or clears the static Instance, so extra instances do not
        /// replace the shared one.
        /// </summary>
        public bool ExposeAsInstance { get; set; } = true;

        /// <summary>
        /// Set in _EnterTree; _ExitTree clears it only while it still points at this node.
        /// </summary>
        public static SnapshotService Instance { get; private set; }

        /// <summary>
        /// The players object currently holding our handshake handler; null means no subscription,
        /// and the reference check stops the handler from being added twice.
        /// </summary>
        private MatchPlayers _subscribedPlayers;
        private PacketRouter _packetRouter;
        private ButlersMansion.Network.Transport.INetTransport _transport;
        private ButlersMansion.Sessions.ISessionRegistry _sessions;

        public override void _EnterTree()
        {
            if (ExposeAsInstance)
                Instance = this;
        }

        // Subscribes the snapshot service to this session's match packets and
        // transport.
        public void Configure(
            PacketRouter packetRouter,
            ButlersMansion.Network.Transport.INetTransport transport,
            ButlersMansion.Sessions.ISessionRegistry sessions
        )
        {
            // Calling again with the same three objects returns early instead of tearing down and
            // rebuilding the subscriptions.
            if (
                ReferenceEquals(_packetRouter, packetRouter)
                && ReferenceEquals(_transport, transport)
                && ReferenceEquals(_sessions, sessions)
            )
                return;
            // The old router and registry are unhooked first so they stop calling into this node.
            ClearConfiguredServices();
            _packetRouter = packetRouter;
            _transport = transport;
            _sessions = sessions;
            // Registered with this node as owner, which is the key UnsubscribeOwner(this) uses
            // later.
            _packetRouter.OnClient<WorldSnapshotPacket>(this, OnClientSnapshot);
            _sessions.Started += OnSessionStarted;
            _sessions.Ended += OnSessionEnded;
            // A session that is already running will not raise Started again, so it is handled
            // here directly.
            if (_sessions.Current != null)
                OnSessionStarted(_sessions.Current);
        }

        public override void _ExitTree()
        {
            ClearConfiguredServices();
            if (ExposeAsInstance && ReferenceEquals(Instance, this))
                Instance = null;
        }

        private void OnSessionStarted(ButlersMansion.Sessions.Session session)
        {
            // The match may not exist yet when the session starts; if no subscription happened, it
            // is retried once via CallDeferred.
            SubscribeToMatchPlayers();
            if (_subscribedPlayers == null)
                CallDeferred(MethodName.SubscribeToMatchPlayers);
        }

        private void SubscribeToMatchPlayers()
        {
            Match.Match match = _sessions?.Current?.Match;
            if (match == null)
                return;
            if (ReferenceEquals(_subscribedPlayers, match.Players))
                return;
            // Switching to a new match's players object removes the handler from the previous one
            // first.
            UnsubscribeFromMatchPlayers();
            match.Players.ServerPeerHandshaked += OnServerPeerHandshaked;
            _subscribedPlayers = match.Players;
            Core.Logging.Log.Info("Snapshot", "Subscribed to match player handshakes");
        }

        private void OnSessionEnded()
        {
            UnsubscribeFromMatchPlayers();
        }

        private void UnsubscribeFromMatchPlayers()
        {
            if (_subscribedPlayers == null)
                return;
            _subscribedPlayers.ServerPeerHandshaked -= OnServerPeerHandshaked;
            _subscribedPlayers = null;
        }

        // When a handshake succeeds on the server, send a snapshot
        // of the current world to the joining client, so the client can
        // catch up to server state.
        private void OnServerPeerHandshaked(int peerId)
        {
            ButlersMansion.Sessions.Session session = _sessions?.Current;
            // _transport is null after ClearConfiguredServices, so a late handshake event does
            // nothing.
            if (session?.Match == null || _transport == null)
                return;
            var snapshot = BuildSnapshot(session.Match);
            Core.Logging.Log.Info(
                "Snapshot",
                $"Sending snapshot to peer {peerId}: subsystems=[{string.Join(",", snapshot.Subsystems.Keys)}]"
            );
            // TrySendPacket already logs the failure; this adds the per-subsystem sizes, e.g.
            // "a=1200b,b=40b", to show which part made it too large.
            var sendResult = _transport.TrySendPacket(peerId, snapshot);
            if (!sendResult.Succeeded)
                Core.Logging.Log.Warn(
                    "Snapshot",
                    $"Snapshot send failed for peer {peerId}: {FormatSubsystemSizes(snapshot)}"
                );
        }

        private static WorldSnapshotPacket BuildSnapshot(Match.Match match)
        {
            var subsystems = new Dictionary<string, byte[]>();
            // Because of the sort, a duplicate key keeps the contributor with the lowest
            // SnapshotOrder. Ties keep depth-first tree order, since OrderBy is stable.
            foreach (Sessions.ISnapshotContributor c in GetOrderedContributors(match))
            {
                if (subsystems.ContainsKey(c.SnapshotKey))
                {
                    Core.Logging.Log.Warn(
                        "Snapshot",
                        $"Duplicate snapshot key '{c.SnapshotKey}' while writing snapshot; keeping first"
                    );
                    continue;
                }
                subsystems[c.SnapshotKey] = c.WriteSnapshot();
            }
            return new WorldSnapshotPacket { Subsystems = subsystems };
        }

        /// <summary>
        /// Client-side handler. Keys with no local contributor are ignored, and contributors
        /// missing from the packet keep their current state.
        /// </summary>
        private void OnClientSnapshot(WorldSnapshotPacket s)
        {
            ButlersMansion.Sessions.Session session = _sessions?.Current;
            if (session?.Match == null)
                return;
            Core.Logging.Log.Info(
                "Snapshot",
                $"Applying snapshot: subsystems=[{string.Join(",", s.Subsystems.Keys)}]"
            );
            // Uses the same ordering the server used when writing, so contributors read in
            // SnapshotOrder sequence.
            foreach (Sessions.ISnapshotContributor c in GetOrderedContributors(session.Match))
            {
                if (s.Subsystems.TryGetValue(c.SnapshotKey, out byte[] data))
                    c.ReadSnapshot(data);
            }
        }

        private static IReadOnlyList<Sessions.ISnapshotContributor> GetOrderedContributors(
            Match.Match match
        )
        {
            List<Sessions.ISnapshotContributor> contributors = FindContributors(match)
                .OrderBy(c => c.SnapshotOrder)
                .ThenBy(c => c.SnapshotKey)
                .ToList();
            // Validation only produces warnings; the sorted list is returned whether or not it
            // passes.
            SnapshotContributorValidation validation = SnapshotContributorOrder.Validate(
                contributors
            );
            if (!validation.IsValid)
            {
                if (validation.MissingCoreKeys.Length > 0)
                    Core.Logging.Log.Warn(
                        "Snapshot",
                        $"Core snapshot contributors missing: [{string.Join(",", validation.MissingCoreKeys)}]"
                    );
                if (validation.DuplicateKeys.Length > 0)
                    Core.Logging.Log.Warn(
                        "Snapshot",
                        $"Duplicate core snapshot keys: [{string.Join(",", validation.DuplicateKeys)}]"
                    );
            }
            return contributors;
        }

        // Formats a compact per-subsystem payload breakdown, ordered by key.
        private static string FormatSubsystemSizes(WorldSnapshotPacket packet)
        {
            return string.Join(
                ",",
                packet
                    .Subsystems.OrderBy(kv => kv.Key)
                    .Select(kv => $"{kv.Key}={kv.Value.Length}b")
            );
        }

        /// <summary>
        /// Depth-first preorder walk of the whole subtree below the root, not including the root
        /// itself. A contributor's own children are searched as well.
        /// </summary>
        private static IEnumerable<Sessions.ISnapshotContributor> FindContributors(Node root)
        {
            foreach (Node child in root.GetChildren())
            {
                if (child is Sessions.ISnapshotContributor self)
                    yield return self;
                foreach (Sessions.ISnapshotContributor c in FindContributors(child))
                    yield return c;
            }
        }

        /// <summary>
        /// Can run repeatedly: the null checks skip services that are already cleared, and the
        /// match players handler is removed too.
        /// </summary>
        private void ClearConfiguredServices()
        {
            if (_packetRouter != null)
                _packetRouter.UnsubscribeOwner(this);
            if (_sessions != null)
            {
                _sessions.Started -= OnSessionStarted;
                _sessions.Ended -= OnSessionEnded;
            }
            _packetRouter = null;
            _transport = null;
            _sessions = null;
            UnsubscribeFromMatchPlayers();
        }
    }
}
