// Stand-in for the Facepunch.Steamworks API: no Steam client runs on this machine, so every member
// behaves as Steam does when it is not initialised. Only the members the game calls are here.

namespace Steamworks;

/// <summary>A 64-bit Steam id.</summary>
public readonly struct SteamId
{
    public ulong Value { get; }

    private SteamId(ulong value) => Value = value;

    /// <summary>True when the id has a universe and an account type (bits 56-63 and 52-55).</summary>
    public bool IsValid => (Value >> 56) != 0 && ((Value >> 52) & 0xF) != 0;

    public static implicit operator SteamId(ulong value) => new(value);

    public static implicit operator ulong(SteamId id) => id.Value;

    public override string ToString() => Value.ToString();
}
