using ButlersMansion.Core.Logging;
using ButlersMansion.Match.Chores;
using ButlersMansion.Match.World;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Game.Chores.Laundry;

/// <summary>
/// Laundry delivery: the chore is done when an assigned player carrying the basket places it at
/// the drop zone. Placing puts the basket down from the player's hands.
/// </summary>
public class LaundryChore : IServerChore
{
    private readonly ServerLaundryDropZone? _dropZone;
    private readonly ChoreSystem _system;

    /// <summary>
    /// A null drop zone leaves a chore that can never complete.
    /// </summary>
    public LaundryChore(ChoreDefinition definition, ServerLaundryDropZone? dropZone, ChoreSystem system)
    {
        Definition = definition;
        _dropZone = dropZone;
        _system = system;

        if (dropZone is null) return;
        dropZone.IsAlreadyComplete = () => IsComplete;
        dropZone.CanPeerPlace = peerId =>
            _system.ServerCanPeerPerformAction(Id, dropZone.PartKey, dropZone.ActionKey, peerId);
        dropZone.OnPlaced = (peerId, hub) =>
            _system.ServerTryPerformAction(new ChoreActionContext(Id, dropZone.PartKey, dropZone.ActionKey, peerId), hub);
    }

    public string Id => Definition.InstanceId;
    public ChoreDefinition Definition { get; }
    public bool IsComplete { get; private set; }

    /// <summary>
    /// One step, keyed by the drop zone's part key, done together with the chore.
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
                new ChoreStepStateEntry { Key = _dropZone?.PartKey ?? "drop_zone", IsComplete = IsComplete, Progress01 = progress },
            },
        };
    }

    public bool ServerCanPerformAction(ChoreActionContext action) =>
        _dropZone is not null &&
        !IsComplete &&
        action.ChoreId == Id &&
        action.PartKey == _dropZone.PartKey &&
        action.ActionKey == _dropZone.ActionKey;

    /// <summary>
    /// The basket the peer carries is put down first; if the peer holds no item with the drop
    /// zone's capability, nothing changes.
    /// </summary>
    public bool ServerTryPerformAction(ChoreActionContext action, WorldObjects worldObjects)
    {
        if (!ServerCanPerformAction(action)) return false;
        ServerLaundryDropZone dropZone = _dropZone!;
        if (!worldObjects.Match.Inventory.ServerDropEquippedItem(action.PeerId, dropZone.RequiredCapability))
        {
            Log.Warn("Chores", $"Peer {action.PeerId} cannot place laundry for '{Id}': no '{dropZone.RequiredCapability}' item equipped");
            return false;
        }

        IsComplete = true;
        return Match.Chores.ChoreServerFlow.PublishCompletion(this, _system, worldObjects, action.PeerId,
            () => ChoreEventEmitter.FirePartAndChore(worldObjects, Id, dropZone.Id,
                ChoreEventKeys.LaundryPlaced, ChoreEventKeys.LaundryCompleted));
    }

    public void ServerReset()
    {
        IsComplete = false;
    }
}
