using ButlersMansion.Platform.Steam;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ButlersMansion.UI.MainMenu;

public interface IMainMenuApp
{
    /// <summary>
    /// Only one join can be pending at a time; CancelJoin aborts it.
    /// </summary>
    bool IsJoinPending { get; }
    bool IsSteamAvailable { get; }
    bool IsSteamOverlayAvailable { get; }
    ulong LocalSteamId { get; }
    string LocalSteamPersonaName { get; }
    string SteamRelayStatus { get; }
    string JoinStatusText { get; }
    event Action? ClientJoinStateChanged;
    /// <summary>
    /// An empty password presumably means an open lobby.
    /// </summary>
    Task<Godot.Error> BeginSteamPartyAsync(string lobbyPassword);
    Task<Godot.Error> BeginSteamFriendLobbyJoinAsync(ulong lobbyId, string lobbyPassword);
    Task<IReadOnlyList<SteamFriendLobbySession>> ListSteamFriendLobbiesAsync();
    /// <summary>
    /// The local user's Steam friends with their presence; a friend in a lobby of this game carries
    /// that lobby. Empty when Steam is not available.
    /// </summary>
    Task<IReadOnlyList<SteamFriendPresence>> ListSteamFriendsAsync();
    Task<SteamLobbyAvatarImage?> LoadSteamLobbyAvatarAsync(ulong steamId);
    /// <summary>
    /// Direct address join; it returns a Godot Error synchronously.
    /// </summary>
    Godot.Error BeginJoin(string displayName, string address, int port);
    void CancelJoin();
    /// <summary>
    /// Returns the last error message; whether reading it clears the message is not shown here.
    /// </summary>
    string PeekLastError();
}
