using System;
using System.Globalization;
using ButlersMansion.Platform.Steam;
using ButlersMansion.UI.Audio;
using ButlersMansion.UI.Forms;
using ButlersMansion.UI.Theme;
using Godot;

namespace ButlersMansion.UI.MainMenu;

/// <summary>
/// The modal that opens when a friend's lobby is chosen: the lobby name, a detail line, a message
/// (for example why a password is asked again), the password field for locked lobbies, Join and
/// Cancel. Join raises Confirmed with what was typed; the controller decides and calls Close.
/// </summary>
public partial class FriendLobbyJoinDialog : Control
{
    /// <summary>
    /// Raised on Join, or Enter in the password field, with the lobby, the typed password, whether
    /// the lobby is a development sample and whether a password was demanded on Open.
    /// </summary>
    public event Action<SteamFriendLobbySession, string, bool, bool>? Confirmed;

    private Label? _titleLabel;
    private Label? _detailLabel;
    private Label? _messageLabel;
    private Control? _passwordField;
    private LineEdit? _passwordInput;
    private Button? _joinButton;
    private Button? _cancelButton;
    private UiSoundDeck? _sounds;
    private SteamFriendLobbySession? _session;
    private bool _isDevelopmentSample;
    private bool _passwordRequired;
    private bool _built;

    public override void _Ready()
    {
        EnsureBuilt();
    }

    public override void _UnhandledInput(InputEvent inputEvent)
    {
        // Cancel closes the dialog only while it is shown, so the key keeps its meaning in the
        // menu otherwise.
        if (!Visible || !inputEvent.IsActionPressed("ui_cancel"))
        {
            return;
        }

        Close();
        GetViewport().SetInputAsHandled();
    }

    public override void _ExitTree()
    {
        // The handlers exist only once EnsureBuilt has run.
        if (_built)
        {
            _joinButton!.Pressed -= OnJoinPressed;
            _cancelButton!.Pressed -= Close;
            _passwordInput!.TextSubmitted -= OnPasswordSubmitted;
        }

        _sounds?.UnbindTree(this);
        _sounds = null;
    }

    /// <summary>Gives the dialog's buttons and password field their sounds, before or after building.</summary>
    public void BindSounds(UiSoundDeck sounds)
    {
        _sounds = sounds;
        if (_joinButton is not null)
        {
            BindSounds();
        }
    }

    /// <summary>
    /// Shows the dialog for <paramref name="session"/>. The password field shows when the lobby is
    /// locked or <paramref name="passwordRequired"/> is set, and starts empty; Join is enabled only
    /// when <paramref name="canConnect"/>; a null or empty <paramref name="message"/> hides the
    /// message line.
    /// </summary>
    public void Open(
        SteamFriendLobbySession session,
        bool isDevelopmentSample,
        string detail,
        bool canConnect,
        bool passwordRequired,
        string? message)
    {
        EnsureBuilt();

        _session = session;
        _isDevelopmentSample = isDevelopmentSample;
        _passwordRequired = passwordRequired;

        _titleLabel!.Text = LobbyDisplayName(session.Lobby);
        _detailLabel!.Text = detail ?? string.Empty;
        _detailLabel.Visible = !string.IsNullOrWhiteSpace(detail);
        _messageLabel!.Text = message ?? string.Empty;
        _messageLabel.Visible = !string.IsNullOrWhiteSpace(message);
        _passwordInput!.Text = string.Empty;
        _passwordField!.Visible = session.Lobby.HasPassword || passwordRequired;
        _joinButton!.Disabled = !canConnect;
        Visible = true;

        if (_passwordField.Visible)
        {
            FocusPasswordInput();
        }
    }

    /// <summary>Hides the dialog and forgets the lobby and the typed password.</summary>
    public void Close()
    {
        Visible = false;
        _session = null;
        if (_passwordInput is not null)
        {
            _passwordInput.Text = string.Empty;
        }
    }

    /// <summary>Shows the password field and puts the caret in it.</summary>
    public void FocusPasswordInput()
    {
        if (_passwordField is null || _passwordInput is null)
        {
            return;
        }

        _passwordField.Visible = true;
        if (_passwordInput.IsInsideTree())
        {
            _passwordInput.GrabFocus();
        }
    }

    private void EnsureBuilt()
    {
        if (_built)
        {
            return;
        }

        _built = true;
        Visible = false;
        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        BuildLayout();
        _joinButton!.Pressed += OnJoinPressed;
        _cancelButton!.Pressed += Close;
        _passwordInput!.TextSubmitted += OnPasswordSubmitted;
        BindSounds();
    }

    private void BuildLayout()
    {
        var dim = new ColorRect
        {
            Name = "Dim",
            Color = new Color(0f, 0f, 0f, 0.55f),
            MouseFilter = MouseFilterEnum.Stop,
        };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(dim);

        var center = new CenterContainer { Name = "Center" };
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(center);

        var panel = new PanelContainer
        {
            Name = "Panel",
            CustomMinimumSize = new Vector2(420f, 0f),
        };
        panel.AddThemeStyleboxOverride("panel", UiThemeProfile.Current.CreateModalPanelStyle());
        center.AddChild(panel);

        var content = new VBoxContainer { Name = "Content" };
        content.AddThemeConstantOverride("separation", 10);
        panel.AddChild(content);

        _titleLabel = new Label
        {
            Name = "TitleLabel",
            ClipText = true,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        _titleLabel.AddThemeFontSizeOverride("font_size", 18);
        _titleLabel.AddThemeColorOverride("font_color", new Color(1f, 0.88f, 0.58f));
        content.AddChild(_titleLabel);

        _detailLabel = new Label
        {
            Name = "DetailLabel",
            ClipText = true,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        _detailLabel.AddThemeFontSizeOverride("font_size", 12);
        _detailLabel.AddThemeColorOverride("font_color", new Color(0.78f, 0.71f, 0.58f, 0.9f));
        content.AddChild(_detailLabel);

        _messageLabel = new Label
        {
            Name = "MessageLabel",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        _messageLabel.AddThemeFontSizeOverride("font_size", 12);
        _messageLabel.AddThemeColorOverride("font_color", new Color(1.0f, 0.56f, 0.42f, 0.95f));
        content.AddChild(_messageLabel);

        _passwordField = UiFormControls.CreatePasswordField("Lobby Password", "Password", out LineEdit passwordInput);
        _passwordField.Name = "PasswordField";
        _passwordInput = passwordInput;
        _passwordInput.Name = "PasswordInput";
        content.AddChild(_passwordField);

        var buttons = new HBoxContainer
        {
            Name = "Buttons",
            Alignment = BoxContainer.AlignmentMode.End,
        };
        buttons.AddThemeConstantOverride("separation", 10);
        content.AddChild(buttons);

        _cancelButton = new Button { Name = "CancelButton", Text = "Cancel" };
        UiControlMetrics.ApplyButton(_cancelButton, UiControlMetrics.ActionButtonSize);
        buttons.AddChild(_cancelButton);

        _joinButton = new Button { Name = "JoinButton", Text = "Join" };
        UiControlMetrics.ApplyButton(_joinButton, UiControlMetrics.ActionButtonSize);
        buttons.AddChild(_joinButton);
    }

    private void BindSounds()
    {
        if (_sounds is null || _joinButton is null || _cancelButton is null || _passwordInput is null)
        {
            return;
        }

        _sounds.BindButton(_joinButton, UiSoundKind.Select);
        _sounds.BindButton(_cancelButton, UiSoundKind.Back);
        _sounds.BindFocusMove(_passwordInput);
    }

    private void OnPasswordSubmitted(string text)
    {
        // Enter in the field joins like the button, and not while the button is disabled.
        if (_joinButton is null || _joinButton.Disabled)
        {
            return;
        }

        OnJoinPressed();
    }

    private void OnJoinPressed()
    {
        SteamFriendLobbySession? session = _session;
        if (session is null)
        {
            return;
        }

        Confirmed?.Invoke(session, _passwordInput?.Text ?? string.Empty, _isDevelopmentSample, _passwordRequired);
    }

    /// <summary>
    /// The host's "server_name" when it is not blank, else the lobby id, as the main menu's rows
    /// show it.
    /// </summary>
    private static string LobbyDisplayName(SteamLobbySession lobby)
    {
        return lobby.Metadata.TryGetValue(SteamLobbyMetadataKeys.ServerName, out string? name) &&
               !string.IsNullOrWhiteSpace(name)
            ? name.Trim()
            : $"Steam Lobby {lobby.LobbyId.ToString(CultureInfo.InvariantCulture)}";
    }
}
