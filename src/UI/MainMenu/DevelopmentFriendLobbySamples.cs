using System.Collections.Generic;
using ButlersMansion.Platform.Steam;
using Godot;

namespace ButlersMansion.UI.MainMenu;

/// <summary>
/// Made-up friends for laying out the friends panel in the editor, where Steam usually has no
/// friends to list: one in an open lobby, one in a locked lobby, one in the menu, and online, away
/// and offline friends. The ids are small numbers no Steam account has, and the lobbies cannot be
/// joined.
/// </summary>
internal static class DevelopmentFriendLobbySamples
{
    /// <summary>True only when running inside the editor.</summary>
    public static bool IsAvailable()
    {
        return OS.HasFeature("editor");
    }

    /// <summary>A fresh list of sample friends, playing friends first.</summary>
    public static IReadOnlyList<SteamFriendPresence> Create()
    {
        SteamFriendLobbySession openLobby = Lobby(101, 2, "Sample Parlour", hasPassword: false, new SteamLobbyFriend(1, "Ada"));
        SteamFriendLobbySession lockedLobby = Lobby(102, 3, "Sample Cellar", hasPassword: true, new SteamLobbyFriend(2, "Bertram"));

        return
        [
            new SteamFriendPresence(1, "Ada", true, false, false, false, true, false, openLobby),
            new SteamFriendPresence(2, "Bertram", true, false, false, false, true, false, lockedLobby),
            new SteamFriendPresence(3, "Clementine", true, false, false, false, true, false, null),
            new SteamFriendPresence(4, "Digby", true, false, false, false, false, false, null),
            new SteamFriendPresence(5, "Euphemia", true, true, false, false, false, false, null),
            new SteamFriendPresence(6, "Fitzwilliam", false, false, false, false, false, false, null),
        ];
    }

    private static SteamFriendLobbySession Lobby(ulong lobbyId, int memberCount, string serverName, bool hasPassword, SteamLobbyFriend friend)
    {
        var metadata = new Dictionary<string, string>
        {
            [SteamLobbyMetadataKeys.ServerName] = serverName,
            [SteamLobbyMetadataKeys.HasPassword] = hasPassword ? SteamLobbyMetadataKeys.BooleanTrue : SteamLobbyMetadataKeys.BooleanFalse,
        };
        return new SteamFriendLobbySession(
            new SteamLobbySession(lobbyId, friend.SteamId, memberCount, 8, metadata),
            [friend]);
    }
}
