using System.Collections.Generic;
using System.Linq;
using ButlersMansion.Match.Chores;
using ButlersMansion.Match.World;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Game.Chores.SweepFloor;

/// <summary>
/// Sweep the floor: each sweep zone is swept by one completed hold with a broom, and the chore is
/// done when every zone key is swept. Zones that share a key share one swept state.
/// </summary>
public class SweepFloorChore : IServerChore
{
    private readonly IReadOnlyList<KeyValuePair<string, ServerSweepZone>> _zones;
    private readonly List<string> _zoneKeys;
    private readonly HashSet<string> _swept = new();
    private readonly ChoreSystem _system;

    public SweepFloorChore(ChoreDefinition definition, IReadOnlyList<KeyValuePair<string, ServerSweepZone>> zones, ChoreSystem system)
    {
        Definition = definition;
        _zones = zones;
        _system = system;
        // Steps follow the first appearance of each key, so the HUD order matches the scene.
        _zoneKeys = zones.Select(zone => zone.Key).Distinct().ToList();

        foreach (var (zoneKey, zone) in zones)
        {
            zone.IsAlreadySwept = () => _swept.Contains(zoneKey);
            zone.CanPeerSweep = peerId => _system.ServerCanPeerPerformAction(Id, zoneKey, zone.ActionKey, peerId);
            zone.OnSweepStarted = (_, hub) => ChoreEventEmitter.FirePartAndChore(
                hub, Id, zone.Id, ChoreEventKeys.SweepZoneStarted, ChoreEventKeys.SweepStarted);
            zone.OnSweepCancelled = (_, _, hub) => ChoreEventEmitter.FirePartAndChore(
                hub, Id, zone.Id, ChoreEventKeys.SweepZoneCancelled, ChoreEventKeys.SweepCancelled);
            zone.OnSwept = (peerId, hub) =>
                _system.ServerTryPerformAction(new ChoreActionContext(Id, zoneKey, zone.ActionKey, peerId), hub);
        }
    }

    public string Id => Definition.InstanceId;
    public ChoreDefinition Definition { get; }

    /// <summary>
    /// False while the chore has no zones, so an empty chore never counts as swept.
    /// </summary>
    public bool IsComplete => _zoneKeys.Count > 0 && _zoneKeys.All(_swept.Contains);

    /// <summary>
    /// One step per zone key; progress is the share of keys swept.
    /// </summary>
    public IPacket BuildStatePacket()
    {
        return new ChoreStatePacket
        {
            ChoreId = Id,
            IsComplete = IsComplete,
            Progress01 = _zoneKeys.Count == 0 ? 0.0f : (float)_zoneKeys.Count(_swept.Contains) / _zoneKeys.Count,
            Steps = _zoneKeys
                .Select(key => new ChoreStepStateEntry
                {
                    Key = key,
                    IsComplete = _swept.Contains(key),
                    Progress01 = _swept.Contains(key) ? 1.0f : 0.0f,
                })
                .ToArray(),
        };
    }

    public bool ServerCanPerformAction(ChoreActionContext action) =>
        !IsComplete &&
        action.ChoreId == Id &&
        !_swept.Contains(action.PartKey) &&
        _zones.Any(zone => zone.Key == action.PartKey && zone.Value.ActionKey == action.ActionKey);

    /// <summary>
    /// Marks the zone key swept and fires the zone event on every zone with that key. The last
    /// key completes the chore; any earlier one only sends the new state.
    /// </summary>
    public bool ServerTryPerformAction(ChoreActionContext action, WorldObjects worldObjects)
    {
        if (!ServerCanPerformAction(action)) return false;
        _swept.Add(action.PartKey);

        void FireZoneSwept()
        {
            foreach (var (zoneKey, zone) in _zones)
            {
                if (zoneKey == action.PartKey)
                    ChoreEventEmitter.Fire(worldObjects, zone.Id, ChoreEventKeys.SweepZoneSwept);
            }
        }

        if (!IsComplete)
        {
            Match.Chores.ChoreServerFlow.PublishState(this, worldObjects);
            FireZoneSwept();
            return true;
        }

        return Match.Chores.ChoreServerFlow.PublishCompletion(this, _system, worldObjects, action.PeerId, () =>
        {
            FireZoneSwept();
            ChoreEventEmitter.Fire(worldObjects, Id, ChoreEventKeys.SweepCompleted);
        });
    }

    public void ServerReset()
    {
        _swept.Clear();
    }
}
