/*
 * Groups route limits; BlockAtDb and the low-pass frequency default to zero.
 */
namespace ButlersMansion.Game.Audio;

public readonly record struct AudioRouteProfile(
    float MaxRelayDistance,
    float ReferenceDistance,
    sbyte MinGainDb,
    float BlockAtDb = 0f,
    ushort AirAbsorptionLowPassAtMaxDistanceHz = 0);
