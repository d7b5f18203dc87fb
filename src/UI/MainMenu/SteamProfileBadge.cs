/*
 * Shows a main-menu badge with the local Steam user's avatar, name, connection state, overlay and
 * relay status, and ID. _Ready builds the child nodes and Configure supplies the app. Refresh does
 * nothing until both have happened, so whichever comes second fills the labels. When Steam is
 * connected and no avatar texture is held, Refresh starts a single asynchronous load, guarded by a
 * flag; that load stores the texture and calls Refresh again. While disconnected, the avatar shows
 * no texture and the labels say invites need a Steam launch.
 */
using System;
using System.Globalization;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ButlersMansion.Core.Settings;
using ButlersMansion.Platform.Steam;
using ButlersMansion.UI.Steam;
using ButlersMansion.UI.Theme;
using Godot;

namespace ButlersMansion.UI.MainMenu;

public partial class SteamProfileBadge : PanelContainer
{
    private const string SteamAvatarScenePath = "res://src/UI/Steam/steam_avatar.tscn";
    private IMainMenuApp? _app;
    private SteamAvatar? _avatar;
    private Label? _nameLabel;
    private Label? _statusLabel;
    private Label? _overlayLabel;
    private Label? _idLabel;
    /// <summary>
    /// Stays null until a load returns an image. If the load yields null, the field stays null, so
    /// a later connected Refresh tries to load again.
    /// </summary>
    private Texture2D? _profileTexture;
    /// <summary>
    /// Set just before LoadAvatarAsync starts and cleared in its finally block. While it is set,
    /// repeated Refresh calls do not start a second load.
    /// </summary>
    private bool _avatarLoadInFlight;

    public void Configure(IMainMenuApp app)
    {
        _app = app;
        Refresh();
    }

    public override void _Ready()
    {
        CustomMinimumSize = new Vector2(230f, 82f);
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        // The badge and every child set Ignore, so mouse input passes through to whatever is
        // underneath.
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeStyleboxOverride("panel", CreateStyle());
        BuildUi();
        Refresh();
    }

    public void Refresh()
    {
        // The labels are null until BuildUi runs in _Ready, so a Configure call before that only
        // stores the app.
        if (_avatar is null || _nameLabel is null || _statusLabel is null || _overlayLabel is null || _idLabel is null)
        {
            return;
        }

        IMainMenuApp? app = _app;
        if (app is null)
        {
            return;
        }

        // Both conditions must hold; a Steam ID of 0 counts as no signed-in user even when Steam
        // reports itself available.
        bool connected = app.IsSteamAvailable && app.LocalSteamId != 0;
        string displayName = connected ? DisplaySteamName(app.LocalSteamPersonaName) : "Steam";
        _nameLabel.Text = displayName;

        _statusLabel.Text = connected ? "Steam connected" : "Steam unavailable";
        _statusLabel.AddThemeColorOverride("font_color",
            connected ? new Color(0.78f, 0.9f, 0.64f, 0.96f) : new Color(1.0f, 0.56f, 0.42f, 0.95f));

        string overlay = app.IsSteamOverlayAvailable
            ? "Overlay ready"
            : "Overlay unavailable";
        string relay = FormatRelayStatus(app.SteamRelayStatus);
        // The relay status is trimmed, so " ok " shows as "Overlay ready - Relay ok"; a blank
        // status shows as "unknown".
        _overlayLabel.Text = connected ? $"{overlay} - Relay {relay}" : "Launch through Steam for invites";
        _idLabel.Text = connected ? $"ID {app.LocalSteamId.ToString(CultureInfo.InvariantCulture)}" : "Friends and lobbies disabled";

        // The cached texture is passed only while connected, so a disconnect hides the avatar
        // without discarding the texture.
        _avatar.SetProfile(displayName, connected ? _profileTexture : null, isHost: false);

        // Starts a load only when connected, with no texture yet and no load already running.
        if (connected && _profileTexture is null && !_avatarLoadInFlight)
        {
            _avatarLoadInFlight = true;
            // The task is discarded on purpose; LoadAvatarAsync catches and logs its own
            // exceptions.
            _ = LoadAvatarAsync(app.LocalSteamId);
        }
    }

    private void BuildUi()
    {
        MarginContainer margin = new()
        {
            MouseFilter = MouseFilterEnum.Ignore
        };
        margin.AddThemeConstantOverride("margin_left", 10);
        margin.AddThemeConstantOverride("margin_top", 6);
        margin.AddThemeConstantOverride("margin_right", 10);
        margin.AddThemeConstantOverride("margin_bottom", 6);
        AddChild(margin);

        HBoxContainer row = new()
        {
            MouseFilter = MouseFilterEnum.Ignore,
            Alignment = BoxContainer.AlignmentMode.Begin
        };
        row.AddThemeConstantOverride("separation", 12);
        margin.AddChild(row);

        _avatar = CreateSteamAvatar();
        _avatar.Configure(portraitSize: 58, avatarInset: 8);
        _avatar.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        _avatar.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        row.AddChild(_avatar);

        VBoxContainer text = new()
        {
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            Alignment = BoxContainer.AlignmentMode.Center
        };
        text.AddThemeConstantOverride("separation", 1);
        row.AddChild(text);

        _nameLabel = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            ClipText = true,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _nameLabel.AddThemeFontSizeOverride("font_size", 13);
        text.AddChild(_nameLabel);

        _statusLabel = CreateDetailLabel(10, new Color(0.84f, 0.72f, 0.52f, 0.92f));
        text.AddChild(_statusLabel);
        _overlayLabel = CreateDetailLabel(10, new Color(0.72f, 0.66f, 0.58f, 0.86f));
        text.AddChild(_overlayLabel);
        _idLabel = CreateDetailLabel(9, new Color(0.72f, 0.66f, 0.58f, 0.68f));
        text.AddChild(_idLabel);
    }

    private async System.Threading.Tasks.Task LoadAvatarAsync(ulong steamId)
    {
        IMainMenuApp? app = _app;
        if (app is null)
        {
            return;
        }

        try
        {
            SteamLobbyAvatarImage? image = await app.LoadSteamLobbyAvatarAsync(steamId);
            // After the await, the node may have been freed or removed from the tree, so it
            // returns without touching fields or labels.
            if (!IsInstanceValid(this) || !IsInsideTree())
            {
                return;
            }

            if (image is not null)
            {
                _profileTexture = SteamAvatar.CreateTexture(image);
            }

            // Refresh runs even when no image came back, so the labels still reflect the current
            // Steam state.
            Refresh();
        }
        catch (Exception exception)
        {
            Core.Logging.Log.Warn("Steam", $"Avatar load failed for {steamId}: {exception.Message}");
        }
        finally
        {
            // The flag is cleared only while the node is still valid and in the tree; a badge
            // removed mid-load keeps it set.
            if (IsInstanceValid(this) && IsInsideTree())
            {
                _avatarLoadInFlight = false;
            }
        }
    }

    private static SteamAvatar CreateSteamAvatar()
    {
        // Falls back to a bare SteamAvatar when the scene fails to load or its root is not a
        // SteamAvatar.
        return ResourceLoader.Load<PackedScene>(SteamAvatarScenePath)?.Instantiate() as SteamAvatar ?? new SteamAvatar();
    }

    private static Label CreateDetailLabel(int fontSize, Color color)
    {
        Label label = new()
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            ClipText = true,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore
        };
        label.AddThemeFontSizeOverride("font_size", fontSize);
        label.AddThemeColorOverride("font_color", color);
        return label;
    }

    private static StyleBoxFlat CreateStyle()
    {
        return UiThemeProfile.Current.CreateFlatPanelStyle(UiFlatPanelRole.SteamProfileBadge);
    }

    private static string DisplaySteamName(string name)
    {
        // A blank or whitespace persona name shows as "Steam User"; otherwise surrounding spaces
        // are trimmed.
        return string.IsNullOrWhiteSpace(name) ? "Steam User" : name.Trim();
    }

    private static string FormatRelayStatus(string status)
    {
        return string.IsNullOrWhiteSpace(status) ? "unknown" : status.Trim();
    }
}
