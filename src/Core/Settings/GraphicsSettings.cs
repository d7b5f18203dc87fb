using System;
using Godot;

namespace ButlersMansion.Core.Settings;

/// <summary>
/// Runtime graphics options selected in the option menu.
/// </summary>
public record struct GraphicsSettings(
    WindowDisplayMode WindowMode,
    VSyncSetting VSyncMode,
    int FrameRateLimit,
    int ResolutionWidth,
    int ResolutionHeight)
{
    /// <summary>
    /// Defaults equal the minimums, so the non-positive fallback in the clamp helpers lands exactly
    /// on the lower bound. If a minimum is raised above its default, that fallback is then clamped
    /// up to the new minimum.
    /// </summary>
    public const int DefaultResolutionWidth = 1280;
    public const int DefaultResolutionHeight = 720;
    public const int MinResolutionWidth = 1280;
    public const int MinResolutionHeight = 720;
    /// <summary>
    /// Width and height are clamped independently, so aspect ratio is not kept: 1000x5000
    /// normalizes to 1280x4320.
    /// </summary>
    public const int MaxResolutionWidth = 7680;
    public const int MaxResolutionHeight = 4320;
    /// <summary>
    /// The frame cap range is 0 to this value. A negative cap clamps to 0 and so becomes uncapped,
    /// while 600 becomes 500.
    /// </summary>
    public const int MaxFrameRateLimit = 500;

    /// <summary>Render scale range; 1.0 renders at the full window resolution.</summary>
    public const float DefaultRenderScale = 1.0f;
    public const float MinRenderScale = 0.5f;
    public const float MaxRenderScale = 1.0f;

    /// <summary>FSR sharpness range, 0.0 to 2.0, as the settings slider offers.</summary>
    public const float DefaultFsrSharpness = 0.2f;
    public const float MinFsrSharpness = 0.0f;
    public const float MaxFsrSharpness = 2.0f;

    /// <summary>
    /// Brightness, contrast and saturation are multipliers where 1.0 leaves the image unchanged.
    /// Brightness and contrast run from 0.5 to 1.5, saturation from 0.0 to 2.0.
    /// </summary>
    public const float DefaultColorAdjustment = 1.0f;
    public const float MinBrightness = 0.5f;
    public const float MaxBrightness = 1.5f;
    public const float MinContrast = 0.5f;
    public const float MaxContrast = 1.5f;
    public const float MinSaturation = 0.0f;
    public const float MaxSaturation = 2.0f;

    /// <summary>Creates default graphics options for the fixed menu lineup.</summary>
    public static GraphicsSettings Default => new(
        WindowDisplayMode.Windowed,
        VSyncSetting.Enabled,
        0,
        DefaultResolutionWidth,
        DefaultResolutionHeight);

    /// <summary>The selected window presentation mode.</summary>
    public WindowDisplayMode WindowMode { get; set; } = WindowMode;

    /// <summary>The selected vertical sync mode.</summary>
    public VSyncSetting VSyncMode { get; set; } = VSyncMode;

    /// <summary>The selected frame-rate cap. Zero means uncapped.</summary>
    public int FrameRateLimit { get; set; } = FrameRateLimit;

    /// <summary>The selected internal render width.</summary>
    public int ResolutionWidth { get; set; } = ResolutionWidth;

    /// <summary>The selected internal render height.</summary>
    public int ResolutionHeight { get; set; } = ResolutionHeight;

    /// <summary>The selected internal render width and height.</summary>
    public Vector2I Resolution => new(ResolutionWidth, ResolutionHeight);

    /// <summary>
    /// The preset the rendering options below came from, or Custom once one of them is changed
    /// by hand. The defaults are the High preset's values.
    /// </summary>
    public GraphicsQualityPreset QualityPreset { get; set; } = GraphicsQualityPreset.High;

    /// <summary>The upscaling method used when the render scale is below 1.0.</summary>
    public RenderScalingMode RenderScaleMode { get; set; } = RenderScalingMode.Bilinear;

    /// <summary>The 3D render resolution as a fraction of the window resolution.</summary>
    public float RenderScale { get; set; } = DefaultRenderScale;

    /// <summary>The FSR sharpening strength.</summary>
    public float FsrSharpness { get; set; } = DefaultFsrSharpness;

    /// <summary>The multisample anti-aliasing level for 3D.</summary>
    public MsaaQuality Msaa3D { get; set; } = MsaaQuality.X2;

    /// <summary>The screen-space anti-aliasing filter.</summary>
    public ScreenSpaceAntiAliasing ScreenSpaceAA { get; set; } = ScreenSpaceAntiAliasing.Disabled;

    /// <summary>Whether temporal anti-aliasing is on.</summary>
    public bool TemporalAntiAliasing { get; set; }

    /// <summary>The anisotropic texture filtering level.</summary>
    public AnisotropicFilteringQuality AnisotropicFiltering { get; set; } = AnisotropicFilteringQuality.X8;

    /// <summary>The shadow map quality.</summary>
    public ShadowQuality ShadowQuality { get; set; } = ShadowQuality.High;

    /// <summary>The mesh level of detail.</summary>
    public GeometryDetail GeometryDetail { get; set; } = GeometryDetail.High;

    /// <summary>Whether debanding is on.</summary>
    public bool Debanding { get; set; } = true;

    /// <summary>The brightness multiplier.</summary>
    public float Brightness { get; set; } = DefaultColorAdjustment;

    /// <summary>The contrast multiplier.</summary>
    public float Contrast { get; set; } = DefaultColorAdjustment;

    /// <summary>The saturation multiplier.</summary>
    public float Saturation { get; set; } = DefaultColorAdjustment;

    /// <summary>
    /// Returns these options with the rendering options of <paramref name="preset"/>. Custom only
    /// marks the options as hand-picked and keeps them; window, frame-rate, FSR sharpness and
    /// colour options are never changed by a preset.
    /// </summary>
    public GraphicsSettings WithQualityPreset(GraphicsQualityPreset preset) => preset switch
    {
        GraphicsQualityPreset.Low => this with
        {
            QualityPreset = preset,
            RenderScaleMode = RenderScalingMode.Fsr1,
            RenderScale = 0.67f,
            Msaa3D = MsaaQuality.Disabled,
            ScreenSpaceAA = ScreenSpaceAntiAliasing.Fxaa,
            TemporalAntiAliasing = false,
            AnisotropicFiltering = AnisotropicFilteringQuality.X2,
            ShadowQuality = ShadowQuality.Low,
            GeometryDetail = GeometryDetail.Low,
            Debanding = false,
        },
        GraphicsQualityPreset.Medium => this with
        {
            QualityPreset = preset,
            RenderScaleMode = RenderScalingMode.Fsr1,
            RenderScale = 0.85f,
            Msaa3D = MsaaQuality.Disabled,
            ScreenSpaceAA = ScreenSpaceAntiAliasing.Fxaa,
            TemporalAntiAliasing = false,
            AnisotropicFiltering = AnisotropicFilteringQuality.X4,
            ShadowQuality = ShadowQuality.Medium,
            GeometryDetail = GeometryDetail.Medium,
            Debanding = false,
        },
        GraphicsQualityPreset.High => this with
        {
            QualityPreset = preset,
            RenderScaleMode = RenderScalingMode.Bilinear,
            RenderScale = 1.0f,
            Msaa3D = MsaaQuality.X2,
            ScreenSpaceAA = ScreenSpaceAntiAliasing.Disabled,
            TemporalAntiAliasing = false,
            AnisotropicFiltering = AnisotropicFilteringQuality.X8,
            ShadowQuality = ShadowQuality.High,
            GeometryDetail = GeometryDetail.High,
            Debanding = true,
        },
        GraphicsQualityPreset.Ultra => this with
        {
            QualityPreset = preset,
            RenderScaleMode = RenderScalingMode.Bilinear,
            RenderScale = 1.0f,
            Msaa3D = MsaaQuality.X4,
            ScreenSpaceAA = ScreenSpaceAntiAliasing.Disabled,
            TemporalAntiAliasing = true,
            AnisotropicFiltering = AnisotropicFilteringQuality.X16,
            ShadowQuality = ShadowQuality.Ultra,
            GeometryDetail = GeometryDetail.High,
            Debanding = true,
        },
        _ => this with { QualityPreset = GraphicsQualityPreset.Custom },
    };

    /// <summary>Returns valid graphics options derived from this settings instance.</summary>
    public GraphicsSettings Normalized() =>
        this with
        {
            WindowMode = IsDefined(WindowMode) ? WindowMode : WindowDisplayMode.Windowed,
            VSyncMode = IsDefined(VSyncMode) ? VSyncMode : VSyncSetting.Enabled,
            FrameRateLimit = ClampFrameRateLimit(FrameRateLimit),
            ResolutionWidth = ClampResolutionWidth(ResolutionWidth),
            ResolutionHeight = ClampResolutionHeight(ResolutionHeight),
            QualityPreset = IsDefined(QualityPreset) ? QualityPreset : GraphicsQualityPreset.Custom,
            RenderScaleMode = IsDefined(RenderScaleMode) ? RenderScaleMode : RenderScalingMode.Bilinear,
            RenderScale = ClampRenderScale(RenderScale),
            FsrSharpness = ClampFsrSharpness(FsrSharpness),
            Msaa3D = IsDefined(Msaa3D) ? Msaa3D : MsaaQuality.Disabled,
            ScreenSpaceAA = IsDefined(ScreenSpaceAA) ? ScreenSpaceAA : ScreenSpaceAntiAliasing.Disabled,
            AnisotropicFiltering = IsDefined(AnisotropicFiltering) ? AnisotropicFiltering : AnisotropicFilteringQuality.Disabled,
            ShadowQuality = IsDefined(ShadowQuality) ? ShadowQuality : ShadowQuality.Low,
            GeometryDetail = IsDefined(GeometryDetail) ? GeometryDetail : GeometryDetail.Low,
            Brightness = ClampScalar(Brightness, MinBrightness, MaxBrightness, DefaultColorAdjustment),
            Contrast = ClampScalar(Contrast, MinContrast, MaxContrast, DefaultColorAdjustment),
            Saturation = ClampScalar(Saturation, MinSaturation, MaxSaturation, DefaultColorAdjustment),
        };

    /// <summary>Clamps a frame-rate limit to supported values.</summary>
    public static int ClampFrameRateLimit(int value) =>
        Math.Clamp(value, 0, MaxFrameRateLimit);

    /// <summary>Clamps a graphics width, defaulting non-positive values to the baseline.</summary>
    public static int ClampResolutionWidth(int value) =>
        Math.Clamp(
            value <= 0 ? DefaultResolutionWidth : value,
            MinResolutionWidth,
            MaxResolutionWidth
        );

    /// <summary>Clamps a graphics height, defaulting non-positive values to the baseline.</summary>
    public static int ClampResolutionHeight(int value) =>
        Math.Clamp(
            value <= 0 ? DefaultResolutionHeight : value,
            MinResolutionHeight,
            MaxResolutionHeight
        );

    /// <summary>Clamps a render scale; non-finite values give 1.0.</summary>
    public static float ClampRenderScale(float value) =>
        ClampScalar(value, MinRenderScale, MaxRenderScale, DefaultRenderScale);

    /// <summary>Clamps an FSR sharpness; non-finite values give the default.</summary>
    public static float ClampFsrSharpness(float value) =>
        ClampScalar(value, MinFsrSharpness, MaxFsrSharpness, DefaultFsrSharpness);

    /// <summary>Math.Clamp passes NaN through, so non-finite values take the fallback.</summary>
    private static float ClampScalar(float value, float min, float max, float fallback) =>
        float.IsNaN(value) || float.IsInfinity(value) ? fallback : Math.Clamp(value, min, max);

    /// <summary>
    /// Integers cast to the enum that match no declared member fail this check, which makes
    /// Normalized fall back to its default.
    /// </summary>
    private static bool IsDefined<T>(T value)
        where T : struct, Enum => Enum.IsDefined(value);
}
