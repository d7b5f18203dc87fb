// Stand-in for the Facepunch.Steamworks API: no Steam client runs on this machine, so every member
// behaves as Steam does when it is not initialised. Only the members the game calls are here.

namespace Steamworks.Data;

/// <summary>A Steam lobby handle. None exist without Steam, so reads give defaults and writes fail.</summary>
public struct Lobby
{
    public SteamId Id { get; }

    public Friend Owner => default;

    public int MemberCount => 0;

    public int MaxMembers
    {
        get => 0;
        set { }
    }

    public IEnumerable<Friend> Members => Array.Empty<Friend>();

    public bool SetJoinable(bool joinable) => false;

    public bool SetFriendsOnly() => false;

    public bool SetPrivate() => false;

    public bool SetData(string key, string value) => false;

    /// <summary>Empty when the key is not set.</summary>
    public string GetData(string key) => string.Empty;

    /// <summary>False: no refresh request can be sent.</summary>
    public bool Refresh() => false;

    public void Leave()
    {
    }
}
