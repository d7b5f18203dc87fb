/*
 * Draws a top-down listener diagram inside a Godot control that is redrawn only on request. A
 * caller passes angle, pulse and an active flag to UpdateState, which stores them and queues a
 * redraw. _Draw then reads those three fields to place the orb on a ring, light the left or right
 * arc in proportion to the sine of the angle, and scale the orb's glow with the pulse. The
 * backdrop style box is built on the first draw and then reused, and mouse input passes through
 * the control.
 */
using Godot;

namespace ButlersMansion.UI.Settings;

/// <summary>
/// Top-down headphone visualization: a light orb circles the listener on a
/// ring according to the given angle, and the left / right side of the ring
/// lights up with how far the sound sits to that side.
/// </summary>
internal sealed partial class HeadphoneStereoField : Control
{
    private static readonly Color BackdropFill = new(0.030f, 0.024f, 0.018f, 0.55f);
    private static readonly Color BackdropBorder = new(0.84f, 0.64f, 0.38f, 0.18f);
    private static readonly Color RingColor = new(0.84f, 0.64f, 0.38f, 0.30f);
    private static readonly Color HeadFill = new(0.10f, 0.078f, 0.052f, 0.92f);
    private static readonly Color HeadBorder = new(0.84f, 0.64f, 0.38f, 0.55f);
    private static readonly Color CupColor = new(0.92f, 0.72f, 0.42f, 0.78f);
    private static readonly Color DirectionColor = new(0.84f, 0.64f, 0.38f, 0.26f);
    private static readonly Color OrbCore = new(1.00f, 0.90f, 0.62f, 1.0f);
    private static readonly Color OrbGlow = new(1.00f, 0.66f, 0.28f, 1.0f);
    private static readonly Color MarkerColor = new(0.82f, 0.74f, 0.60f, 0.60f);
    private static readonly Color MarkerActiveColor = new(1.00f, 0.88f, 0.58f, 1.0f);

    private StyleBoxFlat _backdrop = null!;

    private float _angle;
    private float _pulse;
    private bool _active;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>
    /// The angle is in radians, measured clockwise from straight up: 0 puts the orb above the head
    /// and Pi/2 puts it to the right. The pulse is used as a linear factor and is not clamped here.
    /// </summary>
    public void UpdateState(float angle, float pulse, bool active)
    {
        _angle = angle;
        _pulse = pulse;
        _active = active;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var size = Size;
        // When either side is under 8 pixels, nothing is drawn at all, not even the backdrop.
        if (size.X < 8f || size.Y < 8f)
            return;

        _backdrop ??= CreateBackdrop();
        DrawStyleBox(_backdrop, new Rect2(Vector2.Zero, size));

        var center = new Vector2(size.X * 0.5f, size.Y * 0.47f);
        // The ring fits the tighter dimension. For example, a 200x100 control gives min(64, 36) =
        // 36 for the ring and 16.56 for the head.
        var ringRadius = Mathf.Min(size.X * 0.32f, size.Y * 0.36f);
        var headRadius = ringRadius * 0.46f;

        var horizontal = Mathf.Sin(_angle);
        // Y is negated because screen Y grows downward, so an angle of 0 points up.
        var forwardDirection = new Vector2(Mathf.Sin(_angle), -Mathf.Cos(_angle));
        var orbPosition = center + forwardDirection * ringRadius;

        // Light ring around the head.
        DrawArc(center, ringRadius, 0f, Mathf.Tau, 96, RingColor, 1.5f, true);

        // Only the sine counts, so Pi/2 gives a right strength of 1, -Pi/2 gives a left strength
        // of 1, and 0 or Pi lights neither side. While inactive, both strengths are 0, which turns
        // off the side arcs and the marker highlights.
        var leftStrength = _active ? Mathf.Max(0f, -horizontal) : 0f;
        var rightStrength = _active ? Mathf.Max(0f, horizontal) : 0f;
        // Direction hint across the listener's left / right sides.
        const float IndicatorHalfArc = 0.7f;
        const float CupHalfArc = 0.5f;
        if (leftStrength > 0.01f)
        {
            // Godot arc angles start at +X and turn clockwise on screen, so Pi ± 0.7 spans the
            // left side of the ring. The alpha is half the strength.
            DrawArc(center, ringRadius,
                Mathf.Pi - IndicatorHalfArc,
                Mathf.Pi + IndicatorHalfArc, 24,
                new Color(OrbGlow, 0.50f * leftStrength), 4f, true);
        }
        if (rightStrength > 0.01f)
        {
            DrawArc(center, ringRadius,
                -IndicatorHalfArc, IndicatorHalfArc, 24,
                new Color(OrbGlow, 0.50f * rightStrength), 4f, true);
        }

        // Direction indicator toward the sound.
        DrawLine(center, orbPosition, DirectionColor, 1.5f, true);

        // Top-down headphone: round band + an ear cup on each side.
        DrawCircle(center, headRadius, HeadFill, true, -1f, true);
        DrawArc(center, headRadius, 0f, Mathf.Tau, 48, HeadBorder, 1.5f, true);
        // Pi to Tau runs over the top of the head to form the headband, and the two thicker arcs
        // below form the cups.
        DrawArc(center, headRadius + 3f, Mathf.Pi, Mathf.Tau, 24, CupColor, 2f, true);
        DrawArc(center, headRadius + 3f, Mathf.Pi - CupHalfArc,
            Mathf.Pi + CupHalfArc, 10, CupColor, 4f, true);
        DrawArc(center, headRadius + 3f, -CupHalfArc, CupHalfArc,
            10, CupColor, 4f, true);
        // A short stub above the head marks the forward direction.
        DrawLine(center + new Vector2(0f, -headRadius),
            center + new Vector2(0f, -headRadius - 7f), HeadBorder, 2f, true);

        // Sound: a light sphere on the ring; dimmed while inactive.
        var orbR = ringRadius * 0.13f;
        if (_active)
        {
            // Gentle pulse that scales with the pulse value.
            var glowR = orbR * (1.7f + _pulse * 1.6f);
            // At pulse 0 the glow radius is 1.7 × orbR and the core is 0.95 × orbR. At pulse 1
            // they are 3.3 × and 1.3 ×.
            var midR = orbR * 0.95f + orbR * 0.35f * _pulse;
            DrawCircle(orbPosition, glowR, new Color(OrbGlow, 0.16f + 0.12f * _pulse), true, -1f, true);
            DrawCircle(orbPosition, glowR * 0.62f, new Color(OrbGlow, 0.22f + 0.18f * _pulse), true, -1f, true);
            DrawCircle(orbPosition, midR, OrbCore, true, -1f, true);
        }
        else
        {
            DrawCircle(orbPosition, orbR * 0.85f, new Color(OrbCore, 0.4f), true, -1f, true);
        }

        var font = GetThemeDefaultFont();
        // Each letter highlights once its side's strength passes 0.2, that is, when |sin(angle)| >
        // 0.2 while active.
        DrawString(font,
            center + new Vector2(-ringRadius - 16f, 5f),
            "L", HorizontalAlignment.Left, -1, 13,
            leftStrength > 0.2f ? MarkerActiveColor : MarkerColor);
        DrawString(font,
            center + new Vector2(ringRadius + 8f, 5f),
            "R", HorizontalAlignment.Left, -1, 13,
            rightStrength > 0.2f ? MarkerActiveColor : MarkerColor);
    }

    private static StyleBoxFlat CreateBackdrop() => new()
    {
        BgColor = BackdropFill,
        BorderColor = BackdropBorder,
        BorderWidthLeft = 1,
        BorderWidthTop = 1,
        BorderWidthRight = 1,
        BorderWidthBottom = 1,
        CornerRadiusTopLeft = 4,
        CornerRadiusTopRight = 4,
        CornerRadiusBottomRight = 4,
        CornerRadiusBottomLeft = 4
    };
}
