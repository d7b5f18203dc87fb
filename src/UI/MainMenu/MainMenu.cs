/*
 * Drives a Godot main menu with a left menu panel and a right content panel that shows either the
 * multiplayer screen or settings. Configure must supply the app object and default port before the
 * node enters the tree. _Ready then binds scene nodes, builds extra controls in code (a Steam
 * profile card, connection tabs, a friends' lobby list and a lobby password field), wires sounds
 * and events, and picks the first view. Layout is recomputed in pixels on each view change and
 * viewport resize. The app's join state and Steam status decide what is editable, and the async
 * Steam calls recheck IsInsideTree after their awaits before touching controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using ButlersMansion.Match.Players;
using ButlersMansion.Platform.Steam;
using ButlersMansion.UI.Audio;
using ButlersMansion.UI.Settings;
using Godot;

namespace ButlersMansion.UI.MainMenu;

public partial class MainMenu : Control
{
    /// <summary>
    /// Scene instanced for the profile card's avatar; CreateSteamAvatar falls back to a bare
    /// SteamAvatar when it cannot be loaded as one.
    /// </summary>
    private const string SteamAvatarScenePath = "res://src/UI/Steam/steam_avatar.tscn";
    /// <summary>
    /// Node paths are relative to this control, so the scene tree must keep these names or GetNode
    /// fails in BindNodes.
    /// </summary>
    private const string HomePath = "MenuCenter/MenuPanel/Margin/HomeView";
    private const string ScreensPath = "ContentCenter/ContentPanel/Margin/Screens";
    private const string MultiplayerPath = "ContentCenter/ContentPanel/Margin/Screens/MultiplayerView";
    private const string SteamPartyPath = "ContentCenter/ContentPanel/Margin/Screens/MultiplayerView/SteamPartyPanel/Margin/SteamPartyContent";
    private const string DirectConnectPath = "ContentCenter/ContentPanel/Margin/Screens/MultiplayerView/DirectConnectPanel/Margin/DirectConnectContent";
    /// <summary>
    /// Each range packs a minimum in X and a maximum in Y, which are passed to Mathf.Clamp as the
    /// bounds for a size scaled from the viewport.
    /// </summary>
    private static readonly Vector2 MenuPanelWidthRange = new(330.0f, 420.0f);
    private static readonly Vector2 MultiplayerPanelWidthRange = new(760.0f, 1020.0f);
    private static readonly Vector2 SettingsPanelWidthRange = new(700.0f, 860.0f);
    private static readonly Vector2 SettingsWidthRange = new(600.0f, 780.0f);
    private static readonly Vector2 SettingsHeightRange = new(280.0f, 470.0f);
    /// <summary>
    /// The Y maximum applies to every view except Multiplayer, which UpdateResponsiveSizing caps at
    /// 620 instead.
    /// </summary>
    private static readonly Vector2 ShellHeightRange = new(410.0f, 580.0f);
    /// <summary>
    /// Horizontal gap in pixels between the menu panel's right edge and the content panel's left
    /// edge.
    /// </summary>
    private const float ShellGap = 20.0f;
    /// <summary>
    /// Upper bound on the left margin; the actual margin is 4.5% of viewport width, held between 32
    /// and this value.
    /// </summary>
    private const float ShellHorizontalPadding = 52.0f;
    /// <summary>
    /// Subtracted from the content panel width to get the width left for its inner screens; both
    /// the settings and multiplayer sizing use it.
    /// </summary>
    private const float ContentPanelContentPadding = 68.0f;

    /// <summary>
    /// Filled by BindNodes or the Build methods during _Ready; a few methods null-check these so
    /// they do nothing if called before the fields are set.
    /// </summary>
    private Control _menuCenter = null!;
    private Control _contentCenter = null!;
    private PanelContainer _menuPanel = null!;
    private PanelContainer _contentPanel = null!;
    private SettingsPanel _settingsPanel = null!;
    private Control _homeView = null!;
    private Control _multiplayerView = null!;
    private Control _settingsView = null!;
    private Button _multiplayerButton = null!;
    private Button _settingsButton = null!;
    private Button _quitButton = null!;
    private PanelContainer _steamPartyPanel = null!;
    private PanelContainer _directConnectPanel = null!;
    private HBoxContainer _multiplayerBody = null!;
    /// <summary>
    /// Created in code; holds the Steam party and direct connect panels as tabs and sits beside
    /// _friendLobbyPanel inside _multiplayerBody.
    /// </summary>
    private TabContainer _connectionTabs = null!;
    private PanelContainer _friendLobbyPanel = null!;
    private VBoxContainer _steamPartyContent = null!;
    private Label _steamPartyStatusLabel = null!;
    private Label _friendLobbyStatusLabel = null!;
    private VBoxContainer _friendLobbyRows = null!;
    /// <summary>
    /// Created by CreatePasswordField in BuildMultiplayerLayout rather than bound from the scene.
    /// </summary>
    private LineEdit _steamPartyPasswordInput = null!;
    private LineEdit _displayNameInput = null!;
    private LineEdit _ipInput = null!;
    private LineEdit _portInput = null!;
    private Button _createSteamPartyButton = null!;
    private Button _refreshFriendLobbiesButton = null!;
    private Button _joinButton = null!;
    private Button _cancelButton = null!;
    private Label _statusLabel = null!;
    private Label _errorLabel = null!;
    private UiSoundDeck _uiSounds = null!;
    private PanelContainer _steamProfilePanel = null!;
    private Steam.SteamAvatar _steamProfileAvatar = null!;
    private Label _steamProfileNameLabel = null!;
    private Label _steamProfileStatusLabel = null!;
    private Label _steamProfileOverlayLabel = null!;
    private Label _steamProfileIdLabel = null!;
    /// <summary>
    /// Cached avatar texture; once set, RefreshSteamProfileBadge reuses it and starts no further
    /// loads.
    /// </summary>
    private Texture2D? _steamProfileTexture;
    /// <summary>
    /// Set before the avatar load starts and cleared in its finally block, so repeated badge
    /// refreshes launch at most one load at a time.
    /// </summary>
    private bool _steamProfileAvatarLoadInFlight;
    /// <summary>
    /// True while a friend lobby query runs; it blocks overlapping refreshes and keeps the Refresh
    /// button disabled.
    /// </summary>
    private bool _friendLobbyRefreshInFlight;
    /// <summary>
    /// Set on the first real refresh and never cleared, so MaybeRefreshFriendLobbies auto-refreshes
    /// only once per menu instance; the Refresh button still works after that.
    /// </summary>
    private bool _friendLobbyRefreshRequested;

    /// <summary>
    /// Set only by Configure; read through App, which throws while it is null, or directly where a
    /// missing app should just skip the work.
    /// </summary>
    private IMainMenuApp _app = default!;
    private int _defaultPort;

    /// <summary>
    /// _Ready reads this first, so a menu added without Configure fails before any node is bound or
    /// event subscribed.
    /// </summary>
    private IMainMenuApp App => _app ?? throw new InvalidOperationException(
        $"{nameof(MainMenu)} must be configured before it enters the scene tree.");
    /// <summary>
    /// Starts as Home, the enum's zero value, until ShowView sets it.
    /// </summary>
    private MenuView _currentView;
    private enum MenuView
    {
        Home,
        Multiplayer,
        Settings,
    }

    /// <summary>
    /// Must be called before the node enters the scene tree, since _Ready depends on both values.
    /// </summary>
    public void Configure(
        IMainMenuApp app,
        int defaultPort)
    {
        _app = app;
        _defaultPort = defaultPort;
    }

    public override void _Ready()
    {
        // Read first so a missing Configure call throws before any other setup.
        IMainMenuApp app = App;
        BindNodes();
        // Must follow BindNodes because the card is appended to _homeView.
        BuildSteamProfileBadge();
        _uiSounds = new UiSoundDeck(this);
        // Creates the Refresh button and lobby password input that BindUiSounds, SubscribeEvents
        // and RefreshJoinState use, so it has to run before them.
        BuildMultiplayerLayout();
        BindUiSounds();
        InitializeMultiplayerDefaults();
        SubscribeEvents();
        // A join already under way opens straight to the multiplayer screen, where its status and
        // Cancel button live.
        ShowView(app.IsJoinPending ? MenuView.Multiplayer : MenuView.Home);
        UpdateResponsiveSizing();
        // Syncs the enabled, editable and visible state with the app's join state and shows any
        // stored error.
        RefreshJoinState();
        RefreshSteamProfileBadge();
    }

    public override void _ExitTree()
    {
        // Removes every handler added in SubscribeEvents, so a menu that has left the tree no
        // longer receives app or viewport events.
        UnsubscribeEvents();
    }

    private void BindNodes()
    {
        _menuCenter = GetNode<Control>("MenuCenter");
        _contentCenter = GetNode<Control>("ContentCenter");
        _menuPanel = GetNode<PanelContainer>("MenuCenter/MenuPanel");
        _contentPanel = GetNode<PanelContainer>("ContentCenter/ContentPanel");
        _homeView = GetNode<Control>(HomePath);
        _multiplayerView = GetNode<Control>(MultiplayerPath);
        _settingsView = GetNode<Control>("ContentCenter/ContentPanel/Margin/Screens/SettingsView");
        _settingsPanel = GetNode<SettingsPanel>("ContentCenter/ContentPanel/Margin/Screens/SettingsView/SettingsPanel");
        _multiplayerButton = GetNode<Button>("MenuCenter/MenuPanel/Margin/HomeView/MultiplayerButton");
        _settingsButton = GetNode<Button>("MenuCenter/MenuPanel/Margin/HomeView/SettingsButton");
        _quitButton = GetNode<Button>("MenuCenter/MenuPanel/Margin/HomeView/QuitButton");
        _steamPartyPanel = GetNode<PanelContainer>("ContentCenter/ContentPanel/Margin/Screens/MultiplayerView/SteamPartyPanel");
        _directConnectPanel = GetNode<PanelContainer>("ContentCenter/ContentPanel/Margin/Screens/MultiplayerView/DirectConnectPanel");
        _steamPartyContent = GetNode<VBoxContainer>(SteamPartyPath);
        _steamPartyStatusLabel = GetNode<Label>("ContentCenter/ContentPanel/Margin/Screens/MultiplayerView/SteamPartyPanel/Margin/SteamPartyContent/SteamPartyStatusLabel");
        _createSteamPartyButton = GetNode<Button>("ContentCenter/ContentPanel/Margin/Screens/MultiplayerView/SteamPartyPanel/Margin/SteamPartyContent/CreateSteamPartyButton");
        _displayNameInput = GetNode<LineEdit>("ContentCenter/ContentPanel/Margin/Screens/MultiplayerView/DirectConnectPanel/Margin/DirectConnectContent/DisplayNameField/DisplayNameInput");
        _ipInput = GetNode<LineEdit>("ContentCenter/ContentPanel/Margin/Screens/MultiplayerView/DirectConnectPanel/Margin/DirectConnectContent/AddressPortRow/AddressField/IpInput");
        _portInput = GetNode<LineEdit>("ContentCenter/ContentPanel/Margin/Screens/MultiplayerView/DirectConnectPanel/Margin/DirectConnectContent/AddressPortRow/PortField/PortInput");
        _joinButton = GetNode<Button>("ContentCenter/ContentPanel/Margin/Screens/MultiplayerView/DirectConnectPanel/Margin/DirectConnectContent/JoinButton");
        _cancelButton = GetNode<Button>("ContentCenter/ContentPanel/Margin/Screens/MultiplayerView/CancelButton");
        _statusLabel = GetNode<Label>("ContentCenter/ContentPanel/Margin/Screens/MultiplayerView/StatusLabel");
        _errorLabel = GetNode<Label>("ContentCenter/ContentPanel/Margin/Screens/MultiplayerView/ErrorLabel");
        // Empty style boxes remove each connection panel's own background, leaving only the tab
        // container's frame around them.
        ApplyMultiplayerSectionStyles();
    }

    private void ApplyMultiplayerSectionStyles()
    {
        _steamPartyPanel.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        _directConnectPanel.AddThemeStyleboxOverride("panel", new StyleBoxEmpty());
        _steamPartyStatusLabel.AddThemeFontSizeOverride("font_size", 12);
        _steamPartyStatusLabel.AddThemeColorOverride("font_color", new Color(0.78f, 0.71f, 0.58f, 0.9f));
    }

    private void BuildMultiplayerLayout()
    {
        // Tab headers already name each panel, so the panels' own titles are hidden; a title that
        // is absent is skipped.
        HideRedundantTabPanelTitles();

        _multiplayerBody = new HBoxContainer
        {
            Name = "MultiplayerBody",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        _multiplayerBody.AddThemeConstantOverride("separation", 12);

        _connectionTabs = new TabContainer
        {
            Name = "ConnectionTabs",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        // Re-parents both connection panels into the tabs before the tab container is attached to
        // the body.
        MoveConnectionPanelsIntoTabs();
        _multiplayerBody.AddChild(_connectionTabs);

        _friendLobbyPanel = BuildFriendLobbyPanel();
        _multiplayerBody.AddChild(_friendLobbyPanel);

        // Index 1 places the body right after the view's first remaining child instead of at the
        // end.
        _multiplayerView.AddChild(_multiplayerBody);
        _multiplayerView.MoveChild(_multiplayerBody, 1);

        // Inserting at the create button's index shifts that button down, so the password field
        // sits directly above it.
        var passwordField = CreatePasswordField("Lobby Password", "Optional", out _steamPartyPasswordInput);
        _steamPartyContent.AddChild(passwordField);
        _steamPartyContent.MoveChild(passwordField, _createSteamPartyButton.GetIndex());
        ApplyConnectionTabMargins();
        ApplyConnectionButtonSizing();
    }

    private void HideRedundantTabPanelTitles()
    {
        Label? steamTitle = _steamPartyContent.GetNodeOrNull<Label>("SteamPartyTitle");
        if (steamTitle != null)
        {
            steamTitle.Visible = false;
        }

        Label? directTitle = _directConnectPanel.GetNodeOrNull<Label>("Margin/DirectConnectContent/DirectConnectTitle");
        if (directTitle != null)
        {
            directTitle.Visible = false;
        }
    }

    /// <summary>
    /// TabContainer uses each child's name as its tab title, which is why the panels are renamed;
    /// each panel is detached from its scene parent first because a node can have only one parent.
    /// </summary>
    private void MoveConnectionPanelsIntoTabs()
    {
        _steamPartyPanel.GetParent()?.RemoveChild(_steamPartyPanel);
        _directConnectPanel.GetParent()?.RemoveChild(_directConnectPanel);

        _steamPartyPanel.Name = "Steam Party";
        _directConnectPanel.Name = "Direct Connect";
        _steamPartyPanel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _steamPartyPanel.SizeFlagsVertical = SizeFlags.ExpandFill;
        _directConnectPanel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _directConnectPanel.SizeFlagsVertical = SizeFlags.ExpandFill;

        _connectionTabs.AddChild(_steamPartyPanel);
        _connectionTabs.AddChild(_directConnectPanel);
        // Selects the Steam Party tab, the first one added.
        _connectionTabs.CurrentTab = 0;
    }

    private void ApplyConnectionTabMargins()
    {
        ApplyTabPageMargins(_steamPartyPanel.GetNodeOrNull<MarginContainer>("Margin"));
        ApplyTabPageMargins(_directConnectPanel.GetNodeOrNull<MarginContainer>("Margin"));
    }

    /// <summary>
    /// Accepts null so a panel without a Margin child keeps its scene margins.
    /// </summary>
    private static void ApplyTabPageMargins(MarginContainer? margin)
    {
        if (margin == null)
        {
            return;
        }

        margin.AddThemeConstantOverride("margin_left", 12);
        margin.AddThemeConstantOverride("margin_top", 24);
        margin.AddThemeConstantOverride("margin_right", 12);
        margin.AddThemeConstantOverride("margin_bottom", 18);
    }

    private void ApplyConnectionButtonSizing()
    {
        _createSteamPartyButton.CustomMinimumSize = new Vector2(220.0f, 44.0f);
        _createSteamPartyButton.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        _joinButton.CustomMinimumSize = new Vector2(180.0f, 46.0f);
        _joinButton.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
    }

    /// <summary>
    /// Builds the lobby list column: a header with title and Refresh button, a status label, and a
    /// scrolling VBox whose rows PopulateFriendLobbies fills. It also sets
    /// _refreshFriendLobbiesButton and _friendLobbyRows.
    /// </summary>
    private PanelContainer BuildFriendLobbyPanel()
    {
        PanelContainer panel = new()
        {
            Name = "FriendLobbiesPanel",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        panel.AddThemeStyleboxOverride("panel", CreateMultiplayerSectionStyle());

        MarginContainer margin = new();
        margin.AddThemeConstantOverride("margin_left", 14);
        margin.AddThemeConstantOverride("margin_top", 12);
        margin.AddThemeConstantOverride("margin_right", 14);
        margin.AddThemeConstantOverride("margin_bottom", 14);
        panel.AddChild(margin);

        VBoxContainer content = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        content.AddThemeConstantOverride("separation", 8);
        margin.AddChild(content);

        HBoxContainer header = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        header.Alignment = BoxContainer.AlignmentMode.Center;
        header.AddThemeConstantOverride("separation", 10);
        content.AddChild(header);

        Label title = new()
        {
            Text = "Friends' Lobbies",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            ClipText = true,
        };
        title.AddThemeFontSizeOverride("font_size", 16);
        header.AddChild(title);

        _refreshFriendLobbiesButton = new Button
        {
            Text = "Refresh",
            CustomMinimumSize = new Vector2(58.0f, 24.0f),
            SizeFlagsHorizontal = SizeFlags.ShrinkEnd,
        };
        _refreshFriendLobbiesButton.AddThemeFontSizeOverride("font_size", 10);
        header.AddChild(_refreshFriendLobbiesButton);

        _friendLobbyStatusLabel = new Label
        {
            Text = "Not refreshed",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            ClipText = true,
        };
        _friendLobbyStatusLabel.AddThemeFontSizeOverride("font_size", 12);
        _friendLobbyStatusLabel.AddThemeColorOverride("font_color", new Color(0.78f, 0.71f, 0.58f, 0.9f));
        content.AddChild(_friendLobbyStatusLabel);

        // With horizontal scrolling disabled, rows take the scroll area's width instead of
        // scrolling sideways.
        ScrollContainer scroll = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        content.AddChild(scroll);

        _friendLobbyRows = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _friendLobbyRows.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(_friendLobbyRows);

        return panel;
    }

    /// <summary>
    /// Shared by the Steam party password and each locked lobby row; returns the container to add
    /// and hands the masked input back through the out parameter.
    /// </summary>
    private static VBoxContainer CreatePasswordField(
        string labelText,
        string placeholder,
        out LineEdit input)
    {
        VBoxContainer field = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        field.AddThemeConstantOverride("separation", 0);

        MarginContainer labelInset = new()
        {
            Name = "LabelInset",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        labelInset.AddThemeConstantOverride("margin_left", 0);
        labelInset.AddThemeConstantOverride("margin_top", 0);
        labelInset.AddThemeConstantOverride("margin_right", 0);
        // Negative bottom margin pulls the input six pixels up toward the label.
        labelInset.AddThemeConstantOverride("margin_bottom", -6);
        field.AddChild(labelInset);

        Label label = new()
        {
            Text = labelText,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        labelInset.AddChild(label);

        input = new LineEdit
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            PlaceholderText = placeholder,
            Secret = true,
        };
        field.AddChild(input);
        return field;
    }

    /// <summary>
    /// Builds the profile card at the end of _homeView. Every layer ignores the mouse, so the card
    /// never takes clicks; RefreshSteamProfileBadge fills in its texts.
    /// </summary>
    private void BuildSteamProfileBadge()
    {
        _steamProfilePanel = new PanelContainer
        {
            Name = "SteamProfileCard",
            CustomMinimumSize = new Vector2(0.0f, 96.0f),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _steamProfilePanel.AddThemeStyleboxOverride("panel", CreateSteamProfileStyle());
        // AddChild appends, so the card follows the home view's scene children such as the Quit
        // button.
        _homeView.AddChild(_steamProfilePanel);

        MarginContainer margin = new()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        margin.AddThemeConstantOverride("margin_left", 12);
        margin.AddThemeConstantOverride("margin_top", 8);
        margin.AddThemeConstantOverride("margin_right", 12);
        margin.AddThemeConstantOverride("margin_bottom", 8);
        _steamProfilePanel.AddChild(margin);

        HBoxContainer content = new()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        content.Alignment = BoxContainer.AlignmentMode.Begin;
        content.AddThemeConstantOverride("separation", 12);
        margin.AddChild(content);

        _steamProfileAvatar = CreateSteamAvatar();
        _steamProfileAvatar.Configure(68, 8);
        _steamProfileAvatar.SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        _steamProfileAvatar.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        content.AddChild(_steamProfileAvatar);

        VBoxContainer details = new()
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        details.Alignment = BoxContainer.AlignmentMode.Center;
        details.AddThemeConstantOverride("separation", 1);
        content.AddChild(details);

        _steamProfileNameLabel = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            ClipText = true,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _steamProfileNameLabel.AddThemeFontSizeOverride("font_size", 14);
        details.AddChild(_steamProfileNameLabel);

        _steamProfileStatusLabel = CreateSteamProfileDetailLabel(
            11,
            new Color(0.84f, 0.72f, 0.52f, 0.92f));
        details.AddChild(_steamProfileStatusLabel);

        _steamProfileOverlayLabel = CreateSteamProfileDetailLabel(
            10,
            new Color(0.72f, 0.66f, 0.58f, 0.86f));
        details.AddChild(_steamProfileOverlayLabel);

        _steamProfileIdLabel = CreateSteamProfileDetailLabel(
            10,
            new Color(0.72f, 0.66f, 0.58f, 0.68f));
        details.AddChild(_steamProfileIdLabel);
    }
    /// <summary>
    /// The display name defaults to the Steam persona name, otherwise to a random name from Player1
    /// to Player999, since Random.Next's upper bound is exclusive.
    /// </summary>
    private void InitializeMultiplayerDefaults()
    {
        string personaName = App.LocalSteamPersonaName;
        _displayNameInput.Text = string.IsNullOrWhiteSpace(personaName)
            ? $"Player{Random.Shared.Next(1, 1000)}"
            : personaName;
        _ipInput.Text = "127.0.0.1";
        _portInput.Text = _defaultPort.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Cancel gets the Back sound and every other button gets Select; text inputs play a sound on
    /// focus moves.
    /// </summary>
    private void BindUiSounds()
    {
        _uiSounds.BindButton(_multiplayerButton, UiSoundKind.Select);
        _uiSounds.BindButton(_settingsButton, UiSoundKind.Select);
        _uiSounds.BindButton(_quitButton, UiSoundKind.Select);
        _uiSounds.BindButton(_createSteamPartyButton, UiSoundKind.Select);
        _uiSounds.BindButton(_refreshFriendLobbiesButton, UiSoundKind.Select);
        _uiSounds.BindButton(_joinButton, UiSoundKind.Select);
        _uiSounds.BindButton(_cancelButton, UiSoundKind.Back);
        _uiSounds.BindFocusMove(_steamPartyPasswordInput);
        _uiSounds.BindFocusMove(_displayNameInput);
        _uiSounds.BindFocusMove(_ipInput);
        _uiSounds.BindFocusMove(_portInput);
    }

    /// <summary>
    /// Each handler here has a matching removal in UnsubscribeEvents; the app subscription lets
    /// join state changes reported by the app refresh this menu.
    /// </summary>
    private void SubscribeEvents()
    {
        _multiplayerButton.Pressed += OnMultiplayerPressed;
        _settingsButton.Pressed += OnSettingsPressed;
        _quitButton.Pressed += OnQuitPressed;
        _createSteamPartyButton.Pressed += OnCreateSteamPartyPressed;
        _refreshFriendLobbiesButton.Pressed += OnRefreshFriendLobbiesPressed;
        _joinButton.Pressed += OnJoinPressed;
        _cancelButton.Pressed += OnCancelPressed;
        GetViewport().SizeChanged += UpdateResponsiveSizing;
        App.ClientJoinStateChanged += RefreshJoinState;
    }

    private void UnsubscribeEvents()
    {
        _multiplayerButton.Pressed -= OnMultiplayerPressed;
        _settingsButton.Pressed -= OnSettingsPressed;
        _quitButton.Pressed -= OnQuitPressed;
        _createSteamPartyButton.Pressed -= OnCreateSteamPartyPressed;
        _refreshFriendLobbiesButton.Pressed -= OnRefreshFriendLobbiesPressed;
        _joinButton.Pressed -= OnJoinPressed;
        _cancelButton.Pressed -= OnCancelPressed;
        // The viewport and _app are checked before use so unsubscribing does not throw when either
        // is unavailable at exit; _app is read directly because App would throw.
        Viewport viewport = GetViewport();
        if (viewport != null)
        {
            viewport.SizeChanged -= UpdateResponsiveSizing;
        }

        if (_app != null)
        {
            _app.ClientJoinStateChanged -= RefreshJoinState;
        }
    }

    /// <summary>
    /// Toggles between Home and Multiplayer, but while a join is pending a press keeps or brings
    /// back the multiplayer screen.
    /// </summary>
    private void OnMultiplayerPressed()
    {
        if (_currentView == MenuView.Multiplayer && !App.IsJoinPending)
        {
            ShowView(MenuView.Home);
            return;
        }

        ShowView(MenuView.Multiplayer);
    }

    /// <summary>
    /// While a join is pending, settings are refused with the Denied sound and the multiplayer
    /// screen is shown instead; otherwise the button toggles between Settings and Home.
    /// </summary>
    private void OnSettingsPressed()
    {
        if (App.IsJoinPending)
        {
            _uiSounds.Play(UiSoundKind.Denied);
            ShowView(MenuView.Multiplayer);
            return;
        }

        if (_currentView == MenuView.Settings)
        {
            ShowView(MenuView.Home);
            return;
        }

        ShowView(MenuView.Settings);
    }

    private void OnQuitPressed()
    {
        GetTree().Quit();
    }

    /// <summary>
    /// The home menu panel stays visible in every view; the content panel appears only for
    /// Multiplayer and Settings. The two menu buttons mirror the active view through ButtonPressed.
    /// Each view change reruns layout and may trigger the one-time lobby auto-refresh.
    /// </summary>
    private void ShowView(MenuView view)
    {
        _currentView = view;
        _homeView.Visible = true;
        _contentCenter.Visible = view != MenuView.Home;
        _multiplayerView.Visible = view == MenuView.Multiplayer;
        _settingsView.Visible = view == MenuView.Settings;
        _multiplayerButton.ButtonPressed = view == MenuView.Multiplayer;
        _settingsButton.ButtonPressed = view == MenuView.Settings;
        UpdateResponsiveSizing();
        MaybeRefreshFriendLobbies();
    }

    /// <summary>
    /// Lays the menu and content panels out as fixed pixel rectangles from the viewport size.
    /// Example with a 1920x1080 viewport on Multiplayer: menu width clamp(518.4, 330, 420) = 420,
    /// content clamp(921.6, 760, 1020) = 921.6, height clamp(626.4, 410, 620) = 620, top floor(460
    /// * 0.42) = 193, left max(32, min(52, 86.4)) = 52, content left 52 + 420 + 20 = 492.
    /// </summary>
    private void UpdateResponsiveSizing()
    {
        // Returns quietly if a size change arrives before BindNodes has set these references.
        if (_menuCenter == null || _contentCenter == null ||
            _menuPanel == null || _contentPanel == null || _settingsPanel == null)
        {
            return;
        }

        Vector2 viewportSize = GetViewportRect().Size;
        float menuWidth = Mathf.Clamp(
            viewportSize.X * 0.27f,
            MenuPanelWidthRange.X,
            MenuPanelWidthRange.Y);
        // Home shows no content panel, so its width is zero and no content region is applied.
        float contentWidth = _currentView switch
        {
            MenuView.Multiplayer => Mathf.Clamp(
                viewportSize.X * 0.48f,
                MultiplayerPanelWidthRange.X,
                MultiplayerPanelWidthRange.Y),
            MenuView.Settings => Mathf.Clamp(
                viewportSize.X * 0.43f,
                SettingsPanelWidthRange.X,
                SettingsPanelWidthRange.Y),
            _ => 0.0f,
        };
        float shellHeight = Mathf.Clamp(
            viewportSize.Y * (_currentView == MenuView.Multiplayer ? 0.58f : 0.54f),
            ShellHeightRange.X,
            _currentView == MenuView.Multiplayer ? 620.0f : ShellHeightRange.Y);
        // Places the shell 42% of the way down the free vertical space, never closer than 48
        // pixels to the top.
        float shellTop = Mathf.Max(
            48.0f,
            Mathf.Floor((viewportSize.Y - shellHeight) * 0.42f));
        float shellLeft = Mathf.Max(
            32.0f,
            Mathf.Min(ShellHorizontalPadding, viewportSize.X * 0.045f));
        float contentLeft = shellLeft + menuWidth + ShellGap;
        // Room between the content panel's left edge and a right margin equal to shellLeft; the
        // content width is cut down to it. For example, Settings at 1280 wide asks for 700 and has
        // 1280 - 417.6 - 52 = 810.4, so it keeps 700.
        float availableContentWidth = Mathf.Max(0.0f, viewportSize.X - contentLeft - shellLeft);
        if (contentWidth > 0.0f)
        {
            contentWidth = Mathf.Min(contentWidth, availableContentWidth);
        }

        ApplyPanelRegions(shellLeft, shellTop, menuWidth, shellHeight, contentLeft, contentWidth);

        // The outer Min stops the settings size from exceeding the space the panel has, even below
        // the range minimum, so the result is min(value, max). Example: 921.6 - 68 = 853.6 wide
        // gives 780; on Home, contentWidth 0 gives the 360 floor, and the clamp up to 600 is cut
        // back to 360. Height works the same way: 620 - 110 = 510 gives 470.
        float settingsPanelWidth = Mathf.Max(360.0f, contentWidth - ContentPanelContentPadding);
        float settingsWidth = Mathf.Min(
            Mathf.Clamp(
                settingsPanelWidth,
                SettingsWidthRange.X,
                SettingsWidthRange.Y),
            settingsPanelWidth);
        float settingsPanelHeight = Mathf.Max(240.0f, shellHeight - 110.0f);
        float settingsHeight = Mathf.Min(
            Mathf.Clamp(
                settingsPanelHeight,
                SettingsHeightRange.X,
                SettingsHeightRange.Y),
            settingsPanelHeight);
        // Minimum sizes match the computed regions so the panels fill them.
        _menuPanel.CustomMinimumSize = new Vector2(menuWidth, shellHeight);
        _contentPanel.CustomMinimumSize = new Vector2(contentWidth, shellHeight);
        _settingsPanel.SetEmbeddedSize(new Vector2(settingsWidth, settingsHeight));
        UpdateMultiplayerBodySizing(contentWidth);
    }

    /// <summary>
    /// Splits the multiplayer content between the lobby list and the tabs; it is skipped in other
    /// views and before BuildMultiplayerLayout. Example: content 921.6 leaves 853.6 inside, the
    /// lobby list gets clamp(290.2, 260, 340) = 290.2, and the tabs get max(360, 853.6 - 290.2 -
    /// 12) = 551.4, where 12 matches the body's separation.
    /// </summary>
    private void UpdateMultiplayerBodySizing(float contentWidth)
    {
        if (_currentView != MenuView.Multiplayer ||
            _multiplayerBody == null ||
            _connectionTabs == null ||
            _friendLobbyPanel == null)
        {
            return;
        }

        float availableWidth = Mathf.Max(0.0f, contentWidth - ContentPanelContentPadding);
        float lobbyWidth = Mathf.Clamp(availableWidth * 0.34f, 260.0f, 340.0f);
        float tabWidth = Mathf.Max(360.0f, availableWidth - lobbyWidth - 12.0f);
        _friendLobbyPanel.CustomMinimumSize = new Vector2(lobbyWidth, 0.0f);
        _connectionTabs.CustomMinimumSize = new Vector2(tabWidth, 0.0f);
    }

    private void ApplyPanelRegions(
        float shellLeft,
        float shellTop,
        float menuWidth,
        float shellHeight,
        float contentLeft,
        float contentWidth)
    {
        SetPixelRegion(_menuCenter, shellLeft, shellTop, menuWidth, shellHeight);
        // When contentWidth is zero, the content region keeps its previous offsets; on Home the
        // content center is hidden anyway.
        if (contentWidth > 0.0f)
        {
            SetPixelRegion(_contentCenter, contentLeft, shellTop, contentWidth, shellHeight);
        }
    }

    /// <summary>
    /// Collapses all anchors to the parent's top-left corner so the offsets become absolute pixel
    /// edges, with right = left + width and bottom = top + height.
    /// </summary>
    private static void SetPixelRegion(Control control, float left, float top, float width, float height)
    {
        control.AnchorLeft = 0.0f;
        control.AnchorTop = 0.0f;
        control.AnchorRight = 0.0f;
        control.AnchorBottom = 0.0f;
        control.OffsetLeft = left;
        control.OffsetTop = top;
        control.OffsetRight = left + width;
        control.OffsetBottom = top + height;
    }

    private static Label CreateSteamProfileDetailLabel(int fontSize, Color color)
    {
        Label label = new()
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            ClipText = true,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        label.AddThemeFontSizeOverride(
            "font_size",
            fontSize);
        label.AddThemeColorOverride(
            "font_color",
            color);
        return label;
    }

    /// <summary>
    /// A blank relay status reads as unknown; otherwise it is trimmed.
    /// </summary>
    private static string FormatRelayStatus(string status)
    {
        return string.IsNullOrWhiteSpace(status) ? "unknown" : status.Trim();
    }

    /// <summary>
    /// Fills the profile card from the app's Steam state. Steam counts as ready only when it is
    /// available and the local ID is nonzero; otherwise the card shows fallback texts and no avatar
    /// texture. When Steam is ready and no texture is cached, one avatar load starts in the
    /// background and calls back into this method when done.
    /// </summary>
    private void RefreshSteamProfileBadge()
    {
        if (_steamProfileAvatar == null ||
            _steamProfileNameLabel == null ||
            _steamProfileStatusLabel == null ||
            _steamProfileOverlayLabel == null ||
            _steamProfileIdLabel == null)
        {
            return;
        }

        // Uses the field rather than App so an unconfigured menu skips the refresh instead of
        // throwing.
        IMainMenuApp? app = _app;
        if (app == null)
        {
            return;
        }

        bool steamReady = app.IsSteamAvailable && app.LocalSteamId != 0ul;
        string personaName = steamReady
            ? DisplaySteamName(app.LocalSteamPersonaName)
            : "Steam";

        _steamProfileNameLabel.Text = personaName;
        _steamProfileStatusLabel.Text = steamReady ? "Steam connected" : "Steam unavailable";
        _steamProfileStatusLabel.AddThemeColorOverride(
            "font_color",
            steamReady
                ? new Color(0.78f, 0.9f, 0.64f, 0.96f)
                : new Color(1.0f, 0.56f, 0.42f, 0.95f));
        string overlayStatus = app.IsSteamOverlayAvailable
            ? "Overlay ready"
            : "Overlay unavailable";
        string relayStatus = FormatRelayStatus(app.SteamRelayStatus);
        _steamProfileOverlayLabel.Text = steamReady
            ? $"{overlayStatus} - Relay {relayStatus}"
            : "Launch through Steam for invites";
        _steamProfileIdLabel.Text = steamReady
            ? $"ID {app.LocalSteamId.ToString(CultureInfo.InvariantCulture)}"
            : "Friends and lobbies disabled";

        // The cached texture is passed only when Steam is ready, so the avatar shows no picture
        // without a ready Steam session.
        _steamProfileAvatar.SetProfile(
            personaName,
            steamReady ? _steamProfileTexture : null,
            isHost: false);

        if (steamReady &&
            _steamProfileTexture == null &&
            !_steamProfileAvatarLoadInFlight)
        {
            _steamProfileAvatarLoadInFlight = true;
            // The discarded task runs to completion on its own and refreshes the card itself.
            _ = LoadSteamProfileAvatarAsync(app.LocalSteamId);
        }
    }

    /// <summary>
    /// Loads the local user's avatar through the app, converts it to a texture and refreshes the
    /// badge. A null image leaves the texture unset, so a later badge refresh starts another load.
    /// If the node has left the tree after the await, nothing is touched and the in-flight flag
    /// stays set.
    /// </summary>
    private async Task LoadSteamProfileAvatarAsync(ulong steamId)
    {
        IMainMenuApp? app = _app;
        if (app == null)
        {
            return;
        }

        try
        {
            SteamLobbyAvatarImage? image = await app.LoadSteamLobbyAvatarAsync(steamId);
            if (!IsInsideTree())
            {
                return;
            }

            if (image != null)
            {
                _steamProfileTexture = Steam.SteamAvatar.CreateTexture(image);
            }

            // Runs while the in-flight flag is still true, so this refresh cannot start a second
            // load; the finally block clears the flag afterwards.
            RefreshSteamProfileBadge();
        }
        finally
        {
            if (IsInsideTree())
            {
                _steamProfileAvatarLoadInFlight = false;
            }
        }
    }

    /// <summary>
    /// Loads the avatar scene through the resource cache; a missing scene, or a root that is not a
    /// SteamAvatar, falls back to a bare new instance.
    /// </summary>
    private static Steam.SteamAvatar CreateSteamAvatar()
    {
        PackedScene? scene = ResourceLoader.Load<PackedScene>(
            SteamAvatarScenePath,
            null,
            ResourceLoader.CacheMode.Reuse);
        return scene?.Instantiate() as Steam.SteamAvatar ?? new Steam.SteamAvatar();
    }

    private static StyleBoxFlat CreateSteamProfileStyle()
    {
        return new StyleBoxFlat
        {
            BgColor = new Color(0.025f, 0.021f, 0.018f, 0.64f),
            BorderColor = new Color(0.84f, 0.64f, 0.38f, 0.16f),
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 4,
            CornerRadiusTopRight = 4,
            CornerRadiusBottomRight = 4,
            CornerRadiusBottomLeft = 4,
        };
    }

    private static StyleBoxFlat CreateMultiplayerSectionStyle()
    {
        return new StyleBoxFlat
        {
            BgColor = new Color(0.035f, 0.03f, 0.026f, 0.52f),
            BorderColor = new Color(0.84f, 0.64f, 0.38f, 0.16f),
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 4,
            CornerRadiusTopRight = 4,
            CornerRadiusBottomRight = 4,
            CornerRadiusBottomLeft = 4,
        };
    }

    /// <summary>
    /// Updates the Steam party section's status text and tooltip and the lobby Refresh button from
    /// Steam availability, the pending join and any running refresh. Called from RefreshJoinState
    /// and after each lobby refresh.
    /// </summary>
    private void RefreshSteamPartyState()
    {
        IMainMenuApp? app = _app;
        if (app == null)
        {
            return;
        }

        bool steamReady = app.IsSteamAvailable && app.LocalSteamId != 0ul;
        // The status line shows only when Steam is unavailable; when ready, the ready color goes
        // onto an empty, hidden label.
        _steamPartyStatusLabel.Visible = !steamReady;
        _steamPartyStatusLabel.Text = steamReady
            ? string.Empty
            : "Steam unavailable";
        _steamPartyStatusLabel.AddThemeColorOverride(
            "font_color",
            steamReady
                ? new Color(0.78f, 0.9f, 0.64f, 0.94f)
                : new Color(1.0f, 0.56f, 0.42f, 0.95f));
        _createSteamPartyButton.TooltipText = steamReady
            ? "Create a Steam lobby"
            : "Steam is not available";
        // Refresh stays off during a pending join, without Steam, or while a query is already
        // running.
        _refreshFriendLobbiesButton.Disabled = app.IsJoinPending ||
            !steamReady ||
            _friendLobbyRefreshInFlight;
    }

    /// <summary>
    /// Auto-refreshes friends' lobbies the first time the multiplayer screen opens with Steam
    /// ready; once _friendLobbyRefreshRequested is set, later visits rely on the Refresh button.
    /// </summary>
    private void MaybeRefreshFriendLobbies()
    {
        if (_currentView != MenuView.Multiplayer ||
            _friendLobbyRefreshRequested)
        {
            return;
        }

        IMainMenuApp? app = _app;
        if (app == null || !app.IsSteamAvailable || app.LocalSteamId == 0ul)
        {
            return;
        }

        // The task is discarded because the refresh updates the list itself when the query
        // completes.
        _ = RefreshFriendLobbiesAsync();
    }

    /// <summary>
    /// async void because it is a button signal handler with no caller to await it.
    /// </summary>
    private async void OnRefreshFriendLobbiesPressed()
    {
        await RefreshFriendLobbiesAsync();
    }

    /// <summary>
    /// Queries friends' lobbies and rebuilds the list. It skips if a query is running; without
    /// Steam it clears the list and shows the unavailable message. The finally block clears the
    /// in-flight flag and updates Refresh through RefreshSteamPartyState whether the query returns
    /// or throws, but only while the node is still in the tree.
    /// </summary>
    private async Task RefreshFriendLobbiesAsync()
    {
        if (_friendLobbyRefreshInFlight)
        {
            return;
        }

        IMainMenuApp? app = _app;
        if (app == null || !app.IsSteamAvailable || app.LocalSteamId == 0ul)
        {
            ClearFriendLobbyRows();
            _friendLobbyStatusLabel.Text = "Steam unavailable";
            return;
        }

        // Set before the await, so a ShowView during the query does not start another one and the
        // one-time auto-refresh is used up.
        _friendLobbyRefreshRequested = true;
        _friendLobbyRefreshInFlight = true;
        _refreshFriendLobbiesButton.Disabled = true;
        _friendLobbyStatusLabel.Text = "Refreshing...";
        // Old rows are queued for deletion before the query, so stale entries do not stay on
        // screen while it runs.
        ClearFriendLobbyRows();

        try
        {
            IReadOnlyList<SteamFriendLobbySession> lobbies =
                await app.ListSteamFriendLobbiesAsync();
            if (!IsInsideTree())
            {
                return;
            }

            PopulateFriendLobbies(lobbies);
        }
        finally
        {
            if (IsInsideTree())
            {
                _friendLobbyRefreshInFlight = false;
                RefreshSteamPartyState();
            }
        }
    }

    /// <summary>
    /// Rebuilds the rows from the query result; the status reads 'No friend lobbies found', '1
    /// friend lobby', or a count such as '3 friend lobbies'.
    /// </summary>
    private void PopulateFriendLobbies(IReadOnlyList<SteamFriendLobbySession> lobbies)
    {
        ClearFriendLobbyRows();
        if (lobbies.Count == 0)
        {
            _friendLobbyStatusLabel.Text = "No friend lobbies found";
            return;
        }

        _friendLobbyStatusLabel.Text = lobbies.Count == 1
            ? "1 friend lobby"
            : $"{lobbies.Count} friend lobbies";
        foreach (SteamFriendLobbySession lobby in lobbies)
        {
            _friendLobbyRows.AddChild(CreateFriendLobbyRow(lobby));
        }
    }

    private void ClearFriendLobbyRows()
    {
        // QueueFree defers deletion to the end of the frame, so freed rows stay children until
        // then and new rows are appended after them.
        foreach (Node child in _friendLobbyRows.GetChildren())
        {
            child.QueueFree();
        }
    }

    /// <summary>
    /// Builds one lobby row: name, lock state and member count on top, a password field only for
    /// locked lobbies, then a detail line and a Join button. The button's lambda captures the
    /// session and that password input, which stays null for open lobbies.
    /// </summary>
    private Control CreateFriendLobbyRow(SteamFriendLobbySession session)
    {
        PanelContainer row = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        row.AddThemeStyleboxOverride("panel", CreateFriendLobbyRowStyle());

        MarginContainer margin = new();
        margin.AddThemeConstantOverride("margin_left", 12);
        margin.AddThemeConstantOverride("margin_top", 10);
        margin.AddThemeConstantOverride("margin_right", 12);
        margin.AddThemeConstantOverride("margin_bottom", 10);
        row.AddChild(margin);

        VBoxContainer content = new()
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        content.AddThemeConstantOverride("separation", 5);
        margin.AddChild(content);

        HBoxContainer top = new() { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        top.Alignment = BoxContainer.AlignmentMode.Center;
        top.AddThemeConstantOverride("separation", 8);
        content.AddChild(top);

        Label nameLabel = new()
        {
            Text = LobbyDisplayName(session.Lobby),
            ClipText = true,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        nameLabel.AddThemeFontSizeOverride("font_size", 14);
        top.AddChild(nameLabel);

        Label lockLabel = new()
        {
            Text = session.Lobby.HasPassword ? "LOCKED" : "OPEN",
            HorizontalAlignment = HorizontalAlignment.Center,
            CustomMinimumSize = new Vector2(62.0f, 0.0f),
        };
        lockLabel.AddThemeFontSizeOverride("font_size", 11);
        lockLabel.AddThemeColorOverride(
            "font_color",
            session.Lobby.HasPassword
                ? new Color(1.0f, 0.72f, 0.42f, 0.95f)
                : new Color(0.78f, 0.9f, 0.64f, 0.95f));
        top.AddChild(lockLabel);

        Label playersLabel = new()
        {
            Text = $"{session.Lobby.MemberCount}/{session.Lobby.MaxMembers}",
            HorizontalAlignment = HorizontalAlignment.Right,
            CustomMinimumSize = new Vector2(52.0f, 0.0f),
        };
        playersLabel.AddThemeFontSizeOverride("font_size", 12);
        playersLabel.AddThemeColorOverride("font_color", new Color(0.78f, 0.71f, 0.58f, 0.9f));
        top.AddChild(playersLabel);

        LineEdit? passwordInput = null;
        if (session.Lobby.HasPassword)
        {
            content.AddChild(CreatePasswordField("Password", "Password", out passwordInput));
            _uiSounds.BindFocusMove(passwordInput);
        }

        Label detailLabel = new()
        {
            Text = LobbyDetailText(session),
            ClipText = true,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        detailLabel.AddThemeFontSizeOverride("font_size", 12);
        detailLabel.AddThemeColorOverride(
            "font_color",
            new Color(0.78f, 0.71f, 0.58f, 0.88f));
        content.AddChild(detailLabel);

        Button joinButton = new()
        {
            Text = "Join",
            CustomMinimumSize = new Vector2(0.0f, 38.0f),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            Disabled = App.IsJoinPending || !App.IsSteamAvailable,
        };
        // Nothing awaits this async lambda, so JoinFriendLobbyAsync reports a non-Ok Error itself
        // through ShowError.
        joinButton.Pressed += async () =>
            await JoinFriendLobbyAsync(session, passwordInput);
        _uiSounds.BindButton(joinButton, UiSoundKind.Select);
        content.AddChild(joinButton);

        return row;
    }

    /// <summary>
    /// Starts a Steam lobby join. It refuses while another join is pending, and a locked lobby with
    /// a blank password plays Denied and shows an error before any request. Open lobbies send an
    /// empty password. A non-Ok result is shown only if the menu is still in the tree after the
    /// await.
    /// </summary>
    private async Task JoinFriendLobbyAsync(SteamFriendLobbySession session, LineEdit? passwordInput)
    {
        if (App.IsJoinPending)
        {
            return;
        }

        string password = passwordInput?.Text ?? string.Empty;
        if (session.Lobby.HasPassword && string.IsNullOrWhiteSpace(password))
        {
            _uiSounds.Play(UiSoundKind.Denied);
            ShowError("Lobby password is required");
            return;
        }

        // Clears any earlier error before the request; on success it stays hidden, and the menu
        // otherwise learns of join changes through RefreshJoinState.
        _errorLabel.Visible = false;
        Error error = await App.BeginSteamFriendLobbyJoinAsync(
            session.Lobby.LobbyId,
            password);
        if (!IsInsideTree())
        {
            return;
        }

        if (error != Error.Ok)
        {
            _uiSounds.Play(UiSoundKind.Denied);
            ShowError($"Join Steam lobby failed: {error}");
        }
    }

    /// <summary>
    /// Uses the lobby's trimmed server_name metadata, falling back to 'Steam Lobby' plus the ID
    /// when that entry is missing or blank.
    /// </summary>
    private static string LobbyDisplayName(SteamLobbySession lobby)
    {
        return lobby.Metadata.TryGetValue("server_name", out string? name) &&
               !string.IsNullOrWhiteSpace(name)
            ? name.Trim()
            : $"Steam Lobby {lobby.LobbyId.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>
    /// Joins the description and the friend summary with ' - '; for example, the description
    /// 'Casual' with friends A, B and C gives 'Casual - With A, B +1'. With neither part it reads
    /// 'Steam relay lobby'.
    /// </summary>
    private static string LobbyDetailText(SteamFriendLobbySession session)
    {
        List<string> parts = [];
        if (session.Lobby.Metadata.TryGetValue(
                "server_description",
                out string? description) &&
            !string.IsNullOrWhiteSpace(description))
        {
            parts.Add(description.Trim());
        }

        if (session.Friends.Count > 0)
        {
            parts.Add(FriendSummary(session.Friends));
        }

        return parts.Count == 0
            ? "Steam relay lobby"
            : string.Join(" - ", parts);
    }

    /// <summary>
    /// Names at most two friends and counts the rest: one friend gives 'With A', two give 'With A,
    /// B', and five give 'With A, B +3'. An empty list gives an empty string, though
    /// LobbyDetailText only calls this with at least one friend.
    /// </summary>
    private static string FriendSummary(IReadOnlyList<SteamLobbyFriend> friends)
    {
        if (friends.Count == 0)
        {
            return string.Empty;
        }

        if (friends.Count == 1)
        {
            return $"With {friends[0].DisplayName}";
        }

        List<string> names = [];
        for (int i = 0; i < friends.Count && i < 2; i++)
        {
            names.Add(friends[i].DisplayName);
        }

        int remaining = friends.Count - names.Count;
        return remaining > 0
            ? $"With {string.Join(", ", names)} +{remaining}"
            : $"With {string.Join(", ", names)}";
    }

    private static StyleBoxFlat CreateFriendLobbyRowStyle()
    {
        return new StyleBoxFlat
        {
            BgColor = new Color(0.02f, 0.017f, 0.014f, 0.72f),
            BorderColor = new Color(0.84f, 0.64f, 0.38f, 0.14f),
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 4,
            CornerRadiusTopRight = 4,
            CornerRadiusBottomRight = 4,
            CornerRadiusBottomLeft = 4,
        };
    }

    /// <summary>
    /// Blank names become 'Steam User'; other names are trimmed.
    /// </summary>
    private static string DisplaySteamName(string name)
    {
        return string.IsNullOrWhiteSpace(name)
            ? "Steam User"
            : name.Trim();
    }

    /// <summary>
    /// Validates the direct connect form and asks the app to connect. The name is normalized and
    /// checked first, then written back, and only then is the port checked, so a bad port still
    /// leaves the normalized name in the field.
    /// </summary>
    private void OnJoinPressed()
    {
        string displayName = MatchJoinPolicy.NormalizeDisplayName(_displayNameInput.Text);
        // Only a null Text falls back to the loopback address; a blank field gives an empty host.
        string host = _ipInput.Text?.Trim() ?? "127.0.0.1";

        if (string.IsNullOrEmpty(displayName))
        {
            _uiSounds.Play(UiSoundKind.Denied);
            ShowError("Display name is required");
            return;
        }

        _displayNameInput.Text = displayName;

        // Accepts ports 1 to 65535; '0', '70000' or non-numeric text play Denied and show 'Invalid
        // port'.
        if (!int.TryParse(_portInput.Text, out int port) || port <= 0 || port > 65535)
        {
            _uiSounds.Play(UiSoundKind.Denied);
            ShowError("Invalid port");
            return;
        }

        _errorLabel.Visible = false;
        // BeginJoin returns an Error directly, and a non-Ok one is shown here; the menu otherwise
        // learns of join changes through ClientJoinStateChanged.
        Error error = App.BeginJoin(displayName, host, port);
        if (error != Error.Ok)
        {
            _uiSounds.Play(UiSoundKind.Denied);
            ShowError($"Connect failed: {error}");
        }
    }

    /// <summary>
    /// async void signal handler. The password is passed as typed, empty included, matching the
    /// field's 'Optional' placeholder, and errors are shown only if the menu is still in the tree
    /// after the await.
    /// </summary>
    private async void OnCreateSteamPartyPressed()
    {
        _errorLabel.Visible = false;
        Error error = await App.BeginSteamPartyAsync(_steamPartyPasswordInput.Text);
        if (!IsInsideTree())
        {
            return;
        }

        if (error != Error.Ok)
        {
            _uiSounds.Play(UiSoundKind.Denied);
            ShowError($"Create Steam party failed: {error}");
        }
    }

    private void OnCancelPressed()
    {
        App.CancelJoin();
    }

    /// <summary>
    /// Handler for ClientJoinStateChanged and the last step of _Ready. A pending join locks the
    /// inputs, shows Cancel and the status text, forces the multiplayer screen and hides errors;
    /// otherwise any error the app reports is shown on the multiplayer screen.
    /// </summary>
    private void RefreshJoinState()
    {
        IMainMenuApp? app = _app;
        if (app == null)
        {
            return;
        }
        
        bool pending = app.IsJoinPending;
        _steamPartyPasswordInput.Editable = !pending;
        _displayNameInput.Editable = !pending;
        _ipInput.Editable = !pending;
        _portInput.Editable = !pending;
        // Creating a Steam party also needs Steam, while a direct join only needs no pending join.
        _createSteamPartyButton.Disabled = pending || !app.IsSteamAvailable;
        _joinButton.Disabled = pending;

        _cancelButton.Visible = pending;
        _cancelButton.Disabled = !pending;
        RefreshSteamPartyState();

        _statusLabel.Visible = pending;
        _statusLabel.Text = pending ? app.JoinStatusText : string.Empty;

        if (pending)
        {
            ShowView(MenuView.Multiplayer);
            _errorLabel.Visible = false;
            return;
        }

        // PeekLastError's result decides whether the menu switches to the multiplayer screen to
        // show the error.
        string error = app.PeekLastError();
        if (!string.IsNullOrEmpty(error))
        {
            ShowView(MenuView.Multiplayer);
            ShowError(error);
            return;
        }
        
        _errorLabel.Visible = false;
    }

    /// <summary>
    /// Used for every error message; the label stays visible until a later action or
    /// RefreshJoinState hides it.
    /// </summary>
    private void ShowError(string message)
    {
        _errorLabel.Text = message;
        _errorLabel.Visible = true;
    }
}
