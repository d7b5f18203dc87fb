using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ButlersMansion.Platform.Steam;

public interface ISteamLobbyService
{
    bool IsAvailable { get; }
    bool IsOverlayEnabled { get; }
    /// <summary>
    /// Null when not in a lobby.
    /// </summary>
    SteamLobbySession? CurrentLobby { get; }
    IReadOnlyList<SteamLobbyMember> CurrentMembers { get; }
    /// <summary>
    /// Raised with a lobby id when the user accepts a join request from Steam.
    /// </summary>
    event Action<ulong>? LobbyJoinRequested;
    event Action? LobbyChanged;
    Task<SteamLobbyResult> CreateLobbyAsync(SteamLobbyCreateRequest request);
    Task<SteamLobbyResult> JoinLobbyAsync(ulong lobbyId);
    Task<IReadOnlyList<SteamFriendLobbySession>> ListFriendLobbiesAsync();
    /// <summary>
    /// The local user's friends with their presence; a friend in a joinable lobby of this game
    /// carries that lobby.
    /// </summary>
    Task<IReadOnlyList<SteamFriendPresence>> ListFriendsAsync();
    /// <summary>
    /// Null when no avatar is available.
    /// </summary>
    Task<SteamLobbyAvatarImage?> LoadAvatarAsync(ulong steamId);
    void LeaveLobby();
    bool OpenInviteOverlay();
}
