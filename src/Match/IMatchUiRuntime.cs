using ButlersMansion.Platform.Steam;
using ButlersMansion.UI.Scaling;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ButlersMansion.Match;

public interface IMatchUiRuntime
{
    /// <summary>
    /// Shares IsConsoleOverlayOpen with the client runtime, so one implementation satisfies both.
    /// </summary>
    bool IsConsoleOverlayOpen { get; }
    string ConnectedAddress { get; }
    int ConnectedPort { get; }
    bool IsSteamLobbyAvailable { get; }
    bool IsSteamOverlayAvailable { get; }
    SteamLobbySession CurrentSteamLobby { get; }
    IReadOnlyList<SteamLobbyMember> CurrentSteamLobbyMembers { get; }
    /// <summary>
    /// Loads are asynchronous; callers must allow for lobby changes while the load is pending.
    /// </summary>
    Task<SteamLobbyAvatarImage> LoadSteamLobbyAvatarAsync(ulong steamId);
    bool OpenSteamInviteOverlay();
    void RequestLeaveSession();
    /// <summary>
    /// The UI scale service the match's HUD roots register with; null when none runs.
    /// </summary>
    IUiScaleService? UiScale { get; }
    /// <summary>
    /// Raised whenever the lobby or its member list changes; UI should re-read both.
    /// </summary>
    event Action SteamLobbyChanged;
}
