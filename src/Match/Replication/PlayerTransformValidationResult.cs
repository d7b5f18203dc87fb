using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Match.Replication;

/// <summary>
/// Result of validating one PLAYER_TRANSFORM_UPDATE entry before it is stored
/// in the authoritative transform cache.
/// </summary>
public readonly record struct PlayerTransformValidationResult(
    bool Accepted,
    TransformEntry? Entry,
    PlayerTransformRejectionReason RejectionReason,
    bool ShouldCorrect)
{
    /// <summary>
    /// Accepted results always carry the entry and never request a correction.
    /// </summary>
    public static PlayerTransformValidationResult Accept(TransformEntry entry)
        => new(true, entry, PlayerTransformRejectionReason.None, false);

    /// <summary>
    /// Rejected results never carry an entry; the caller decides whether the client gets a
    /// correction.
    /// </summary>
    public static PlayerTransformValidationResult Reject(PlayerTransformRejectionReason reason, bool shouldCorrect)
        => new(false, null, reason, shouldCorrect);
}
