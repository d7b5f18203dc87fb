using ButlersMansion.Match.World;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Game.Chores;

/// <summary>
/// A chore done by one completed hold on one scene part (e.g. fixing a pipe). The chore sets the
/// hold point's server hooks, so the prompt shows only to a peer who may progress the chore and
/// only until the chore is done.
/// </summary>
public abstract class SingleHoldChore : IServerChore
{
    private readonly ServerChoreHoldPoint? _holdPoint;
    private readonly Match.Chores.ChoreSystem _system;
    private readonly string _partKey;
    private readonly string _actionKey;
    private readonly SingleHoldChoreEventKeys _eventKeys;

    /// <summary>
    /// A null hold point leaves a chore that can never complete.
    /// </summary>
    protected SingleHoldChore(
        ChoreDefinition definition,
        ServerChoreHoldPoint? holdPoint,
        Match.Chores.ChoreSystem system,
        string partKey,
        string actionKey,
        SingleHoldChoreEventKeys eventKeys)
    {
        Definition = definition;
        _holdPoint = holdPoint;
        _system = system;
        _partKey = partKey;
        _actionKey = actionKey;
        _eventKeys = eventKeys;

        if (holdPoint is null) return;
        holdPoint.IsAlreadyComplete = () => IsComplete;
        holdPoint.CanPeerHold = peerId => _system.ServerCanPeerPerformAction(Id, _partKey, _actionKey, peerId);
        holdPoint.OnHoldStarted = (_, hub) =>
            ChoreEventEmitter.FireSameOnPartAndChore(hub, Id, holdPoint.Id, _eventKeys.Started);
        holdPoint.OnHoldCancelled = (_, _, hub) =>
            ChoreEventEmitter.FireSameOnPartAndChore(hub, Id, holdPoint.Id, _eventKeys.Cancelled);
        holdPoint.OnHeld = (peerId, hub) =>
            _system.ServerTryPerformAction(new ChoreActionContext(Id, _partKey, _actionKey, peerId), hub);
    }

    public string Id => Definition.InstanceId;
    public ChoreDefinition Definition { get; }
    public bool IsComplete { get; private set; }

    /// <summary>
    /// One step, keyed by the part key, done together with the chore.
    /// </summary>
    public IPacket BuildStatePacket()
    {
        float progress = IsComplete ? 1.0f : 0.0f;
        return new ChoreStatePacket
        {
            ChoreId = Id,
            IsComplete = IsComplete,
            Progress01 = progress,
            Steps = new[]
            {
                new ChoreStepStateEntry { Key = _partKey, IsComplete = IsComplete, Progress01 = progress },
            },
        };
    }

    public bool ServerCanPerformAction(ChoreActionContext action) =>
        _holdPoint is not null &&
        !IsComplete &&
        action.ChoreId == Id &&
        action.PartKey == _partKey &&
        action.ActionKey == _actionKey;

    /// <summary>
    /// Completes the chore, sends its state, fires the completed event on the part and the chore,
    /// then hands the completion to the chore system for credit.
    /// </summary>
    public bool ServerTryPerformAction(ChoreActionContext action, WorldObjects worldObjects)
    {
        if (!ServerCanPerformAction(action)) return false;
        IsComplete = true;
        string partObjectId = _holdPoint!.Id;
        return Match.Chores.ChoreServerFlow.PublishCompletion(this, _system, worldObjects, action.PeerId,
            () => ChoreEventEmitter.FireSameOnPartAndChore(worldObjects, Id, partObjectId, _eventKeys.Completed));
    }

    public void ServerReset()
    {
        IsComplete = false;
    }
}
