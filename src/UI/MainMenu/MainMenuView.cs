/*
 * Main menu pages and the three multiplayer host or join modes.
 */
namespace ButlersMansion.UI.MainMenu;

internal enum MainMenuView
{
    Multiplayer,
    Settings,
}

internal enum MainMenuMultiplayerMode
{
    HostSteamLobby,
    JoinDirectIp,
    HostDirectIp,
}
