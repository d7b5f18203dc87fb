using System;
using ButlersMansion.UI.Forms;
using ButlersMansion.UI.Theme;
using Godot;

namespace ButlersMansion.UI.Settings;

/// <summary>
/// The prompt the keybindings page shows when a captured input is already bound to another action:
/// a modal layer over the page root with the conflict text, Reassign and Cancel. Build adds the
/// nodes once, hidden; the page answers Confirmed and Cancelled and hides the prompt itself.
/// </summary>
internal sealed class KeybindingsConflictDialog
{
    private readonly Control _root;
    private Control? _layer;
    private Label? _messageLabel;
    private Button? _reassignButton;
    private Button? _cancelButton;

    public KeybindingsConflictDialog(Control root)
    {
        _root = root;
    }

    /// <summary>Raised when the player presses Reassign.</summary>
    public event Action? Confirmed;

    /// <summary>Raised when the player presses Cancel.</summary>
    public event Action? Cancelled;

    /// <summary>
    /// Adds the hidden prompt under the root. A second call builds nothing.
    /// </summary>
    public void Build()
    {
        if (_layer is not null)
            return;

        // The full-rect layer stops the mouse, so rows under the prompt cannot start a new capture
        // while it is open.
        _layer = new Control
        {
            Name = "KeybindingsConflictDialog",
            Visible = false,
            MouseFilter = Control.MouseFilterEnum.Stop,
        };
        _layer.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);

        ColorRect dim = new()
        {
            Name = "Dim",
            Color = new Color(0f, 0f, 0f, 0.55f),
            MouseFilter = Control.MouseFilterEnum.Stop,
        };
        dim.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _layer.AddChild(dim);

        CenterContainer center = new() { Name = "Center" };
        center.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        _layer.AddChild(center);

        PanelContainer panel = new()
        {
            Name = "Panel",
            CustomMinimumSize = new Vector2(420f, 0f),
        };
        panel.AddThemeStyleboxOverride("panel", UiThemeProfile.Current.CreateModalPanelStyle());
        center.AddChild(panel);

        VBoxContainer content = new() { Name = "Content" };
        content.AddThemeConstantOverride("separation", 14);
        panel.AddChild(content);

        Label title = new()
        {
            Name = "TitleLabel",
            Text = "Input Already Bound",
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        title.AddThemeFontSizeOverride("font_size", 18);
        title.AddThemeColorOverride("font_color", new Color(1f, 0.88f, 0.58f));
        content.AddChild(title);

        _messageLabel = new Label
        {
            Name = "MessageLabel",
            HorizontalAlignment = HorizontalAlignment.Center,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        _messageLabel.AddThemeFontSizeOverride("font_size", 14);
        content.AddChild(_messageLabel);

        HBoxContainer buttons = new()
        {
            Name = "Buttons",
            Alignment = BoxContainer.AlignmentMode.Center,
        };
        buttons.AddThemeConstantOverride("separation", 12);
        content.AddChild(buttons);

        _reassignButton = new Button { Name = "ReassignButton", Text = "Reassign" };
        UiControlMetrics.ApplyButton(_reassignButton, UiControlMetrics.ActionButtonSize);
        buttons.AddChild(_reassignButton);

        _cancelButton = new Button { Name = "CancelButton", Text = "Cancel" };
        UiControlMetrics.ApplyButton(_cancelButton, UiControlMetrics.ActionButtonSize);
        buttons.AddChild(_cancelButton);

        _reassignButton.Pressed += OnReassignPressed;
        _cancelButton.Pressed += OnCancelPressed;
        _root.AddChild(_layer);
    }

    /// <summary>Shows the prompt with <paramref name="text"/>; does nothing before Build.</summary>
    public void Show(string text)
    {
        if (_layer is null || _messageLabel is null)
            return;

        _messageLabel.Text = text;
        _layer.Visible = true;
        // Cancel takes the focus, so an Enter pressed right after the capture does not reassign.
        if (_cancelButton is not null && _cancelButton.IsInsideTree())
            _cancelButton.GrabFocus();
    }

    /// <summary>Hides the prompt; its text stays until the next Show.</summary>
    public void Hide()
    {
        if (_layer is not null)
            _layer.Visible = false;
    }

    /// <summary>
    /// Detaches the buttons and frees the prompt's nodes, so Confirmed and Cancelled are not raised
    /// again until Build makes new ones.
    /// </summary>
    public void Unbind()
    {
        if (_reassignButton is not null)
            _reassignButton.Pressed -= OnReassignPressed;
        if (_cancelButton is not null)
            _cancelButton.Pressed -= OnCancelPressed;

        if (_layer is not null && GodotObject.IsInstanceValid(_layer))
            _layer.QueueFree();

        _layer = null;
        _messageLabel = null;
        _reassignButton = null;
        _cancelButton = null;
    }

    private void OnReassignPressed()
    {
        Confirmed?.Invoke();
    }

    private void OnCancelPressed()
    {
        Cancelled?.Invoke();
    }
}
