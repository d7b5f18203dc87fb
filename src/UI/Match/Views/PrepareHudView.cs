/*
 * Drives a roster panel: Render rebuilds the roster labels and sets the status text and the ready
 * and begin-match buttons from a PrepareHudState. Button presses call into the MatchHudActions
 * given by Bind. The last rendered state is kept so the ready button can send its NextReadyValue.
 * Button handlers are attached in _Ready and detached in _ExitTree.
 */
using Godot;
using ButlersMansion.UI.Match.Actions;
using ButlersMansion.UI.Match.State;

namespace ButlersMansion.UI.Match.Views;

public partial class PrepareHudView : Control
{
    private VBoxContainer _roster = null!;
    private Label _statusLabel = null!;
    private Button _readyButton = null!;
    private Button _beginMatchButton = null!;
    /// <summary>
    /// Null until Bind is called; a press before then only disables its button.
    /// </summary>
    private MatchHudActions? _actions;
    private PrepareHudState _state = PrepareHudState.Empty;

    public override void _Ready()
    {
        _roster = GetNode<VBoxContainer>("Center/Roster");
        _statusLabel = GetNode<Label>("Center/StatusLabel");
        _readyButton = GetNode<Button>("Center/ReadyButton");
        _beginMatchButton = GetNode<Button>("Center/BeginMatchButton");
        _readyButton.Pressed += OnReadyPressed;
        _beginMatchButton.Pressed += OnBeginMatchPressed;
        Render(PrepareHudState.Empty);
    }

    public override void _ExitTree()
    {
        _readyButton.Pressed -= OnReadyPressed;
        _beginMatchButton.Pressed -= OnBeginMatchPressed;
    }

    public void Bind(MatchHudActions actions)
    {
        _actions = actions;
    }

    public void Render(PrepareHudState state)
    {
        _state = state;
        foreach (var child in _roster.GetChildren())
            child.QueueFree();

        // When not connected, the roster stays empty, and the ready button text and begin-match
        // Disabled flag keep their previous values.
        if (!state.IsConnected)
        {
            _statusLabel.Text = state.StatusText;
            _readyButton.Disabled = true;
            _beginMatchButton.Visible = false;
            return;
        }

        foreach (var item in state.Roster)
        {
            var label = new Label
            {
                Text = item.Label,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            _roster.AddChild(label);
        }

        _statusLabel.Text = state.StatusText;
        _readyButton.Text = state.ReadyButtonText;
        _readyButton.Disabled = state.ReadyButtonDisabled;
        _beginMatchButton.Visible = state.ShowBeginMatchButton;
        _beginMatchButton.Disabled = state.BeginMatchButtonDisabled;
    }

    private void OnReadyPressed()
    {
        // Disabled at once to block repeated presses; only a later Render with ReadyButtonDisabled
        // false enables it again.
        _readyButton.Disabled = true;
        _actions?.SetReady(_state.NextReadyValue);
    }

    private void OnBeginMatchPressed()
    {
        _beginMatchButton.Disabled = true;
        _actions?.AdvancePhase();
    }
}
