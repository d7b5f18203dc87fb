/*
 * Styling roles for flat panels and a tab's position in a segmented row.
 */
namespace ButlersMansion.UI.Theme;

public enum UiFlatPanelRole
{
    MultiplayerSection,
    FriendLobbyRow,
    SteamLobbyPanel,
    SteamProfileBadge,
}

public enum UiSegmentedTabPosition
{
    Single,
    First,
    Middle,
    Last,
}
