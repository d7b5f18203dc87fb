/*
 * Computes pixel geometry for the escape menu from the viewport size: a centred dock holding a
 * content column, an optional side panel and a settings area sized to fit inside the content
 * column. Each figure is clamped between fixed floors and ceilings, so small viewports keep usable
 * minimums rather than shrinking proportionally.
 */
using Godot;

namespace ButlersMansion.UI.Match;

public static class EscMenuLayout
{
    public const float PageTabWidth = 156f;
    public const float PageTabHeight = 42f;

    private static readonly Vector2 DockHeightRange = new Vector2(660f, 760f);
    private static readonly Vector2 ContentWidthRange = new Vector2(900f, 1040f);
    private static readonly Vector2 SettingsWidthRange = new Vector2(440f, 900f);
    private static readonly Vector2 SettingsHeightRange = new Vector2(440f, 560f);
    private const float SteamPanelWidth = 300f;
    private const float SteamPanelMinWidth = 220f;
    private const float DockGap = 12f;
    private const float DockSidePadding = 48f;
    private const float DockVerticalPadding = 64f;
    private const float ContentHorizontalPadding = 36f;
    private const float SettingsVerticalChrome = 190f;

    /// <summary>
    /// Floors can make the dock wider or taller than the viewport; the position is then held at the
    /// padding instead of going negative.
    /// </summary>
    public static EscMenuLayoutResult Calculate(Vector2 viewportSize, bool steamVisible)
    {
        var sidePadding = Mathf.Clamp(viewportSize.X * 0.035f, 24f, DockSidePadding);
        var verticalPadding = Mathf.Clamp(viewportSize.Y * 0.055f, 32f, DockVerticalPadding);
        var availableWidth = Mathf.Max(420f, viewportSize.X - sidePadding * 2f);
        var availableHeight = Mathf.Max(320f, viewportSize.Y - verticalPadding * 2f);
        var steamWidth = steamVisible
            ? Mathf.Min(SteamPanelWidth, Mathf.Max(SteamPanelMinWidth, availableWidth * 0.28f))
            : 0f;
        // The gap covers both the spacing and the side panel, so the dock width is content plus
        // gap.
        var gap = steamVisible ? DockGap + steamWidth : 0f;
        var contentWidth = Mathf.Min(
            Mathf.Clamp(viewportSize.X * 0.52f, ContentWidthRange.X, ContentWidthRange.Y),
            Mathf.Max(360f, availableWidth - gap));
        // At 640 wide the side panel gets 220 and content drops to 360; this branch sets the panel
        // to max(200, 592-12-420)=200, so content grows to 380.
        if (steamVisible && contentWidth < 420f)
        {
            steamWidth = Mathf.Max(200f, availableWidth - DockGap - 420f);
            gap = DockGap + steamWidth;
            contentWidth = Mathf.Max(360f, availableWidth - gap);
        }
        var panelHeight = Mathf.Min(
            Mathf.Clamp(viewportSize.Y * 0.65f, DockHeightRange.X, DockHeightRange.Y),
            availableHeight);
        var dockSize = new Vector2(contentWidth + gap, panelHeight);
        var dockPosition = new Vector2(
            Mathf.Max(sidePadding, Mathf.Floor((viewportSize.X - dockSize.X) * 0.5f)),
            Mathf.Max(verticalPadding, Mathf.Floor((viewportSize.Y - dockSize.Y) * 0.5f)));
        var innerWidth = Mathf.Max(320f, contentWidth - ContentHorizontalPadding);
        var innerHeight = Mathf.Max(280f, panelHeight - SettingsVerticalChrome);
        // Each side is clamped to its range but never exceeds the inner area, so the inner value
        // wins when it falls below the range floor.
        var settingsSize = new Vector2(
            Mathf.Min(Mathf.Clamp(innerWidth, SettingsWidthRange.X, SettingsWidthRange.Y), innerWidth),
            Mathf.Min(Mathf.Clamp(innerHeight, SettingsHeightRange.X, SettingsHeightRange.Y), innerHeight));
        return new EscMenuLayoutResult(dockPosition, dockSize, contentWidth, steamWidth,
            settingsSize, 46f);
    }
}
