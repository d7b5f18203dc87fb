// Stand-in for the Facepunch.Steamworks API: no Steam client runs on this machine, so every member
// behaves as Steam does when it is not initialised. Only the members the game calls are here.

namespace Steamworks.Data;

/// <summary>An RGBA image.</summary>
public struct Image
{
    public uint Width { get; }

    public uint Height { get; }

    public byte[] Data { get; }
}
