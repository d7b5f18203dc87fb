/*
 * Immutable value records that carry Steam lobby data between callers: a request to create a
 * lobby, a snapshot of one lobby with its metadata, and the friends, members and avatar images
 * tied to a lobby.
 */
using System.Collections.Generic;
using Godot;
using Steamworks;
using SteamworksClient = Steamworks.SteamClient;
using SteamworksFriend = Steamworks.Friend;

namespace ButlersMansion.Platform.Steam;

/// <summary>
/// Without explicit arguments a request is friends-only with an empty password.
/// </summary>
public sealed record SteamLobbyCreateRequest(
    int MaxMembers,
    IReadOnlyDictionary<string, string> Metadata,
    bool FriendsOnly = true,
    string Password = "");

public sealed record SteamLobbySession(
    ulong LobbyId,
    ulong OwnerSteamId,
    int MemberCount,
    int MaxMembers,
    IReadOnlyDictionary<string, string> Metadata)
{
    /// <summary>
    /// True only when the metadata key "has_password" holds exactly "1"; a missing key or any other
    /// value, such as "true", gives false.
    /// </summary>
    public bool HasPassword => Metadata.TryGetValue("has_password", out string value) && value == "1";
}

public sealed record SteamLobbyFriend(ulong SteamId, string DisplayName);

public sealed record SteamFriendLobbySession(
    SteamLobbySession Lobby,
    IReadOnlyList<SteamLobbyFriend> Friends);

public sealed record SteamLobbyMember(
    ulong SteamId,
    string DisplayName,
    bool IsOwner,
    bool IsLocal,
    bool IsOnline);

public sealed record SteamLobbyAvatarImage(
    ulong SteamId,
    int Width,
    int Height,
    byte[] Rgba);
