/*
 * Carries a meeting location name, falling back to the default when it is null or whitespace-only
 * and trimming it otherwise.
 */
namespace ButlersMansion.Match.Rules;

public readonly record struct MeetingCallOptions(string LocationName)
{
    public const string DefaultLocationName = "the dining room";

    public static MeetingCallOptions Default { get; } = new(DefaultLocationName);

    public string EffectiveLocationName => string.IsNullOrWhiteSpace(LocationName)
        ? DefaultLocationName
        : LocationName.Trim();
}
