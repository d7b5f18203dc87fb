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
	private MatchPresenter? _presenter;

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
		// A negative peer id leaves the presenter null, so BindSceneHud and SetTrackedPawn then do
		// nothing.
		if (localPeerId < 0)
			return;

		// The presenter builds the HUD state store (node "HudState"), the pawn HUD, the round
		// outcome overlay, the wardrobe and animation panels and the session overlay under this
		// node, and handles leaving.
		_presenter = new MatchPresenter();
		_presenter.Mount(this, Match, Services, localPeerId);
		StateStore = GetNodeOrNull<MatchHudStateStore>("HudState");
	}

	public override void _ExitTree()
	{
		_presenter?.Dispose();
		_presenter = null;
	}

	public void BindSceneHud(MatchHud? hud)
	{
		if (Services.Transport.IsServer || hud == null || _presenter == null)
			return;
		_presenter.BindSceneHud(hud);
	}

	public void SetTrackedPawn(Game.Pawn.PlayerPawn? pawn)
	{
		if (Services.Transport.IsServer || _presenter == null)
			return;

		// A null pawn is passed on: the store then clears its tracked pawn.
		_presenter.SetTrackedPawn(pawn!);
	}
}
