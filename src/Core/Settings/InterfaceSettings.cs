namespace ButlersMansion.Core.Settings;

/// <summary>
/// User-facing Interface preferences:
/// <see cref="UiScale"/> (0.50–1.00 in 25% steps; snapped during normalization)
/// and <see cref="ReducedMotion"/>; default 1.0 / false. Values outside the
/// range are clamped; NaN or infinity normalize to the default scale.
/// </summary>
public record struct InterfaceSettings(float UiScale, bool ReducedMotion)
{
    /// <summary>Default UI scale multiplier. 1.0 == 100% (default).</summary>
    public const float DefaultUiScale = 1.0f;

    /// <summary>Lower bound for the UI scale slider (50%).</summary>
    public const float MinUiScale = 0.5f;

    /// <summary>Upper bound for the UI scale slider (100%).</summary>
    public const float MaxUiScale = 1.0f;

    /// <summary>Small discrete interface-scale steps.</summary>
    public static readonly float[] UiScalePresets = [0.5f, 0.75f, 1.0f];

    /// <summary>Default reduced-motion setting (off — animations enabled).</summary>
    public const bool DefaultReducedMotion = false;

    /// <summary>Reset/default settings record.</summary>
    public static InterfaceSettings Default => new(DefaultUiScale, DefaultReducedMotion);

    /// <summary>
    /// Returns a value with every field clamped into its allowed range. Idempotent.
    /// </summary>
    public InterfaceSettings Normalized() =>
        new(ClampUiScale(UiScale), ReducedMotion);

    /// <summary>
    /// Clamp a UI scale value into [<see cref="MinUiScale"/>, <see cref="MaxUiScale"/>]
    /// and snap it to the nearest discrete preset. NaN or infinite inputs return
    /// <see cref="DefaultUiScale"/>.
    /// </summary>
    public static float ClampUiScale(float value)
    {
        // Infinity is caught here so it returns the default instead of clamping to 0.5 or 1.0.
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return DefaultUiScale;
        }

        float clamped = Math.Clamp(value, MinUiScale, MaxUiScale);
        float best = DefaultUiScale;
        float bestDelta = float.MaxValue;
        // Every preset must lie within the clamp range, so re-normalizing a snapped value returns
        // it unchanged.
        foreach (float preset in UiScalePresets)
        {
            float delta = Math.Abs(clamped - preset);
            // Strict less-than keeps the earlier preset on a tie, so 0.625 (exactly between 0.5
            // and 0.75) snaps down to 0.5; 0.8 gives deltas 0.3, 0.05 and 0.2 and snaps to 0.75.
            if (delta < bestDelta)
            {
                best = preset;
                bestDelta = delta;
            }
        }

        return best;
    }
}
