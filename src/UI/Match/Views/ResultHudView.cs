/*
 * Shows a title and status text from a ResultHudState in two labels, starting from the empty state
 * once ready.
 */
using Godot;
using ButlersMansion.UI.Match.State;

namespace ButlersMansion.UI.Match.Views;

public partial class ResultHudView : Control
{
    private Label _titleLabel = null!;
    private Label _statusLabel = null!;

    public override void _Ready()
    {
        _titleLabel = GetNode<Label>("Center/TitleLabel");
        _statusLabel = GetNode<Label>("Center/StatusLabel");
        Render(ResultHudState.Empty);
    }

    public void Render(ResultHudState state)
    {
        _titleLabel.Text = state.TitleText;
        _statusLabel.Text = state.StatusText;
    }
}
