using Godot;

namespace ButlersMansion.Game.Audio;

/// <summary>
///     Shared read-only propagation capability published by whichever runtime view can mutate zone state.
///     Form-specific classes own initialization, mutation, cloning, synchronization, and persistence.
/// </summary>
public interface IAudioRuntime
{
    /// <summary>
    /// True on the server side and false on a client.
    /// </summary>
    bool IsServer { get; }
    int PortalCount { get; }
    int JunctionCount { get; }
    int ZoneCount { get; }

    AudioRouteProfile VoiceRouteProfile { get; }
    AudioOcclusionQueryOptions VoiceOcclusionOptions { get; }
    float VoiceEndpointHeight { get; }

    AudioOcclusionResult SampleOcclusion(
        Vector3 source,
        Vector3 listener,
        AudioOcclusionQueryOptions options);

    AudioOcclusionDebugSample SampleOcclusionDebug(
        Vector3 source,
        Vector3 listener,
        AudioOcclusionQueryOptions options);

    /// <summary>
    /// Returns false when no route within maxRouteDistance is found; route is then not meaningful.
    /// </summary>
    bool TryFindGraphRoute(
        Vector3 source,
        Vector3 listener,
        AudioOcclusionQueryOptions options,
        float maxRouteDistance,
        out AudioAcousticRoute route);

    AudioPortalGraphDebug CreateDebugSnapshot(Vector3 source, Vector3 listener);

    /// <summary>
    /// Takes endpoints already raised by VoiceEndpointHeight, not pawn positions.
    /// </summary>
    AudioRouteDebugSample SampleVoiceDebugRoute(
        Vector3 senderEndpoint,
        Vector3 listenerEndpoint);
}

/// <summary>
///     Supplies the property-backed shared runtime of the active server hub or client world.
///     Gramophones, voice, debug collection, and authoring visuals consume this interface
///     rather than guessing whether they are currently running on a peer or headless server.
/// </summary>
public interface IAudioRuntimeProvider
{
    /// <summary>
    /// Null when no runtime is active, so callers must handle its absence.
    /// </summary>
    IAudioRuntime? AudioRuntime { get; }
}
