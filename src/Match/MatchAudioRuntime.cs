/*
 * Lets audio code query the match's sound propagation and voice settings through the audio
 * interface. Every property rebuilds its value from the match's services on each read, so a change
 * to voice settings shows in the next read. The occlusion, routing and debug queries pass their
 * arguments straight to the propagation service, except the voice debug route, which the voice
 * service answers.
 */
using ButlersMansion.Game.Audio;

namespace ButlersMansion.Match
{
    /// <summary>
    /// The per-match <see cref="IAudioRuntime"/> implementation. Owns no
    /// engine state of its own — every method delegates to an existing
    /// service on the Match coordinator.
    /// </summary>
    internal sealed class MatchAudioRuntime : IAudioRuntime
    {
        /// <summary>
        /// No null check is made here, so a null match fails with a NullReferenceException at the
        /// first member access, not at construction.
        /// </summary>
        private readonly Match _match;

        public MatchAudioRuntime(Match match)
        {
            _match = match;
        }

        public bool IsServer => _match.Services.Transport.IsServer;

        public int PortalCount => _match.AudioPropagation.PortalCount;

        public int JunctionCount => _match.AudioPropagation.JunctionCount;

        public int ZoneCount => _match.AudioPropagation.ZoneCount;

        /// <summary>
        /// Builds a new profile on every read; the fifth value is a literal 0 and is not read from
        /// voice settings.
        /// </summary>
        public AudioRouteProfile VoiceRouteProfile => new AudioRouteProfile(
            _match.Voice.MaxRelayDistance,
            _match.Voice.ReferenceDistance,
            _match.Voice.MinGainDb,
            _match.Voice.HardBlockObstructionDb,
            0);

        public AudioOcclusionQueryOptions VoiceOcclusionOptions => new AudioOcclusionQueryOptions(
            _match.Voice.ObstructionSampleHorizontalRadius,
            _match.Voice.ObstructionSampleVerticalRadius,
            _match.Voice.PartialOcclusionBlend);

        public float VoiceEndpointHeight
        {
            get
            {
                // Defensive: preset data is untrusted input, so non-finite
                // values collapse to 0 and negatives are clamped.
                var raw = _match.Voice.VoiceEndpointHeight;
                // NaN or infinity gives 0, -0.3 gives 0, and 1.6 passes through unchanged.
                return float.IsFinite(raw) ? System.MathF.Max(0f, raw) : 0f;
            }
        }

        public AudioOcclusionResult SampleOcclusion(Godot.Vector3 source, Godot.Vector3 listener, AudioOcclusionQueryOptions options)
            => _match.AudioPropagation.SampleOcclusion(source, listener, options);

        public AudioOcclusionDebugSample SampleOcclusionDebug(Godot.Vector3 source, Godot.Vector3 listener, AudioOcclusionQueryOptions options)
            => _match.AudioPropagation.SampleOcclusionDebug(source, listener, options);

        /// <summary>
        /// The return value and route come straight from the propagation service, so route is valid
        /// only when it returns true.
        /// </summary>
        public bool TryFindGraphRoute(Godot.Vector3 source, Godot.Vector3 listener, AudioOcclusionQueryOptions options, float maxRouteDistance, out AudioAcousticRoute route)
            => _match.AudioPropagation.TryFindGraphRoute(source, listener, options, maxRouteDistance, out route);

        public AudioPortalGraphDebug CreateDebugSnapshot(Godot.Vector3 source, Godot.Vector3 listener)
            => _match.AudioPropagation.CreateDebugSnapshot(source, listener);

        public AudioRouteDebugSample SampleVoiceDebugRoute(Godot.Vector3 senderEndpoint, Godot.Vector3 listenerEndpoint)
            => _match.Voice.SampleDebugRoute(senderEndpoint, listenerEndpoint);
    }
}
