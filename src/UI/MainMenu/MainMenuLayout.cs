/*
 * Computes pixel rectangles for the main menu's left panel, centre content panel and optional
 * right rail from the viewport size and current view, plus inner sizes for the settings and
 * friend-lobby panels. Calculate derives margins and gap from viewport fractions, decides whether
 * the right rail fits, splits the width, rebalances columns when the centre falls below its
 * minimum, then places the columns left to right. ApplyRegion pins a Control to one resulting
 * rectangle. No state is kept between calls.
 */
using Godot;

namespace ButlersMansion.UI.MainMenu;

internal static class MainMenuLayout
{
    private const float TopMarginMin = 28f;
    private const float TopMarginMax = 66f;
    private const float BottomMarginMin = 28f;
    private const float BottomMarginMax = 60f;
    private const float HorizontalMarginMin = 20f;
    private const float HorizontalMarginMax = 50f;
    private const float PanelGapMin = 12f;
    private const float PanelGapMax = 24f;
    private const float ContentPanelContentPadding = 68f;
    private const float CenterPanelMinWidth = 524f;
    private const float CenterPanelCompactMinWidth = 240f;
    /// <summary>
    /// Ranges store the minimum in X and the maximum in Y; the fit test and balancing treat X as
    /// the floor.
    /// </summary>
    private static readonly Vector2 LeftPanelWidthRange = new(300f, 320f);
    private static readonly Vector2 CompactLeftPanelWidthRange = new(108f, 190f);
    private static readonly Vector2 RightPanelWidthRange = new(280f, 340f);
    private const float SettingsPanelMinimumWidth = 380f;
    private static readonly Vector2 SettingsPanelWidthRange = new(560f, 780f);
    private static readonly Vector2 SettingsHeightRange = new(320f, 600f);
    private const float RightProfileReservedHeight = 118f;
    private const float RightPanelContentPadding = 34f;

    public static MainMenuLayoutResult Calculate(
        Vector2 viewportSize,
        MainMenuView view)
    {
        // At 1920x1080 the margin is 86.4 clamped to 50, usable width 1820, and gap 34.56 clamped
        // to 24. The 320 floor keeps usable width positive on very narrow viewports.
        var horizontalMargin = Mathf.Clamp(viewportSize.X * 0.045f, HorizontalMarginMin, HorizontalMarginMax);
        var usableWidth = Mathf.Max(320f, viewportSize.X - horizontalMargin * 2f);
        var panelGap = Mathf.Clamp(viewportSize.X * 0.018f, PanelGapMin, PanelGapMax);
        var centerMinWidth = MinimumCenterWidthFor(view);
        // At 1920 wide in the default view, 300+524+280+48 = 1152 fits in 1820. The layout then
        // uses left 320, right 340 and content 1112.
        var fitsRightRail = CanFitRightRail(usableWidth, panelGap, centerMinWidth);
        var leftWidth = fitsRightRail
            ? Mathf.Clamp(viewportSize.X * 0.18f, LeftPanelWidthRange.X, LeftPanelWidthRange.Y)
            : Mathf.Clamp(viewportSize.X * 0.24f, CompactLeftPanelWidthRange.X, CompactLeftPanelWidthRange.Y);
        var rightWidth = fitsRightRail
            ? Mathf.Clamp(viewportSize.X * 0.18f, RightPanelWidthRange.X, RightPanelWidthRange.Y)
            : 0f;
        var contentWidth = fitsRightRail
            ? usableWidth - leftWidth - rightWidth - panelGap * 2f
            : usableWidth - leftWidth - panelGap;

        if (fitsRightRail)
            BalanceWideColumns(centerMinWidth, ref leftWidth, ref rightWidth, ref contentWidth);
        else
            BalanceCompactColumns(usableWidth, panelGap, centerMinWidth, ref leftWidth, ref contentWidth);

        var topMargin = Mathf.Clamp(viewportSize.Y * 0.075f, TopMarginMin, TopMarginMax);
        var bottomMargin = Mathf.Clamp(viewportSize.Y * 0.06f, BottomMarginMin, BottomMarginMax);
        var panelHeight = Mathf.Max(220f, viewportSize.Y - topMargin - bottomMargin);
        var leftX = Mathf.Floor(horizontalMargin);
        var contentX = Mathf.Floor(leftX + leftWidth + panelGap);
        // Without a rail, the right rectangle starts at the viewport's right edge with zero width.
        var rightX = fitsRightRail
            ? Mathf.Floor(contentX + contentWidth + panelGap)
            : viewportSize.X;
        // At 1080 high the panel height is 1080-66-60 = 954. This gives settings 780x600 and
        // friend lobbies 306x836.
        var settingsSize = CalculateSettingsSize(contentWidth, panelHeight);
        var friendLobbiesSize = fitsRightRail
            ? CalculateFriendLobbiesSize(rightWidth, panelHeight)
            : Vector2.Zero;

        return new MainMenuLayoutResult(
            new Rect2(leftX, topMargin, leftWidth, panelHeight),
            new Rect2(contentX, topMargin, contentWidth, panelHeight),
            new Rect2(rightX, topMargin, rightWidth, panelHeight),
            new Vector2(leftWidth, panelHeight),
            new Vector2(contentWidth, panelHeight),
            new Vector2(rightWidth, panelHeight),
            settingsSize,
            friendLobbiesSize,
            fitsRightRail);
    }

    /// <summary>
    /// Zeroed anchors make the offsets absolute positions from the parent's top-left corner.
    /// OffsetRight and OffsetBottom take end coordinates, not width and height.
    /// </summary>
    public static void ApplyRegion(Control control, Rect2 region)
    {
        control.AnchorLeft = 0;
        control.AnchorTop = 0;
        control.AnchorRight = 0;
        control.AnchorBottom = 0;
        control.OffsetLeft = region.Position.X;
        control.OffsetTop = region.Position.Y;
        control.OffsetRight = region.End.X;
        control.OffsetBottom = region.End.Y;
    }

    private static float MinimumCenterWidthFor(MainMenuView view)
    {
        // Settings needs 380 plus 68 padding, so 448, which is narrower than the 524 other views
        // need.
        return view == MainMenuView.Settings
            ? SettingsPanelMinimumWidth + ContentPanelContentPadding
            : CenterPanelMinWidth;
    }

    private static bool CanFitRightRail(
        float availableWidth,
        float gap,
        float centerMinWidth)
    {
        return availableWidth >= LeftPanelWidthRange.X
            + centerMinWidth
            + RightPanelWidthRange.X
            + gap * 2f;
    }

    private static void BalanceWideColumns(
        float centerMinWidth,
        ref float leftWidth,
        ref float rightWidth,
        ref float contentWidth)
    {
        if (contentWidth >= centerMinWidth)
            return;

        // Width comes from the right column first, down to 280, then from the left, down to 300.
        // With content 500, min 524 and right 300, 20 comes from the right and 4 from the left.
        var movedFromRight = Mathf.Min(centerMinWidth - contentWidth, rightWidth - RightPanelWidthRange.X);
        rightWidth -= movedFromRight;
        contentWidth += movedFromRight;

        var movedFromLeft = Mathf.Min(centerMinWidth - contentWidth, leftWidth - LeftPanelWidthRange.X);
        leftWidth -= movedFromLeft;
        contentWidth += movedFromLeft;
    }

    private static void BalanceCompactColumns(
        float availableWidth,
        float gap,
        float centerMinWidth,
        ref float leftWidth,
        ref float contentWidth)
    {
        if (contentWidth >= centerMinWidth)
            return;

        // At 640 wide in the default view: usable 582.4, gap 12, left 153.6, content 416.8. The
        // compact centre becomes 462.4 and the left drops to its 108 floor. Content ends at 462.4,
        // still under 524.
        var compactCenterWidth = Mathf.Min(
            Mathf.Max(CenterPanelCompactMinWidth, centerMinWidth),
            Mathf.Max(120f, availableWidth - CompactLeftPanelWidthRange.X - gap));
        var availableLeftWidth = Mathf.Max(
            CompactLeftPanelWidthRange.X,
            availableWidth - gap - centerMinWidth);
        leftWidth = Mathf.Min(leftWidth, availableLeftWidth);
        contentWidth = Mathf.Max(compactCenterWidth, availableWidth - leftWidth - gap);
    }

    private static Vector2 CalculateSettingsSize(float contentWidth, float panelHeight)
    {
        // Width is clamped to 560..780 but capped at content minus padding. With content 462.4 it
        // becomes 394.4, not 560.
        var maximum = Mathf.Max(360f, contentWidth - ContentPanelContentPadding);
        var width = Mathf.Min(Mathf.Clamp(maximum, SettingsPanelWidthRange.X, SettingsPanelWidthRange.Y), maximum);
        var maximumHeight = Mathf.Max(260f, panelHeight - 110f);
        var height = Mathf.Min(Mathf.Clamp(maximumHeight, SettingsHeightRange.X, SettingsHeightRange.Y), maximumHeight);
        return new Vector2(width, height);
    }

    private static Vector2 CalculateFriendLobbiesSize(float rightWidth, float panelHeight)
    {
        var width = Mathf.Max(220f, rightWidth - RightPanelContentPadding);
        // Height subtracts the 118 reserved for the profile, with a 220 floor.
        var height = Mathf.Max(220f, panelHeight - RightProfileReservedHeight);
        return new Vector2(width, height);
    }
}
