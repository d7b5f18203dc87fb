using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ButlersMansion.Core.DebugConsole;
using ButlersMansion.Core.Settings;
using ButlersMansion.Match;
using ButlersMansion.Platform.Steam;
using ButlersMansion.UI.Chat;
using ButlersMansion.UI.Scaling;

namespace ButlersMansion.App;

/// <summary>
/// Autoload-backed match runtime seam.
/// AppRoot owns singleton lifetime, while this adapter feeds the running client match only the knobs it actually needs.
/// </summary>
internal sealed class AutoloadMatchRuntime : IMatchClientRuntime, IMatchUiRuntime
{
    /// <summary>
    /// The adapter holds no state of its own; every member forwards to AppRoot, console or
    /// settings.
    /// </summary>
    private readonly AppRoot _app;
    private readonly ConsoleService _console;
    private readonly SettingsService _settings;

    public AutoloadMatchRuntime(AppRoot app, ConsoleService console, SettingsService settings)
    {
        _app = app;
        _console = console;
        _settings = settings;
    }

    /// <summary>
    /// A missing console service reads as closed, so match input is never blocked by it.
    /// </summary>
    public bool IsConsoleOverlayOpen =>
        _console?.IsOverlayOpen == true;

    /// <summary>
    /// True while the match chat's input line is open; no chat reads as not typing.
    /// </summary>
    public bool IsChatTyping =>
        ChatService.Instance?.IsTyping == true;

    /// <summary>
    /// The player's voice settings; the defaults when no settings service is present.
    /// </summary>
    public VoiceSettings Voice =>
        _settings?.Voice ?? VoiceSettings.Default;

    public string ConnectedAddress => _app.ConnectedAddress;

    public int ConnectedPort => _app.ConnectedPort;

    public bool IsSteamLobbyAvailable => _app.IsSteamLobbyAvailable;

    public bool IsSteamOverlayAvailable => _app.IsSteamOverlayAvailable;

    public SteamLobbySession CurrentSteamLobby => _app.CurrentSteamLobby;

    public IReadOnlyList<SteamLobbyMember> CurrentSteamLobbyMembers => _app.CurrentSteamLobbyMembers;

    /// <summary>
    /// Subscriptions go straight to AppRoot, so callers must unsubscribe through this adapter to
    /// detach from AppRoot.
    /// </summary>
    public event Action SteamLobbyChanged
    {
        add => _app.SteamLobbyChanged += value;
        remove => _app.SteamLobbyChanged -= value;
    }

    /// <summary>
    /// Falls back to the caller's value when no settings service is present.
    /// </summary>
    public float GetMouseSensitivity(float fallback) =>
        _settings?.Gameplay.MouseSensitivity ?? fallback;

    public Task<SteamLobbyAvatarImage> LoadSteamLobbyAvatarAsync(ulong steamId) =>
        _app.LoadSteamLobbyAvatarAsync(steamId);

    public bool OpenSteamInviteOverlay() =>
        _app.OpenSteamInviteOverlay();

    /// <summary>
    /// The autoloaded scale service, as the chat gets it; null when it is not loaded.
    /// </summary>
    public IUiScaleService? UiScale => UiScaleService.Instance;

    /// <summary>
    /// Leaving is delegated to AppRoot, which owns session teardown.
    /// </summary>
    public void RequestLeaveSession() =>
        _app.LeaveSession();
}
