/*
 * Immutable record of five callbacks: show or clear an error, switch view, signal a state change,
 * and check visibility.
 */
using System;

namespace ButlersMansion.UI.MainMenu;

internal sealed record FriendLobbyHost(
    Action<string> ShowError,
    Action ClearError,
    Action ShowMultiplayerView,
    Action NotifyPanelStateChanged,
    Func<bool> IsHostVisibleForRefresh);
