/*
 * Runtime used when Steam is absent: every lifecycle call does nothing, and every property reports
 * disabled, unavailable, a zero id, an empty name and an unavailable relay.
 */
namespace ButlersMansion.Platform.Steam;

public sealed class NoSteamRuntime : ISteamRuntime
{
    public static readonly NoSteamRuntime Instance = new();

    private NoSteamRuntime()
    {
    }

    public bool IsEnabled => false;
    public bool IsAvailable => false;
    public ulong LocalSteamId => 0;
    public string LocalPersonaName => string.Empty;
    public string RelayStatus => "unavailable";

    public void Initialize(SteamRuntimeOptions options)
    {
    }

    public void RunCallbacks()
    {
    }

    public void Shutdown()
    {
    }
}
