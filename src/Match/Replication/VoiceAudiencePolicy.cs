/*
 * Decides whether one player's voice reaches a listener, and by which route. A living sender is
 * heard through proximity, either by a living listener or through the living player that a dead
 * listener spectates. A dead sender is heard globally, and only by dead listeners.
 */
using ButlersMansion.Match.Players;

namespace ButlersMansion.Match.Replication;

public static class VoiceAudiencePolicy
{
    public static VoiceAudienceDecision Evaluate(
        MatchPlayer? sender,
        MatchPlayer? listener,
        MatchPlayer? listenerSpectatorTarget)
    {
        if (sender is null)
        {
            return VoiceAudienceDecision.Block(VoiceAudienceBlockReason.UnknownSender);
        }

        if (listener is null)
        {
            return VoiceAudienceDecision.Block(VoiceAudienceBlockReason.UnknownListener);
        }

        if (sender.PeerId == listener.PeerId)
        {
            return VoiceAudienceDecision.Block(VoiceAudienceBlockReason.Self);
        }

        // The returned PeerId belongs to the focus target. For example, a dead listener who
        // spectates living peer 7 gets LiveProximity with 7.
        if (sender.IsAlive)
        {
            var focusTarget = listener.IsAlive ? listener : listenerSpectatorTarget;
            if (focusTarget is null || !focusTarget.IsAlive)
            {
                return VoiceAudienceDecision.Block(VoiceAudienceBlockReason.NoSpectatorTarget);
            }

            return VoiceAudienceDecision.Allow(VoiceAudienceRoute.LiveProximity, focusTarget.PeerId);
        }

        return listener.IsAlive
            ? VoiceAudienceDecision.Block(VoiceAudienceBlockReason.ListenerAlive)
            : VoiceAudienceDecision.Allow(VoiceAudienceRoute.DeadGlobal, -1);
    }
}
