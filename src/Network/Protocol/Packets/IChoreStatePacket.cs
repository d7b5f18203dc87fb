/*
 * State packet for a chore: its id, whether it is complete, progress from 0 to 1, and the state of
 * each step.
 */
namespace ButlersMansion.Network.Protocol.Packets;

public interface IChoreStatePacket : IPacket
{
    string ChoreId { get; }
    bool IsComplete { get; }
    float Progress01 { get; }
    ChoreStepStateEntry[] Steps { get; }
}
