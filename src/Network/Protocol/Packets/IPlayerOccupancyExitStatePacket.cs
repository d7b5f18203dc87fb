/*
 * Adds an optional exit pose to an occupancy state packet. The position, yaw, pitch and crouch
 * values carry meaning only when HasExitPose is true.
 */
namespace ButlersMansion.Network.Protocol.Packets;

public interface IPlayerOccupancyExitStatePacket : IPlayerOccupancyStatePacket
{
    bool HasExitPose { get; }
    float ExitX { get; }
    float ExitY { get; }
    float ExitZ { get; }
    float ExitYaw { get; }
    float ExitPitch { get; }
    bool ExitIsCrouching { get; }
}
