/*
 * Value types for audio zones and for deciding whether audio is relayed, with gain in decibels and
 * filter cutoffs in hertz.
 */
namespace ButlersMansion.Game.Audio;

public readonly record struct AudioZoneDescriptor(string Id, string DisplayName, string ZoneId);

public readonly record struct AudioRouteDecision(
    bool CanRelay,
    sbyte GainDb,
    ushort LowPassCutoffHz,
    ushort HighPassCutoffHz,
    AudioRouteBlockReason BlockReason)
{
    /// <summary>
    /// A blocked decision sets gain and both cutoffs to zero, so only the reason carries meaning.
    /// </summary>
    public static AudioRouteDecision Block(AudioRouteBlockReason reason) =>
        new(false, 0, 0, 0, reason);
}
