/*
 * Identifies a server by id on a given LoopbackNetwork instance.
 */
namespace ButlersMansion.Network.Transport;

public sealed record LoopbackConnectionTarget(
    LoopbackNetwork Network,
    string ServerId
) : ConnectionTarget;
