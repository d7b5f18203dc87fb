// Stand-in for the Facepunch.Steamworks API: no Steam client runs on this machine, so every member
// behaves as Steam does when it is not initialised. Only the members the game calls are here.

using Steamworks.Data;

namespace Steamworks;

public static class SteamNetworkingUtils
{
#pragma warning disable CS0067 // Never raised: no Steam client.
    public static event Action<NetDebugOutput, string>? OnDebugOutput;
#pragma warning restore CS0067

    public static SteamNetworkingAvailability Status => default;

    public static NetDebugOutput DebugLevel { get; set; }

    public static void InitRelayNetworkAccess()
    {
    }
}

/// <summary>Lower values are more severe.</summary>
public enum NetDebugOutput
{
    None = 0,
    Error = 2,
    Warning = 4,
    Msg = 5,
}
