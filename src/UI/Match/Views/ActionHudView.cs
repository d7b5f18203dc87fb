/*
 * Shows role and status text in two labels under the Center node, set by Render from an
 * ActionHudState. On ready it finds the labels, hides three optional nodes when the scene has
 * them, and renders the empty state so the labels start from that state's text.
 */
using Godot;
using ButlersMansion.UI.Match.State;

namespace ButlersMansion.UI.Match.Views;

public partial class ActionHudView : Control
{
    private Label _roleLabel = null!;
    private Label _stateLabel = null!;
    private Label _legacyCrosshairLabel = null!;
    private Label _legacyPromptLabel = null!;
    private ProgressBar _legacyHoldProgress = null!;

    public override void _Ready()
    {
        _roleLabel = GetNode<Label>("Center/RoleLabel");
        _stateLabel = GetNode<Label>("Center/StateLabel");
        // These three nodes may be missing from the scene, in which case GetNodeOrNull gives null
        // and the checks below skip them.
        _legacyCrosshairLabel = GetNodeOrNull<Label>("Center/CrosshairLabel")!;
        _legacyPromptLabel = GetNodeOrNull<Label>("Center/InteractPromptLabel")!;
        _legacyHoldProgress = GetNodeOrNull<ProgressBar>("Center/HoldProgress")!;
        if (_legacyCrosshairLabel != null)
            _legacyCrosshairLabel.Visible = false;
        if (_legacyPromptLabel != null)
            _legacyPromptLabel.Visible = false;
        if (_legacyHoldProgress != null)
            _legacyHoldProgress.Visible = false;
        Render(ActionHudState.Empty);
    }

    public void Render(ActionHudState state)
    {
        _roleLabel.Text = state.RoleText;
        _stateLabel.Text = state.StatusText;
    }
}
