/*
 * Null-object lobby service used when Steam is absent: it reports no lobby, no members and no
 * overlay, and it returns already-completed tasks holding a failure result, an empty list or a
 * null avatar. Opening the invite overlay returns false.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ButlersMansion.Platform.Steam;

public sealed class NoSteamLobbyService : ISteamLobbyService
{
    public static readonly NoSteamLobbyService Instance = new();

    private NoSteamLobbyService()
    {
    }

    public bool IsAvailable => false;
    public bool IsOverlayEnabled => false;
    public SteamLobbySession? CurrentLobby => null;
    /// <summary>
    /// A shared empty array rather than null, so callers can enumerate it without a check.
    /// </summary>
    public IReadOnlyList<SteamLobbyMember> CurrentMembers => Array.Empty<SteamLobbyMember>();
    /// <summary>
    /// Neither event is ever raised here.
    /// </summary>
    public event Action<ulong>? LobbyJoinRequested;
    public event Action? LobbyChanged;

    public Task<SteamLobbyResult> CreateLobbyAsync(SteamLobbyCreateRequest request)
    {
        // A completed task, so awaiting callers continue at once with the failure reason.
        return Task.FromResult(SteamLobbyResult.Failure("Steam is unavailable"));
    }

    public Task<SteamLobbyResult> JoinLobbyAsync(ulong lobbyId)
    {
        return Task.FromResult(SteamLobbyResult.Failure("Steam is unavailable"));
    }

    public Task<IReadOnlyList<SteamFriendLobbySession>> ListFriendLobbiesAsync()
    {
        return Task.FromResult<IReadOnlyList<SteamFriendLobbySession>>(Array.Empty<SteamFriendLobbySession>());
    }

    public Task<IReadOnlyList<SteamFriendPresence>> ListFriendsAsync()
    {
        return Task.FromResult<IReadOnlyList<SteamFriendPresence>>(Array.Empty<SteamFriendPresence>());
    }

    public Task<SteamLobbyAvatarImage?> LoadAvatarAsync(ulong steamId)
    {
        return Task.FromResult<SteamLobbyAvatarImage?>(null);
    }

    public void LeaveLobby()
    {
    }

    public bool OpenInviteOverlay()
    {
        return false;
    }
}
