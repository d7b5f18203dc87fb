/*
 * Enumerates how an action's transform was resolved, why a voice listener is blocked from a
 * sender, and which route voice takes.
 */
namespace ButlersMansion.Match.Replication;

public enum ActionTransformResolutionPath
{
    None,
    LatestFallback,
    History,
    FreshAccepted,
    StaleAccepted,
    Rejected,
}

public enum VoiceAudienceBlockReason
{
    None,
    UnknownSender,
    UnknownListener,
    Self,
    ListenerAlive,
    NoSpectatorTarget,
}

public enum VoiceAudienceRoute
{
    None,
    LiveProximity,
    DeadGlobal,
}
