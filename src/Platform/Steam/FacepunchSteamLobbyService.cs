/*
 * Adapts Facepunch.Steamworks lobby, friend and avatar calls to the game's own lobby types, and
 * tracks at most one Steam lobby handle together with a cached session snapshot and a sorted
 * member list. Create and join both call LeaveLobby first, then store the new handle and rebuild
 * the snapshot through RefreshCurrentLobby, which raises LobbyChanged. After SubscribeCallbacks,
 * Steam's static lobby and persona events rebuild that snapshot, but only when they concern the
 * tracked lobby or one of its listed members. Friend-lobby listing asks Steam to refresh each
 * friend's lobby and waits on a per-lobby completion source. The data-changed callback completes
 * that source, and a one-second delay bounds the wait.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ButlersMansion.Core.Logging;
using Steamworks;
using Steamworks.Data;

namespace ButlersMansion.Platform.Steam;

/// <summary>
/// Steamworks lobby adapter.
///
/// This service does not know about gameplay screens or host/client scenes. It
/// talks to Facepunch.Steamworks, converts Steam's lobby types into small
/// contracts for the rest of the game, and raises refresh events when Steam
/// reports lobby/member changes.
/// </summary>
public sealed class FacepunchSteamLobbyService : ISteamLobbyService
{
    /// <summary>
    /// Gates every Steam call through IsAvailable, and supplies the local Steam id that ReadMembers
    /// uses to flag the local member.
    /// </summary>
    private readonly ISteamRuntime _runtime;
    /// <summary>
    /// Null while no lobby is tracked. IsCurrentLobby compares ids against this handle so that
    /// callbacks for any other lobby are ignored.
    /// </summary>
    private Lobby? _currentLobby;
    /// <summary>
    /// Derived from _currentLobby only by RefreshCurrentLobby and cleared by LeaveLobby. Create and
    /// join report failure if it is still null after their refresh.
    /// </summary>
    private SteamLobbySession? _currentSession;
    /// <summary>
    /// Keyed by lobby id. RefreshLobbyDataAsync adds an entry, HandleLobbyDataChanged completes it,
    /// and the adding call removes it again only if its own instance is still stored.
    /// </summary>
    private readonly Dictionary<ulong, TaskCompletionSource<bool>> _pendingLobbyRefreshes = new();
    /// <summary>
    /// Kept sorted owner first, then the local player, then by name. It is empty whenever no lobby
    /// is tracked, which lets HandlePersonaStateChange exit early.
    /// </summary>
    private IReadOnlyList<SteamLobbyMember> _currentMembers = Array.Empty<SteamLobbyMember>();

    public FacepunchSteamLobbyService(ISteamRuntime runtime)
    {
        _runtime = runtime;
    }

    public bool IsAvailable => _runtime.IsAvailable;

    /// <summary>
    /// Returns whether the Steam Overlay is enabled for this session.
    /// Always returns false when Steam is unavailable or the check fails.
    /// </summary>
    public bool IsOverlayEnabled
    {
        get
        {
            if (!_runtime.IsAvailable) return false;
            try
            {
                return SteamUtils.IsOverlayEnabled;
            }
            catch (Exception ex)
            {
                Log.Warn("Steam", $"IsOverlayEnabled check failed: {ex.Message}");
                return false;
            }
        }
    }

    public SteamLobbySession? CurrentLobby => _currentSession;

    public IReadOnlyList<SteamLobbyMember> CurrentMembers => _currentMembers;

    public event Action<ulong>? LobbyJoinRequested;

    public event Action? LobbyChanged;

    /// <summary>
    /// Creates a Steam lobby and immediately applies the game's lobby metadata.
    ///
    /// This method owns only lobby-level metadata needed by invites, relay,
    /// and room lists.
    /// </summary>
    public async Task<SteamLobbyResult> CreateLobbyAsync(SteamLobbyCreateRequest request)
    {
        if (!IsAvailable)
            return SteamLobbyResult.Failure("Steam is unavailable");

        try
        {
            // A new lobby replaces the tracked lobby handle.
            LeaveLobby();

            // By this point the previous lobby has already been left and LobbyChanged raised. A
            // null result therefore returns failure with nothing tracked.
            Lobby? lobby = await SteamMatchmaking.CreateLobbyAsync(request.MaxMembers);
            if (!lobby.HasValue)
                return SteamLobbyResult.Failure("Steam lobby creation failed");

            Lobby createdLobby = lobby.Value;
            createdLobby.MaxMembers = request.MaxMembers;
            createdLobby.SetJoinable(true);

            // A false result from either visibility call is only logged, and creation carries on
            // with whatever visibility Steam kept.
            bool visibilityOk = request.FriendsOnly ? createdLobby.SetFriendsOnly() : createdLobby.SetPrivate();
            if (!visibilityOk)
                Log.Warn("Steam", "Steam lobby visibility update failed");

            // Each key is written separately. A rejected key is logged and skipped, so a lobby can
            // exist with only part of its metadata set.
            Dictionary<string, string> advertisedMetadata = BuildAdvertisedMetadata(request);
            foreach ((string key, string value) in advertisedMetadata)
            {
                if (!createdLobby.SetData(key, value))
                    Log.Warn("Steam", $"Steam lobby metadata update failed for '{key}'");
            }

            _currentLobby = createdLobby;
            // Passes the advertised dictionary so the host's session carries every key from the
            // request, not only the six that ReadKnownMetadata reads back through GetData.
            RefreshCurrentLobby(advertisedMetadata);
            // RefreshCurrentLobby always builds a session for a non-null handle, but it raises
            // LobbyChanged before returning. A subscriber that leaves during that event would
            // leave this null.
            if (_currentSession == null)
                return SteamLobbyResult.Failure("Steam lobby creation failed");

            Log.Info("Steam", $"Steam lobby {_currentSession.LobbyId} created");
            return SteamLobbyResult.Success(_currentSession);
        }
        catch (Exception ex)
        {
            // Clears any handle already stored and raises LobbyChanged again, so an exception
            // never leaves a half-created lobby tracked.
            LeaveLobby();
            return SteamLobbyResult.Failure($"Steam lobby creation failed: {ex.Message}");
        }
    }

    public async Task<SteamLobbyResult> JoinLobbyAsync(ulong lobbyId)
    {
        if (!IsAvailable)
            return SteamLobbyResult.Failure("Steam is unavailable");

        try
        {
            // Join flow has one rule: a join attempt replaces the tracked lobby.
            // The service does not keep multiple Steam lobby handles alive.
            LeaveLobby();

            Lobby? lobby = await SteamMatchmaking.JoinLobbyAsync(lobbyId);
            if (!lobby.HasValue)
                return SteamLobbyResult.Failure("Steam lobby join failed");

            Lobby joinedLobby = lobby.Value;
            _currentLobby = joinedLobby;
            // Without known metadata, ToSession reads the six known keys from the joined lobby
            // through GetData.
            RefreshCurrentLobby();
            if (_currentSession == null)
                return SteamLobbyResult.Failure("Steam lobby join failed");

            Log.Info("Steam", $"Steam lobby {_currentSession.LobbyId} joined");
            return SteamLobbyResult.Success(_currentSession);
        }
        catch (Exception ex)
        {
            LeaveLobby();
            return SteamLobbyResult.Failure($"Steam lobby join failed: {ex.Message}");
        }
    }

    public async Task<IReadOnlyList<SteamFriendLobbySession>> ListFriendLobbiesAsync()
    {
        if (!IsAvailable) return Array.Empty<SteamFriendLobbySession>();

        try
        {
            // Groups friends by lobby id. For example, friends A and B in lobby 42 become one
            // entry whose friend list holds both.
            var lobbies = new Dictionary<ulong, FriendLobbyBuild>();
            foreach (Friend friend in SteamFriends.GetFriends())
            {
                // Keeps only friends currently in this game whose game info carries a lobby.
                // Others cannot point at a joinable lobby.
                if (!friend.IsFriend || !friend.IsPlayingThisGame) continue;

                Friend.FriendGameInfo? gameInfo = friend.GameInfo;
                if (gameInfo is not Friend.FriendGameInfo info || info.Lobby is not Lobby steamLobby)
                    continue;

                ulong lobbyId = steamLobby.Id;
                // A zero id is treated as no lobby. The tracked lobby is skipped so that the
                // player is never offered their own lobby.
                if (lobbyId == 0) continue;
                if (_currentSession?.LobbyId == lobbyId) continue;

                if (!lobbies.TryGetValue(lobbyId, out FriendLobbyBuild? build))
                {
                    build = new FriendLobbyBuild(steamLobby);
                    lobbies[lobbyId] = build;
                }

                ulong steamId = friend.Id;
                // Falls back to the decimal Steam id when Steam reports a blank name. The same
                // fallback is used for members and for friend presences.
                string displayName = string.IsNullOrWhiteSpace(friend.Name) ? steamId.ToString() : friend.Name;
                build.Friends.Add(new SteamLobbyFriend(steamId, displayName));
            }

            // The refreshes run concurrently, each bounded by about one second, so this step waits
            // roughly as long as the slowest lobby and not the sum.
            var refreshTasks = new List<Task>(lobbies.Count);
            foreach (FriendLobbyBuild build in lobbies.Values)
                refreshTasks.Add(RefreshLobbyDataAsync(build.Lobby));
            await Task.WhenAll(refreshTasks);

            var sessions = new List<SteamFriendLobbySession>(lobbies.Count);
            foreach (FriendLobbyBuild build in lobbies.Values)
            {
                build.Friends.Sort((left, right) =>
                    string.Compare(left.DisplayName, right.DisplayName, StringComparison.OrdinalIgnoreCase));
                // Metadata is read after the refreshes so that each listed session reflects
                // whatever Steam returned in time.
                Dictionary<string, string> metadata = ReadKnownMetadata(build.Lobby);
                sessions.Add(new SteamFriendLobbySession(ToSession(build.Lobby, metadata), build.Friends.ToArray()));
            }

            // Orders lobbies case-insensitively by DisplayLobbyName. Ties fall back to lobby id so
            // that equal names still sort in a stable order.
            sessions.Sort((left, right) =>
            {
                int nameCompare = string.Compare(
                    DisplayLobbyName(left),
                    DisplayLobbyName(right),
                    StringComparison.OrdinalIgnoreCase);
                if (nameCompare != 0) return nameCompare;
                return left.Lobby.LobbyId.CompareTo(right.Lobby.LobbyId);
            });
            return sessions;
        }
        catch (Exception ex)
        {
            // Any failure discards the partial results and returns an empty list.
            Log.Warn("Steam", $"Steam friend lobby listing failed: {ex.Message}");
            return Array.Empty<SteamFriendLobbySession>();
        }
    }

    public async Task<IReadOnlyList<SteamFriendPresence>> ListFriendsAsync()
    {
        if (!IsAvailable) return Array.Empty<SteamFriendPresence>();

        // The friends' lobbies come from the lobby listing, which already leaves out the lobby the
        // player is in, so a friend there carries no lobby to join.
        IReadOnlyList<SteamFriendLobbySession> lobbies = await ListFriendLobbiesAsync();
        try
        {
            var friends = new List<SteamFriendPresence>();
            // Includes every friend relationship, whether or not the friend is in this game.
            // lobbyId stays 0 when the game info carries no lobby.
            foreach (Friend friend in SteamFriends.GetFriends())
            {
                if (!friend.IsFriend) continue;

                ulong steamId = friend.Id;
                ulong lobbyId = friend.GameInfo is Friend.FriendGameInfo { Lobby: Lobby steamLobby } ? steamLobby.Id : 0UL;
                SteamFriendLobbySession? friendLobby = null;
                // friendLobby stays null when the friend's lobby is the tracked one, because the
                // listing excludes it. It also stays null when the listing did not produce that
                // lobby.
                foreach (SteamFriendLobbySession lobby in lobbies)
                {
                    if (lobbyId != 0 && lobby.Lobby.LobbyId == lobbyId) friendLobby = lobby;
                }

                // The in-current-lobby flag needs a non-zero id equal to the tracked session's id.
                // With no session tracked, it is false for every friend.
                friends.Add(new SteamFriendPresence(
                    steamId,
                    string.IsNullOrWhiteSpace(friend.Name) ? steamId.ToString() : friend.Name,
                    friend.IsOnline,
                    friend.IsAway,
                    friend.IsBusy,
                    friend.IsSnoozing,
                    friend.IsPlayingThisGame,
                    lobbyId != 0 && _currentSession?.LobbyId == lobbyId,
                    friendLobby));
            }

            friends.Sort((left, right) =>
                string.Compare(left.DisplayName, right.DisplayName, StringComparison.OrdinalIgnoreCase));
            return friends;
        }
        catch (Exception ex)
        {
            Log.Warn("Steam", $"Steam friend listing failed: {ex.Message}");
            return Array.Empty<SteamFriendPresence>();
        }
    }

    /// <summary>
    /// Can be called with no lobby tracked. It then only resets the fields and raises LobbyChanged,
    /// which create and join rely on before each attempt.
    /// </summary>
    public void LeaveLobby()
    {
        if (_currentLobby is Lobby lobby)
        {
            try
            {
                // A failed Leave is only logged. The fields are still cleared, so the service
                // never keeps a handle it tried to drop.
                lobby.Leave();
            }
            catch (Exception ex)
            {
                Log.Warn("Steam", $"Steam lobby leave failed: {ex.Message}");
            }
        }

        _currentLobby = null;
        _currentSession = null;
        _currentMembers = Array.Empty<SteamLobbyMember>();
        LobbyChanged?.Invoke();
    }

    /// <summary>
    /// Opens the Steam Social Overlay with an invite dialog for the current lobby.
    ///
    /// This must only be called from a direct UI callback (button press) so the
    /// Social Overlay opens in interactive mode. Never call it from polling or
    /// timer callbacks.
    /// </summary>
    public bool OpenInviteOverlay()
    {
        // Returns false without touching Steam when no session exists. True means the overlay call
        // was made, not that anyone was invited.
        if (!IsAvailable || _currentSession == null) return false;
        SteamFriends.OpenGameInviteOverlay(_currentSession.LobbyId);
        return true;
    }

    public async Task<SteamLobbyAvatarImage?> LoadAvatarAsync(ulong steamId)
    {
        // A zero Steam id is rejected up front and yields no avatar.
        if (!IsAvailable || steamId == 0)
            return null;

        try
        {
            Friend friend = new Friend(steamId);
            Steamworks.Data.Image? avatar = await friend.GetLargeAvatarAsync();
            // Falls back to the medium avatar only when no large one was returned.
            avatar ??= await friend.GetMediumAvatarAsync();

            if (avatar is not Steamworks.Data.Image image)
                return null;

            // Width and height are cast to int, and the pixel data is passed on as Steam provided
            // it.
            return new SteamLobbyAvatarImage(steamId, (int)image.Width, (int)image.Height, image.Data);
        }
        catch (Exception ex)
        {
            Log.Warn("Steam", $"Steam avatar load failed for {steamId}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Installs Steam callbacks while the adapter is active.
    ///
    /// These callbacks only mirror lobby/friend events into local state.
    /// </summary>
    public void SubscribeCallbacks()
    {
        // Each handler is removed before it is added, so calling this more than once still
        // registers each handler a single time. Removing a handler that is not attached does
        // nothing.
        SteamFriends.OnGameLobbyJoinRequested -= HandleGameLobbyJoinRequested;
        SteamFriends.OnGameLobbyJoinRequested += HandleGameLobbyJoinRequested;

        SteamFriends.OnPersonaStateChange -= HandlePersonaStateChange;
        SteamFriends.OnPersonaStateChange += HandlePersonaStateChange;

        SteamMatchmaking.OnLobbyDataChanged -= HandleLobbyDataChanged;
        SteamMatchmaking.OnLobbyDataChanged += HandleLobbyDataChanged;

        SteamMatchmaking.OnLobbyMemberDataChanged -= HandleLobbyMemberDataChanged;
        SteamMatchmaking.OnLobbyMemberDataChanged += HandleLobbyMemberDataChanged;

        SteamMatchmaking.OnLobbyMemberJoined -= HandleLobbyMemberJoined;
        SteamMatchmaking.OnLobbyMemberJoined += HandleLobbyMemberJoined;

        SteamMatchmaking.OnLobbyMemberLeave -= HandleLobbyMemberLeave;
        SteamMatchmaking.OnLobbyMemberLeave += HandleLobbyMemberLeave;

        SteamMatchmaking.OnLobbyMemberDisconnected -= HandleLobbyMemberDisconnected;
        SteamMatchmaking.OnLobbyMemberDisconnected += HandleLobbyMemberDisconnected;

        SteamMatchmaking.OnLobbyMemberKicked -= HandleLobbyMemberKicked;
        SteamMatchmaking.OnLobbyMemberKicked += HandleLobbyMemberKicked;

        SteamMatchmaking.OnLobbyMemberBanned -= HandleLobbyMemberBanned;
        SteamMatchmaking.OnLobbyMemberBanned += HandleLobbyMemberBanned;
    }

    public void UnsubscribeCallbacks()
    {
        // The events are static, so they keep calling into this instance until they are removed
        // here.
        SteamFriends.OnGameLobbyJoinRequested -= HandleGameLobbyJoinRequested;
        SteamFriends.OnPersonaStateChange -= HandlePersonaStateChange;

        SteamMatchmaking.OnLobbyDataChanged -= HandleLobbyDataChanged;
        SteamMatchmaking.OnLobbyMemberDataChanged -= HandleLobbyMemberDataChanged;
        SteamMatchmaking.OnLobbyMemberJoined -= HandleLobbyMemberJoined;
        SteamMatchmaking.OnLobbyMemberLeave -= HandleLobbyMemberLeave;
        SteamMatchmaking.OnLobbyMemberDisconnected -= HandleLobbyMemberDisconnected;
        SteamMatchmaking.OnLobbyMemberKicked -= HandleLobbyMemberKicked;
        SteamMatchmaking.OnLobbyMemberBanned -= HandleLobbyMemberBanned;
    }

    /// <summary>
    /// Rebuilds the snapshot from the tracked handle and always raises LobbyChanged afterwards,
    /// even when it has just cleared the snapshot. Only CreateLobbyAsync passes known metadata.
    /// </summary>
    private void RefreshCurrentLobby(IReadOnlyDictionary<string, string>? knownMetadata = null)
    {
        if (_currentLobby is not Lobby lobby)
        {
            _currentSession = null;
            _currentMembers = Array.Empty<SteamLobbyMember>();
            LobbyChanged?.Invoke();
            return;
        }

        _currentSession = ToSession(lobby, knownMetadata);
        _currentMembers = ReadMembers(lobby, _runtime.LocalSteamId);
        LobbyChanged?.Invoke();
    }

    private static SteamLobbySession ToSession(Lobby lobby, IReadOnlyDictionary<string, string>? knownMetadata)
    {
        // Copies the given dictionary, so later changes to the caller's dictionary do not alter
        // the session's metadata.
        Dictionary<string, string> metadata = knownMetadata != null
            ? new Dictionary<string, string>(knownMetadata)
            : ReadKnownMetadata(lobby);

        return new SteamLobbySession(
            lobby.Id,
            lobby.Owner.Id,
            lobby.MemberCount,
            lobby.MaxMembers,
            metadata);
    }

    private static Dictionary<string, string> BuildAdvertisedMetadata(SteamLobbyCreateRequest request)
    {
        // Added after the request's entries are copied, so it overrides any has_password key the
        // request supplied. The password itself is never written: for example, "  " gives "0" and
        // "abc" gives "1".
        return new Dictionary<string, string>(request.Metadata)
        {
            ["has_password"] = string.IsNullOrWhiteSpace(request.Password)
                ? "0"
                : "1"
        };
    }

    private static Dictionary<string, string> ReadKnownMetadata(Lobby lobby)
    {
        // Only these six keys are read back. Any other key set at creation appears in the creating
        // host's session but not in sessions built through this method.
        var metadata = new Dictionary<string, string>();
        AddIfPresent(metadata, "transport", lobby.GetData("transport"));
        AddIfPresent(metadata, "host_steam_id", lobby.GetData("host_steam_id"));
        AddIfPresent(metadata, "virtual_port", lobby.GetData("virtual_port"));
        AddIfPresent(metadata, "server_name", lobby.GetData("server_name"));
        AddIfPresent(metadata, "server_description", lobby.GetData("server_description"));
        AddIfPresent(metadata, "has_password", lobby.GetData("has_password"));
        return metadata;
    }

    private static void AddIfPresent(Dictionary<string, string> metadata, string key, string? value)
    {
        // Empty values are skipped, so a key Steam does not hold is absent from the result rather
        // than stored as an empty string.
        if (!string.IsNullOrEmpty(value))
            metadata[key] = value!;
    }

    private static IReadOnlyList<SteamLobbyMember> ReadMembers(Lobby lobby, ulong localSteamId)
    {
        ulong ownerId = lobby.Owner.Id;
        var members = new List<SteamLobbyMember>();
        foreach (Friend member in lobby.Members)
        {
            ulong steamId = member.Id;
            string displayName = string.IsNullOrWhiteSpace(member.Name) ? steamId.ToString() : member.Name;
            members.Add(new SteamLobbyMember(
                steamId,
                displayName,
                steamId == ownerId,
                steamId == localSteamId,
                member.IsOnline));
        }

        // Comparing right to left makes true sort before false. For example, owner "Zed", local
        // "Bob" and another member "Amy" give Zed, Bob, Amy; when the local player is also the
        // owner, that member leads.
        members.Sort((left, right) =>
        {
            int ownerCompare = right.IsOwner.CompareTo(left.IsOwner);
            if (ownerCompare != 0)
                return ownerCompare;

            int localCompare = right.IsLocal.CompareTo(left.IsLocal);
            if (localCompare != 0)
                return localCompare;

            return string.Compare(left.DisplayName, right.DisplayName, StringComparison.OrdinalIgnoreCase);
        });

        return members;
    }

    /// <summary>
    /// Asks Steam for fresh lobby data and waits briefly for the data-changed
    /// callback so friend lobbies are listed with current metadata.
    /// </summary>
    private async Task RefreshLobbyDataAsync(Lobby lobby)
    {
        ulong lobbyId = lobby.Id;
        // Continuations run asynchronously, so completing the source inside the Steam callback
        // does not run the awaiting code inline within that callback.
        var refreshWaiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Overwrites any waiter already stored for this id. The ReferenceEquals check in finally
        // then stops an older call from removing the newer call's waiter.
        _pendingLobbyRefreshes[lobbyId] = refreshWaiter;

        try
        {
            // When Steam refuses the refresh request, the method returns at once without waiting.
            if (!lobby.Refresh()) return;

            // Keep the wait bounded so a quiet lobby cannot hold the
            // friend-lobby scan for long.
            Task timeout = Task.Delay(1000);
            // If the delay wins, the method simply returns, and the lobby is listed with the data
            // it already holds.
            if (await Task.WhenAny(refreshWaiter.Task, timeout) == refreshWaiter.Task)
                await refreshWaiter.Task;
        }
        catch (Exception ex)
        {
            Log.Warn("Steam", $"Steam lobby metadata refresh failed for {lobbyId}: {ex.Message}");
        }
        finally
        {
            if (_pendingLobbyRefreshes.TryGetValue(lobbyId, out TaskCompletionSource<bool>? pending) && ReferenceEquals(pending, refreshWaiter))
                _pendingLobbyRefreshes.Remove(lobbyId);
        }
    }

    private static string DisplayLobbyName(SteamFriendLobbySession session)
    {
        // Prefers the trimmed server name. Otherwise it uses the first friend's name, which is
        // alphabetically first because friends are sorted before sessions, and lastly the lobby
        // id. For example, no server name with friends "amy" and "Bob" gives "amy".
        if (session.Lobby.Metadata.TryGetValue("server_name", out string? serverName) &&
            !string.IsNullOrWhiteSpace(serverName))
        {
            return serverName.Trim();
        }

        return session.Friends.Count > 0 ? session.Friends[0].DisplayName : session.Lobby.LobbyId.ToString();
    }

    private void HandleGameLobbyJoinRequested(Lobby lobby, SteamId steamId)
    {
        // Steam invite/overlay joins can happen while the game is already running.
        // Forward the lobby id; subscribers decide what to do with the request.
        LobbyJoinRequested?.Invoke(lobby.Id);
    }

    private void HandleLobbyDataChanged(Lobby lobby)
    {
        // Completes a pending waiter for any lobby, including a friend's, before the current-lobby
        // filter. Without this, the friend-lobby scan would always wait out its delay.
        if (_pendingLobbyRefreshes.TryGetValue(lobby.Id, out TaskCompletionSource<bool>? pending))
            pending.TrySetResult(true);

        if (!IsCurrentLobby(lobby))
            return;

        // A data change on the tracked lobby rebuilds the whole snapshot, metadata included, and
        // ignores the metadata passed at creation.
        RefreshCurrentLobby();
    }

    private void HandleLobbyMemberDataChanged(Lobby lobby, Friend friend)
    {
        if (!IsCurrentLobby(lobby))
            return;

        // Raise a full lobby refresh so every listener rebuilds from the same
        // snapshot.
        RefreshCurrentLobby();
    }

    private void HandleLobbyMemberJoined(Lobby lobby, Friend friend)
    {
        // Join, leave, disconnect, kick and ban events all follow the same pattern: they ignore
        // other lobbies, log, and rebuild the full snapshot.
        if (!IsCurrentLobby(lobby))
            return;

        Log.Info("Steam", $"Steam lobby member joined: {friend.Name} ({friend.Id.Value})");
        RefreshCurrentLobby();
    }

    private void HandleLobbyMemberLeave(Lobby lobby, Friend friend)
    {
        if (!IsCurrentLobby(lobby))
            return;

        Log.Info("Steam", $"Steam lobby member left: {friend.Name} ({friend.Id.Value})");
        RefreshCurrentLobby();
    }

    private void HandleLobbyMemberDisconnected(Lobby lobby, Friend friend)
    {
        if (!IsCurrentLobby(lobby))
            return;

        Log.Info("Steam", $"Steam lobby member disconnected: {friend.Name} ({friend.Id.Value})");
        RefreshCurrentLobby();
    }

    private void HandleLobbyMemberKicked(Lobby lobby, Friend friend, Friend actor)
    {
        if (!IsCurrentLobby(lobby))
            return;

        Log.Info("Steam", $"Steam lobby member kicked: {friend.Name} ({friend.Id.Value})");
        RefreshCurrentLobby();
    }

    private void HandleLobbyMemberBanned(Lobby lobby, Friend friend, Friend actor)
    {
        if (!IsCurrentLobby(lobby))
            return;

        Log.Info("Steam", $"Steam lobby member banned: {friend.Name} ({friend.Id.Value})");
        RefreshCurrentLobby();
    }

    private void HandlePersonaStateChange(Friend friend)
    {
        // Persona changes for people outside the member list are ignored. A match triggers exactly
        // one refresh, then the loop returns.
        if (_currentMembers.Count == 0)
            return;

        foreach (SteamLobbyMember member in _currentMembers)
        {
            if (member.SteamId == friend.Id.Value)
            {
                RefreshCurrentLobby();
                return;
            }
        }
    }

    private bool IsCurrentLobby(Lobby lobby)
    {
        // False whenever no lobby is tracked, so every member callback is dropped until a lobby
        // has been created or joined.
        return _currentLobby is Lobby current && current.Id == lobby.Id;
    }

    /// <summary>
    /// Accumulates one friend lobby's handle and the friends found in it. It is used only while
    /// ListFriendLobbiesAsync builds its results.
    /// </summary>
    private sealed class FriendLobbyBuild
    {
        public FriendLobbyBuild(Lobby lobby)
        {
            Lobby = lobby;
        }

        public Lobby Lobby { get; }

        public List<SteamLobbyFriend> Friends { get; } = new();
    }
}
