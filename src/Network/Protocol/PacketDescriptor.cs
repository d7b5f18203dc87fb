/*
 * Pairs a packet id with its runtime type, flag, allowed direction and byte limit.
 */
using System;
using MessagePack;

namespace ButlersMansion.Network.Protocol
{
    public readonly record struct PacketDescriptor
    (
        PacketId Id,
        Type Type,
        PacketFlag Flag,
        PacketDirection Direction,
        int MaxBytes
    )
    {
        public bool Allows(PacketDirection direction)
        {
            // True when the two directions share any bit; a zero argument always yields false.
            return (this.Direction & direction) != 0;
        }

        /// <summary>
        /// Takes the stored type from TPacket, which must implement IPacket; maxBytes defaults to
        /// 65536.
        /// </summary>
        public static PacketDescriptor Create<TPacket>
        (
            PacketId id,
            PacketFlag flag,
            PacketDirection direction,
            int maxBytes = 64 * 1024
        )
        where TPacket : IPacket
        {
            return new(id, typeof(TPacket), flag, direction, maxBytes);
        }
    }
}
