using Godot;

namespace ButlersMansion.Game.Pawn;

/// <summary>
/// World-space whisper-range indicator. A semi-transparent ring sized to the
/// voice runtime's whisper relay distance floats just above the pawn's feet
/// while the local player has whisper intent active. The ring follows the pawn
/// but stays flat to the floor.
///
/// Ring-only visual by default; fill and pulse are exported and stay off unless set.
///
/// The mesh is constructed entirely in code in <c>_Ready</c> rather than authored
/// as a scene resource, so there is no scene-side dependency.
/// </summary>
public partial class WhisperRangeIndicator : Node3D
{
    /// <summary>
    /// Exported values are copied into the shader only once, when _Ready builds the material, so
    /// later changes to these properties do not reach the ring.
    /// </summary>
    [Export] public Color RingColor { get; set; } = new(0.78f, 0.78f, 0.78f, 0.22f);
    [Export(PropertyHint.Range, "0.0,0.5,0.005")] public float RingThickness { get; set; } = 0.012f;
    [Export(PropertyHint.Range, "0.0,0.5,0.005")] public float RingSoftness { get; set; } = 0.012f;
    [Export(PropertyHint.Range, "0.0,1.0,0.01")] public float FillOpacity { get; set; }
    [Export(PropertyHint.Range, "0.0,5.0,0.05")] public float PulseSpeed { get; set; }
    [Export(PropertyHint.Range, "0.0,0.5,0.01")] public float PulseAmplitude { get; set; }
    [Export] public float HeightOffset { get; set; } = 0.05f;

    private PlayerPawn _pawn = null!;
    private IPawnVoiceRuntime _voice = null!;
    private MeshInstance3D _mesh = null!;
    private PlaneMesh _plane = null!;
    private ShaderMaterial _material = null!;
    /// <summary>
    /// Starts at -1 so that the first whispering frame always sizes the plane.
    /// </summary>
    private float _lastRadius = -1f;

    /// <summary>
    /// Until this is called, _Process does nothing and the ring stays hidden.
    /// </summary>
    public void Initialize(PlayerPawn pawn, IPawnVoiceRuntime voiceRuntime)
    {
        _pawn = pawn;
        _voice = voiceRuntime;
    }

    public override void _Ready()
    {
        // The unit plane is resized in _Process, and its UV runs 0..1 across its full width, which
        // the shader treats as radius 0..1.
        _plane = new PlaneMesh
        {
            Size = new Vector2(1f, 1f),
            Orientation = PlaneMesh.OrientationEnum.Y,
        };

        _material = BuildMaterial();
        _plane.SurfaceSetMaterial(0, _material);

        // HeightOffset is read only here, so it lifts the ring above the pawn's feet but is not
        // reapplied if changed later.
        _mesh = new MeshInstance3D
        {
            Mesh = _plane,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Position = new Vector3(0f, HeightOffset, 0f),
        };
        AddChild(_mesh);

        // Hidden until the first frame that sees whisper intent.
        Visible = false;
    }

    public override void _Process(double delta)
    {
        // Nothing is shown or updated before Initialize has supplied both references.
        if (_pawn == null || _voice == null)
            return;

        bool whispering = _pawn.Voice.WhisperIntentActive;
        Visible = whispering;
        if (!whispering)
            return;

        // The relay distance is floored at 0.1 so the plane never collapses to zero or a negative
        // size.
        float radius = Mathf.Max(0.1f, _voice.WhisperMaxRelayDistance);
        // The mesh is resized only when the value changes, not on every frame.
        if (!Mathf.IsEqualApprox(radius, _lastRadius))
        {
            // The shader's ring outer edge lies at the plane's edge, so a side of twice the
            // distance puts the ring at that distance. For example, a distance of 3 gives a 6 x 6
            // plane and a ring of radius 3.
            _plane.Size = new Vector2(radius * 2f, radius * 2f);
            _lastRadius = radius;
        }
    }

    private ShaderMaterial BuildMaterial()
    {
        var shader = new Shader
        {
            Code =
                "shader_type spatial;\n"
                + "render_mode unshaded, blend_mix, depth_draw_never, cull_disabled;\n"
                + "\n"
                + "uniform vec4 ring_color : source_color = vec4(0.78, 0.78, 0.78, 0.22);\n"
                + "uniform float ring_thickness : hint_range(0.0, 0.5) = 0.012;\n"
                + "uniform float ring_softness : hint_range(0.0, 0.5) = 0.012;\n"
                + "uniform float fill_opacity : hint_range(0.0, 1.0) = 0.0;\n"
                + "uniform float pulse_speed = 0.0;\n"
                + "uniform float pulse_amplitude : hint_range(0.0, 0.5) = 0.0;\n"
                + "\n"
                + "void fragment() {\n"
                + "    vec2 centered = UV - vec2(0.5);\n"
                + "    float r = length(centered) * 2.0;\n"
                + "    if (r > 1.0) { discard; }\n"
                + "\n"
                + "    float ring_inner = 1.0 - ring_thickness;\n"
                + "    float ring = smoothstep(ring_inner - ring_softness, ring_inner, r)\n"
                + "               * (1.0 - smoothstep(1.0 - 0.005, 1.0, r));\n"
                + "\n"
                + "    float fill = (1.0 - r) * fill_opacity;\n"
                + "    float pulse = 1.0 + sin(TIME * pulse_speed) * pulse_amplitude;\n"
                + "\n"
                + // Pulse the ring only. Fill stays static — the ring is the boundary marker;
                // fill is an additive area density that should not flicker on its own cadence.
                // Final alpha is clamped to [0,1] so Mix transparency never rings outside 0..1.
                "    float alpha = clamp(max(ring * pulse, fill), 0.0, 1.0) * ring_color.a;\n"
                + "\n"
                + "    ALBEDO = ring_color.rgb;\n"
                + "    ALPHA = alpha;\n"
                + "}",
        };

        // The names passed here must match the uniform names in the shader code above, or the
        // values are not applied.
        var mat = new ShaderMaterial { Shader = shader };
        mat.SetShaderParameter("ring_color", RingColor);
        mat.SetShaderParameter("ring_thickness", RingThickness);
        mat.SetShaderParameter("ring_softness", RingSoftness);
        mat.SetShaderParameter("fill_opacity", FillOpacity);
        mat.SetShaderParameter("pulse_speed", PulseSpeed);
        mat.SetShaderParameter("pulse_amplitude", PulseAmplitude);
        return mat;
    }
}
