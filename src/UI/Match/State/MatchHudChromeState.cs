/*
 * Holds the header part of the match HUD; Empty supplies placeholder values with the meeting and
 * voice parts hidden.
 */
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Rules.State;

namespace ButlersMansion.UI.Match.State;

public sealed record MatchHudChromeState(
    string PlayerDisplayName,
    MatchPhase Phase,
    bool ShowReset,
    MeetingHudState Meeting,
    VoiceHudState Voice)
{
    public static MatchHudChromeState Empty { get; } = new(
        PlayerDisplayName: "Unknown",
        Phase: MatchPhase.Unknown,
        ShowReset: false,
        Meeting: MeetingHudState.Hidden,
        Voice: VoiceHudState.Hidden);
}
