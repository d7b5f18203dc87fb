/*
 * Draws a HUD layer that, while its panel is visible, refreshes a grid of label pairs every
 * quarter second with frame rate, ping, local player speed, packet loss, throttle, traffic rates
 * and network role. _Ready looks up the Panel and Rows nodes, registers the panel's parent with
 * the scale service, and subscribes Apply to HUD setting changes; _ExitTree undoes both. Each
 * refresh reads a diagnostics snapshot from the configured runtime or the transport autoload,
 * turns byte counters into KB/s against the previous sample, reuses or creates labels per key, and
 * re-anchors the panel because new text can change its minimum size.
 */
using System.Collections.Generic;
using ButlersMansion.Core.Logging;
using ButlersMansion.Core.Settings;
using ButlersMansion.Game.Pawn;
using ButlersMansion.Network.Transport;
using ButlersMansion.UI.Scaling;
using Godot;

namespace ButlersMansion.UI.Hud;

public partial class GameInfoOverlay : CanvasLayer
{
    /// <summary>
    /// Refresh interval; _Process counts _refreshRemaining down from this value.
    /// </summary>
    private const double RefreshSeconds = 0.25;
    private const float PanelMargin = 8.0f;
    private const int DataFontSize = 10;

    private PanelContainer? _panel;
    private GridContainer? _rows;
    /// <summary>
    /// Label pairs keyed by row name. Rows are created once and kept; later refreshes only change
    /// their text and visibility.
    /// </summary>
    private readonly Dictionary<string, InfoRowNodes> _rowNodes = new(System.StringComparer.Ordinal);
    private double _refreshRemaining;
    /// <summary>
    /// Tick of the last traffic sample in milliseconds; zero means no sample yet, which makes
    /// SampleTraffic take a baseline instead of computing a rate.
    /// </summary>
    private ulong _lastTrafficSampleAtMs;
    private long _lastIncomingBytes;
    private long _lastOutgoingBytes;
    private double _incomingKilobytesPerSecond;
    private double _outgoingKilobytesPerSecond;
    /// <summary>
    /// Transport type name from the previous refresh; when it changes, rates are reset so the new
    /// transport's counters are not differenced against the old one's.
    /// </summary>
    private string _lastNetworkTransportName = string.Empty;
    /// <summary>
    /// Corner from the latest HUD settings; UpdateInfo re-anchors to it after every redraw.
    /// </summary>
    private GameInfoCorner _currentCorner = HudSettings.Default.GameInfoCorner;
    private IGameInfoRuntime? _runtime;
    private SettingsService? _settings;
    private IUiScaleService? _uiScale;
    private Control? _scaleRoot;

    /// <summary>
    /// Sets where the network rows come from and, optionally, the settings service whose HUD
    /// settings place the panel (the autoload's when none is given) and the scale service that
    /// scales the panel's parent control. Call it before the overlay enters the tree.
    /// </summary>
    public void Configure(IGameInfoRuntime? runtime, SettingsService? settings = null, IUiScaleService? uiScale = null)
    {
        _runtime = runtime;
        _settings = settings;
        _uiScale = uiScale;
    }

    public override void _Ready()
    {
        Layer = 120;
        _panel = GetNodeOrNull<PanelContainer>("%Panel");
        _rows = GetNodeOrNull<GridContainer>("%Rows");

        // Without both nodes, processing stops and nothing is subscribed or registered; _ExitTree
        // then finds no scale root and removes a handler that was never added.
        if (_panel == null || _rows == null)
        {
            Log.Error("UI", "Game info overlay scene is missing required unique nodes: Panel, Rows.");
            SetProcess(false);
            return;
        }

        // The panel's parent control is the root that the scale service sizes and scales.
        _scaleRoot = _panel.GetParent() as Control;
        if (_uiScale != null && _scaleRoot != null)
        {
            _uiScale.RegisterRoot(_scaleRoot);
        }

        // The configured settings service wins over the autoload; it is kept so _ExitTree
        // unsubscribes from the same one.
        _settings ??= SettingsService.Instance;
        var settings = _settings;
        if (settings != null)
        {
            settings.HudChanged += Apply;
            // Applied once right away so the panel matches current settings without waiting for a
            // change event.
            Apply(settings.Hud);
        }
        else
        {
            Log.Warn("UI", "Game info overlay is using default HUD settings because SettingsService is unavailable.");
            Apply(HudSettings.Default);
        }

        // The forced reset makes this first sample a baseline, so IN and OUT start at 0.0 KB/s.
        UpdateInfo(forceRateReset: true);
    }

    public override void _ExitTree()
    {
        if (_settings != null)
        {
            _settings.HudChanged -= Apply;
        }

        if (_uiScale != null && _scaleRoot != null)
        {
            _uiScale.UnregisterRoot(_scaleRoot);
        }
    }

    public override void _Process(double delta)
    {
        // While hidden, neither the countdown nor sampling runs; when the panel is shown again,
        // Apply forces a rate reset so the hidden gap is not averaged into the rate.
        if (_panel?.Visible != true)
        {
            return;
        }

        _refreshRemaining -= delta;
        if (_refreshRemaining > 0.0)
        {
            return;
        }

        // Reset to the full interval rather than adding it, so any overshoot is dropped; at 60 fps
        // a refresh lands about every 15 frames.
        _refreshRemaining = RefreshSeconds;
        UpdateInfo();
    }

    private void Apply(HudSettings hud)
    {
        if (_panel == null)
        {
            return;
        }

        _panel.Visible = hud.ShowGameInfo;
        _currentCorner = hud.GameInfoCorner;
        PositionPanel(hud.GameInfoCorner);
        if (hud.ShowGameInfo)
        {
            UpdateInfo(forceRateReset: true);
        }
    }

    private void UpdateInfo(bool forceRateReset = false)
    {
        if (_rows == null)
        {
            return;
        }

        var network = GetNetworkDiagnostics(out var transportName);
        // On the first call the stored name is empty, so any non-empty transport name counts as a
        // change and forces a reset.
        var transportChanged = !string.Equals(_lastNetworkTransportName, transportName, System.StringComparison.Ordinal);
        _lastNetworkTransportName = transportName;
        SampleTraffic(network, forceRateReset || transportChanged);
        var entries = new[]
        {
            new InfoEntry("FPS", Mathf.RoundToInt(Engine.GetFramesPerSecond()).ToString()),
            new InfoEntry("PING", FormatPing(network)),
            new InfoEntry("SPD", FormatLocalSpeed()),
            new InfoEntry("LOSS", network.PacketLossPercent is { } packetLossPercent ? $"{packetLossPercent:0.00}%" : "--"),
            new InfoEntry("THR", network.PacketThrottlePercent is { } throttlePercent ? $"{throttlePercent:0}%" : "--"),
            new InfoEntry("IN", $"{_incomingKilobytesPerSecond:0.0} KB/s"),
            new InfoEntry("OUT", $"{_outgoingKilobytesPerSecond:0.0} KB/s"),
            new InfoEntry("NET", FormatNetworkState(network, transportName)),
        };

        RenderRows(entries);
        PositionPanel(_currentCorner);
    }

    private NetworkDiagnosticsSnapshot GetNetworkDiagnostics(out string transportName)
    {
        if (_runtime != null)
        {
            transportName = _runtime.NetworkTransportName;
            return _runtime.GetNetworkDiagnosticsSnapshot();
        }

        // Fallback: the transport autoload, whose runtime type name serves as the transport name;
        // with no transport the default snapshot has IsActive false and the NET row reads Offline.
        var transport = NetTransport.Instance;
        transportName = transport?.GetType().Name ?? string.Empty;
        return transport?.GetDiagnosticsSnapshot() ?? default;
    }

    private void SampleTraffic(NetworkDiagnosticsSnapshot network, bool forceReset)
    {
        var nowMs = Time.GetTicksMsec();
        // A forced reset, an inactive network or a missing previous sample stores the counters as
        // the new baseline and shows zero rates.
        if (forceReset || !network.IsActive || _lastTrafficSampleAtMs == 0)
        {
            _lastTrafficSampleAtMs = nowMs;
            _lastIncomingBytes = network.IncomingBytes;
            _lastOutgoingBytes = network.OutgoingBytes;
            _incomingKilobytesPerSecond = 0.0;
            _outgoingKilobytesPerSecond = 0.0;
            return;
        }

        // Elapsed time is floored at 1 ms so two samples in the same millisecond cannot divide by
        // zero. Example: 51,200 new bytes over 0.25 s gives 51200 / 1024 / 0.25 = 200.0 KB/s. A
        // counter that fell below the last sample is clamped to zero rather than shown negative.
        var elapsedSeconds = System.Math.Max((nowMs - _lastTrafficSampleAtMs) / 1000.0, 0.001);
        _incomingKilobytesPerSecond = System.Math.Max(0L, network.IncomingBytes - _lastIncomingBytes) / 1024.0 / elapsedSeconds;
        _outgoingKilobytesPerSecond = System.Math.Max(0L, network.OutgoingBytes - _lastOutgoingBytes) / 1024.0 / elapsedSeconds;
        _lastTrafficSampleAtMs = nowMs;
        _lastIncomingBytes = network.IncomingBytes;
        _lastOutgoingBytes = network.OutgoingBytes;
    }

    private void RenderRows(params InfoEntry[] entries)
    {
        if (_rows == null)
        {
            return;
        }

        // The second loop hides rows created by earlier calls whose keys are absent from this
        // call's entries.
        var visibleKeys = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            var rowNodes = EnsureRow(entry.Key);
            rowNodes.Key.Visible = true;
            rowNodes.Value.Visible = true;
            rowNodes.Value.Text = entry.Value;
            visibleKeys.Add(entry.Key);
        }

        foreach (var (key, rowNodes) in _rowNodes)
        {
            var visible = visibleKeys.Contains(key);
            rowNodes.Key.Visible = visible;
            rowNodes.Value.Visible = visible;
        }
    }

    /// <summary>
    /// Key and value labels are added to the grid one after the other, so rows keep the order in
    /// which keys were first seen; reordering the entries later does not move them.
    /// </summary>
    private InfoRowNodes EnsureRow(string key)
    {
        if (_rowNodes.TryGetValue(key, out var rowNodes))
        {
            return rowNodes;
        }

        // Mouse input is ignored so the overlay does not take clicks from controls beneath it.
        var keyLabel = new Label
        {
            Text = key,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            CustomMinimumSize = new Vector2(38.0f, 0.0f),
        };
        keyLabel.AddThemeFontSizeOverride("font_size", DataFontSize);
        keyLabel.AddThemeColorOverride("font_color", new Color(0.58f, 0.64f, 0.68f, 0.86f));
        keyLabel.AddThemeColorOverride("font_outline_color", new Color(0.0f, 0.0f, 0.0f, 0.85f));
        keyLabel.AddThemeConstantOverride("outline_size", 1);

        var valueLabel = new Label
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(86.0f, 0.0f),
        };
        valueLabel.AddThemeFontSizeOverride("font_size", DataFontSize);
        valueLabel.AddThemeColorOverride("font_color", new Color(0.90f, 0.95f, 0.96f, 0.96f));
        valueLabel.AddThemeColorOverride("font_outline_color", new Color(0.0f, 0.0f, 0.0f, 0.9f));
        valueLabel.AddThemeConstantOverride("outline_size", 1);

        _rows.AddChild(keyLabel);
        _rows.AddChild(valueLabel);

        rowNodes = new InfoRowNodes(keyLabel, valueLabel);
        _rowNodes[key] = rowNodes;
        return rowNodes;
    }

    private void PositionPanel(GameInfoCorner corner)
    {
        if (_panel == null)
        {
            return;
        }

        // The panel is sized by explicit offsets, so its combined minimum size is read first. The
        // preset anchors to a corner and the offsets place the panel PanelMargin inside it; for
        // BottomRight with a 140x120 panel the offsets become left -148, top -128, right -8,
        // bottom -8.
        var panelSize = _panel.GetCombinedMinimumSize();
        var width = panelSize.X;
        var height = panelSize.Y;

        switch (corner)
        {
            case GameInfoCorner.TopLeft:
                _panel.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
                _panel.OffsetLeft = PanelMargin;
                _panel.OffsetTop = PanelMargin;
                _panel.OffsetRight = PanelMargin + width;
                _panel.OffsetBottom = PanelMargin + height;
                break;
            case GameInfoCorner.BottomLeft:
                _panel.SetAnchorsPreset(Control.LayoutPreset.BottomLeft);
                _panel.OffsetLeft = PanelMargin;
                _panel.OffsetTop = -PanelMargin - height;
                _panel.OffsetRight = PanelMargin + width;
                _panel.OffsetBottom = -PanelMargin;
                break;
            case GameInfoCorner.BottomRight:
                _panel.SetAnchorsPreset(Control.LayoutPreset.BottomRight);
                _panel.OffsetLeft = -PanelMargin - width;
                _panel.OffsetTop = -PanelMargin - height;
                _panel.OffsetRight = -PanelMargin;
                _panel.OffsetBottom = -PanelMargin;
                break;
            // Covers TopRight and any other corner value.
            default:
                _panel.SetAnchorsPreset(Control.LayoutPreset.TopRight);
                _panel.OffsetLeft = -PanelMargin - width;
                _panel.OffsetTop = PanelMargin;
                _panel.OffsetRight = -PanelMargin;
                _panel.OffsetBottom = PanelMargin + height;
                break;
        }
    }

    private static string FormatNetworkState(NetworkDiagnosticsSnapshot network, string transportName)
    {
        if (!network.IsActive)
        {
            return "Offline";
        }

        // Servers show the peer count, so a Steam host with three peers reads "Steam SRV 3"; a
        // client reads "Steam CLIENT".
        var roleText = network.IsServer ? $"SRV {network.ConnectedPeers}" : "CLIENT";
        var transportText = FormatTransportName(transportName);
        return string.IsNullOrEmpty(transportText)
            ? roleText
            : $"{transportText} {roleText}";
    }

    private static string FormatTransportName(string transportName)
    {
        // Known type names get short labels; other names ending in "Transport" lose that suffix,
        // so "FooTransport" becomes "Foo" and "Transport" alone becomes empty, which leaves
        // FormatNetworkState showing only the role.
        return transportName switch
        {
            "SteamNetTransport" => "Steam",
            "NetTransport" => "ENet",
            "LoopbackNetTransport" => "Loop",
            _ when transportName.EndsWith("Transport", System.StringComparison.Ordinal)
                => transportName[..^"Transport".Length],
            _ => transportName,
        };
    }

    private static string FormatPing(NetworkDiagnosticsSnapshot network)
    {
        if (network.PingMs == null)
        {
            return "--";
        }

        // Only a server with differing bounds shows min/current/max, for example "12/30/85 ms";
        // equal bounds or client snapshots show only the current ping.
        if (network.IsServer && network.MinPingMs is { } minPingMs && network.MaxPingMs is { } maxPingMs && minPingMs != maxPingMs)
        {
            return $"{minPingMs}/{network.PingMs}/{maxPingMs} ms";
        }

        return $"{network.PingMs} ms";
    }

    private string FormatLocalSpeed()
    {
        // The first pawn in the group with local authority and a movement component supplies the
        // speed; if none matches, the row shows "--".
        foreach (var node in GetTree().GetNodesInGroup("player_pawns"))
        {
            if (node is PlayerPawn pawn && pawn.IsLocalAuthority && pawn.Movement != null)
            {
                return $"{pawn.Movement.HorizontalSpeed:0.00} m/s";
            }
        }

        return "--";
    }

    private readonly record struct InfoEntry(string Key, string Value);

    private readonly record struct InfoRowNodes(Label Key, Label Value);
}
