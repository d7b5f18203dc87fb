/*
 * A server-side world object exposes an id and a position, and builds a packet that describes its
 * current state.
 */
using ButlersMansion.Network.Protocol;
using Godot;

namespace ButlersMansion.Game.World;

public interface IServerWorldObject
{
    string Id { get; }
    Vector3 Position { get; }
    IPacket BuildStatePacket();
}
