/*
 * Holds one immutable palette of Godot colors for the interface, built once from fixed RGBA values
 * and exposed through the static Current instance. Because the constructor is private, the only
 * palette is the one CreateMansion builds when the type is first used. Callers read colors off
 * Current and can derive translucent variants with WithAlpha, which keeps the RGB channels and
 * replaces only alpha.
 */
using Godot;

namespace ButlersMansion.UI.Theme;

public sealed class UiColorScheme
{
    /// <summary>
    /// Initialized once, on first use of the type; with a private constructor and CreateMansion as
    /// the only factory, every caller shares this single instance.
    /// </summary>
    public static UiColorScheme Current { get; } = CreateMansion();

    public Color SurfaceDeep { get; }
    public Color SurfacePanel { get; }
    public Color BorderSubtle { get; }
    public Color BorderStrong { get; }
    public Color AccentPrimary { get; }
    public Color AccentPrimarySoft { get; }
    public Color AccentPrimaryGlow { get; }
    public Color TextPrimary { get; }
    public Color TextSecondary { get; }
    public Color TextOutline { get; }
    public Color HudGlyphActive { get; }
    public Color HudGlyphIdle { get; }
    public Color VoiceMeterTrack { get; }
    public Color VoiceMeterFill { get; }
    public Color VoiceMeterGlow { get; }
    public Color StatusSuccess { get; }
    public Color StatusWarning { get; }

    private UiColorScheme(
        Color surfaceDeep,
        Color surfacePanel,
        Color borderSubtle,
        Color borderStrong,
        Color accentPrimary,
        Color accentPrimarySoft,
        Color accentPrimaryGlow,
        Color textPrimary,
        Color textSecondary,
        Color textOutline,
        Color hudGlyphActive,
        Color hudGlyphIdle,
        Color voiceMeterTrack,
        Color voiceMeterFill,
        Color voiceMeterGlow,
        Color statusSuccess,
        Color statusWarning)
    {
        SurfaceDeep = surfaceDeep;
        SurfacePanel = surfacePanel;
        BorderSubtle = borderSubtle;
        BorderStrong = borderStrong;
        AccentPrimary = accentPrimary;
        AccentPrimarySoft = accentPrimarySoft;
        AccentPrimaryGlow = accentPrimaryGlow;
        TextPrimary = textPrimary;
        TextSecondary = textSecondary;
        TextOutline = textOutline;
        HudGlyphActive = hudGlyphActive;
        HudGlyphIdle = hudGlyphIdle;
        VoiceMeterTrack = voiceMeterTrack;
        VoiceMeterFill = voiceMeterFill;
        VoiceMeterGlow = voiceMeterGlow;
        StatusSuccess = statusSuccess;
        StatusWarning = statusWarning;
    }

    /// <summary>
    /// Replaces alpha outright rather than scaling it, and does not clamp it:
    /// WithAlpha(StatusSuccess, 0.5f) gives (0.78, 0.90, 0.64, 0.5), not 0.94 × 0.5 = 0.47.
    /// </summary>
    public static Color WithAlpha(Color color, float alpha)
    {
        return new Color(color.R, color.G, color.B, alpha);
    }

    private static UiColorScheme CreateMansion()
    {
        // Every color here is fully opaque except the two status colors, at 0.94 and 0.95 alpha.
        // The red and green of hudGlyphActive exceed 1.0 and are stored as given, so the active
        // glyph color is brighter than the idle one rather than clamped to white.
        return new UiColorScheme(
            surfaceDeep: new Color(0.026f, 0.023f, 0.021f, 1.0f),
            surfacePanel: new Color(0.052f, 0.046f, 0.039f, 1.0f),
            borderSubtle: new Color(0.64f, 0.49f, 0.30f, 1.0f),
            borderStrong: new Color(0.86f, 0.62f, 0.31f, 1.0f),
            accentPrimary: new Color(0.94f, 0.66f, 0.32f, 1.0f),
            accentPrimarySoft: new Color(0.72f, 0.51f, 0.28f, 1.0f),
            accentPrimaryGlow: new Color(1.00f, 0.72f, 0.34f, 1.0f),
            textPrimary: new Color(0.98f, 0.90f, 0.72f, 1.0f),
            textSecondary: new Color(0.78f, 0.72f, 0.62f, 1.0f),
            textOutline: new Color(0.035f, 0.022f, 0.014f, 1.0f),
            hudGlyphActive: new Color(1.10f, 1.02f, 0.88f, 1.0f),
            hudGlyphIdle: new Color(1.0f, 0.94f, 0.82f, 1.0f),
            voiceMeterTrack: new Color(0.68f, 0.58f, 0.42f, 1.0f),
            voiceMeterFill: new Color(0.94f, 0.64f, 0.30f, 1.0f),
            voiceMeterGlow: new Color(1.00f, 0.70f, 0.32f, 1.0f),
            statusSuccess: new Color(0.78f, 0.90f, 0.64f, 0.94f),
            statusWarning: new Color(1.00f, 0.56f, 0.42f, 0.95f));
    }
}
