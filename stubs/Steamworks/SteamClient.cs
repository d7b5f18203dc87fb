// Stand-in for the Facepunch.Steamworks API: no Steam client runs on this machine, so every member
// behaves as Steam does when it is not initialised. Only the members the game calls are here.

namespace Steamworks;

public static class SteamClient
{
    public static bool IsValid => false;

    public static bool IsLoggedOn => false;

    public static SteamId SteamId => default;

    public static string Name => string.Empty;

    /// <summary>Always throws, as the real library does when Steam is not running.</summary>
    public static void Init(uint appid, bool asyncCallbacks = true)
    {
        throw new Exception("SteamApi_Init returned false. Steam isn't running, couldn't find Steam, AppId is ureleased, Don't own AppId.");
    }

    public static void RunCallbacks()
    {
    }

    public static void Shutdown()
    {
    }
}
