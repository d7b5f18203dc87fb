/*
 * Keeps the latest HUD view of one match and raises a separate event for each HUD section when
 * that section changes. Initialize subscribes to the match's players, phase machine, rules and
 * chores. Each of those signals leads to RebuildAll, as do per-frame polling in _Process, a change
 * of tracked pawn, a change of the ESC-menu flag, and RefreshNow. RebuildAll takes a fresh
 * snapshot from MatchHudDomainProjection and compares it section by section, storing and
 * announcing only the sections that differ. Before Initialize runs, every property keeps its Empty
 * value and no event fires.
 */
using System;
using ButlersMansion.Game.Pawn;
using ButlersMansion.Match;
using Godot;

namespace ButlersMansion.UI.Match.State;

/// <summary>
/// 对局 HUD 状态仓库：唯一订阅 Match 领域，其余节点只读订阅。
/// </summary>
public partial class MatchHudStateStore : Node
{
    /// <summary>
    /// Null until Initialize and again after Unsubscribe; while it is null, RebuildAll and _Process
    /// do nothing.
    /// </summary>
    private ButlersMansion.Match.Match? _match;
    /// <summary>
    /// -1 until Initialize supplies the local peer id that the projection builds from.
    /// </summary>
    private int _myPeerId = -1;
    private PlayerPawn? _trackedPawn;
    private bool _escMenuOpen;

    public MatchHudChromeState Chrome { get; private set; } = MatchHudChromeState.Empty;
    public PrepareHudState Prepare { get; private set; } = PrepareHudState.Empty;
    public RoleRevealHudState RoleReveal { get; private set; } = RoleRevealHudState.Empty;
    public ActionHudState Action { get; private set; } = ActionHudState.Empty;
    public TaskListHudState Tasks { get; private set; } = TaskListHudState.Empty;
    public ResultHudState Result { get; private set; } = ResultHudState.Empty;
    public EscMenuHudState EscMenu { get; private set; } = EscMenuHudState.Empty;
    public WardrobeHudState Wardrobe { get; private set; } = WardrobeHudState.Empty;
    public PlayerPawn? TrackedPawn => _trackedPawn;

    public event Action<MatchHudChromeState>? ChromeChanged;
    public event Action<PrepareHudState>? PrepareChanged;
    public event Action<RoleRevealHudState>? RoleRevealChanged;
    public event Action<ActionHudState>? ActionChanged;
    public event Action<TaskListHudState>? TasksChanged;
    public event Action<ResultHudState>? ResultChanged;
    public event Action<EscMenuHudState>? EscMenuChanged;
    public event Action<WardrobeHudState>? WardrobeChanged;

    /// <summary>
    /// A second call first detaches the handlers from the previous match, so the store never
    /// listens to two matches at once. The forced rebuild then announces every section, even
    /// sections whose values equal the old match's.
    /// </summary>
    public void Initialize(ButlersMansion.Match.Match match, int myPeerId)
    {
        if (_match != null)
        {
            Unsubscribe();
        }

        _match = match;
        _myPeerId = myPeerId;
        match.Players.Changed += OnDomainChanged;
        match.PhaseMachine.PhaseChanged += OnPhaseChanged;
        match.Rules.Changed += OnDomainChanged;
        match.Chores.MyChoresChanged += OnDomainChanged;
        match.Chores.StateChanged += OnChoreStateChanged;

        RebuildAll(force: true);
    }

    public override void _ExitTree()
    {
        Unsubscribe();
    }

    /// <summary>
    /// Polling covers state that can change without any domain signal. The rebuild is unforced, so
    /// listeners only hear about sections that really differ.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_match == null)
        {
            return;
        }

        if (NeedsRealtimeRefresh())
        {
            RebuildAll(force: false);
        }
    }

    /// <summary>
    /// Setting the same pawn again returns early. A different pawn, or null, forces a full
    /// republish because the projection takes the pawn as input.
    /// </summary>
    public void SetTrackedPawn(PlayerPawn? pawn)
    {
        if (_trackedPawn == pawn)
        {
            return;
        }

        _trackedPawn = pawn;
        RebuildAll(force: true);
    }

    /// <summary>
    /// The flag is only read when deciding on per-frame polling, yet a change still forces every
    /// section to be announced again.
    /// </summary>
    public void SetEscMenuOpen(bool open)
    {
        if (_escMenuOpen == open)
        {
            return;
        }

        _escMenuOpen = open;
        RebuildAll(force: true);
    }

    public void RefreshNow()
    {
        RebuildAll(force: true);
    }

    /// <summary>
    /// Each source is checked with IsInstanceValid before its handlers are removed, so a source
    /// that has already been freed is skipped. _match is still cleared in every case.
    /// </summary>
    private void Unsubscribe()
    {
        if (_match == null)
        {
            return;
        }

        if (GodotObject.IsInstanceValid(_match.Players))
        {
            _match.Players.Changed -= OnDomainChanged;
        }

        if (GodotObject.IsInstanceValid(_match.PhaseMachine))
        {
            _match.PhaseMachine.PhaseChanged -= OnPhaseChanged;
        }

        if (GodotObject.IsInstanceValid(_match.Rules))
        {
            _match.Rules.Changed -= OnDomainChanged;
        }

        if (GodotObject.IsInstanceValid(_match.Chores))
        {
            _match.Chores.MyChoresChanged -= OnDomainChanged;
            _match.Chores.StateChanged -= OnChoreStateChanged;
        }

        _match = null;
    }

    private void OnDomainChanged()
    {
        RebuildAll(force: false);
    }

    private void OnPhaseChanged(ButlersMansion.Match.Phases.MatchPhase _)
    {
        RebuildAll(force: false);
    }

    private void OnChoreStateChanged(string _)
    {
        RebuildAll(force: false);
    }

    /// <summary>
    /// With force set, every section is stored and announced even when it is unchanged. Without it,
    /// a section is announced only when it differs from the stored value, so unchanged listeners
    /// see no event.
    /// </summary>
    private void RebuildAll(bool force)
    {
        if (_match == null)
        {
            return;
        }

        var snapshot = MatchHudDomainProjection.Build(_match, _myPeerId, _trackedPawn);

        if (force || Chrome != snapshot.Chrome)
        {
            Chrome = snapshot.Chrome;
            ChromeChanged?.Invoke(snapshot.Chrome);
        }

        // Prepare, Tasks, EscMenu and Wardrobe are compared with MatchHudStateEquality rather than
        // record equality.
        if (force || !MatchHudStateEquality.PrepareEquals(Prepare, snapshot.Prepare))
        {
            Prepare = snapshot.Prepare;
            PrepareChanged?.Invoke(snapshot.Prepare);
        }

        if (force || RoleReveal != snapshot.RoleReveal)
        {
            RoleReveal = snapshot.RoleReveal;
            RoleRevealChanged?.Invoke(snapshot.RoleReveal);
        }

        if (force || Action != snapshot.Action)
        {
            Action = snapshot.Action;
            ActionChanged?.Invoke(snapshot.Action);
        }

        if (force || !MatchHudStateEquality.TasksEqual(Tasks, snapshot.Tasks))
        {
            Tasks = snapshot.Tasks;
            TasksChanged?.Invoke(snapshot.Tasks);
        }

        if (force || Result != snapshot.Result)
        {
            Result = snapshot.Result;
            ResultChanged?.Invoke(snapshot.Result);
        }

        if (force || !MatchHudStateEquality.EscMenuEquals(EscMenu, snapshot.EscMenu))
        {
            EscMenu = snapshot.EscMenu;
            EscMenuChanged?.Invoke(snapshot.EscMenu);
        }

        if (force || !MatchHudStateEquality.WardrobeEquals(Wardrobe, snapshot.Wardrobe))
        {
            Wardrobe = snapshot.Wardrobe;
            WardrobeChanged?.Invoke(snapshot.Wardrobe);
        }
    }

    /// <summary>
    /// Polling is also kept on during the Prepare phase while a pawn is tracked. The _match! here
    /// relies on _Process calling this only after a null check.
    /// </summary>
    private bool NeedsRealtimeRefresh()
    {
        if (MatchHudDomainProjection.NeedsRealtimeRefresh(_match, _escMenuOpen, Chrome))
        {
            return true;
        }

        return _trackedPawn != null
               && _match!.PhaseMachine.Current.Id == ButlersMansion.Match.Phases.MatchPhase.Prepare;
    }
}
