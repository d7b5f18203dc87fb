/*
 * Swaps the app root's single main view between the main menu and nothing, and adds the game info
 * overlay on request. Scenes are loaded by path, instantiated, configured with the injected
 * services when they have the expected script type, and added under the owner node. BuildInfo
 * reads the assembly's informational version and normalizes it so a server's reported version can
 * be compared with the local one.
 */
using System;
using System.Reflection;
using ButlersMansion.UI.Hud;
using ButlersMansion.UI.MainMenu;
using ButlersMansion.UI.Scaling;
using Godot;
using ButlersMansion.Core.Logging;
using ButlersMansion.Core.Settings;

namespace ButlersMansion.App;

/// <summary>
/// Handles composition of app-root UI scenes. The root keeps lifecycle state; this owns presentation swaps.
/// </summary>
internal sealed class AppViewRouter
{
    /// <summary>
    /// Also the value IsShowingMainMenu compares against, since the router records the path of each
    /// scene it shows.
    /// </summary>
    private const string MainMenuScene = "res://src/UI/MainMenu/main_menu.tscn";
    private const string GameInfoOverlayScene = "res://src/UI/Hud/game_info_overlay.tscn";

    private readonly Node _owner;
    private readonly IMainMenuApp _mainMenuApp;
    private readonly IGameInfoRuntime _gameInfoRuntime;
    private readonly SettingsService _settings;
    private readonly IUiScaleService _uiScale;
    private readonly int _defaultPort;
    private Node? _currentView;
    private string? _currentScenePath;

    public AppViewRouter(
        Node owner,
        IMainMenuApp mainMenuApp,
        IGameInfoRuntime gameInfoRuntime,
        SettingsService settings,
        IUiScaleService uiScale,
        int defaultPort)
    {
        _owner = owner;
        _mainMenuApp = mainMenuApp;
        _gameInfoRuntime = gameInfoRuntime;
        _settings = settings;
        _uiScale = uiScale;
        _defaultPort = defaultPort;
    }

    public bool IsShowingMainMenu => _currentScenePath == MainMenuScene;

    /// <summary>
    /// Shows the main menu, or clears the current view when the main menu is not wanted.
    /// </summary>
    public void Update(bool showMainMenu)
    {
        ShowScene(showMainMenu ? MainMenuScene : null);
    }

    /// <summary>
    /// Each call adds a new overlay instance; an instance without the expected type is still added,
    /// only unconfigured.
    /// </summary>
    public void AddGameInfoOverlay()
    {
        var scene = GD.Load<PackedScene>(GameInfoOverlayScene);
        if (scene is null)
        {
            Log.Error("AppRoot", $"Could not load game info overlay scene at {GameInfoOverlayScene}.");
            return;
        }

        var instance = scene.Instantiate();
        if (instance is GameInfoOverlay overlay)
        {
            overlay.Configure(_gameInfoRuntime, _settings, _uiScale);
        }
        else
        {
            Log.Warn("AppRoot", $"Game info overlay scene at {GameInfoOverlayScene} does not use GameInfoOverlay.");
        }

        _owner.AddChild(instance);
    }

    /// <summary>
    /// Replaces the current scene with a fresh instance of the scene at <paramref name="path"/>.
    /// Passing <c>null</c> only clears the current scene and does not load a replacement.
    /// </summary>
    private void ShowScene(string? path)
    {
        // Showing the same path again is a no-op, which keeps repeated Update calls from
        // rebuilding the menu.
        if (path == _currentScenePath)
            return;

        PackedScene? scene = null;
        if (path is not null)
        {
            scene = GD.Load<PackedScene>(path);
            // On a load failure the current view and the recorded path stay as they were.
            if (scene is null)
            {
                Log.Error("AppRoot", $"Could not load scene at {path}.");
                return;
            }
        }

        // With a null path the old view is freed and nothing replaces it.
        _currentScenePath = path;
        if (_currentView is not null)
        {
            _currentView.QueueFree();
            _currentView = null;
        }

        if (scene is null)
            return;

        _currentView = scene.Instantiate();
        if (_currentView is MainMenu menu)
        {
            menu.Configure(_mainMenuApp, _defaultPort);
        }

        _owner.AddChild(_currentView);
    }
}

/// <summary>
/// Build-wide identity derived from the assembly's informational version.
/// </summary>
public static class BuildInfo
{
    public const string FallbackVersion = "0.4.2";

    /// <summary>
    /// Computed on each access through reflection; a missing attribute or a blank value falls back
    /// to FallbackVersion.
    /// </summary>
    public static string Version => NormalizeVersion(ProjectVersion());

    public static string DisplayVersion => $"v{Version}";

    /// <summary>
    /// A null or blank other version never matches. Example: a local "1.2.3" matches "V1.2.3+abc"
    /// but not "1.2.4".
    /// </summary>
    public static bool Matches(string? otherVersion)
    {
        var normalizedOther = NormalizeOptionalVersion(otherVersion);
        return !string.IsNullOrWhiteSpace(normalizedOther) &&
               string.Equals(Version, normalizedOther, StringComparison.Ordinal);
    }

    private static string ProjectVersion()
    {
        var attribute = typeof(BuildInfo).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>();
        return attribute?.InformationalVersion ?? FallbackVersion;
    }

    private static string NormalizeVersion(string version)
    {
        var normalized = NormalizeOptionalVersion(version);
        return normalized is null || normalized.Length == 0
            ? FallbackVersion
            : normalized;
    }

    /// <summary>
    /// Trims, drops one leading v or V, then cuts everything from the first plus sign. Example: " v
    /// 1.2.3 + sha " becomes "1.2.3 + sha" and then "1.2.3".
    /// </summary>
    private static string? NormalizeOptionalVersion(string? version)
    {
        var normalized = version?.Trim() ?? string.Empty;
        if (normalized.StartsWith("v", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[1..].Trim();
        }

        var metadataSeparator = normalized.IndexOf('+', StringComparison.Ordinal);
        if (metadataSeparator >= 0)
        {
            normalized = normalized[..metadataSeparator].Trim();
        }

        return normalized;
    }
}
