/*
 * Shows role and hint text from a RoleRevealHudState and offers a begin-action button whose press
 * asks the bound MatchHudActions to advance the phase. Its handler is attached in _Ready and
 * detached in _ExitTree.
 */
using Godot;
using ButlersMansion.UI.Match.Actions;
using ButlersMansion.UI.Match.State;

namespace ButlersMansion.UI.Match.Views;

public partial class RoleRevealHudView : Control
{
    private Label _roleLabel = null!;
    private Label _hintLabel = null!;
    private Button _beginActionButton = null!;
    /// <summary>
    /// Null until Bind is called, so an earlier press only disables the button.
    /// </summary>
    private MatchHudActions? _actions;

    public override void _Ready()
    {
        _roleLabel = GetNode<Label>("Center/RoleLabel");
        _hintLabel = GetNode<Label>("Center/HintLabel");
        _beginActionButton = GetNode<Button>("Center/BeginActionButton");
        _beginActionButton.Pressed += OnBeginActionPressed;
        Render(RoleRevealHudState.Empty);
    }

    public override void _ExitTree()
    {
        _beginActionButton.Pressed -= OnBeginActionPressed;
    }

    public void Bind(MatchHudActions actions)
    {
        _actions = actions;
    }

    public void Render(RoleRevealHudState state)
    {
        _roleLabel.Text = state.RoleText;
        _hintLabel.Text = state.HintText;
        _beginActionButton.Visible = state.ShowBeginActionButton;
        _beginActionButton.Disabled = state.BeginActionButtonDisabled;
    }

    private void OnBeginActionPressed()
    {
        // Disabled on press so one click sends one AdvancePhase; the next Render sets Disabled
        // again from the state.
        _beginActionButton.Disabled = true;
        _actions?.AdvancePhase();
    }
}
