/*
 * The in-match pause menu binds its scene nodes by name, wires its buttons to match actions,
 * switches between a match page and a settings page, and lays out its dock to fit the viewport.
 * Bind supplies the actions and the state store. _Ready must find every required node, or no
 * buttons are wired and Render does nothing. Render takes pushed EscMenuHudState snapshots and
 * rebuilds the vote buttons only when the option list changes. Open and Close copy the open flag
 * into the store and into an optional Steam lobby panel, which sits beside the content panel in
 * the dock and re-runs layout whenever its visibility is resolved.
 */
using System.Linq;
using ButlersMansion.Core.Logging;
using ButlersMansion.UI.Audio;
using ButlersMansion.UI.Connected;
using ButlersMansion.UI.Match.Actions;
using ButlersMansion.UI.Match.State;
using ButlersMansion.UI.Settings;
using Godot;

namespace ButlersMansion.UI.Match;

public partial class EscMenu : Control
{
    /// <summary>
    /// Each range stores its lower bound in X and its upper bound in Y, in pixels;
    /// UpdateResponsiveSizing reads them as clamp limits.
    /// </summary>
    private static readonly Vector2 DockHeightRange = new(640, 700);
    private static readonly Vector2 ContentWidthRange = new(760, 820);
    private static readonly Vector2 SettingsWidthRange = new(380, 760);
    private static readonly Vector2 SettingsHeightRange = new(420, 500);
    private const float SteamPanelWidth = 300;
    private const float SteamPanelMinWidth = 220;
    private const float DockGap = 12;
    private const float DockSidePadding = 48;
    private const float DockVerticalPadding = 64;
    private const float ContentHorizontalPadding = 36;
    private const float SettingsVerticalChrome = 140;

    private Control? _menuDock;
    private PanelContainer? _navPanel;
    private PanelContainer? _contentPanel;
    private SteamLobbyPanel? _steamLobbyPanel;
    private Control? _views;
    private Control? _matchView;
    private Control? _settingsView;
    private SettingsPanel? _settingsPanel;
    private Label? _statusLabel;
    private Button? _resumeButton;
    private Button? _matchButton;
    private Button? _settingsButton;
    private Button? _bellButton;
    private Label? _devLabel;
    private VBoxContainer? _devActions;
    private Label? _voteLabel;
    private VBoxContainer? _voteOptions;
    private Label? _voteLedgerLabel;
    private Button? _resetButton;
    private Button? _leaveButton;
    private Button? _quitButton;
    private MatchHudActions? _actions;
    private MatchHudStateStore? _store;
    private EscMenuHudState _state = EscMenuHudState.Empty;
    /// <summary>
    /// Joined "peerId:label" pairs for the vote buttons currently built; empty means no vote
    /// buttons exist.
    /// </summary>
    private string _voteOptionsSignature = string.Empty;
    private bool _isOpen;
    /// <summary>
    /// False when BindSceneNodes found a required node missing; event wiring, unwiring and Render
    /// all check it first.
    /// </summary>
    private bool _sceneReady;
    private EscMenuPage _currentPage;
    private UiSoundDeck? _uiSounds;

    private enum EscMenuPage
    {
        Match,
        Settings
    }

    public bool IsOpen => _isOpen;

    public override void _Ready()
    {
        // If binding fails, the menu hides and returns before any events or sounds are wired.
        _sceneReady = BindSceneNodes();
        if (!_sceneReady)
        {
            Visible = false;
            return;
        }

        SubscribeUiEvents();
        _uiSounds = new UiSoundDeck(this);
        BindUiSounds();
        SubscribeViewportEvents();
        UpdateResponsiveSizing();
        Visible = false;
        // The empty state hides the voting widgets and clears the status text until the first real
        // snapshot arrives.
        Render(EscMenuHudState.Empty);
    }

    public override void _ExitTree()
    {
        UnsubscribeUiEvents();
        UnsubscribeViewportEvents();
        if (_steamLobbyPanel != null)
            _steamLobbyPanel.VisibilityResolved -= UpdateResponsiveSizing;
    }

    /// <summary>
    /// Actions and store may stay null; every use goes through ?., so clicks and open/close then
    /// reach only this control.
    /// </summary>
    public void Bind(MatchHudActions actions, MatchHudStateStore store)
    {
        _actions = actions;
        _store = store;
    }

    /// <summary>
    /// Moves the panel into the dock, which must be an HBoxContainer so the panel lines up beside
    /// the content. A different panel attached earlier loses its layout handler and is removed from
    /// the dock if it is still there.
    /// </summary>
    public void AttachSteamLobbyPanel(SteamLobbyPanel panel)
    {
        if (_menuDock is not HBoxContainer dock)
        {
            Log.Error("UI", "ESC menu dock is not an HBoxContainer; cannot attach Steam lobby panel.");
            return;
        }

        if (_steamLobbyPanel != null && _steamLobbyPanel != panel)
        {
            _steamLobbyPanel.VisibilityResolved -= UpdateResponsiveSizing;
            if (_steamLobbyPanel.GetParent() == dock)
                dock.RemoveChild(_steamLobbyPanel);
        }

        _steamLobbyPanel = panel;
        // A panel parented elsewhere is detached from its old parent first, because Godot rejects
        // AddChild on a node that already has a parent.
        if (panel.GetParent() != dock)
        {
            panel.GetParent()?.RemoveChild(panel);
            dock.AddChild(panel);
        }

        panel.SizeFlagsHorizontal = SizeFlags.Fill;
        panel.SizeFlagsVertical = SizeFlags.Fill;
        panel.VisibilityResolved += UpdateResponsiveSizing;
        // Syncs the new panel with the menu's current open flag so a panel attached mid-pause
        // shows at once.
        panel.SetOpen(_isOpen);
        UpdateResponsiveSizing();
    }

    /// <summary>
    /// Opening always returns to the match page, whichever page was showing when the menu closed.
    /// </summary>
    public void Open()
    {
        _isOpen = true;
        ShowPage(EscMenuPage.Match);
        UpdateResponsiveSizing();
        Visible = true;
        _store?.SetEscMenuOpen(true);
        _steamLobbyPanel?.SetOpen(true);
    }

    public void Close()
    {
        _isOpen = false;
        Visible = false;
        _store?.SetEscMenuOpen(false);
        _steamLobbyPanel?.SetOpen(false);
    }

    public void Toggle()
    {
        if (_isOpen)
            Close();
        else
            Open();
    }

    /// <summary>
    /// Ignored until the scene is bound. The bell is both hidden and disabled when a meeting can't
    /// be called. The dev label and dev actions show only if the bell or the reset button is
    /// visible.
    /// </summary>
    public void Render(EscMenuHudState state)
    {
        if (!_sceneReady || _statusLabel == null || _bellButton == null || _resetButton == null)
            return;

        _state = state;
        _statusLabel.Text = state.StatusText;
        _bellButton.Disabled = !state.CanCallMeeting;
        _bellButton.Visible = state.CanCallMeeting;
        _resetButton.Visible = state.ShowReset;
        // Re-enables reset on every render, undoing the disable that OnResetClicked applies to
        // block double presses.
        _resetButton.Disabled = false;
        var showDev = _bellButton.Visible || _resetButton.Visible;
        if (_devLabel != null)
            _devLabel.Visible = showDev;
        if (_devActions != null)
            _devActions.Visible = showDev;
        RenderVoting(state);
    }

    /// <summary>
    /// Every located node is required except DevLabel, which Render and the checks below treat as
    /// optional.
    /// </summary>
    private bool BindSceneNodes()
    {
        _menuDock = FindSceneNode<Control>("MenuDock");
        _navPanel = FindSceneNode<PanelContainer>("NavPanel");
        _contentPanel = FindSceneNode<PanelContainer>("ContentPanel");
        _views = FindSceneNode<Control>("Views");
        _matchView = FindSceneNode<Control>("MatchView");
        _settingsView = FindSceneNode<Control>("SettingsView");
        _settingsPanel = FindSceneNode<SettingsPanel>("SettingsPanel");
        _statusLabel = FindSceneNode<Label>("StatusLabel");
        _resumeButton = FindSceneNode<Button>("ResumeButton");
        _matchButton = FindSceneNode<Button>("MatchButton");
        _settingsButton = FindSceneNode<Button>("SettingsButton");
        _bellButton = FindSceneNode<Button>("BellButton");
        _devLabel = FindSceneNode<Label>("DevLabel");
        _devActions = FindSceneNode<VBoxContainer>("DevActions");
        _voteLabel = FindSceneNode<Label>("VoteLabel");
        _voteOptions = FindSceneNode<VBoxContainer>("VoteOptions");
        _voteLedgerLabel = FindSceneNode<Label>("VoteLedgerLabel");
        _resetButton = FindSceneNode<Button>("ResetButton");
        _leaveButton = FindSceneNode<Button>("LeaveButton");
        _quitButton = FindSceneNode<Button>("QuitButton");

        if (_menuDock != null &&
            _navPanel != null &&
            _contentPanel != null &&
            _views != null &&
            _matchView != null &&
            _settingsView != null &&
            _settingsPanel != null &&
            _statusLabel != null &&
            _resumeButton != null &&
            _matchButton != null &&
            _settingsButton != null &&
            _bellButton != null &&
            _voteLabel != null &&
            _devActions != null &&
            _voteOptions != null &&
            _voteLedgerLabel != null &&
            _resetButton != null &&
            _leaveButton != null &&
            _quitButton != null)
            return true;

        Log.Error("UI", "ESC menu scene is missing one or more required nodes.");
        return false;
    }

    private void SubscribeUiEvents()
    {
        if (!_sceneReady)
            return;

        _resumeButton!.Pressed += OnResumeClicked;
        _matchButton!.Pressed += OnMatchClicked;
        _settingsButton!.Pressed += OnSettingsClicked;
        _bellButton!.Pressed += OnBellClicked;
        _resetButton!.Pressed += OnResetClicked;
        _leaveButton!.Pressed += OnLeaveClicked;
        _quitButton!.Pressed += OnQuitClicked;
    }

    /// <summary>
    /// Vote buttons built later get their Select sound in RenderVoting, not here.
    /// </summary>
    private void BindUiSounds()
    {
        if (_uiSounds == null ||
            _resumeButton == null ||
            _matchButton == null ||
            _settingsButton == null ||
            _bellButton == null ||
            _resetButton == null ||
            _leaveButton == null ||
            _quitButton == null)
            return;
        _uiSounds.BindButton(_resumeButton, UiSoundKind.Back);
        _uiSounds.BindButton(_matchButton, UiSoundKind.Tab);
        _uiSounds.BindButton(_settingsButton, UiSoundKind.Tab);
        _uiSounds.BindButton(_bellButton, UiSoundKind.Select);
        _uiSounds.BindButton(_resetButton, UiSoundKind.Select);
        _uiSounds.BindButton(_leaveButton, UiSoundKind.Back);
        _uiSounds.BindButton(_quitButton, UiSoundKind.Back);
    }

    private void UnsubscribeUiEvents()
    {
        if (!_sceneReady)
            return;

        if (_resumeButton != null)
            _resumeButton.Pressed -= OnResumeClicked;
        if (_matchButton != null)
            _matchButton.Pressed -= OnMatchClicked;
        if (_settingsButton != null)
            _settingsButton.Pressed -= OnSettingsClicked;
        if (_bellButton != null)
            _bellButton.Pressed -= OnBellClicked;
        if (_resetButton != null)
            _resetButton.Pressed -= OnResetClicked;
        if (_leaveButton != null)
            _leaveButton.Pressed -= OnLeaveClicked;
        if (_quitButton != null)
            _quitButton.Pressed -= OnQuitClicked;
    }

    /// <summary>
    /// Any viewport resize re-runs layout, so the dock stays centred and within its clamps.
    /// </summary>
    private void SubscribeViewportEvents()
    {
        var viewport = GetViewport();
        if (viewport != null)
            viewport.SizeChanged += UpdateResponsiveSizing;
    }

    private void UnsubscribeViewportEvents()
    {
        var viewport = GetViewport();
        if (viewport != null)
            viewport.SizeChanged -= UpdateResponsiveSizing;
    }

    /// <summary>
    /// At 1920x1080 with no Steam panel: side padding clamp(67.2, 24, 48) = 48, vertical padding
    /// 59.4, available width 1824, content min(clamp(806.4, 760, 820), 1824) = 806.4, dock height
    /// min(clamp(702, 640, 700), 961.2) = 700, left floor(556.8) = 556, top 190, settings size
    /// (760, 500).
    /// </summary>
    private void UpdateResponsiveSizing()
    {
        if (_menuDock == null || _navPanel == null || _contentPanel == null || _views == null || _settingsView == null || _settingsPanel == null)
            return;

        // A missing panel counts as hidden, so no Steam slot is reserved.
        var steamPanelVisible = _steamLobbyPanel?.Visible == true;
        var viewportSize = GetViewportRect().Size;
        var sidePadding = Mathf.Clamp(viewportSize.X * 0.035f, 24, DockSidePadding);
        var verticalPadding = Mathf.Clamp(viewportSize.Y * 0.055f, 32, DockVerticalPadding);
        var available = new Vector2(
            Mathf.Max(420, viewportSize.X - sidePadding * 2),
            Mathf.Max(320, viewportSize.Y - verticalPadding * 2));
        var steamWidth = steamPanelVisible
            ? Mathf.Min(SteamPanelWidth, Mathf.Max(SteamPanelMinWidth, available.X * 0.28f))
            : 0;
        var steamSlotWidth = steamPanelVisible ? DockGap + steamWidth : 0;
        var contentWidth = Mathf.Min(Mathf.Clamp(viewportSize.X * 0.42f, ContentWidthRange.X, ContentWidthRange.Y), Mathf.Max(360, available.X - steamSlotWidth));

        // When the Steam panel squeezes content below 420, width shifts back from the panel. At a
        // width of 640, available is 592, the panel is 220 and content is 360; after this branch
        // the panel is max(200, 160) = 200 and content is max(360, 380) = 380.
        if (steamPanelVisible && contentWidth < 420)
        {
            steamWidth = Mathf.Max(200, available.X - DockGap - 420);
            steamSlotWidth = DockGap + steamWidth;
            contentWidth = Mathf.Max(360, available.X - steamSlotWidth);
        }

        var dockHeight = Mathf.Min(Mathf.Clamp(viewportSize.Y * 0.65f, DockHeightRange.X, DockHeightRange.Y), available.Y);
        var dockWidth = contentWidth + steamSlotWidth;
        // Centres the dock, flooring to whole pixels, but never closer to the edge than the
        // padding.
        var dockLeft = Mathf.Max(sidePadding, Mathf.Floor((viewportSize.X - dockWidth) * 0.5f));
        var dockTop = Mathf.Max(verticalPadding, Mathf.Floor((viewportSize.Y - dockHeight) * 0.5f));
        var settingsWidth = Mathf.Max(380, contentWidth - ContentHorizontalPadding);
        var settingsHeight = Mathf.Max(280, dockHeight - SettingsVerticalChrome);
        // Taking the minimum with the raw value means each range caps the size at its upper bound
        // but never raises it: a raw height of 300 stays 300, not 420.
        var settingsSize = new Vector2(
            Mathf.Min(Mathf.Clamp(settingsWidth, SettingsWidthRange.X, SettingsWidthRange.Y), settingsWidth),
            Mathf.Min(Mathf.Clamp(settingsHeight, SettingsHeightRange.X, SettingsHeightRange.Y), settingsHeight));

        // All four anchors at 0 make the offsets absolute pixel positions from the parent's
        // top-left corner.
        _menuDock.CustomMinimumSize = new Vector2(dockWidth, dockHeight);
        _menuDock.AnchorLeft = 0;
        _menuDock.AnchorTop = 0;
        _menuDock.AnchorRight = 0;
        _menuDock.AnchorBottom = 0;
        _menuDock.OffsetLeft = dockLeft;
        _menuDock.OffsetTop = dockTop;
        _menuDock.OffsetRight = dockLeft + dockWidth;
        _menuDock.OffsetBottom = dockTop + dockHeight;
        _navPanel.CustomMinimumSize = new Vector2(0, 38);
        _contentPanel.CustomMinimumSize = new Vector2(contentWidth, dockHeight);
        _views.CustomMinimumSize = settingsSize;
        _settingsView.CustomMinimumSize = settingsSize;
        _settingsPanel.SetEmbeddedSize(settingsSize);
        // Pins the settings panel to the top-left of its view at exactly the computed size,
        // overriding whatever anchors the scene gave it.
        SetTopLeftRegion(_settingsPanel, settingsSize);
        if (_steamLobbyPanel != null)
            _steamLobbyPanel.CustomMinimumSize = new Vector2(steamWidth, dockHeight);
    }

    private static void SetTopLeftRegion(Control control, Vector2 size)
    {
        control.AnchorLeft = 0;
        control.AnchorTop = 0;
        control.AnchorRight = 0;
        control.AnchorBottom = 0;
        control.OffsetLeft = 0;
        control.OffsetTop = 0;
        control.OffsetRight = size.X;
        control.OffsetBottom = size.Y;
    }

    /// <summary>
    /// Labels are refreshed on every render, but buttons are rebuilt only when the signature
    /// differs, so repeated identical snapshots keep the same button nodes.
    /// </summary>
    private void RenderVoting(EscMenuHudState state)
    {
        if (_voteLabel == null || _voteOptions == null || _voteLedgerLabel == null)
            return;

        _voteLabel.Visible = state.ShowVoting;
        _voteOptions.Visible = state.ShowVoting;
        _voteLedgerLabel.Visible = state.ShowVoting;

        if (!state.ShowVoting)
        {
            // Frees leftover buttons once when voting ends and skips the clear on later renders
            // while voting stays hidden.
            if (_voteOptionsSignature.Length > 0)
            {
                ClearVoteOptions();
                _voteOptionsSignature = string.Empty;
            }
            return;
        }

        _voteLabel.Text = state.VoteLabelText;
        _voteLedgerLabel.Text = state.VoteLedgerText;
        // For options (3, "Cook") and (5, "Maid") the signature is "3:Cook|5:Maid"; a changed
        // label, id or order triggers a rebuild.
        var signature = string.Join("|", state.VoteOptions.Select(option => $"{option.TargetPeerId}:{option.Label}"));
        if (_voteOptionsSignature == signature)
            return;

        ClearVoteOptions();
        foreach (var option in state.VoteOptions)
        {
            // Copied into a local so each button's handler captures its own target id.
            var targetPeerId = option.TargetPeerId;
            var voteButton = new Button
            {
                Text = option.Label,
                CustomMinimumSize = new Vector2(0, 38)
            };
            _uiSounds?.BindButton(voteButton, UiSoundKind.Select);
            voteButton.Pressed += () => CastVote(targetPeerId);
            _voteOptions.AddChild(voteButton);
        }
        _voteOptionsSignature = signature;
    }

    private void ClearVoteOptions()
    {
        if (_voteOptions == null)
            return;

        // Each child is detached at once so the container stops laying it out, then QueueFree
        // deletes it safely at the end of the frame.
        foreach (var child in _voteOptions.GetChildren())
        {
            _voteOptions.RemoveChild(child);
            child.QueueFree();
        }
    }

    private void OnResumeClicked()
    {
        Close();
    }

    private void OnMatchClicked()
    {
        ShowPage(EscMenuPage.Match);
    }

    private void OnSettingsClicked()
    {
        ShowPage(EscMenuPage.Settings);
    }

    private void ShowPage(EscMenuPage page)
    {
        _currentPage = page;
        if (_matchView != null)
            _matchView.Visible = page == EscMenuPage.Match;
        if (_settingsView != null)
            _settingsView.Visible = page == EscMenuPage.Settings;
        if (_matchButton != null)
            _matchButton.ButtonPressed = page == EscMenuPage.Match;
        if (_settingsButton != null)
            _settingsButton.ButtonPressed = page == EscMenuPage.Settings;
        UpdateResponsiveSizing();
    }

    /// <summary>
    /// Disabled before acting so a second press can't call another meeting; the next Render sets
    /// the state from CanCallMeeting again.
    /// </summary>
    private void OnBellClicked()
    {
        if (_bellButton != null)
            _bellButton.Disabled = true;
        _actions?.CallMeeting();
        Close();
    }

    private void OnResetClicked()
    {
        if (_resetButton != null)
            _resetButton.Disabled = true;
        _actions?.ResetToPrepare();
        Close();
    }

    /// <summary>
    /// Leaving does not close the menu here; what happens next is up to the actions object.
    /// </summary>
    private void OnLeaveClicked()
    {
        _actions?.LeaveMatch();
    }

    private void OnQuitClicked()
    {
        GetTree().Quit();
    }

    private void CastVote(int targetPeerId)
    {
        _actions?.CastVote(targetPeerId);
    }

    /// <summary>
    /// Tries the scene-unique name (%Name) first, then a recursive search by name that also matches
    /// nodes the scene doesn't own. Returns null if no node is found or the node found isn't a T.
    /// </summary>
    private T? FindSceneNode<T>(string nodeName) where T : Node
    {
        var uniqueNode = GetNodeOrNull<T>($"%{nodeName}");
        if (uniqueNode != null)
            return uniqueNode;

        return FindChild(nodeName, recursive: true, owned: false) as T;
    }
}
