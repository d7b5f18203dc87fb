/*
 * Godot HUD layer that stays hidden and idle until Bind hands it a state store and an action sink.
 * Bind then subscribes ApplyChrome and each sub-view's Render to the store's change events and
 * draws the store's current snapshots at once. ApplyChrome picks the visible phase view and
 * updates the labels, the reset button and the round banner, while button presses go back out
 * through the actions object. UI-scale registration needs both _root from _Ready and a service
 * from ConfigureUiScale, in either order, and _ExitTree undoes the events and the registration.
 */
using ButlersMansion.Match.Phases;
using ButlersMansion.UI.Match.Actions;
using ButlersMansion.UI.Match.State;
using ButlersMansion.UI.Match.Views;
using ButlersMansion.UI.Scaling;
using Godot;

namespace ButlersMansion.UI.Match;

// HUD Godot 胶水层。
// 本节点只负责把 MatchHudFacade 的事件翻译为子视图的具体渲染调用，以及把玩家点击回传给 MatchHudActions.
// 任何 Core/Game 类型都不会出现在这里 (子视图也一样)；View 通过 MatchHudStateStore 中的纯数据状态更新.
public partial class MatchHud : CanvasLayer
{
    /// <summary>
    /// Resolved in _Ready from fixed scene paths, so renaming or moving a node in the scene makes
    /// GetNode fail at runtime.
    /// </summary>
    private Control _root = null!;
    private Label _playerNameLabel = null!;
    private Label _phaseLabel = null!;
    private Label _voiceLabel = null!;
    private Control _roundBanner = null!;
    private Label _roundTitleLabel = null!;
    private Label _roundMessageLabel = null!;
    private Label _roundCountdownLabel = null!;
    private Button _resetButton = null!;
    private Button _leaveButton = null!;
    private PrepareHudView _prepareView = null!;
    private RoleRevealHudView _roleRevealView = null!;
    private ActionHudView _actionView = null!;
    private ChoreListView _choreListView = null!;
    private ResultHudView _resultView = null!;

    private MatchHudStateStore? _store;
    private MatchHudActions? _actions;
    private IUiScaleService? _uiScale;
    private MatchHudChromeState _chrome = MatchHudChromeState.Empty;

    public override void _Ready()
    {
        _root = GetNode<Control>("Root");
        _playerNameLabel = GetNode<Label>("Root/TopLeft/PlayerNameLabel");
        _phaseLabel = GetNode<Label>("Root/TopLeft/PhaseLabel");
        _voiceLabel = GetNode<Label>("Root/TopLeft/VoiceLabel");
        _roundBanner = GetNode<Control>("Root/RoundBanner");
        _roundTitleLabel = GetNode<Label>("Root/RoundBanner/Panel/Margin/Content/TitleLabel");
        _roundMessageLabel = GetNode<Label>("Root/RoundBanner/Panel/Margin/Content/MessageLabel");
        _roundCountdownLabel = GetNode<Label>("Root/RoundBanner/Panel/Margin/Content/CountdownLabel");
        _resetButton = GetNode<Button>("Root/Buttons/ResetButton");
        _leaveButton = GetNode<Button>("Root/Buttons/LeaveButton");
        _prepareView = GetNode<PrepareHudView>("Root/Views/PrepareView");
        _roleRevealView = GetNode<RoleRevealHudView>("Root/Views/RoleRevealView");
        _actionView = GetNode<ActionHudView>("Root/Views/ActionView");
        // The chore list is a child of ActionView, so Godot hides it whenever the action view is
        // hidden.
        _choreListView = GetNode<ChoreListView>("Root/Views/ActionView/ChoresPanel");
        _resultView = GetNode<ResultHudView>("Root/Views/ResultView");

        _resetButton.Pressed += OnResetPressed;
        _leaveButton.Pressed += OnLeavePressed;
        // Registers only if ConfigureUiScale already supplied a scale service; otherwise
        // ConfigureUiScale registers the root later.
        BindUiScale();
        // Stays hidden and unprocessed until Bind runs.
        Visible = false;
        SetProcess(false);

        // 在编辑器里调子视图为便于预览不一定保持 Visible=false，重置一遍以确保未绑定时不抢占屏幕.
        ApplyChrome(MatchHudChromeState.Empty);
    }

    public override void _ExitTree()
    {
        _resetButton.Pressed -= OnResetPressed;
        _leaveButton.Pressed -= OnLeavePressed;
        // Detaching from the store stops its later events from calling into nodes that have left
        // the tree.
        UnbindStore();
        UnbindUiScale();
    }

    /// <summary>
    /// Scales the HUD's root with the UI scale setting, as the chat does. A repeated call with the
    /// same service registers the root once.
    /// </summary>
    public void ConfigureUiScale(IUiScaleService? uiScale)
    {
        // A matching reference, including null with null, returns here so the root is never
        // registered twice with one service.
        if (_uiScale == uiScale)
        {
            return;
        }

        // Unregisters from the old service before the new one is stored and registered.
        UnbindUiScale();
        _uiScale = uiScale;
        BindUiScale();
    }

    // Facade 调用入口：把 store + actions 注入给所属 HUD 节点，顶层 chrome 与各子视图并行渲染.
    public void Bind(MatchHudStateStore store, MatchHudActions actions)
    {
        // Drops the previous store's handlers first, so rebinding, even to the same store, never
        // leaves duplicate or stale subscriptions.
        UnbindStore();
        _store = store;
        _actions = actions;
        Visible = true;
        SetProcess(true);

        // Only these two views receive the actions; the others only render state.
        _prepareView.Bind(actions);
        _roleRevealView.Bind(actions);

        store.ChromeChanged += ApplyChrome;
        store.PrepareChanged += _prepareView.Render;
        store.RoleRevealChanged += _roleRevealView.Render;
        store.ActionChanged += _actionView.Render;
        store.TasksChanged += _choreListView.Render;
        store.ResultChanged += _resultView.Render;

        // Draws the present snapshots now so the views do not stay blank until the next change
        // event.
        ApplyChrome(store.Chrome);
        _prepareView.Render(store.Prepare);
        _roleRevealView.Render(store.RoleReveal);
        _actionView.Render(store.Action);
        _choreListView.Render(store.Tasks);
        _resultView.Render(store.Result);
    }

    private void BindUiScale()
    {
        // _root is null until _Ready has run.
        if (_root != null && _uiScale != null)
        {
            _uiScale.RegisterRoot(_root);
        }
    }

    private void UnbindUiScale()
    {
        if (_uiScale != null && _root != null)
        {
            _uiScale.UnregisterRoot(_root);
        }

        _uiScale = null;
    }

    /// <summary>
    /// Leaves _actions, visibility and processing as they are; only the event subscriptions and the
    /// store reference are cleared.
    /// </summary>
    private void UnbindStore()
    {
        if (_store == null)
        {
            return;
        }

        // Removal works because the method groups build delegates equal to those added in Bind.
        _store.ChromeChanged -= ApplyChrome;
        _store.PrepareChanged -= _prepareView.Render;
        _store.RoleRevealChanged -= _roleRevealView.Render;
        _store.ActionChanged -= _actionView.Render;
        _store.TasksChanged -= _choreListView.Render;
        _store.ResultChanged -= _resultView.Render;
        _store = null;
    }

    private void ApplyChrome(MatchHudChromeState state)
    {
        _chrome = state;
        _playerNameLabel.Text = $"Player: {state.PlayerDisplayName}";
        _phaseLabel.Text = $"Phase: {state.Phase}";

        // At most one phase view shows; a phase outside these four hides all of them.
        _prepareView.Visible = state.Phase == MatchPhase.Prepare;
        _roleRevealView.Visible = state.Phase == MatchPhase.RoleReveal;
        _actionView.Visible = state.Phase == MatchPhase.Action;
        _resultView.Visible = state.Phase == MatchPhase.Result;
        _resetButton.Visible = state.ShowReset;
        // Every chrome update re-enables the button that OnResetPressed disabled.
        _resetButton.Disabled = false;
        RenderRoundBanner(state.Meeting);
        RenderVoiceActivity(state.Voice);
    }

    private void OnResetPressed()
    {
        // Disabling blocks repeated resets until the next chrome update turns the button back on.
        _resetButton.Disabled = true;
        // Before Bind, _actions is null and the press does nothing.
        _actions?.ResetToPrepare();
    }

    private void OnLeavePressed()
    {
        _actions?.LeaveMatch();
    }

    private void RenderVoiceActivity(VoiceHudState state)
    {
        _voiceLabel.Visible = state.IsVisible;
        _voiceLabel.Text = state.Text;
    }

    private void RenderRoundBanner(MeetingHudState state)
    {
        _roundBanner.Visible = state.IsVisible;
        // A hidden banner keeps its old label text, which is overwritten the next time it shows.
        if (!state.IsVisible)
        {
            return;
        }

        _roundTitleLabel.Text = state.Title;
        // A null, empty or whitespace-only message hides its label.
        _roundMessageLabel.Visible = !string.IsNullOrWhiteSpace(state.Message);
        _roundMessageLabel.Text = state.Message;
        // A RemainingSeconds of 12 is shown as "12s".
        _roundCountdownLabel.Text = $"{state.RemainingSeconds}s";
    }
}
