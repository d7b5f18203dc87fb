namespace ButlersMansion.Match.Replication;

/// <summary>
/// Whether one listener hears one speaker, and by which route. FocusPeerId is the living player
/// the listener hears through (the listener, or whom a dead listener spectates), or -1 for none.
/// </summary>
public readonly record struct VoiceAudienceDecision(
    bool Allowed,
    VoiceAudienceRoute Route,
    int FocusPeerId,
    VoiceAudienceBlockReason BlockReason)
{
    public static VoiceAudienceDecision Allow(VoiceAudienceRoute route, int focusPeerId) =>
        new(true, route, focusPeerId, VoiceAudienceBlockReason.None);

    public static VoiceAudienceDecision Block(VoiceAudienceBlockReason reason) =>
        new(false, VoiceAudienceRoute.None, -1, reason);
}
