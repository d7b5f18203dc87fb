/*
 * Sets up the client-side match HUD. On the server it only disables processing. On a client with a
 * current session, it creates the state store, the HUD actions, a pawn HUD and a connected-session
 * overlay as children. BindSceneHud and SetTrackedPawn feed later scene objects into that setup,
 * and they do nothing on the server or when setup did not run. A leave request raised by the
 * actions is forwarded to the app root.
 */
using ButlersMansion.Match;
using ButlersMansion.App;
using ButlersMansion.Game.Pawn;
using ButlersMansion.Match.Players;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Sessions;
using ButlersMansion.UI.Connected;
using ButlersMansion.UI.Match.Actions;
using ButlersMansion.UI.Match.State;
using Godot;

namespace ButlersMansion.UI.Match;

public partial class MatchUiRoot : MatchSystem
{
    private MatchHudActions? _actions;

    public MatchHudStateStore? StateStore { get; private set; }

    public override void _Ready()
    {
        if (Services.Transport.IsServer)
        {
            SetProcess(false);
            return;
        }

        Session? session = Session.Current;
        // Without a session, StateStore and _actions stay null, which turns BindSceneHud and
        // SetTrackedPawn into no-ops.
        if (session == null)
            return;

        StateStore = new MatchHudStateStore { Name = "HudState" };
        AddChild(StateStore);

        _actions = new MatchHudActions(Services.Transport);
        _actions.LeaveRequested += OnLeaveRequested;

        // The store is already in the tree and initialized before the pawn HUD and overlay bind to
        // it.
        StateStore.Initialize(Match, session.MyPeerId);

        PawnHud pawnHud = new() { Name = "PawnHud" };
        AddChild(pawnHud);
        pawnHud.Bind(StateStore);

        ConnectedSessionOverlay overlay = new() { Name = "ConnectedSessionOverlay" };
        overlay.Configure(Match, StateStore, _actions);
        AddChild(overlay);
    }

    public override void _ExitTree()
    {
        // _actions is null on the server or when no session existed, so there is nothing to detach
        // in those cases.
        if (_actions != null)
            _actions.LeaveRequested -= OnLeaveRequested;
    }

    public void BindSceneHud(MatchHud hud)
    {
        if (Services.Transport.IsServer || hud == null || _actions == null)
            return;

        // StateStore is non-null here because _Ready assigns it before _actions, and _actions was
        // checked above.
        hud.Bind(StateStore!, _actions);
    }

    public void SetTrackedPawn(PlayerPawn pawn)
    {
        if (Services.Transport.IsServer || StateStore == null)
            return;

        StateStore.SetTrackedPawn(pawn);
    }

    private static void OnLeaveRequested()
    {
        AppRoot.Instance.LeaveSession();
    }
}
