/*
 * Builds a fixed-size header panel that shows the local player's role, name or viewed player,
 * match phase and a status line, with the role label and status line colored by role. _Ready
 * builds the label tree once, then calls Render with an empty state so the panel starts hidden.
 * Render is then called from outside with a RoleHeaderHudState and a HUD visibility flag. It
 * rewrites every label only while the panel is shown.
 */
using Godot;
using ButlersMansion.UI.Theme;

using ButlersMansion.UI.Match.State;
using Roles = ButlersMansion.Match.Roles;

namespace ButlersMansion.UI.Match.Hud.Role;

public sealed partial class RoleHeaderHudView : PanelContainer
{
    /// <summary>
    /// Colors here names this scheme and hides Godot's Colors class inside this type. Static
    /// initializers run in textual order, so this field must stay above InnocentColor, which reads
    /// from it.
    /// </summary>
    private static readonly UiColorScheme Colors = UiColorScheme.Current;
    public static readonly Vector2 PanelSize = new(340f, 96f);
    private static readonly Color MurdererColor = new(0.96f, 0.25f, 0.22f, 1f);
    private static readonly Color InnocentColor = Colors.StatusSuccess;
    private static readonly Color NeutralColor = new(0.92f, 0.82f, 0.62f, 1f);
    private static readonly Color MutedColor = new(0.74f, 0.68f, 0.59f, 0.85f);

    private Label _roleLabel = null!;
    private Label _playerLabel = null!;
    private Label _phaseLabel = null!;
    private Label _statusLabel = null!;

    public override void _Ready()
    {
        Name = "RoleHeaderHud";
        MouseFilter = MouseFilterEnum.Ignore;
        CustomMinimumSize = PanelSize;
        SizeFlagsHorizontal = SizeFlags.ShrinkBegin;
        SizeFlagsVertical = SizeFlags.ShrinkBegin;
        AddThemeStyleboxOverride("panel", BuildPanelStyle());
        BuildUi();
        // Passing false hides the panel and returns before any label is written, so the labels
        // stay blank until the first visible render.
        Render(RoleHeaderHudState.Empty, false);
    }

    public void Render(RoleHeaderHudState state, bool hudVisible)
    {
        Visible = hudVisible && state.IsVisible;
        // While hidden, the labels keep the text from the last visible render and are refreshed
        // only once the panel shows again.
        if (!Visible)
            return;

        // A single role color feeds both the role label and the status line, so the two always
        // match.
        var color = RoleColor(state.Role);
        _roleLabel.Text = $"ROLE - {RoleText(state.Role)}";
        _roleLabel.AddThemeColorOverride("font_color", color);
        // A blank or whitespace-only viewed name shows the player's own name. A viewed name such
        // as "Guest" shows "Viewing Guest".
        _playerLabel.Text = string.IsNullOrWhiteSpace(state.ViewedDisplayName)
            ? state.PlayerDisplayName
            : $"Viewing {state.ViewedDisplayName}";
        _phaseLabel.Text = $"Phase: {state.Phase}";
        _statusLabel.Text = state.StatusText;
        _statusLabel.AddThemeColorOverride("font_color", color);
    }

    private void BuildUi()
    {
        var margin = new MarginContainer { Name = "Margin", MouseFilter = MouseFilterEnum.Ignore };
        margin.AddThemeConstantOverride("margin_left", 18);
        margin.AddThemeConstantOverride("margin_top", 12);
        margin.AddThemeConstantOverride("margin_right", 18);
        margin.AddThemeConstantOverride("margin_bottom", 12);
        AddChild(margin);

        var content = new VBoxContainer
        {
            Name = "Content",
            MouseFilter = MouseFilterEnum.Ignore,
        };
        content.AddThemeConstantOverride("separation", 3);
        margin.AddChild(content);

        _roleLabel = new Label { Name = "RoleLabel", MouseFilter = MouseFilterEnum.Ignore };
        _roleLabel.AddThemeFontSizeOverride("font_size", 22);
        _roleLabel.AddThemeConstantOverride("outline_size", 2);
        _roleLabel.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.75f));
        content.AddChild(_roleLabel);

        var meta = new HBoxContainer { Name = "Meta", MouseFilter = MouseFilterEnum.Ignore };
        meta.AddThemeConstantOverride("separation", 12);
        content.AddChild(meta);

        _playerLabel = BuildMetaLabel("PlayerLabel");
        // The player label takes all spare width in the row, which pushes the phase label to the
        // right edge.
        _playerLabel.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        meta.AddChild(_playerLabel);

        _phaseLabel = BuildMetaLabel("PhaseLabel");
        meta.AddChild(_phaseLabel);

        // ClipText makes long status text get cut off at the panel edge, so the panel does not
        // widen past its minimum size.
        _statusLabel = new Label
        {
            Name = "StatusLabel",
            ClipText = true,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _statusLabel.AddThemeFontSizeOverride("font_size", 13);
        content.AddChild(_statusLabel);
    }

    private static Label BuildMetaLabel(string name)
    {
        var label = new Label
        {
            Name = name,
            ClipText = true,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        label.AddThemeColorOverride("font_color", MutedColor);
        label.AddThemeFontSizeOverride("font_size", 11);
        return label;
    }

    private static StyleBoxFlat BuildPanelStyle()
    {
        return new StyleBoxFlat
        {
            BgColor = new Color(0.03f, 0.027f, 0.023f, 0.78f),
            BorderColor = new Color(0.95f, 0.72f, 0.34f, 0.24f),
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
    /// Any role other than Murderer or Innocent is shown as UNKNOWN.
    /// </summary>
    private static string RoleText(Roles.Role role) => role switch
    {
        Roles.Role.Murderer => "MURDERER",
        Roles.Role.Innocent => "INNOCENT",
        _ => "UNKNOWN",
    };

    /// <summary>
    /// Roles with no color of their own fall back to NeutralColor, matching the UNKNOWN text.
    /// </summary>
    private static Color RoleColor(Roles.Role role) => role switch
    {
        Roles.Role.Murderer => MurdererColor,
        Roles.Role.Innocent => InnocentColor,
        _ => NeutralColor,
    };
}
