/*
 * Builds the match HUD under a root node: Mount creates one shared state store, then adds views
 * and binders that read it, plus an action hub whose leave and preview requests are routed back
 * here. BindSceneHud only works after Mount, because it needs the store, actions and services that
 * Mount sets. Dispose unhooks the two handlers and clears references; the child nodes stay in the
 * tree.
 */
using System;
using Godot;
using ButlersMansion.Game.Pawn;
using ButlersMansion.Match;
using ButlersMansion.Match.Wardrobe;
using ButlersMansion.UI.Connected;
using ButlersMansion.UI.Match.Actions;
using ButlersMansion.UI.Match.State;
using ButlersMansion.UI.Match.Views;

namespace ButlersMansion.UI.Match;

public sealed class MatchPresenter : IMatchPresenter, IMatchUi, IDisposable
{
	private Node? _root;
	private global::ButlersMansion.Match.Match? _match;
	private MatchServices? _services;
	private MatchHudStateStore? _stateStore;
	private MatchHudActions? _actions;

	public bool IsDeathCinematicActive { get; private set; }

	public void Mount(Node root, global::ButlersMansion.Match.Match match, MatchServices services, int localPeerId)
	{
		_root = root;
		_match = match;
		_services = services;

		_stateStore = new MatchHudStateStore
		{
			Name = "HudState",
		};
		_root.AddChild(_stateStore);

		_actions = new MatchHudActions(services.Transport);
		_actions.LeaveRequested += OnLeaveRequested;
		_actions.PreviewAnimationRequested += OnPreviewAnimationRequested;

		// The store is initialized with the match and local peer before any view binds to it.
		_stateStore.Initialize(match, localPeerId);

		var pawnHud = new PawnHud
		{
			Name = "PawnHud",
		};
		pawnHud.ConfigureUiScale(services.UiRuntime.UiScale);
		_root.AddChild(pawnHud);
		pawnHud.Bind(_stateStore);

		var outcomeOverlay = new RoundOutcomeOverlay
		{
			Name = "RoundOutcomeOverlay",
		};
		_root.AddChild(outcomeOverlay);
		outcomeOverlay.Bind(_stateStore);

		var wardrobeHudView = new WardrobeHudView
		{
			Name = "WardrobeHudView",
		};
		// Views get the action hub before binding, so their controls can raise requests.
		wardrobeHudView.Configure(_actions);
		_root.AddChild(wardrobeHudView);
		wardrobeHudView.Bind(_stateStore);

		var animationPreviewHudView = new AnimationPreviewHudView
		{
			Name = "AnimationPreviewHudView",
		};
		animationPreviewHudView.Configure(_actions);
		_root.AddChild(animationPreviewHudView);
		animationPreviewHudView.Bind(_stateStore);

		var wardrobeCosmeticsBinder = new WardrobeCosmeticsBinder
		{
			Name = "WardrobeCosmeticsBinder",
		};
		wardrobeCosmeticsBinder.Configure(match);
		_root.AddChild(wardrobeCosmeticsBinder);

		var sessionOverlay = new ConnectedSessionOverlay
		{
			Name = "ConnectedSessionOverlay",
		};
		sessionOverlay.Configure(match, _stateStore, _actions, services.UiRuntime);
		_root.AddChild(sessionOverlay);
	}

	public void BindSceneHud(Node hud)
	{
		// Does nothing if the node isn't a MatchHud, or if Mount hasn't run or Dispose has cleared
		// the fields.
		if (hud is not MatchHud matchHud || _stateStore is null || _actions is null || _services is null)
			return;

		matchHud.ConfigureUiScale(_services.UiRuntime.UiScale);
		matchHud.Bind(_stateStore, _actions);
	}

	public void SetTrackedPawn(PlayerPawn pawn)
	{
		_stateStore?.SetTrackedPawn(pawn);
	}

	public void SetDeathCinematicActive(bool active)
	{
		IsDeathCinematicActive = active;
	}

	public void Dispose()
	{
		if (_actions is not null)
		{
			_actions.LeaveRequested -= OnLeaveRequested;
			_actions.PreviewAnimationRequested -= OnPreviewAnimationRequested;
		}

		_actions = null;
		_stateStore = null;
		_services = null;
		_match = null;
		_root = null;
		// Resets the flag so a reused presenter starts with no cinematic active.
		IsDeathCinematicActive = false;
	}

	private void OnLeaveRequested()
	{
		_services?.UiRuntime.RequestLeaveSession();
	}

	private void OnPreviewAnimationRequested(string animationName)
	{
		PlayerPawn? pawn = _stateStore?.TrackedPawn;
		// The tracked pawn may be freed or controlled remotely; previews play only on a live pawn
		// this peer has authority over.
		if (
			pawn is null ||
			!GodotObject.IsInstanceValid(pawn) ||
			!pawn.IsLocalAuthority
		)
			return;

		// A pawn without an animation component ignores the request.
		pawn.Animation?.PlayPreviewAnimation(animationName);
	}
}
