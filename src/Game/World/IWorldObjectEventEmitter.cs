/*
 * Exposes an object id, and lets Godot callables connect to or disconnect from the events the
 * object fires.
 */
using Godot;

namespace ButlersMansion.Game.World;

public interface IWorldObjectEventEmitter
{
    string ObjectId { get; }
    void ConnectEventFired(Callable handler);
    void DisconnectEventFired(Callable handler);
}
