/*
 * Reasons a voice route can be refused; None marks an allowed route.
 */
namespace ButlersMansion.Game.Voice;

public enum VoiceRouteBlockReason
{
    None = 0,
    InvalidEndpoint = 1,
    OutOfRange = 2
}
