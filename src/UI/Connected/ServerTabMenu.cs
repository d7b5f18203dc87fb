/*
 * Godot overlay that shows the connected server's name, description, endpoints, player count and
 * one row per player, filled from a ServerTabMenuState passed to Render. _Ready looks up seven
 * uniquely named scene nodes. If any is missing, it logs an error and the control stays inert,
 * because Render and the sizing code both return early. While bound, the panel width and the
 * players list height are recomputed on every viewport resize. Each Render updates the header
 * labels, but rebuilds the player rows only when the state's signature string changes.
 */
using Godot;

namespace ButlersMansion.UI.Connected;

/// <summary>
/// In-session server detail overlay.
/// </summary>
public partial class ServerTabMenu : Control
{
    /// <summary>
    /// The scene's root must be a ServerTabPlayerRow. If this is unset or has a different root,
    /// BuildFallbackPlayerRow makes plain label rows instead.
    /// </summary>
    [Export] public PackedScene? PlayerRowScene { get; set; }
    /// <summary>
    /// PanelWidthRatio, MinPanelWidth, MaxPanelWidth and SideMargin feed the width math in
    /// UpdateResponsiveSizing.
    /// </summary>
    [Export] public float PanelWidthRatio { get; set; } = 0.62f;
    [Export] public float MinPanelWidth { get; set; } = 760f;
    [Export] public float MaxPanelWidth { get; set; } = 1180f;
    [Export] public float SideMargin { get; set; } = 80f;

    private PanelContainer _panel = default!;
    private ScrollContainer _playersScroll = default!;
    private Label _title = default!;
    private Label _description = default!;
    private Label _endpoint = default!;
    private Label _playersLabel = default!;
    private VBoxContainer _players = default!;
    /// <summary>
    /// Starts empty, and BuildSignature always includes separators, so the first Render always
    /// builds the rows.
    /// </summary>
    private string _signature = string.Empty;
    private bool _sceneReady;

    public override void _Ready()
    {
        SetAnchorsPreset(Control.LayoutPreset.FullRect);
        // Ignore keeps this full-screen root from taking mouse events.
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;

        _sceneReady = BindSceneNodes();
        if (!_sceneReady)
        {
            return;
        }

        // Subscribing only after a successful bind means resizes never reach the sizing code for
        // an incomplete scene. _ExitTree removes the handler.
        GetViewport().SizeChanged += UpdateResponsiveSizing;
        UpdateResponsiveSizing();
        // Empty shows the placeholder name "Server" with no rows until real state arrives.
        Render(ServerTabMenuState.Empty);
    }

    public override void _ExitTree()
    {
        var viewport = GetViewport();
        if (viewport is not null)
        {
            viewport.SizeChanged -= UpdateResponsiveSizing;
        }
    }

    public void Render(ServerTabMenuState state)
    {
        if (!_sceneReady || _title is null || _description is null || _endpoint is null || _playersLabel is null || _players is null)
        {
            return;
        }

        _title.Text = state.ServerName;
        _description.Text = state.Description;
        _description.Visible = !string.IsNullOrWhiteSpace(state.Description);
        _endpoint.Text = string.IsNullOrWhiteSpace(state.AdvertisedEndpoint)
            ? $"Connected: {state.ConnectedEndpoint}"
            : $"Connected: {state.ConnectedEndpoint}   Server: {state.AdvertisedEndpoint}";
        // A MaxPlayers of zero or less is shown without a limit, for example "Players 3" instead
        // of "Players 3/8".
        _playersLabel.Text = state.MaxPlayers > 0
            ? $"Players {state.PlayerCount}/{state.MaxPlayers}"
            : $"Players {state.PlayerCount}";

        var signature = BuildSignature(state);
        // The header has already been refreshed, so an unchanged signature only skips the costlier
        // row rebuild.
        if (_signature == signature)
        {
            return;
        }

        _signature = signature;

        foreach (Node child in _players.GetChildren())
        {
            // RemoveChild detaches each row at once, so it does not sit beside the new rows until
            // QueueFree takes effect at the end of the frame.
            _players.RemoveChild(child);
            child.QueueFree();
        }

        foreach (var player in state.Players)
        {
            var row = BuildPlayerRow(player);
            _players.AddChild(row);
            // Fallback rows already carry their text, so only scene rows need Render.
            if (row is Connected.ServerTabPlayerRow playerRow)
            {
                playerRow.Render(player);
            }
        }
    }

    private Control BuildPlayerRow(ServerTabPlayerItem player)
    {
        if (PlayerRowScene is not null)
        {
            var instance = PlayerRowScene.Instantiate();
            if (instance is Connected.ServerTabPlayerRow row)
            {
                return row;
            }

            // A scene with the wrong root is logged and freed for every row built, and that row
            // falls back to the plain layout.
            Core.Logging.Log.Error("UI", "Server tab player row scene root must use ServerTabPlayerRow.");
            instance.QueueFree();
        }

        return BuildFallbackPlayerRow(player);
    }

    private static Control BuildFallbackPlayerRow(ServerTabPlayerItem player)
    {
        var row = new HBoxContainer
        {
            CustomMinimumSize = new Vector2(0, 28)
        };

        row.AddChild(new Label
        {
            Text = $"#{player.PeerId}",
            CustomMinimumSize = new Vector2(54, 0)
        });

        // Flags are appended in a fixed order. For example, a self, leader, not ready, dead player
        // named "Host" shows "Host you leader dead".
        var flags = string.Empty;
        if (player.IsSelf)
        {
            flags += " you";
        }

        if (player.IsLeader)
        {
            flags += " leader";
        }

        if (player.IsReady)
        {
            flags += " ready";
        }

        if (!player.IsAlive)
        {
            flags += " dead";
        }

        row.AddChild(new Label
        {
            Text = player.DisplayName + flags,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        });

        return row;
    }

    private bool BindSceneNodes()
    {
        _panel = GetNodeOrNull<PanelContainer>("%Panel");
        _playersScroll = GetNodeOrNull<ScrollContainer>("%PlayersScroll");
        _title = GetNodeOrNull<Label>("%TitleLabel");
        _description = GetNodeOrNull<Label>("%DescriptionLabel");
        _endpoint = GetNodeOrNull<Label>("%EndpointLabel");
        _playersLabel = GetNodeOrNull<Label>("%PlayersLabel");
        _players = GetNodeOrNull<VBoxContainer>("%Players");

        var complete = _panel is not null
            && _playersScroll is not null
            && _title is not null
            && _description is not null
            && _endpoint is not null
            && _playersLabel is not null
            && _players is not null;

        if (!complete)
        {
            Core.Logging.Log.Error(
                "UI",
                "Server tab menu scene is missing one or more required unique nodes: Panel, PlayersScroll, TitleLabel, DescriptionLabel, EndpointLabel, PlayersLabel, Players.");
        }

        return complete;
    }

    /// <summary>
    /// Worked example at 1920x1080: availableWidth = max(760, 1760) = 1760, preferredWidth =
    /// clamp(1190.4, 760, 1180) = 1180, so the panel is 1180 wide. The scroll height is
    /// min(clamp(388.8, 260, 420), max(220, 640)) = 388.8. At 800 wide, both widths floor at
    /// MinPanelWidth, giving 760 even though only 640 fits inside the margins.
    /// </summary>
    private void UpdateResponsiveSizing()
    {
        if (_panel is null || _playersScroll is null)
        {
            return;
        }

        var viewportSize = GetViewportRect().Size;
        var availableWidth = Mathf.Max(MinPanelWidth, viewportSize.X - SideMargin * 2f);
        var preferredWidth = Mathf.Clamp(viewportSize.X * PanelWidthRatio, MinPanelWidth, MaxPanelWidth);
        var panelWidth = Mathf.Min(preferredWidth, availableWidth);
        var bottomChromeHeight = 440f;
        var maxScrollableHeight = Mathf.Max(220f, viewportSize.Y - bottomChromeHeight);
        var preferredScrollHeight = Mathf.Clamp(viewportSize.Y * 0.36f, 260f, 420f);

        _panel.CustomMinimumSize = new Vector2(panelWidth, 0);
        _playersScroll.CustomMinimumSize = new Vector2(0, Mathf.Min(preferredScrollHeight, maxScrollableHeight));
    }

    /// <summary>
    /// Covers every displayed field and each player's flags in order, so any change in the list or
    /// its ordering yields a new string.
    /// </summary>
    private static string BuildSignature(ServerTabMenuState state)
        => $"{state.ServerName}|{state.Description}|{state.ConnectedEndpoint}|{state.AdvertisedEndpoint}|{state.PlayerCount}|{state.MaxPlayers}|" +
           string.Join(";", System.Linq.Enumerable.Select(
               state.Players,
               player => $"{player.PeerId}:{player.DisplayName}:{player.IsLeader}:{player.IsReady}:{player.IsAlive}:{player.IsSelf}"));
}
