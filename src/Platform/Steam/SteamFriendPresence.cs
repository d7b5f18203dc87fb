/*
 * Immutable friend presence record; a lobby counts as joinable only when the friend has one and it
 * is not the current lobby.
 */
namespace ButlersMansion.Platform.Steam;

public sealed record SteamFriendPresence(
    ulong SteamId,
    string DisplayName,
    bool IsOnline,
    bool IsAway,
    bool IsBusy,
    bool IsSnoozing,
    bool IsPlayingThisGame,
    bool IsCurrentLobby,
    SteamFriendLobbySession? FriendLobby)
{
    public bool HasLobby => FriendLobby is not null;
    public bool CanJoinLobby => FriendLobby is not null && !IsCurrentLobby;
}
