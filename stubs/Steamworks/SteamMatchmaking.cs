// Stand-in for the Facepunch.Steamworks API: no Steam client runs on this machine, so every member
// behaves as Steam does when it is not initialised. Only the members the game calls are here.

using Steamworks.Data;

namespace Steamworks;

public static class SteamMatchmaking
{
#pragma warning disable CS0067 // Never raised: no Steam client.
    public static event Action<Lobby>? OnLobbyDataChanged;

    public static event Action<Lobby, Friend>? OnLobbyMemberDataChanged;

    public static event Action<Lobby, Friend>? OnLobbyMemberJoined;

    public static event Action<Lobby, Friend>? OnLobbyMemberLeave;

    public static event Action<Lobby, Friend>? OnLobbyMemberDisconnected;

    /// <summary>Arguments: lobby, member kicked, member who kicked.</summary>
    public static event Action<Lobby, Friend, Friend>? OnLobbyMemberKicked;

    /// <summary>Arguments: lobby, member banned, member who banned.</summary>
    public static event Action<Lobby, Friend, Friend>? OnLobbyMemberBanned;
#pragma warning restore CS0067

    /// <summary>Creation fails without Steam: returns null.</summary>
    public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 100) => Task.FromResult<Lobby?>(null);

    /// <summary>Joining fails without Steam: returns null.</summary>
    public static Task<Lobby?> JoinLobbyAsync(SteamId lobbyId) => Task.FromResult<Lobby?>(null);
}
