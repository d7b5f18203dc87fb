/*
 * Shows a spectator banner with the watched player's name and a hint naming the input bound to
 * spectator_cycle_next. _Ready resolves its child nodes by path and starts hidden. Render toggles
 * visibility and fills in the text.
 */
using Godot;
using ButlersMansion.UI.Theme;

namespace ButlersMansion.UI.Match.Views;

public partial class SpectatorHudOverlay : Control
{
    private PanelContainer _panel = null!;
    private Label _targetNameLabel = null!;
    private Label _hintLabel = null!;

    public override void _Ready()
    {
        // These paths must match the scene's node tree, or GetNode fails here.
        _panel = GetNode<PanelContainer>("Panel");
        _targetNameLabel = GetNode<Label>("Panel/Margin/Content/TargetNameLabel");
        _hintLabel = GetNode<Label>("Panel/Margin/Content/HintLabel");
        _panel.AddThemeStyleboxOverride("panel", UiThemeProfile.Current.CreateToastPanelStyle());
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = false;
    }

    public void Render(bool isSpectating, string? targetName)
    {
        Visible = isSpectating;
        if (!isSpectating)
        {
            return;
        }

        var hasTarget = !string.IsNullOrWhiteSpace(targetName);
        // A null or whitespace name shows the waiting text.
        _targetNameLabel.Text = hasTarget ? targetName! : "Waiting for a player...";
        _hintLabel.Text = $"[{SpectateNextLabel()}] Spectate Next";
    }

    private static string SpectateNextLabel()
    {
        if (!InputMap.HasAction("spectator_cycle_next"))
        {
            return "Input";
        }

        // Events are checked in InputMap order, and the first mouse button, or the first key with
        // a usable keycode, supplies the label.
        foreach (var input in InputMap.ActionGetEvents("spectator_cycle_next"))
        {
            if (input is InputEventMouseButton mouseEvent)
            {
                return mouseEvent.ButtonIndex switch
                {
                    MouseButton.Left => "Left Click",
                    MouseButton.Right => "Right Click",
                    MouseButton.Middle => "Middle Click",
                    _ => $"Mouse {mouseEvent.ButtonIndex}",
                };
            }

            if (input is InputEventKey keyEvent)
            {
                // The physical keycode is preferred, with the logical keycode as the fallback when
                // it is unset.
                var keycode = keyEvent.PhysicalKeycode != Key.None ? keyEvent.PhysicalKeycode : keyEvent.Keycode;
                if (keycode != Key.None)
                {
                    return keycode.ToString();
                }
            }
        }

        // Reached when the action has no mouse binding and no key binding with a usable keycode.
        return "Input";
    }
}
