using Godot;

namespace ButlersMansion.Game.Audio;

/// <summary>
/// A 3D player whose loudness and muffling come from the match's audio propagation instead of
/// Godot's distance attenuation. While playing on a client it routes from itself to the current
/// camera of its viewport through the audio runtime (<see cref="AudioRuntimeLookup"/>): the direct
/// path's occlusion and, when the level has portals, the portal-graph route, of which the louder
/// relayable one wins; <see cref="AudioRoutingPolicy"/> turns it into the gain added to the authored
/// volume and the attenuation filter's cutoff. A blocked or out-of-range route is silent.
/// </summary>
[GlobalClass]
public partial class AudioPropagationStreamPlayer3D : AudioStreamPlayer3D
{
    /// <summary>Volume used for a route that cannot be heard at all.</summary>
    public const float SilentVolumeDb = -80f;

    /// <summary>Godot's highest attenuation-filter cutoff, which leaves the sound unfiltered.</summary>
    public const float UnfilteredCutoffHz = 20500f;

    /// <summary>
    /// The route profile: range in metres, distance of full loudness, quietest gain, the
    /// obstruction that blocks outright, and the air-absorption low-pass reached at full range.
    /// </summary>
    [ExportGroup("Propagation")]
    [Export] public float MaxAudibleDistance { get; set; } = 30f;
    [Export] public float ReferenceDistance { get; set; } = 3f;
    [Export] public int MinGainDb { get; set; } = -60;
    [Export] public float HardBlockObstructionDb { get; set; } = AudioPropagationConstants.DefaultHardBlockObstructionDb;
    [Export] public int AirAbsorptionLowPassAtMaxDistanceHz { get; set; } = 3000;

    /// <summary>Seconds between route queries while playing; zero or less queries every frame.</summary>
    [Export] public float RouteUpdateIntervalSeconds { get; set; } = 0.1f;

    private float _authoredVolumeDb;
    private float _untilNextRoute;

    /// <summary>True between SetPropagatedPlaying(true) and SetPropagatedPlaying(false).</summary>
    public bool IsPropagatedPlaying { get; private set; }

    /// <summary>The route decision applied last; blocked until a route has been computed.</summary>
    public AudioRouteDecision LastDecision { get; private set; } = AudioRouteDecision.Block(AudioRouteBlockReason.InvalidEndpoint);

    /// <summary>The exported route settings as the routing policy takes them.</summary>
    public AudioRouteProfile RouteProfile => new(
        MaxAudibleDistance,
        ReferenceDistance,
        (sbyte)Mathf.Clamp(MinGainDb, sbyte.MinValue, 0),
        HardBlockObstructionDb,
        (ushort)Mathf.Clamp(AirAbsorptionLowPassAtMaxDistanceHz, 0, AudioPropagationConstants.MaxFilterCutoffHz));

    public override void _Ready()
    {
        // The authored volume is the loudness at the reference distance with nothing in the way;
        // routing adds its (never positive) gain to it.
        _authoredVolumeDb = VolumeDb;
        AttenuationModel = AttenuationModelEnum.Disabled;
        MaxDistance = 0f;
    }

    /// <summary>
    /// Starts or stops the sound. Starting routes at once, so the first audible frame already has
    /// its gain; calling with the current state changes nothing.
    /// </summary>
    public void SetPropagatedPlaying(bool playing)
    {
        IsPropagatedPlaying = playing;
        if (!playing)
        {
            if (Playing)
            {
                Stop();
            }

            return;
        }

        UpdateRoute();
        _untilNextRoute = RouteUpdateIntervalSeconds;
        if (!Playing)
        {
            Play();
        }
    }

    public override void _Process(double delta)
    {
        if (!IsPropagatedPlaying)
        {
            return;
        }

        _untilNextRoute -= (float)delta;
        if (_untilNextRoute > 0f)
        {
            return;
        }

        _untilNextRoute = RouteUpdateIntervalSeconds;
        UpdateRoute();
    }

    /// <summary>
    /// Queries the route to the listener and applies it. With no audio runtime (outside a match),
    /// on the server, or with no camera to listen from, the sound keeps its authored volume and no
    /// filter.
    /// </summary>
    public void UpdateRoute()
    {
        IAudioRuntime? runtime = AudioRuntimeLookup.Find(this);
        Camera3D? listener = IsInsideTree() ? GetViewport()?.GetCamera3D() : null;
        if (runtime is null || runtime.IsServer || listener is null)
        {
            VolumeDb = _authoredVolumeDb;
            AttenuationFilterCutoffHz = UnfilteredCutoffHz;
            return;
        }

        Vector3 source = GlobalPosition;
        Vector3 listenerPosition = listener.GlobalPosition;
        AudioRouteProfile profile = RouteProfile;
        AudioOcclusionQueryOptions options = AudioOcclusionQueryOptions.Default;

        AudioRouteDecision decision = AudioRoutingPolicy.Evaluate(
            source.DistanceTo(listenerPosition),
            runtime.SampleOcclusion(source, listenerPosition, options),
            profile);

        // A zero or negative range means no limit for the graph search either.
        float maxRouteDistance = MaxAudibleDistance > 0f ? MaxAudibleDistance : float.PositiveInfinity;
        if (runtime.TryFindGraphRoute(source, listenerPosition, options, maxRouteDistance, out AudioAcousticRoute route))
        {
            AudioRouteDecision graphDecision = AudioRoutingPolicy.Evaluate(route.Distance, route.Obstruction, profile);
            // On equal gain the direct path is kept.
            if (graphDecision.CanRelay && (!decision.CanRelay || graphDecision.GainDb > decision.GainDb))
            {
                decision = graphDecision;
            }
        }

        Apply(decision);
    }

    private void Apply(AudioRouteDecision decision)
    {
        LastDecision = decision;
        if (!decision.CanRelay)
        {
            VolumeDb = SilentVolumeDb;
            return;
        }

        VolumeDb = _authoredVolumeDb + decision.GainDb;
        // A cutoff of 0 means no low-pass on the route.
        AttenuationFilterCutoffHz = decision.LowPassCutoffHz == 0
            ? UnfilteredCutoffHz
            : Mathf.Min(decision.LowPassCutoffHz, UnfilteredCutoffHz);
    }
}
