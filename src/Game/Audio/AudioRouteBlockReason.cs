/*
 * Gives why an audio route is blocked, with None when it is not.
 */
namespace ButlersMansion.Game.Audio;

public enum AudioRouteBlockReason
{
    None,
    InvalidEndpoint,
    OutOfRange,
    FullyObstructed
}
