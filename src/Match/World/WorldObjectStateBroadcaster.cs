/*
 * On the server, world object state packets are copied into the client-state mirror. When the
 * publisher defers the WorldObjects channel, only the object id is queued. FlushDeferred later
 * rebuilds a fresh packet for each queued object and broadcasts it. Other packets, and every
 * packet on a client, go straight to the transport.
 */
using System;
using System.Collections.Generic;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Match.World;

internal sealed class WorldObjectStateBroadcaster
{
    private readonly WorldObjects _hub;
    /// <summary>
    /// Because this is a set, repeated changes to one object during a deferral produce a single
    /// packet at flush.
    /// </summary>
    private readonly HashSet<string> _deferredStateObjectIds = new(StringComparer.Ordinal);

    public WorldObjectStateBroadcaster(WorldObjects hub)
        => _hub = hub;

    public void Broadcast(IPacket packet)
    {
        if (_hub.Services.Transport.IsServer
            && packet is IWorldObjectStatePacket statePacket)
        {
            _hub.StoreClientStateMirror(statePacket);
            if (_hub.Match.ServerStatePublisher.TryDefer(ServerStateChannel.WorldObjects))
            {
                _deferredStateObjectIds.Add(statePacket.ObjectId);
                return;
            }
        }

        _hub.Services.Transport.BroadcastPacket(packet);
    }

    public void FlushDeferred()
    {
        if (_deferredStateObjectIds.Count == 0)
            return;

        var objectIds = new List<string>(_deferredStateObjectIds);
        _deferredStateObjectIds.Clear();
        foreach (string objectId in objectIds)
        {
            // Objects removed since they were deferred are skipped.
            if (!_hub.ServerObjectsView.TryGetValue(objectId, out var obj))
                continue;
            IPacket? packet = obj.BuildStatePacket();
            if (packet == null)
                continue;
            if (packet is IWorldObjectStatePacket statePacket)
                _hub.StoreClientStateMirror(statePacket);
            _hub.Services.Transport.BroadcastPacket(packet);
        }
    }

    public void Clear()
        => _deferredStateObjectIds.Clear();
}
