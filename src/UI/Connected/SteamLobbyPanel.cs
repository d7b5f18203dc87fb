/*
 * Shows the current Steam lobby as a Godot panel: a header with a member count, a grid of member
 * cards with avatars, a hint line and an invite button. The panel is visible only while SetOpen
 * has opened it and the runtime reports an available lobby, and VisibilityResolved fires when that
 * state flips. Renders come from four sources: a two-second poll in _Process, SetOpen, deferred
 * lobby-change events, and finished avatar loads. Render rebuilds the cards only when a signature
 * of the lobby and member state changes, unless forced. Configure must attach a runtime, or the
 * panel stays hidden.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using ButlersMansion.Core.Logging;
using ButlersMansion.Match;
using ButlersMansion.Platform.Steam;
using ButlersMansion.UI.Steam;

namespace ButlersMansion.UI.Connected;

public partial class SteamLobbyPanel : PanelContainer
{
    private const string SteamAvatarScenePath = "res://src/UI/Steam/steam_avatar.tscn";
    /// <summary>
    /// Seconds between polled renders. A polled render still skips the card rebuild when the
    /// signature is unchanged.
    /// </summary>
    private const float RefreshIntervalSeconds = 2f;
    private const int PortraitSize = 64;
    private const int AvatarInset = 8;
    /// <summary>
    /// Four pixels wider than the 64-pixel portrait, so names get a little more room than the
    /// avatar.
    /// </summary>
    private const int MemberCardWidth = 68;
    private const int MemberGridColumns = 4;

    /// <summary>
    /// Loaded avatar textures keyed by Steam id. This class only adds entries, so a texture is
    /// reused across rebuilds and lobby changes.
    /// </summary>
    private readonly Dictionary<ulong, Texture2D> _avatarTextures = [];
    /// <summary>
    /// Ids with a pending load. This stops repeated renders from starting duplicate requests for
    /// the same avatar.
    /// </summary>
    private readonly HashSet<ulong> _avatarLoadsInFlight = [];

    private IMatchUiRuntime? _runtime;
    private Label? _titleLabel;
    private Label? _countLabel;
    private Label? _hintLabel;
    private GridContainer? _membersGrid;
    private Button? _inviteButton;
    private PackedScene? _steamAvatarScene;
    /// <summary>
    /// Counts down to the next polled render. It starts at zero, so the first frame after opening
    /// renders at once.
    /// </summary>
    private float _refreshTimer;
    private bool _isOpen;
    /// <summary>
    /// Signature of the last rendered card set. Resetting it to empty forces a mismatch, because
    /// BuildSignature never returns an empty string.
    /// </summary>
    private string _signature = string.Empty;

    /// <summary>
    /// Raised only when Visible actually changes, not on every visibility check.
    /// </summary>
    public event System.Action? VisibilityResolved;

    /// <summary>
    /// Unsubscribes the previous runtime first, so calling this again never leaves a second handler
    /// attached.
    /// </summary>
    public void Configure(IMatchUiRuntime runtime)
    {
        if (_runtime is not null)
        {
            _runtime.SteamLobbyChanged -= OnSteamLobbyChanged;
        }

        _runtime = runtime;
        _runtime.SteamLobbyChanged += OnSteamLobbyChanged;
    }

    public override void _Ready()
    {
        Name = "SteamLobbyPanel";
        MouseFilter = MouseFilterEnum.Stop;
        // Starts hidden. UpdatePanelVisibility shows the panel only once it is open and a lobby
        // exists.
        Visible = false;
        SizeFlagsVertical = SizeFlags.Fill;
        AddThemeStyleboxOverride("panel", CreatePanelShellStyle());

        // If this yields nothing usable, CreateSteamAvatar falls back to a plain SteamAvatar.
        _steamAvatarScene = GD.Load<PackedScene>(SteamAvatarScenePath);
        BuildLayout();
        SetProcess(true);
    }

    public override void _ExitTree()
    {
        if (_runtime is not null)
        {
            _runtime.SteamLobbyChanged -= OnSteamLobbyChanged;
        }
    }

    public override void _Process(double delta)
    {
        // Runs every frame, even while closed, so the panel follows lobby availability without
        // waiting for an event.
        UpdatePanelVisibility();
        if (!_isOpen || !Visible)
        {
            return;
        }

        // At 60 frames per second, delta is about 0.0167, so roughly 120 frames pass before the
        // timer reaches zero, renders, and resets to 2.
        _refreshTimer -= (float)delta;
        if (_refreshTimer > 0f)
        {
            return;
        }

        _refreshTimer = RefreshIntervalSeconds;
        Render();
    }

    public void SetOpen(bool isOpen)
    {
        _isOpen = isOpen;
        UpdatePanelVisibility();
        if (Visible)
        {
            // Forced so that opening the panel shows fresh cards instead of waiting for the next
            // poll.
            Render(force: true);
        }
    }

    private void BuildLayout()
    {
        // Builds the tree margin > content > header row, member grid, spacer, hint and invite
        // button. The expanding spacer pushes the hint and button to the bottom.
        var margin = new MarginContainer { MouseFilter = MouseFilterEnum.Stop };
        margin.AddThemeConstantOverride("margin_left", 22);
        margin.AddThemeConstantOverride("margin_top", 20);
        margin.AddThemeConstantOverride("margin_right", 22);
        margin.AddThemeConstantOverride("margin_bottom", 20);
        AddChild(margin);

        var content = new VBoxContainer
        {
            MouseFilter = MouseFilterEnum.Stop,
            SizeFlagsVertical = SizeFlags.ExpandFill
        };
        content.AddThemeConstantOverride("separation", 12);
        margin.AddChild(content);

        var headerRow = new HBoxContainer
        {
            MouseFilter = MouseFilterEnum.Ignore
        };
        headerRow.AddThemeConstantOverride("separation", 12);
        content.AddChild(headerRow);

        _titleLabel = new Label
        {
            Text = "Steam Lobby",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _titleLabel.AddThemeFontSizeOverride("font_size", 20);
        headerRow.AddChild(_titleLabel);

        _countLabel = new Label
        {
            Text = "0/0",
            HorizontalAlignment = HorizontalAlignment.Right,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _countLabel.AddThemeFontSizeOverride("font_size", 16);
        headerRow.AddChild(_countLabel);

        // ShrinkBegin keeps the grid only as wide as its cards instead of stretching to the panel
        // width.
        _membersGrid = new GridContainer
        {
            Columns = MemberGridColumns,
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _membersGrid.AddThemeConstantOverride("h_separation", 6);
        _membersGrid.AddThemeConstantOverride("v_separation", 6);
        content.AddChild(_membersGrid);

        var spacer = new Control
        {
            SizeFlagsVertical = SizeFlags.ExpandFill,
            MouseFilter = MouseFilterEnum.Ignore
        };
        content.AddChild(spacer);

        _hintLabel = new Label
        {
            Text = string.Empty,
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            Visible = false,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _hintLabel.AddThemeFontSizeOverride("font_size", 12);
        _hintLabel.AddThemeColorOverride("font_color", new Color(0.78f, 0.7f, 0.55f, 0.8f));
        content.AddChild(_hintLabel);

        _inviteButton = new Button
        {
            Text = "Invite Friends",
            CustomMinimumSize = new Vector2(0, 44),
            SizeFlagsHorizontal = SizeFlags.ExpandFill
        };
        _inviteButton.Pressed += OnInvitePressed;
        content.AddChild(_inviteButton);
    }

    private void Render(bool force = false)
    {
        // Returns until _Ready has built the layout and Configure has set the runtime.
        if (_runtime is null || _titleLabel is null || _countLabel is null || _membersGrid is null || _inviteButton is null || _hintLabel is null)
        {
            return;
        }

        UpdatePanelVisibility();
        if (!Visible)
        {
            return;
        }

        SteamLobbySession? lobby = _runtime.CurrentSteamLobby;
        IReadOnlyList<SteamLobbyMember> members = _runtime.CurrentSteamLobbyMembers;
        bool overlayAvailable = _runtime.IsSteamOverlayAvailable;
        int memberCount = members.Count;
        // Without a lobby the maximum falls back to the member count, so three members read "3/3".
        int maxMembers = lobby?.MaxMembers ?? memberCount;

        // The header, button and hint are refreshed on every call. Only the card rebuild below is
        // gated by the signature.
        _titleLabel.Text = "Steam Lobby";
        _countLabel.Text = $"{memberCount}/{maxMembers}";
        _inviteButton.Disabled = !overlayAvailable;
        _inviteButton.TooltipText = overlayAvailable
            ? "Open Steam invite overlay"
            : "Steam overlay is not available. Launch the game through Steam to invite friends.";
        _hintLabel.Text = overlayAvailable ? string.Empty : "Launch through Steam to invite friends.";
        _hintLabel.Visible = !overlayAvailable;

        string signature = BuildSignature(lobby, members);
        // Skipping unchanged state avoids destroying and recreating every card each poll.
        if (!force && _signature == signature)
        {
            return;
        }

        _signature = signature;
        ClearMembers();
        _membersGrid.Columns = MemberGridColumns;

        foreach (SteamLobbyMember member in members)
        {
            _membersGrid.AddChild(BuildMemberCard(member));
            // The card first shows without a texture. A finished load forces another render that
            // includes it.
            EnsureAvatarRequested(member.SteamId);
        }
    }

    private Control BuildMemberCard(SteamLobbyMember member)
    {
        var card = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(MemberCardWidth, 0),
            MouseFilter = MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin
        };
        card.Alignment = BoxContainer.AlignmentMode.Begin;
        card.AddThemeConstantOverride("separation", 3);

        card.AddChild(BuildPortrait(member));

        var nameLabel = new Label
        {
            Text = member.IsLocal ? $"{member.DisplayName} (You)" : member.DisplayName,
            HorizontalAlignment = HorizontalAlignment.Center,
            ClipText = true,
            CustomMinimumSize = new Vector2(MemberCardWidth, 16),
            MouseFilter = MouseFilterEnum.Ignore
        };
        nameLabel.AddThemeFontSizeOverride("font_size", 10);
        card.AddChild(nameLabel);

        // Only the owner gets the HOST tag. The owner flag is also passed to the avatar.
        if (member.IsOwner)
        {
            var hostLabel = new Label
            {
                Text = "HOST",
                HorizontalAlignment = HorizontalAlignment.Center,
                MouseFilter = MouseFilterEnum.Ignore
            };
            hostLabel.AddThemeFontSizeOverride("font_size", 8);
            hostLabel.AddThemeColorOverride("font_color", new Color(0.94f, 0.78f, 0.42f, 1f));
            card.AddChild(hostLabel);
        }

        return card;
    }

    private Control BuildPortrait(SteamLobbyMember member)
    {
        SteamAvatar avatar = CreateSteamAvatar();
        avatar.Configure(PortraitSize, AvatarInset);
        // GetValueOrDefault passes null while the avatar has not loaded yet.
        avatar.SetProfile(member.DisplayName, _avatarTextures.GetValueOrDefault(member.SteamId), member.IsOwner);
        avatar.SizeFlagsHorizontal = SizeFlags.ShrinkCenter;
        avatar.SizeFlagsVertical = SizeFlags.ShrinkBegin;
        return avatar;
    }

    private SteamAvatar CreateSteamAvatar()
    {
        return _steamAvatarScene?.Instantiate() as SteamAvatar ?? new SteamAvatar();
    }

    private async void EnsureAvatarRequested(ulong steamId)
    {
        // Skips a missing runtime, a zero id, a cached id, or an id already loading. HashSet.Add
        // both tests for and marks a pending load.
        if (_runtime is null || steamId == 0 || _avatarTextures.ContainsKey(steamId) || !_avatarLoadsInFlight.Add(steamId))
        {
            return;
        }

        SteamLobbyAvatarImage? avatar = await _runtime.LoadSteamLobbyAvatarAsync(steamId);
        // The id is removed before the result checks, so a failed load can be retried on a later
        // rebuild.
        _avatarLoadsInFlight.Remove(steamId);
        // Stops if the panel left the tree while awaiting, so no render touches a detached node.
        if (!IsInsideTree() || avatar is null)
        {
            return;
        }

        Texture2D? texture = SteamAvatar.CreateTexture(avatar);
        if (texture is null)
        {
            return;
        }

        _avatarTextures[steamId] = texture;
        // Clearing the signature and forcing the render replaces the texture-less card with one
        // that shows the loaded avatar.
        _signature = string.Empty;
        Render(force: true);
    }

    private void ClearMembers()
    {
        if (_membersGrid is null)
        {
            return;
        }

        foreach (Node child in _membersGrid.GetChildren())
        {
            // Detaching before QueueFree empties the grid immediately, so new cards are not laid
            // out beside ones still awaiting deletion.
            _membersGrid.RemoveChild(child);
            child.QueueFree();
        }
    }

    private void UpdatePanelVisibility()
    {
        // Visibility requires a configured runtime, an available lobby service, a current lobby,
        // and the open flag.
        bool shouldBeVisible = _runtime is not null && _runtime.IsSteamLobbyAvailable && _runtime.CurrentSteamLobby is not null;
        bool effectiveVisible = _isOpen && shouldBeVisible;
        // Returning early here is what limits VisibilityResolved to real changes.
        if (Visible == effectiveVisible)
        {
            return;
        }

        Visible = effectiveVisible;

        VisibilityResolved?.Invoke();
    }

    private void OnInvitePressed()
    {
        if (_runtime is null)
        {
            return;
        }

        // Checks the overlay again because its state may change after Render last set the button's
        // Disabled state. Failures are only logged.
        if (!_runtime.IsSteamOverlayAvailable)
        {
            Log.Warn("UI", "Steam overlay is not enabled - invite cannot be opened.");
            return;
        }

        if (!_runtime.OpenSteamInviteOverlay())
        {
            Log.Warn("UI", "Steam invite overlay could not be opened");
        }
    }

    /// <summary>
    /// Changes when the lobby, its member count, any member field, or any member's avatar cached
    /// state changes. A missing lobby always yields "none".
    /// </summary>
    private string BuildSignature(SteamLobbySession? lobby, IReadOnlyList<SteamLobbyMember> members)
    {
        if (lobby is null)
        {
            return "none";
        }

        return $"{lobby.LobbyId}:{lobby.MemberCount}:{string.Join(";", members.Select(member => $"{member.SteamId}:{member.DisplayName}:{member.IsOwner}:{member.IsLocal}:{member.IsOnline}:{AvatarKey(member.SteamId)}"))}";
    }

    private string AvatarKey(ulong steamId)
    {
        return _avatarTextures.ContainsKey(steamId) ? "avatar" : "empty";
    }

    private void OnSteamLobbyChanged()
    {
        // Forces the next comparison to fail. The deferred call runs the refresh at idle time
        // instead of inside the event handler.
        _signature = string.Empty;
        CallDeferred(MethodName.RefreshFromLobbyChanged);
    }

    private void RefreshFromLobbyChanged()
    {
        UpdatePanelVisibility();
        if (Visible)
        {
            Render(force: true);
        }
    }

    private static StyleBoxFlat CreatePanelShellStyle()
    {
        // Dark, mostly opaque fill with a faint one-pixel border and four-pixel corners.
        return new StyleBoxFlat
        {
            BgColor = new Color(0.025f, 0.021f, 0.018f, 0.66f),
            BorderColor = new Color(0.84f, 0.64f, 0.38f, 0.18f),
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 4,
            CornerRadiusTopRight = 4,
            CornerRadiusBottomRight = 4,
            CornerRadiusBottomLeft = 4
        };
    }
}
