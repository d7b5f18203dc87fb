/*
 * Pairs an allowed flag with a block reason: Allowed carries reason None, and Blocked always sets
 * the flag false.
 */
namespace ButlersMansion.Match.World;

internal readonly record struct InteractionAvailability(
    bool IsAllowed,
    InteractionBlockReason Reason)
{
    public static InteractionAvailability Allowed { get; } = new(true, InteractionBlockReason.None);

    public static InteractionAvailability Blocked(InteractionBlockReason reason)
    {
        return new InteractionAvailability(false, reason);
    }
}
