/*
 * Steam runtime lifecycle. Initialize starts it with options, RunCallbacks is called repeatedly to
 * pump Steam work, and Shutdown stops it.
 */
namespace ButlersMansion.Platform.Steam;

public interface ISteamRuntime
{
    bool IsEnabled { get; }
    bool IsAvailable { get; }
    ulong LocalSteamId { get; }
    string LocalPersonaName { get; }
    string RelayStatus { get; }
    void Initialize(SteamRuntimeOptions options);
    void RunCallbacks();
    void Shutdown();
}
