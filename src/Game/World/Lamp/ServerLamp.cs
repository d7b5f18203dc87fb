using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Game.World.Lamp;

/// <summary>
/// Authoritative on/off state of a lamp. The lamp offers no interaction of its own: linked switches
/// and knobs set <see cref="IsOn"/> and broadcast <see cref="BuildStatePacket"/>.
/// </summary>
public sealed class ServerLamp : IServerWorldObject, IServerWorldObjectResettable
{
    private readonly bool _initiallyOn;

    public ServerLamp(string id, Vector3 position, bool initiallyOn)
    {
        Id = id;
        Position = position;
        _initiallyOn = initiallyOn;
        IsOn = initiallyOn;
    }

    public string Id { get; }
    public Vector3 Position { get; }

    /// <summary>Set by the switches; the caller broadcasts the new state.</summary>
    public bool IsOn { get; set; }

    public IPacket BuildStatePacket() => new LampStatePacket { ObjectId = Id, IsOn = IsOn };

    /// <summary>Restores the authored state; nothing is broadcast here.</summary>
    public void ResetWorldObjectState() => IsOn = _initiallyOn;
}
