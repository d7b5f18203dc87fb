/*
 * Shows a Godot panel that lists Steam friends in three sections: playing this game, online, and
 * offline. The panel also has a refresh button and a status line. The widget tree is built lazily
 * by EnsureBuilt, which runs from _Ready or from any public method, so callers can use the panel
 * before it enters the scene tree. The panel fetches nothing and joins nothing itself: it raises
 * RefreshRequested and JoinRequested and lets the host act. A typical cycle is BeginRefresh, then
 * RenderFriends or RenderDevelopmentSample, then SetInteractionState to clear the in-flight flag
 * and re-enable refresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using ButlersMansion.Platform.Steam;
using ButlersMansion.UI.Audio;
using ButlersMansion.UI.Theme;

namespace ButlersMansion.UI.MainMenu;

public partial class FriendLobbyListPanel : PanelContainer
{
    /// <summary>
    /// Raised only from the refresh button's Pressed handler.
    /// </summary>
    public event Action? RefreshRequested;
    /// <summary>
    /// The bool is the isDevelopmentSample flag of the render pass that built the row. A row button
    /// is disabled unless the friend's CanJoinLobby is true, and Godot does not emit Pressed for
    /// disabled buttons, so only joinable rows raise this.
    /// </summary>
    public event Action<SteamFriendPresence, bool>? JoinRequested;

    /// <summary>
    /// These three stay null until BuildLayout runs inside EnsureBuilt.
    /// </summary>
    private Label? _statusLabel;
    private VBoxContainer? _rows;
    private Button? _refreshButton;
    private UiSoundDeck? _sounds;
    /// <summary>
    /// ApplyInteractionState combines these three flags to decide whether refresh is enabled.
    /// </summary>
    private bool _isJoinPending;
    private bool _isSteamAvailable;
    private bool _refreshInFlight;
    /// <summary>
    /// Makes EnsureBuilt run once per instance, and tells _ExitTree whether the refresh handler was
    /// ever attached.
    /// </summary>
    private bool _built;

    public override void _Ready()
    {
        // Builds the layout here unless a public method has already built it before the node
        // entered the tree.
        EnsureBuilt();
    }

    public override void _ExitTree()
    {
        // OnRefreshPressed is attached only inside EnsureBuilt, so it is detached only when the
        // build has happened.
        if (_built)
        {
            _refreshButton!.Pressed -= OnRefreshPressed;
        }

        // Unbinds sound hooks from this whole subtree before the deck reference is dropped.
        _sounds?.UnbindTree(this);
        _sounds = null;
    }

    /// <summary>
    /// Can be called before or after the build. If called before, EnsureBuilt binds the refresh
    /// button later. Rows that already exist are not bound; only rows created after this call get
    /// sounds.
    /// </summary>
    public void BindSounds(UiSoundDeck sounds)
    {
        _sounds = sounds;
        // A non-null refresh button means the layout is already built, so bind it now.
        if (_refreshButton is not null)
        {
            BindSounds();
        }
    }

    /// <summary>
    /// Replaces all three flags together. This is the only public way to clear the in-flight flag
    /// that BeginRefresh sets.
    /// </summary>
    public void SetInteractionState(bool isJoinPending, bool isSteamAvailable, bool refreshInFlight)
    {
        EnsureBuilt();

        _isJoinPending = isJoinPending;
        _isSteamAvailable = isSteamAvailable;
        _refreshInFlight = refreshInFlight;
        ApplyInteractionState();
    }

    /// <summary>
    /// Clears the old rows at once so a stale list is not shown. Refresh stays disabled until the
    /// host calls SetInteractionState with refreshInFlight false; RenderFriends does not clear the
    /// flag.
    /// </summary>
    public void BeginRefresh()
    {
        EnsureBuilt();
        _refreshInFlight = true;
        SetStatus("Refreshing friends...");
        ClearRows();
        ApplyInteractionState();
    }

    public void SetStatus(string text)
    {
        EnsureBuilt();
        if (_statusLabel is not null)
        {
            _statusLabel.Text = text;
        }
    }

    /// <summary>
    /// Status text by count: 0 gives "No Steam friends found", 1 gives "1 Steam friend", and 5
    /// gives "5 Steam friends".
    /// </summary>
    public void RenderFriends(IReadOnlyList<SteamFriendPresence> friends)
    {
        EnsureBuilt();

        SetStatus(friends.Count == 0
            ? "No Steam friends found"
            : friends.Count == 1
                ? "1 Steam friend"
                : $"{friends.Count} Steam friends");
        // Rows are built as real friends, so tooltips describe lobby state and JoinRequested
        // carries false.
        RenderFriendSections(friends, isDevelopmentSample: false);
    }

    /// <summary>
    /// The caller supplies the status text. Every row gets the sample tooltip, and JoinRequested
    /// carries true for these rows.
    /// </summary>
    public void RenderDevelopmentSample(string statusText, IReadOnlyList<SteamFriendPresence> samples)
    {
        EnsureBuilt();

        SetStatus(statusText);
        RenderFriendSections(samples, isDevelopmentSample: true);
    }

    /// <summary>
    /// Rebuilds the list from scratch. Each friend is sorted into exactly one section, and input
    /// order is kept within each section.
    /// </summary>
    private void RenderFriendSections(IReadOnlyList<SteamFriendPresence> friends, bool isDevelopmentSample)
    {
        ClearRows();

        var playingFriends = new List<SteamFriendPresence>();
        var onlineFriends = new List<SteamFriendPresence>();
        var offlineFriends = new List<SteamFriendPresence>();

        foreach (var friend in friends)
        {
            // Playing this game takes priority: such a friend goes to the first section even if
            // IsOnline is false.
            if (friend.IsPlayingThisGame)
            {
                playingFriends.Add(friend);
            }
            else if (friend.IsOnline)
            {
                onlineFriends.Add(friend);
            }
            else
            {
                offlineFriends.Add(friend);
            }
        }

        // All three sections are always added in this fixed order, even when a section is empty,
        // so headers such as "0 offline friends" still appear.
        AddFriendSection(
            CountText(playingFriends.Count, "friend playing right now", "friends playing right now"),
            playingFriends,
            "Nobody is playing right now",
            isDevelopmentSample);
        AddFriendSection(
            CountText(onlineFriends.Count, "online Steam friend", "online Steam friends"),
            onlineFriends,
            "No online Steam friends",
            isDevelopmentSample);
        AddFriendSection(
            CountText(offlineFriends.Count, "offline friend", "offline friends"),
            offlineFriends,
            "No offline friends",
            isDevelopmentSample);
    }

    public void ClearRows()
    {
        EnsureBuilt();
        if (_rows is null)
        {
            return;
        }

        // Every child of _rows is a section container. Sounds are unbound first so the deck drops
        // its hooks before the nodes go away.
        foreach (var child in _rows.GetChildren())
        {
            _sounds?.UnbindTree(child);
            // RemoveChild detaches the node at once, while QueueFree waits until the end of the
            // frame. Without RemoveChild, rows rebuilt in the same frame would share the container
            // with the dying nodes.
            _rows.RemoveChild(child);
            child.QueueFree();
        }
    }

    /// <summary>
    /// Builds the layout, attaches the refresh handler, binds sounds, and applies the flags. The
    /// guard makes later calls return at once.
    /// </summary>
    private void EnsureBuilt()
    {
        if (_built)
        {
            return;
        }

        // Set before any building, so the layout and the handler attachment run only once for this
        // instance.
        _built = true;
        SizeFlagsHorizontal = SizeFlags.ExpandFill;
        SizeFlagsVertical = SizeFlags.ExpandFill;
        // The panel style is taken from the theme profile current at build time and is not
        // refreshed afterwards.
        AddThemeStyleboxOverride("panel", UiThemeProfile.Current.CreateFlatPanelStyle(UiFlatPanelRole.MultiplayerSection));
        BuildLayout();
        _refreshButton!.Pressed += OnRefreshPressed;
        BindSounds();
        // The flags start false, so _isSteamAvailable false leaves refresh disabled until
        // SetInteractionState reports Steam as available.
        ApplyInteractionState();
    }

    private void BuildLayout()
    {
        // Builds the tree margin > frame, with a header row (title and refresh button), then the
        // status label, then a scroll area holding _rows.
        var margin = new MarginContainer();
        margin.AddThemeConstantOverride("margin_left", 14);
        margin.AddThemeConstantOverride("margin_top", 12);
        margin.AddThemeConstantOverride("margin_right", 14);
        margin.AddThemeConstantOverride("margin_bottom", 14);
        AddChild(margin);

        var frame = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        frame.AddThemeConstantOverride("separation", 8);
        margin.AddChild(frame);

        var header = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        header.AddThemeConstantOverride("separation", 10);
        frame.AddChild(header);

        var title = new Label
        {
            Text = "Friends",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            ClipText = true,
        };
        title.AddThemeFontSizeOverride("font_size", 16);
        header.AddChild(title);

        // Compact icon button with fixed minimum size; its tooltip carries the meaning.
        _refreshButton = new Button
        {
            Text = "↻",
            CustomMinimumSize = new Vector2(28, 26),
            SizeFlagsHorizontal = SizeFlags.ShrinkEnd,
            TooltipText = "Refresh friends",
        };
        _refreshButton.AddThemeFontSizeOverride("font_size", 16);
        ApplyCompactIconButtonStyle(_refreshButton);
        header.AddChild(_refreshButton);

        _statusLabel = new Label
        {
            Text = "Not refreshed",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            ClipText = true,
        };
        _statusLabel.AddThemeFontSizeOverride("font_size", 12);
        _statusLabel.AddThemeColorOverride("font_color", new Color(0.78f, 0.71f, 0.58f, 0.9f));
        frame.AddChild(_statusLabel);

        // Horizontal scrolling is off, so long names clip through ClipText instead of widening the
        // list.
        var scroll = new ScrollContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        frame.AddChild(scroll);

        _rows = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ExpandFill,
        };
        _rows.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(_rows);
    }

    private void AddFriend(SteamFriendPresence friend, bool isDevelopmentSample)
    {
        _rows!.AddChild(CreateFriendRow(friend, isDevelopmentSample));
    }

    /// <summary>
    /// Adds one section to _rows. The section holds a header, then either a placeholder label or
    /// one row per friend.
    /// </summary>
    private void AddFriendSection(
        string title,
        IReadOnlyList<SteamFriendPresence> friends,
        string emptyText,
        bool isDevelopmentSample)
    {
        var section = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        section.AddThemeConstantOverride("separation", 5);
        _rows!.AddChild(section);

        section.AddChild(CreateSectionHeader(title));

        // An empty section gets only the placeholder text, so the header never stands alone.
        if (friends.Count == 0)
        {
            section.AddChild(CreateEmptySectionLabel(emptyText));
            return;
        }

        foreach (var friend in friends)
        {
            section.AddChild(CreateFriendRow(friend, isDevelopmentSample));
        }
    }

    /// <summary>
    /// Builds a header line. The label shrinks to its text, and a 1-pixel rule stretches across the
    /// remaining width.
    /// </summary>
    private static Control CreateSectionHeader(string text)
    {
        var header = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 18),
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        header.AddThemeConstantOverride("separation", 8);

        var label = new Label
        {
            Text = text,
            ClipText = true,
            SizeFlagsHorizontal = SizeFlags.ShrinkBegin,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.AddThemeFontSizeOverride("font_size", 11);
        label.AddThemeColorOverride("font_color", new Color(1.0f, 0.82f, 0.46f, 0.94f));
        label.AddThemeColorOverride("font_outline_color", new Color(0.04f, 0.025f, 0.015f, 0.88f));
        label.AddThemeConstantOverride("outline_size", 1);
        header.AddChild(label);

        var rule = new ColorRect
        {
            Color = new Color(0.84f, 0.64f, 0.38f, 0.20f),
            CustomMinimumSize = new Vector2(0, 1),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        header.AddChild(rule);

        return header;
    }

    private static Label CreateEmptySectionLabel(string text)
    {
        var label = new Label
        {
            Text = text,
            ClipText = true,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 30),
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.AddThemeFontSizeOverride("font_size", 11);
        label.AddThemeColorOverride("font_color", new Color(0.58f, 0.53f, 0.45f, 0.78f));
        return label;
    }

    /// <summary>
    /// Builds one friend as a clickable row. "active" means the friend is playing this game, and
    /// "offline" means neither online nor playing.
    /// </summary>
    private Control CreateFriendRow(SteamFriendPresence friend, bool isDevelopmentSample)
    {
        var canJoin = friend.CanJoinLobby;
        var active = friend.IsPlayingThisGame;
        var offline = !friend.IsOnline && !active;
        // Active rows are 50 px tall and others 36 px. Rows that cannot join are disabled and show
        // an arrow cursor.
        var button = new Button
        {
            Text = string.Empty,
            CustomMinimumSize = new Vector2(0, active ? 50 : 36),
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            MouseDefaultCursorShape = canJoin ? Control.CursorShape.PointingHand : Control.CursorShape.Arrow,
            TooltipText = FriendTooltip(friend, isDevelopmentSample),
            Disabled = !canJoin,
        };
        // Only active rows get distinct hover and pressed looks. Non-active rows use one muted
        // style for every state, so they show no hover feedback even when joinable.
        if (active)
        {
            ApplyFriendRowButtonStyle(button);
        }
        else
        {
            ApplyMutedFriendRowButtonStyle(button);
        }
        if (!active)
        {
            // Modulate also applies to the labels inside. Offline rows fade to alpha 0.5 and
            // online-but-not-playing rows to 0.7; active rows keep full opacity.
            button.Modulate = new Color(1f, 1f, 1f, offline ? 0.50f : 0.70f);
        }
        // The lambda captures this friend and this render's flag, so a row always reports the data
        // it was built from.
        button.Pressed += () => JoinRequested?.Invoke(friend, isDevelopmentSample);
        // Sounds bind here only if a deck was set before this row was created.
        _sounds?.BindButton(button, UiSoundKind.Select);

        var verticalPadding = active ? 7 : 5;
        var margin = new MarginContainer();
        // A Button does not lay out its children, so the margin is anchored to fill the button.
        // The row's height therefore comes from CustomMinimumSize, not from the labels.
        margin.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        margin.AddThemeConstantOverride("margin_left", 10);
        margin.AddThemeConstantOverride("margin_top", verticalPadding);
        margin.AddThemeConstantOverride("margin_right", 10);
        margin.AddThemeConstantOverride("margin_bottom", verticalPadding);
        button.AddChild(margin);

        var row = new HBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        row.AddThemeConstantOverride("separation", 9);
        margin.AddChild(row);

        var textColumn = new VBoxContainer
        {
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        textColumn.AddThemeConstantOverride("separation", 2);
        row.AddChild(textColumn);

        var name = new Label
        {
            Text = friend.DisplayName,
            ClipText = true,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        name.AddThemeFontSizeOverride("font_size", active ? 13 : 11);
        name.AddThemeColorOverride("font_color", FriendNameColor(friend));
        textColumn.AddChild(name);

        // The detail line appears only when there is text: a lobby player count, or "In the main
        // menu".
        var detailText = FriendDetailText(friend);
        if (!string.IsNullOrEmpty(detailText))
        {
            var detail = new Label
            {
                Text = detailText,
                ClipText = true,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
            };
            detail.AddThemeFontSizeOverride("font_size", 11);
            detail.AddThemeColorOverride("font_color", FriendDetailColor(friend));
            textColumn.AddChild(detail);
        }

        row.AddChild(CreateFriendStatusPill(friend));

        return button;
    }

    /// <summary>
    /// The pill's text comes from FriendActionText and its color from FriendStatusColor. Both test
    /// conditions in the same order, so the label and color agree; for example, "Join" is green and
    /// "Locked" is orange.
    /// </summary>
    private static Control CreateFriendStatusPill(SteamFriendPresence friend)
    {
        var accent = FriendStatusColor(friend);
        var pill = new PanelContainer
        {
            CustomMinimumSize = new Vector2(58, 24),
            SizeFlagsHorizontal = SizeFlags.ShrinkEnd,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        pill.AddThemeStyleboxOverride("panel", CreateFriendStatusPillStyle(accent));

        var label = new Label
        {
            Text = FriendActionText(friend),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            ClipText = true,
        };
        label.AddThemeFontSizeOverride("font_size", 10);
        label.AddThemeColorOverride("font_color", accent);
        label.AddThemeColorOverride("font_outline_color", new Color(0.04f, 0.025f, 0.015f, 0.88f));
        label.AddThemeConstantOverride("outline_size", 1);
        pill.AddChild(label);

        return pill;
    }

    /// <summary>
    /// Refresh is enabled only when no join is pending, Steam is available, and no refresh is in
    /// flight. For example, (false, true, false) enables it, and any other combination disables it.
    /// </summary>
    private void ApplyInteractionState()
    {
        if (_refreshButton is not null)
        {
            _refreshButton.Disabled = _isJoinPending || !_isSteamAvailable || _refreshInFlight;
        }
    }

    private void BindSounds()
    {
        // Called only after the button exists, from EnsureBuilt or from the public BindSounds.
        _sounds?.BindButton(_refreshButton, UiSoundKind.Select);
    }

    private static void ApplyCompactIconButtonStyle(Button button)
    {
        button.AddThemeColorOverride("font_color", new Color(0.94f, 0.82f, 0.55f, 1f));
        button.AddThemeColorOverride("font_hover_color", new Color(1.0f, 0.92f, 0.68f, 1f));
        button.AddThemeColorOverride("font_pressed_color", new Color(0.96f, 0.78f, 0.42f, 1f));
        button.AddThemeColorOverride("font_disabled_color", new Color(0.58f, 0.53f, 0.45f, 0.72f));
        button.AddThemeConstantOverride("outline_size", 0);
        button.AddThemeStyleboxOverride("normal", CreateCompactButtonStyle(
            new Color(0.035f, 0.03f, 0.026f, 0.58f),
            new Color(0.84f, 0.64f, 0.38f, 0.26f)));
        button.AddThemeStyleboxOverride("hover", CreateCompactButtonStyle(
            new Color(0.11f, 0.07f, 0.038f, 0.72f),
            new Color(0.84f, 0.64f, 0.38f, 0.42f)));
        button.AddThemeStyleboxOverride("pressed", CreateCompactButtonStyle(
            new Color(0.18f, 0.1f, 0.045f, 0.78f),
            new Color(0.92f, 0.68f, 0.32f, 0.56f)));
        button.AddThemeStyleboxOverride("disabled", CreateCompactButtonStyle(
            new Color(0.025f, 0.021f, 0.018f, 0.38f),
            new Color(0.84f, 0.64f, 0.38f, 0.12f)));
        // An empty focus style suppresses Godot's focus outline on this button.
        button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
    }

    private static void ApplyFriendRowButtonStyle(Button button)
    {
        button.AddThemeStyleboxOverride("normal", CreateFriendRowStyle(
            new Color(0.055f, 0.043f, 0.032f, 0.50f),
            new Color(0.84f, 0.64f, 0.38f, 0.12f)));
        button.AddThemeStyleboxOverride("hover", CreateFriendRowStyle(
            new Color(0.12f, 0.078f, 0.043f, 0.64f),
            new Color(0.84f, 0.64f, 0.38f, 0.28f)));
        button.AddThemeStyleboxOverride("pressed", CreateFriendRowStyle(
            new Color(0.16f, 0.095f, 0.048f, 0.72f),
            new Color(0.92f, 0.68f, 0.32f, 0.42f)));
        button.AddThemeStyleboxOverride("disabled", CreateFriendRowStyle(
            new Color(0.050f, 0.040f, 0.032f, 0.38f),
            new Color(0.84f, 0.64f, 0.38f, 0.08f)));
        button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
    }

    private static void ApplyMutedFriendRowButtonStyle(Button button)
    {
        // One style instance is shared by all four states, so the muted row looks identical in
        // every state.
        var style = CreateFriendRowStyle(
            new Color(0.060f, 0.058f, 0.054f, 0.40f),
            new Color(0.46f, 0.45f, 0.43f, 0.12f));
        button.AddThemeStyleboxOverride("normal", style);
        button.AddThemeStyleboxOverride("hover", style);
        button.AddThemeStyleboxOverride("pressed", style);
        button.AddThemeStyleboxOverride("disabled", style);
        button.AddThemeStyleboxOverride("focus", new StyleBoxEmpty());
    }

    /// <summary>
    /// Reuses the row border and corners, with a 2 px content margin on each side so the glyph fits
    /// the 28 by 26 minimum size.
    /// </summary>
    private static StyleBoxFlat CreateCompactButtonStyle(Color background, Color border)
    {
        var style = CreateFriendRowStyle(background, border);
        style.SetContentMargin(Side.Left, 2);
        style.SetContentMargin(Side.Top, 2);
        style.SetContentMargin(Side.Right, 2);
        style.SetContentMargin(Side.Bottom, 2);
        return style;
    }

    private static StyleBoxFlat CreateFriendRowStyle(Color background, Color border)
    {
        return new StyleBoxFlat
        {
            BgColor = background,
            BorderColor = border,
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
    /// Derives the pill colors from the accent. The fill is the accent's RGB scaled by 0.12 at
    /// alpha 0.68, and the border is the accent at alpha 0.38. Example: accent (0.48, 1, 0.48)
    /// gives fill (0.0576, 0.12, 0.0576, 0.68).
    /// </summary>
    private static StyleBoxFlat CreateFriendStatusPillStyle(Color accent)
    {
        var style = new StyleBoxFlat
        {
            BgColor = new Color(accent.R * 0.12f, accent.G * 0.12f, accent.B * 0.12f, 0.68f),
            BorderColor = new Color(accent.R, accent.G, accent.B, 0.38f),
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 3,
            CornerRadiusTopRight = 3,
            CornerRadiusBottomRight = 3,
            CornerRadiusBottomLeft = 3,
        };
        style.SetContentMargin(Side.Left, 7);
        style.SetContentMargin(Side.Top, 3);
        style.SetContentMargin(Side.Right, 7);
        style.SetContentMargin(Side.Bottom, 3);
        return style;
    }

    private void OnRefreshPressed()
    {
        RefreshRequested?.Invoke();
    }

    /// <summary>
    /// Checks conditions in order, and the first match wins. Here this is reached only through
    /// FriendTooltip, and always with the flag already false.
    /// </summary>
    private static string FriendStatusText(SteamFriendPresence friend, bool isDevelopmentSample)
    {
        if (isDevelopmentSample)
        {
            return "Preview";
        }

        // The `?.` chain yields null when FriendLobby is null, and null == false is false. So a
        // joinable friend with no lobby data or with a password falls through to "Locked Lobby".
        if (friend.CanJoinLobby && friend.FriendLobby?.Lobby.HasPassword == false)
        {
            return "In Lobby";
        }

        if (friend.CanJoinLobby)
        {
            return "Locked Lobby";
        }

        if (friend.IsCurrentLobby)
        {
            return "In Your Lobby";
        }

        if (friend.IsPlayingThisGame)
        {
            return "In Menu";
        }

        if (friend.IsBusy)
        {
            return "Busy";
        }

        if (friend.IsAway)
        {
            return "Away";
        }

        if (friend.IsSnoozing)
        {
            return "Snoozing";
        }

        return friend.IsOnline ? "Online" : "Offline";
    }

    /// <summary>
    /// Follows the same order as FriendStatusText but uses the shorter labels that fit the 58 px
    /// pill, and has no development-sample case.
    /// </summary>
    private static string FriendActionText(SteamFriendPresence friend)
    {
        if (friend.CanJoinLobby && friend.FriendLobby?.Lobby.HasPassword == false)
        {
            return "Join";
        }

        if (friend.CanJoinLobby)
        {
            return "Locked";
        }

        if (friend.IsCurrentLobby)
        {
            return "Here";
        }

        if (friend.IsPlayingThisGame)
        {
            return "In Menu";
        }

        if (friend.IsBusy)
        {
            return "Busy";
        }

        if (friend.IsAway)
        {
            return "Away";
        }

        if (friend.IsSnoozing)
        {
            return "Snooze";
        }

        return friend.IsOnline ? "Online" : "Offline";
    }

    /// <summary>
    /// Only a count of exactly 1 uses the singular. For example, 0 gives "0 offline friends" and 3
    /// gives "3 offline friends". Digits use the invariant culture.
    /// </summary>
    private static string CountText(int count, string singular, string plural)
    {
        return count == 1
            ? $"{1} {singular}"
            : $"{count.ToString(CultureInfo.InvariantCulture)} {plural}";
    }

    /// <summary>
    /// Lobby data wins even when the lobby is not joinable. For example, MemberCount 2 and
    /// MaxMembers 4 give "2/4 players". A friend who is neither in a lobby nor playing gets an
    /// empty string, which means no detail line.
    /// </summary>
    private static string FriendDetailText(SteamFriendPresence friend)
    {
        if (friend.FriendLobby is { } lobbySession)
        {
            var lobby = lobbySession.Lobby;
            return $"{lobby.MemberCount}/{lobby.MaxMembers} players";
        }

        if (friend.IsPlayingThisGame)
        {
            return "In the main menu";
        }

        return string.Empty;
    }

    /// <summary>
    /// Chooses row tooltip text. Sample rows always get the sample text; the final fallback yields
    /// presence words such as Busy, Away, Online or Offline.
    /// </summary>
    private static string FriendTooltip(SteamFriendPresence friend, bool isDevelopmentSample)
    {
        if (isDevelopmentSample)
        {
            return "Open the development-only sample dialog";
        }

        if (friend.CanJoinLobby)
        {
            return "Open lobby details";
        }

        if (friend.IsCurrentLobby)
        {
            return "Already in your lobby";
        }

        if (friend.IsPlayingThisGame)
        {
            return "In the main menu without a joinable lobby";
        }

        return FriendStatusText(friend, isDevelopmentSample);
    }

    /// <summary>
    /// Uses three brightness tiers: playing is near-white and opaque, online is dimmer grey, and
    /// offline is the faintest.
    /// </summary>
    private static Color FriendNameColor(SteamFriendPresence friend)
    {
        if (friend.IsPlayingThisGame)
        {
            return new Color(0.98f, 0.90f, 0.72f, 1f);
        }

        return friend.IsOnline
            ? new Color(0.66f, 0.65f, 0.63f, 0.85f)
            : new Color(0.56f, 0.55f, 0.54f, 0.70f);
    }

    /// <summary>
    /// Green marks an open joinable lobby, orange a locked one, and pale green a friend who is here
    /// or in the menu. The remaining friends are grey, fainter when offline.
    /// </summary>
    private static Color FriendStatusColor(SteamFriendPresence friend)
    {
        if (friend.CanJoinLobby && friend.FriendLobby?.Lobby.HasPassword == false)
        {
            return new Color(0.48f, 1f, 0.48f, 0.98f);
        }

        if (friend.CanJoinLobby)
        {
            return new Color(1.0f, 0.72f, 0.42f, 0.95f);
        }

        if (friend.IsCurrentLobby || friend.IsPlayingThisGame)
        {
            return new Color(0.78f, 0.90f, 0.64f, 0.95f);
        }

        return friend.IsOnline
            ? new Color(0.62f, 0.61f, 0.59f, 0.82f)
            : new Color(0.54f, 0.53f, 0.52f, 0.66f);
    }

    /// <summary>
    /// The detail line is warm for friends playing this game and neutral grey for everyone else.
    /// </summary>
    private static Color FriendDetailColor(SteamFriendPresence friend)
    {
        if (friend.IsPlayingThisGame)
        {
            return new Color(0.78f, 0.71f, 0.58f, 0.92f);
        }

        return new Color(0.60f, 0.59f, 0.57f, 0.78f);
    }
}
