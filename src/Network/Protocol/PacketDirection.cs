/*
 * Directions a packet may travel, as bit flags. Both equals 3, both bits set.
 */
using System;

namespace ButlersMansion.Network.Protocol;

[Flags]
public enum PacketDirection
{
    None = 0,
    ClientToServer = 1 << 0,
    ServerToClient = 1 << 1,
    Both = ClientToServer | ServerToClient
}
