using Godot;
using ButlersMansion.Match.ServerInfo;
using ButlersMansion.UI.Connected;
using ButlersMansion.UI.Match;
using ButlersMansion.UI.Match.Actions;
using ButlersMansion.UI.Match.State;

namespace ButlersMansion.Match.Ui;

/// <summary>
/// Client-only Godot-side UI supervisor. The actual HUD is now just one client UI inside a stateful
/// connected session.
/// </summary>
public partial class MatchUiRoot : MatchSystem
{
	private MatchHudActions? _actions;

	public MatchHudStateStore? StateStore { get; private set; }

	public override void _Ready()
	{
		// The server builds no UI and stops processing; clients receive this state through the HUD
		// instead.
		if (Services.Transport.IsServer)
		{
			SetProcess(false);
			return;
		}

		var localPeerId = Services.Runtime.LocalPeerId;
		// A negative peer id leaves StateStore and _actions null, so BindSceneHud and
		// SetTrackedPawn then do nothing.
		if (localPeerId < 0)
			return;

		StateStore = new MatchHudStateStore { Name = "HudState" };
		AddChild(StateStore);

		_actions = new MatchHudActions(Services.Transport);
		_actions.LeaveRequested += OnLeaveRequested;

		StateStore.Initialize(Match, localPeerId);

		PawnHud pawnHud = new()
		{
			Name = "PawnHud"
		};
		AddChild(pawnHud);
		pawnHud.Bind(StateStore);

		ConnectedSessionOverlay overlay = new()
		{
			Name = "ConnectedSessionOverlay"
		};
		// Configured before AddChild so its settings are in place when Godot runs the overlay's
		// _Ready.
		overlay.Configure(Match, StateStore, _actions, Services.UiRuntime);
		AddChild(overlay);
	}

	public override void _ExitTree()
	{
		if (_actions != null)
			_actions.LeaveRequested -= OnLeaveRequested;
	}

	public void BindSceneHud(MatchHud? hud)
	{
		if (Services.Transport.IsServer || hud == null || _actions == null)
			return;
		// StateStore is non-null here because _actions is only assigned after StateStore is
		// created.
		hud.Bind(StateStore!, _actions);
	}

	public void SetTrackedPawn(Game.Pawn.PlayerPawn? pawn)
	{
		if (Services.Transport.IsServer || StateStore == null)
			return;

		StateStore.SetTrackedPawn(pawn);
	}

	private void OnLeaveRequested()
	{
		Services.UiRuntime.RequestLeaveSession();
	}
}
