/*
 * Immutable HUD snapshot: a visibility flag plus separate alive and dead player lists, each entry
 * carrying speaking state.
 */
namespace ButlersMansion.UI.Match.State;

public sealed record DeadVoiceHudState(
    bool IsVisible,
    DeadVoiceHudItem[] AlivePlayers,
    DeadVoiceHudItem[] DeadPlayers)
{
    /// <summary>
    /// Shared hidden instance whose two arrays are empty rather than null.
    /// </summary>
    public static DeadVoiceHudState Hidden { get; } = new(
        IsVisible: false,
        AlivePlayers: System.Array.Empty<DeadVoiceHudItem>(),
        DeadPlayers: System.Array.Empty<DeadVoiceHudItem>());
}

public sealed record DeadVoiceHudItem(
    int PeerId,
    string DisplayName,
    bool IsSelf,
    bool IsSpeaking);
