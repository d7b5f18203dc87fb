namespace ButlersMansion.Match.Replication;

/// <summary>
/// Durable map-server transform validation policy. Deliberately excludes
/// transport timestamps and per-socket sequence numbers.
/// </summary>
public readonly record struct PlayerTransformValidationContext(
    bool PeerKnown,
    bool PeerAlive,
    bool SceneTransitionInProgress,
    ulong ServerTick);
