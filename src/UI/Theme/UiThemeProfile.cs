/*
 * Builds Godot StyleBox objects for the game's panels from small records that describe colors,
 * borders, corner radii and margins. One shared profile is created by CreateV8 from the current
 * color scheme. It holds a flat toast panel and a texture-backed modal panel with a flat fallback.
 * Role-based callout panels are described on demand with per-role alpha values. All flat
 * descriptions go through one private builder, and all padding is applied by ApplyContentMargins.
 */
using Godot;

namespace ButlersMansion.UI.Theme;

public readonly record struct UiThemeBox(float Left, float Top, float Right, float Bottom)
{
    /// <summary>
    /// Sums of opposite sides; for example, Symmetric(22f, 16f) gives Horizontal 44 and Vertical
    /// 32.
    /// </summary>
    public float Horizontal => Left + Right;
    public float Vertical => Top + Bottom;

    /// <summary>
    /// Uses the horizontal value for both Left and Right and the vertical value for both Top and
    /// Bottom.
    /// </summary>
    public static UiThemeBox Symmetric(float horizontal, float vertical) =>
        new(horizontal, vertical, horizontal, vertical);
}

/// <summary>
/// Texture-backed panel theme. TextureMargins describe the 9-slice slots; ContentMargins are
/// normal StyleBox padding.
/// </summary>
public sealed record UiTexturePanelTheme(
    string TexturePath,
    UiThemeBox TextureMargins,
    UiThemeBox ContentMargins,
    UiFlatPanelTheme Fallback);

public sealed record UiFlatPanelTheme(
    Color Background,
    Color Border,
    int BorderWidth = 1,
    int CornerRadius = 4,
    UiThemeBox? ContentMargins = null);

public sealed class UiThemeProfile
{
    /// <summary>
    /// Built once by the static initializer, which reads UiColorScheme.Current at that moment.
    /// </summary>
    public static UiThemeProfile Current { get; } = CreateV8();

    public UiFlatPanelTheme ToastPanel { get; }
    public UiTexturePanelTheme ModalPanel { get; }
    /// <summary>
    /// The 22/16 fallback applies only when ToastPanel has no ContentMargins; the V8 toast sets
    /// 18/14, so those values are returned.
    /// </summary>
    public UiThemeBox ToastContentMargins => ToastPanel.ContentMargins ?? UiThemeBox.Symmetric(22f, 16f);

    private UiThemeProfile(UiFlatPanelTheme toastPanel, UiTexturePanelTheme modalPanel)
    {
        ToastPanel = toastPanel;
        ModalPanel = modalPanel;
    }

    public StyleBox CreateToastPanelStyle() => CreateFlatPanelStyle(ToastPanel);

    public StyleBox CreateModalPanelStyle() => CreateTexturePanelStyle(ModalPanel);

    // Contextual flat-panel styles stay flat because they describe semantic callout surfaces, not blocking modals.
    public StyleBoxFlat CreateFlatPanelStyle(UiFlatPanelRole role)
    {
        var colors = UiColorScheme.Current;
        // Any role not listed takes the default arm. Every arm keeps BorderWidth 1, CornerRadius 4
        // and no ContentMargins, so padding stays at the StyleBox default.
        var theme = role switch
        {
            UiFlatPanelRole.FriendLobbyRow => new UiFlatPanelTheme(
                UiColorScheme.WithAlpha(colors.SurfaceDeep, 0.62f),
                UiColorScheme.WithAlpha(colors.BorderSubtle, 0.16f)),
            UiFlatPanelRole.SteamLobbyPanel => new UiFlatPanelTheme(
                UiColorScheme.WithAlpha(colors.SurfaceDeep, 0.62f),
                UiColorScheme.WithAlpha(colors.BorderSubtle, 0.22f)),
            UiFlatPanelRole.SteamProfileBadge => new UiFlatPanelTheme(
                UiColorScheme.WithAlpha(colors.SurfaceDeep, 0.58f),
                UiColorScheme.WithAlpha(colors.BorderSubtle, 0.18f)),
            _ => new UiFlatPanelTheme(
                UiColorScheme.WithAlpha(colors.SurfaceDeep, 0.54f),
                UiColorScheme.WithAlpha(colors.BorderSubtle, 0.17f)),
        };
        return CreateFlatPanelStyle(theme);
    }

    private static UiThemeProfile CreateV8()
    {
        var colors = UiColorScheme.Current;
        return new UiThemeProfile(
            new UiFlatPanelTheme(
                UiColorScheme.WithAlpha(colors.SurfacePanel, 0.94f),
                UiColorScheme.WithAlpha(colors.BorderStrong, 0.42f),
                CornerRadius: 6,
                ContentMargins: new UiThemeBox(18f, 14f, 18f, 14f)),
            new UiTexturePanelTheme(
                TexturePath: "res://assets/textures/ui/V8/UI_v8__panel_modal_9slice__transparent_ui_1536x1024.png",
                TextureMargins: new UiThemeBox(0f, 0f, 0f, 0f),
                ContentMargins: new UiThemeBox(56f, 84f, 56f, 56f),
                Fallback: new UiFlatPanelTheme(
                    UiColorScheme.WithAlpha(colors.SurfaceDeep, 0.94f),
                    UiColorScheme.WithAlpha(colors.BorderSubtle, 0.34f))));
    }

    private static StyleBox CreateTexturePanelStyle(UiTexturePanelTheme theme)
    {
        // Reuse lets repeated calls share the cached texture. If loading yields null, the flat
        // Fallback is used instead. That fallback sets no ContentMargins, so the modal's 56/84
        // padding is not applied in that case.
        var texture = ResourceLoader.Load<Texture2D>(theme.TexturePath, null, ResourceLoader.CacheMode.Reuse);
        if (texture == null)
        {
            return CreateFlatPanelStyle(theme.Fallback);
        }

        var style = new StyleBoxTexture
        {
            Texture = texture,
            TextureMarginLeft = theme.TextureMargins.Left,
            TextureMarginTop = theme.TextureMargins.Top,
            TextureMarginRight = theme.TextureMargins.Right,
            TextureMarginBottom = theme.TextureMargins.Bottom,
            DrawCenter = true,
        };
        ApplyContentMargins(style, theme.ContentMargins);
        return style;
    }

    private static StyleBoxFlat CreateFlatPanelStyle(UiFlatPanelTheme theme)
    {
        var style = new StyleBoxFlat
        {
            BgColor = theme.Background,
            BorderColor = theme.Border,
            BorderWidthLeft = theme.BorderWidth,
            BorderWidthTop = theme.BorderWidth,
            BorderWidthRight = theme.BorderWidth,
            BorderWidthBottom = theme.BorderWidth,
            CornerRadiusTopLeft = theme.CornerRadius,
            CornerRadiusTopRight = theme.CornerRadius,
            CornerRadiusBottomRight = theme.CornerRadius,
            CornerRadiusBottomLeft = theme.CornerRadius,
        };
        // Margins are applied only when the theme supplies them; otherwise the StyleBoxFlat keeps
        // its own default content margins.
        if (theme.ContentMargins is { } margins)
        {
            ApplyContentMargins(style, margins);
        }
        return style;
    }

    /// <summary>
    /// Shared by both builders because content margins are set through the StyleBox base class for
    /// flat and texture styles alike.
    /// </summary>
    private static void ApplyContentMargins(StyleBox style, UiThemeBox margins)
    {
        style.SetContentMargin(Side.Left, margins.Left);
        style.SetContentMargin(Side.Top, margins.Top);
        style.SetContentMargin(Side.Right, margins.Right);
        style.SetContentMargin(Side.Bottom, margins.Bottom);
    }
}
