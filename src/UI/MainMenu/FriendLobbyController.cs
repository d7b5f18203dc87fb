/*
 * Runs the main menu's Steam friend-lobby list. It fetches friends through the app, shows them on
 * the panel, and opens a join dialog whose confirmation starts a lobby join. Start hooks up the
 * panel and dialog events and creates a repeating timer under the owner node, and Stop unhooks
 * them. A refresh can come from the view being shown, the refresh button or the timer, and an
 * in-flight flag keeps two fetches from overlapping. The last join target and its detail text are
 * kept so a password prompt can reopen the dialog, and after each await IsAlive confirms the owner
 * node is still valid and in the tree before any UI is touched.
 */
using ButlersMansion.Core.Logging;
using ButlersMansion.Platform.Steam;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ButlersMansion.UI.Audio;
using Godot;

namespace ButlersMansion.UI.MainMenu;

internal sealed class FriendLobbyController
{
    /// <summary>
    /// Period of the auto-refresh timer, also used to restart its countdown after a manual refresh.
    /// </summary>
    private const double AutoRefreshIntervalSeconds = 10.0;
    private const string LogChannel = "MainMenu";

    private readonly Node _owner;
    private readonly IMainMenuApp _app;
    private readonly UiSoundDeck _sounds;
    private readonly FriendLobbyListPanel _panel;
    private readonly FriendLobbyJoinDialog _dialog;
    private readonly FriendLobbyHost _host;

    /// <summary>
    /// Created in Start and parented to the owner node, so it stays null until Start runs; Stop
    /// only stops it.
    /// </summary>
    private Timer? _autoRefreshTimer;
    /// <summary>
    /// True while a friends fetch is awaiting; RefreshAsync returns at once when set, and
    /// ShouldAutoRefresh skips timer ticks.
    /// </summary>
    private bool _refreshInFlight;
    /// <summary>
    /// Set by the first real fetch and never cleared here, so MaybeRefresh triggers at most one
    /// fetch; later ones come from the button or the timer.
    /// </summary>
    private bool _refreshRequested;
    /// <summary>
    /// Lobby of the last join attempt, set just before the join call and cleared when the call
    /// fails or a new dialog opens.
    /// </summary>
    private SteamFriendLobbySession? _lastJoinTarget;
    private string _lastJoinDetail = string.Empty;

    public FriendLobbyController(Node owner, IMainMenuApp app, UiSoundDeck sounds, FriendLobbyListPanel panel, FriendLobbyJoinDialog dialog, FriendLobbyHost host)
    {
        _owner = owner;
        _app = app;
        _sounds = sounds;
        _panel = panel;
        _dialog = dialog;
        _host = host;
    }

    public bool IsRefreshInFlight => _refreshInFlight;
    public bool HasJoinTarget => _lastJoinTarget is not null;

    public void Start()
    {
        _panel.BindSounds(_sounds);
        _dialog.BindSounds(_sounds);
        _panel.RefreshRequested += OnRefreshPressed;
        _panel.JoinRequested += OpenJoinDialog;
        _dialog.Confirmed += OnDialogConfirmed;
        ConfigureAutoRefreshTimer();
        TryShowDevelopmentSample("Development sample");
    }

    public void Stop()
    {
        _panel.RefreshRequested -= OnRefreshPressed;
        _panel.JoinRequested -= OpenJoinDialog;
        _dialog.Confirmed -= OnDialogConfirmed;
        UnconfigureAutoRefreshTimer();
    }

    public void OnViewShown() => MaybeRefresh();

    public void ClearJoinTarget()
    {
        _lastJoinTarget = null;
        _lastJoinDetail = string.Empty;
    }

    /// <summary>
    /// Reopens the dialog for the last target with a password required; when no target remains, the
    /// message is shown as an error on the multiplayer view instead.
    /// </summary>
    public void ReopenForPasswordReprompt(string message)
    {
        var session = _lastJoinTarget;
        if (session is null)
        {
            _host.ShowMultiplayerView();
            _host.ShowError(message);
            return;
        }
        _host.ShowMultiplayerView();
        _host.ClearError();
        _dialog.Open(session, isDevelopmentSample: false, detail: _lastJoinDetail, canConnect: !_app.IsJoinPending && _app.IsSteamAvailable, passwordRequired: true, message: message);
    }

    private void MaybeRefresh()
    {
        if (_refreshRequested)
            return;
        // A Steam ID of 0 counts as no signed-in user; RefreshAsync and ShouldAutoRefresh repeat
        // this check.
        if (!_app.IsSteamAvailable || _app.LocalSteamId == 0UL)
            return;
        _ = RefreshAsync();
    }

    /// <summary>
    /// Exceptions are caught here because nothing awaits an async void handler; restarting the
    /// timer afterwards gives a full 10 seconds before the next auto refresh.
    /// </summary>
    private async void OnRefreshPressed()
    {
        try
        {
            await RefreshAsync();
            if (IsAlive())
                RestartAutoRefreshTimer();
        }
        catch (System.Exception ex)
        {
            Log.Error(LogChannel, $"Friend lobby refresh failed: {ex}");
        }
    }

    private async Task RefreshAsync()
    {
        if (_refreshInFlight)
            return;
        if (!_app.IsSteamAvailable || _app.LocalSteamId == 0UL)
        {
            // Without Steam, the rows are cleared and a development sample is shown when one is
            // available, otherwise a plain status line.
            _panel.ClearRows();
            if (!TryShowDevelopmentSample("Steam unavailable - development sample"))
                _panel.SetStatus("Steam unavailable");
            return;
        }

        // Both flags are set before the await, so a timer tick or button press during the fetch
        // finds the refresh already running.
        _refreshRequested = true;
        _refreshInFlight = true;
        _panel.BeginRefresh();
        try
        {
            var friends = await _app.ListSteamFriendsAsync();
            if (!IsAlive())
                return;
            PopulateFriends(friends);
        }
        finally
        {
            // The flag is reset and the host notified only while the owner node is alive.
            if (IsAlive())
            {
                _refreshInFlight = false;
                _host.NotifyPanelStateChanged();
            }
        }
    }

    private void PopulateFriends(IReadOnlyList<SteamFriendPresence> friends)
    {
        // An empty friend list shows the development sample when available; otherwise the empty
        // list is rendered.
        if (friends.Count == 0 && TryShowDevelopmentSample("No Steam friends found - development sample"))
            return;
        _panel.RenderFriends(friends);
    }

    private bool TryShowDevelopmentSample(string statusText)
    {
        if (!DevelopmentFriendLobbySamples.IsAvailable())
            return false;
        _panel.RenderDevelopmentSample(statusText, DevelopmentFriendLobbySamples.Create());
        return true;
    }

    private void ConfigureAutoRefreshTimer()
    {
        _autoRefreshTimer = new Timer
        {
            Name = "FriendAutoRefreshTimer",
            WaitTime = AutoRefreshIntervalSeconds,
            OneShot = false,
            Autostart = false,
        };
        // The timer must be in the scene tree to tick, so it is added as a child of the owner
        // node.
        _owner.AddChild(_autoRefreshTimer);
        _autoRefreshTimer.Timeout += OnAutoRefreshTimeout;
        _autoRefreshTimer.Start();
    }

    private void UnconfigureAutoRefreshTimer()
    {
        if (_autoRefreshTimer is null)
            return;
        _autoRefreshTimer.Timeout -= OnAutoRefreshTimeout;
        _autoRefreshTimer.Stop();
    }

    /// <summary>
    /// Passing the interval restarts the countdown from the full period.
    /// </summary>
    private void RestartAutoRefreshTimer() => _autoRefreshTimer?.Start(AutoRefreshIntervalSeconds);

    private void OnAutoRefreshTimeout()
    {
        if (!ShouldAutoRefresh())
            return;
        _ = RefreshAsync();
    }

    /// <summary>
    /// Timer ticks fetch only when no join is pending, Steam is signed in, no fetch is running, and
    /// both host and panel are visible.
    /// </summary>
    private bool ShouldAutoRefresh()
    {
        return !_app.IsJoinPending
            && _app.IsSteamAvailable
            && _app.LocalSteamId != 0UL
            && !_refreshInFlight
            && _host.IsHostVisibleForRefresh()
            && _panel.Visible;
    }

    private async void OpenJoinDialog(SteamFriendPresence friend, bool isDevelopmentSample)
    {
        try
        {
            // Only friends with a lobby can be joined; anything else is ignored.
            var session = friend.FriendLobby;
            if (session is null)
                return;

            ClearJoinTarget();
            var detail = JoinDialogDetailText(friend, isDevelopmentSample);
            if (!isDevelopmentSample && _app.IsSteamAvailable)
            {
                // The lobby list is queried again for this lobby ID so the dialog shows current
                // member count and password state; on a miss or error the original data is kept.
                var refreshed = await RefreshSingleLobbyAsync(session.Lobby.LobbyId);
                if (!IsAlive())
                    return;
                if (refreshed is not null)
                {
                    session = refreshed;
                    // The record copy lets the detail text use the refreshed lobby.
                    friend = friend with { FriendLobby = refreshed };
                    detail = JoinDialogDetailText(friend, isDevelopmentSample);
                }
            }

            _lastJoinDetail = detail;
            _dialog.Open(
                session,
                isDevelopmentSample,
                detail,
                canConnect: !isDevelopmentSample && !_app.IsJoinPending && _app.IsSteamAvailable,
                passwordRequired: false,
                message: null);
        }
        catch (System.Exception ex)
        {
            Log.Error(LogChannel, $"Friend lobby join dialog failed: {ex}");
        }
    }

    private async Task<SteamFriendLobbySession?> RefreshSingleLobbyAsync(ulong lobbyId)
    {
        try
        {
            var lobbies = await _app.ListSteamFriendLobbiesAsync();
            // Returns null when the lobby is no longer listed.
            return lobbies.FirstOrDefault(s => s.Lobby.LobbyId == lobbyId);
        }
        catch (System.Exception ex)
        {
            Log.Warn(LogChannel, $"Friend lobby refresh failed: {ex.Message}");
            return null;
        }
    }

    private async void OnDialogConfirmed(SteamFriendLobbySession session, string password, bool isDevelopmentSample, bool passwordRequired)
    {
        try
        {
            await JoinAsync(session, password, isDevelopmentSample, passwordRequired);
        }
        catch (System.Exception ex)
        {
            Log.Error(LogChannel, $"Friend lobby join failed: {ex}");
        }
    }

    private async Task JoinAsync(SteamFriendLobbySession session, string password, bool isDevelopmentSample, bool passwordRequired)
    {
        if (isDevelopmentSample)
        {
            _host.ShowError("Development sample lobby cannot be joined");
            return;
        }
        if (_app.IsJoinPending)
            return;
        // A blank password is refused when the lobby reports one or the dialog was reopened for a
        // reprompt; the dialog stays open with focus on the password field.
        if ((session.Lobby.HasPassword || passwordRequired) && string.IsNullOrWhiteSpace(password))
        {
            ShowDenied("Lobby password is required");
            _dialog.FocusPasswordInput();
            return;
        }

        _dialog.Close();
        _host.ClearError();
        // Recorded before awaiting so ReopenForPasswordReprompt can find the target while the join
        // is in progress.
        _lastJoinTarget = session;
        var error = await _app.BeginSteamFriendLobbyJoinAsync(session.Lobby.LobbyId, password);
        if (!IsAlive())
            return;
        // On a returned error, the target is cleared and the error value is shown with the denied
        // sound.
        if (error != Error.Ok)
        {
            ClearJoinTarget();
            ShowDenied($"Join Steam lobby failed: {error}");
        }
    }

    private void ShowDenied(string message)
    {
        _sounds.Play(UiSoundKind.Denied, 0f);
        _host.ShowError(message);
    }

    /// <summary>
    /// Checks that the owner node still exists and is in the scene tree; the UI work after each
    /// await depends on it.
    /// </summary>
    private bool IsAlive() => GodotObject.IsInstanceValid(_owner) && _owner.IsInsideTree();

    /// <summary>
    /// Example: a locked lobby with 3 of 8 members and the friend name Alex gives "Locked - 3/8
    /// players - With Alex"; with a blank name the lobby's friend summary is used instead, and a
    /// missing lobby gives "development sample" or an empty string.
    /// </summary>
    private static string JoinDialogDetailText(SteamFriendPresence friend, bool isDevelopmentSample)
    {
        var session = friend.FriendLobby;
        if (session is null)
            return isDevelopmentSample ? "development sample" : string.Empty;
        var visibility = session.Lobby.HasPassword ? "Locked" : "Open";
        var count = $"{session.Lobby.MemberCount}/{session.Lobby.MaxMembers} players";
        var friendsText = string.IsNullOrWhiteSpace(friend.DisplayName) ? FriendSummary(session.Friends) : $"With {friend.DisplayName}";
        var detail = string.IsNullOrWhiteSpace(friendsText) ? $"{visibility} - {count}" : $"{visibility} - {count} - {friendsText}";
        return isDevelopmentSample ? $"{detail} - development sample" : detail;
    }

    /// <summary>
    /// Names at most two friends and counts the rest: four friends A, B, C, D give "With A, B +2",
    /// and exactly two give "With A, B".
    /// </summary>
    private static string FriendSummary(IReadOnlyList<SteamLobbyFriend> friends)
    {
        if (friends.Count == 0)
            return string.Empty;
        if (friends.Count == 1)
            return $"With {friends[0].DisplayName}";
        var names = new List<string>();
        for (var i = 0; i < friends.Count && i < 2; i++)
            names.Add(friends[i].DisplayName);
        var extra = friends.Count - names.Count;
        return extra <= 0 ? $"With {string.Join(", ", names)}" : $"With {string.Join(", ", names)} +{extra}";
    }
}
