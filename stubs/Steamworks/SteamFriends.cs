// Stand-in for the Facepunch.Steamworks API: no Steam client runs on this machine, so every member
// behaves as Steam does when it is not initialised. Only the members the game calls are here.

using Steamworks.Data;

namespace Steamworks;

public static class SteamFriends
{
#pragma warning disable CS0067 // Never raised: no Steam client.
    /// <summary>Arguments: lobby, friend who sent the invite.</summary>
    public static event Action<Lobby, SteamId>? OnGameLobbyJoinRequested;

    public static event Action<Friend>? OnPersonaStateChange;
#pragma warning restore CS0067

    public static IEnumerable<Friend> GetFriends() => Array.Empty<Friend>();

    public static void OpenGameInviteOverlay(SteamId lobbyId)
    {
    }
}

public struct Friend
{
    public Friend(SteamId steamid)
    {
        Id = steamid;
    }

    public SteamId Id { get; }

    public string Name => string.Empty;

    public bool IsFriend => false;

    public bool IsOnline => false;

    public bool IsAway => false;

    public bool IsBusy => false;

    public bool IsSnoozing => false;

    public bool IsPlayingThisGame => false;

    public FriendGameInfo? GameInfo => null;

    public Task<Image?> GetLargeAvatarAsync() => Task.FromResult<Image?>(null);

    public Task<Image?> GetMediumAvatarAsync() => Task.FromResult<Image?>(null);

    public struct FriendGameInfo
    {
        public Lobby? Lobby { get; }
    }
}
