/*
 * Keeps the client-side copy of world object state: the latest state packet for each object id,
 * plus a two-way map between occupied objects and their occupying peers. Store replaces the state,
 * and for occupancy packets it rewrites both maps so each peer holds at most one object and each
 * object at most one peer.
 */
using System.Collections.Generic;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Match.World;

internal sealed class WorldObjectClientStateStore
{
    private readonly Dictionary<string, IWorldObjectStatePacket> _states = new();
    private readonly Dictionary<string, int> _occupantByObject = new();
    private readonly Dictionary<int, string> _occupiedObjectByPeer = new();

    public bool TryGetState<T>(string objectId, out T state) where T : class, IWorldObjectStatePacket
    {
        // A stored packet of a different type counts as a miss: the method returns false with a
        // null state.
        if (_states.TryGetValue(objectId, out var existing)
            && existing is T typed)
        {
            state = typed;
            return true;
        }

        state = null!;
        return false;
    }

    public bool TryGetState(string objectId, out IWorldObjectStatePacket state)
        => _states.TryGetValue(objectId, out state!);

    public bool TryGetOccupiedObjectId(int peerId, out string objectId)
        => _occupiedObjectByPeer.TryGetValue(peerId, out objectId);

    public void Store(IWorldObjectStatePacket statePacket)
    {
        _states[statePacket.ObjectId] = statePacket;

        if (statePacket is IPlayerOccupancyStatePacket occupancy)
            StoreOccupancy(occupancy);
    }

    public void RemoveOccupancyForObject(string objectId)
    {
        // Peer 0 means no occupant, so it never has an entry in the peer map.
        if (_occupantByObject.TryGetValue(objectId, out int peerId) && peerId != 0)
            _occupiedObjectByPeer.Remove(peerId);

        _occupantByObject.Remove(objectId);
    }

    public void Clear()
    {
        _states.Clear();
        _occupantByObject.Clear();
        _occupiedObjectByPeer.Clear();
    }

    private void StoreOccupancy(IPlayerOccupancyStatePacket occupancy)
    {
        RemoveOccupancyForObject(occupancy.ObjectId);
        if (occupancy.OccupantPeerId == 0)
            return;

        // If peer 5 moves from object A to object B, A's occupant entry is dropped here so that A
        // no longer points at 5.
        if (_occupiedObjectByPeer.TryGetValue(occupancy.OccupantPeerId, out var previousObjectId))
            _occupantByObject.Remove(previousObjectId);

        _occupantByObject[occupancy.ObjectId] = occupancy.OccupantPeerId;
        _occupiedObjectByPeer[occupancy.OccupantPeerId] = occupancy.ObjectId;
    }
}
