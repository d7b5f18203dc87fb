/*
 * Runs the in-match overlay for a connected session. After Configure hands over the match, HUD
 * store, actions and UI runtime, _Ready builds the escape menu, the scoreboard tab menu, the chat
 * service and a lobby panel as children. An Escape press toggles the escape menu. Each frame, the
 * tab menu is shown only while the scoreboard action is held, and it is re-rendered while shown.
 * Mouse mode is recomputed after each toggle and every frame, from all the states that need a free
 * pointer.
 */
using ButlersMansion.Core.Logging;
using ButlersMansion.Match.Phases;
using ButlersMansion.Network.Protocol;
using ButlersMansion.UI.Chat;
using ButlersMansion.UI.Match;
using ButlersMansion.UI.Match.Actions;
using ButlersMansion.UI.Match.State;
using ButlersMansion.UI.Scaling;
using Godot;

namespace ButlersMansion.UI.Connected;

public partial class ConnectedSessionOverlay : CanvasLayer
{
	private const string EscMenuScenePath = "res://src/UI/Match/EscMenu/esc_menu.tscn";
	private const string ServerTabMenuScenePath = "res://src/UI/Connected/server_tab_menu.tscn";

	private ButlersMansion.Match.Match? _match;
	private MatchHudStateStore? _store;
	private MatchHudActions? _actions;
	private ButlersMansion.Match.IMatchUiRuntime? _uiRuntime;
	private EscMenu? _escMenu;
	private ServerTabMenu? _tabMenu;

	/// <summary>
	/// Only stores references, so it must run before the node enters the tree. _Ready reads these
	/// fields once.
	/// </summary>
	public void Configure(
		ButlersMansion.Match.Match match,
		MatchHudStateStore store,
		MatchHudActions actions,
		ButlersMansion.Match.IMatchUiRuntime uiRuntime)
	{
		_match = match;
		_store = store;
		_actions = actions;
		_uiRuntime = uiRuntime;
	}

	public override void _Ready()
	{
		Layer = 80;
		// If any dependency is missing, nothing is built and processing and input are switched
		// off. Then _Process and the helpers never reach their `!` on menus that were never
		// created.
		if (_match == null || _store == null || _actions == null || _uiRuntime == null)
		{
			SetProcess(false);
			SetProcessInput(false);
			return;
		}

		_escMenu = CreateEscMenu();
		AddChild(_escMenu);
		// Binding comes before the first Render below, so the menu has its actions and store when
		// it first draws.
		_escMenu.Bind(_actions, _store);

		_tabMenu = CreateTabMenu();
		AddChild(_tabMenu);

		// Chat lives as long as the connected session's overlay: it listens for the match's chat
		// packets and sends typed lines to the server. It enters the tree hidden and is shown here.
		var chat = new ChatService { Name = "ChatService" };
		AddChild(chat);
		chat.Visible = true;
		chat.Configure(UiScaleService.Instance, _match.Services.PacketRouter);
		var transport = _match.Services.Transport;
		// The transport is read once here, and the callback keeps using that instance.
		chat.SetSendCallback(body => transport.SendChatRequest(body));

		var steamPanel = new SteamLobbyPanel();
		steamPanel.Configure(_uiRuntime);
		_escMenu.AttachSteamLobbyPanel(steamPanel);

		// All three subscriptions are undone in _ExitTree.
		_store.EscMenuChanged += _escMenu.Render;
		_match.Players.Changed += OnServerPanelDataChanged;
		_match.ServerInfo.Changed += OnServerPanelDataChanged;
		_escMenu.Render(_store.EscMenu);
		RenderTabMenu();
	}

	public override void _ExitTree()
	{
		if (_store != null && _escMenu != null)
		{
			_store.EscMenuChanged -= _escMenu.Render;
		}

		// The match or its child nodes may already be freed during teardown. Touching their events
		// then would fail, so each is checked first.
		if (_match != null && GodotObject.IsInstanceValid(_match))
		{
			if (GodotObject.IsInstanceValid(_match.Players))
			{
				_match.Players.Changed -= OnServerPanelDataChanged;
			}

			if (GodotObject.IsInstanceValid(_match.ServerInfo))
			{
				_match.ServerInfo.Changed -= OnServerPanelDataChanged;
			}
		}
	}

	public override void _Input(InputEvent @event)
	{
		if (_match == null || _store == null || _uiRuntime == null)
		{
			return;
		}

		if (_uiRuntime.IsConsoleOverlayOpen)
		{
			return;
		}

		if (@event is not InputEventKey key)
		{
			return;
		}

		// Releases and key-repeat echoes are ignored, so holding Escape toggles the menu only
		// once.
		if (!key.Pressed || key.Echo)
		{
			return;
		}

		// Accepts the physical Escape key or any input bound to ui_cancel.
		if (key.PhysicalKeycode != Key.Escape &&
			!@event.IsActionPressed("ui_cancel"))
		{
			return;
		}

		// While the pawn's own interactor menu or the wardrobe drawer is open, Escape is left for
		// it and is not marked handled here.
		if (_store.TrackedPawn?.Interactor?.IsMenuOpen == true || _store.Wardrobe.IsActive)
		{
			return;
		}

		_escMenu!.Toggle();
		_store.RefreshNow();
		ApplyMouseMode();
		// Marking the event handled keeps later nodes from also acting on this Escape press.
		GetViewport().SetInputAsHandled();
	}

	public override void _Process(double delta)
	{
		if (_match == null)
		{
			return;
		}

		// Example: on the first held frame the menu is shown and rendered. While the action stays
		// held it re-renders every frame. On release it is only hidden.
		var holdingTab = Input.IsActionPressed("player_scoreboard");
		if (_tabMenu!.Visible != holdingTab)
		{
			_tabMenu.Visible = holdingTab;
			if (holdingTab)
			{
				RenderTabMenu();
			}
		}
		else if (holdingTab)
		{
			RenderTabMenu();
		}

		ApplyMouseMode();
	}

	private void OnServerPanelDataChanged()
	{
		// A hidden tab menu is skipped, since it is rebuilt anyway when it next appears.
		if (_tabMenu!.Visible)
		{
			RenderTabMenu();
		}
	}

	private void RenderTabMenu()
	{
		if (_match == null || _uiRuntime == null)
		{
			return;
		}

		_tabMenu!.Render(ServerTabMenuProjection.Build(
			_match.ServerInfo.Info,
			_match.Players.Players,
			_match.Players.MyPeerId,
			_uiRuntime.ConnectedAddress,
			_uiRuntime.ConnectedPort));
	}

	private void ApplyMouseMode()
	{
		if (_match == null)
		{
			return;
		}

		// Any single true condition frees the pointer; otherwise it is captured. For example,
		// during RoleReveal with no menu open, the pointer stays visible.
		var needsPointer = _escMenu!.IsOpen ||
		                   _match.SceneDirector.IsInputBlocked ||
		                   _uiRuntime?.IsConsoleOverlayOpen == true ||
		                   _store?.TrackedPawn?.Interactor?.IsMenuOpen == true ||
		                   _store?.Wardrobe.IsActive == true ||
		                   NeedsPointer(_match.PhaseMachine.Current.Id);
		Input.MouseMode = needsPointer ? Input.MouseModeEnum.Visible : Input.MouseModeEnum.Captured;
	}

	private static bool NeedsPointer(MatchPhase phase) =>
		phase is MatchPhase.RoleReveal or MatchPhase.Result;

	/// <summary>
	/// If the scene fails to load, or its root is the wrong type, the wrong node is freed and a
	/// bare menu is returned, so the caller always gets an instance.
	/// </summary>
	private static ServerTabMenu CreateTabMenu()
	{
		var scene = GD.Load<PackedScene>(ServerTabMenuScenePath);
		if (scene == null)
		{
			Log.Error("UI", $"Could not load server tab menu scene at {ServerTabMenuScenePath}.");
			return new ServerTabMenu { Name = "ServerTabMenu" };
		}

		Node node = scene.Instantiate();
		if (node is ServerTabMenu tabMenu)
		{
			return tabMenu;
		}

		Log.Error("UI", "Server tab menu scene root must use ServerTabMenu.");
		node.QueueFree();
		return new ServerTabMenu { Name = "ServerTabMenu" };
	}

	/// <summary>
	/// Same fallback as CreateTabMenu, applied to the escape menu scene.
	/// </summary>
	private static EscMenu CreateEscMenu()
	{
		var scene = GD.Load<PackedScene>(EscMenuScenePath);
		if (scene == null)
		{
			Log.Error("UI", $"Could not load ESC menu scene at {EscMenuScenePath}.");
			return new EscMenu { Name = nameof(EscMenu) };
		}

		Node node = scene.Instantiate();
		if (node is EscMenu escMenu)
		{
			return escMenu;
		}

		Log.Error("UI", "ESC menu scene root must use EscMenu.");
		node.QueueFree();
		return new EscMenu { Name = nameof(EscMenu) };
	}
}
