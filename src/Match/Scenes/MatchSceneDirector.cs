/*
 * Switches the match's active world scene and keeps network peers in step with the switch. On the
 * server, ServerSwitchScene loads the scene locally, records one pending transition holding the
 * players' peer ids, and broadcasts a load request. Clients load the scene, show a blocking
 * overlay and reply with a loaded packet. The server removes each peer that replies or
 * disconnects, and when none remain or the timeout passes in _Process, it runs the ready callback
 * and broadcasts completion, which hides the client overlay. The scene id and loading state also
 * go through snapshots, so ReadSnapshot can restore the same scene and waiting state.
 */
using System;
using System.Collections.Generic;
using Godot;
using MessagePack;
using MessagePack.Resolvers;
using ButlersMansion.Core.Logging;
using ButlersMansion.Game;
using ButlersMansion.Match.Players;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Sessions;

namespace ButlersMansion.Match.Scenes
{
	public partial class MatchSceneDirector : MatchSystem, ISnapshotContributor
	{
		/// <summary>
		/// Measured against Time.GetTicksMsec; after 20 000 ms a transition completes even if peers
		/// are still pending.
		/// </summary>
		private const ulong SceneLoadTimeoutMs = 20_000;
		/// <summary>
		/// Snapshot bytes are read with MessagePack's untrusted-data security settings.
		/// </summary>
		private static readonly MessagePackSerializerOptions MsgPackOpts = StandardResolver.Options.WithSecurity(MessagePackSecurity.UntrustedData);

		public string SnapshotKey => "match_scene";
		public int SnapshotOrder => 5;

		private Node? _currentScene;
		/// <summary>
		/// Ids start at 1, so the 0 that WriteSnapshot writes when no transition is running never
		/// equals a real id.
		/// </summary>
		private int _nextTransitionId = 1;
		/// <summary>
		/// Server-only and non-null while peers are still expected; while set, ServerSwitchScene
		/// refuses another switch.
		/// </summary>
		private ServerTransition? _serverTransition;
		/// <summary>
		/// Client-side id of the newest transition; load requests with lower ids are dropped, and
		/// complete packets must match it exactly.
		/// </summary>
		private int _clientActiveTransitionId;
		/// <summary>
		/// Set on a client from a load request or loading snapshot until the matching complete
		/// packet arrives.
		/// </summary>
		private bool _clientWaitingForComplete;
		private CanvasLayer? _loadingLayer;
		private Label? _loadingLabel;

		public MatchSceneId CurrentSceneId { get; private set; } = MatchSceneId.None;
		public bool IsServerTransitionInProgress => _serverTransition is not null;
		public bool IsInputBlocked => _clientWaitingForComplete;

		public event Action<MatchSceneId>? SceneChanged;

		/// <summary>
		/// Handlers are registered with this node as owner so _ExitTree can drop them all at once;
		/// only clients build the overlay, so ShowLoading does nothing on the server.
		/// </summary>
		public override void _Ready()
		{
			Services.PacketRouter.OnClient<MatchSceneLoadRequestPacket>(this, HandleClientLoadRequest);
			Services.PacketRouter.OnClient<MatchSceneLoadCompletePacket>(this, HandleClientLoadComplete);
			Services.PacketRouter.OnServer<MatchSceneLoadedPacket>(this, HandleServerLoaded);

			if (Services.Transport.IsServer)
				Services.Transport.PeerDisconnected += OnPeerDisconnected;
			else
				CreateLoadingOverlay();
		}

		public override void _ExitTree()
		{
			Services.PacketRouter.UnsubscribeOwner(this);
			if (Services.Transport.IsServer)
				Services.Transport.PeerDisconnected -= OnPeerDisconnected;
		}

		/// <summary>
		/// Server watchdog, for example a transition started at 5 000 ms completes on the first
		/// frame at or after 25 000 ms, logging the peers still pending.
		/// </summary>
		public override void _Process(double delta)
		{
			if (!Services.Transport.IsServer || _serverTransition is null) return;

			if (Time.GetTicksMsec() - _serverTransition.StartedAtMs < SceneLoadTimeoutMs) return;

			Log.Warn("SceneDirector", $"Scene transition {_serverTransition.Id} timed out waiting for peers [{string.Join(",", _serverTransition.PendingPeerIds)}]");
			CompleteServerTransition();
		}

		/// <summary>
		/// The server loads the scene before any packet goes out; with waitForClients false or no
		/// players, the callback runs at once and no transition or load request is created.
		/// </summary>
		public bool ServerSwitchScene(MatchSceneId sceneId, Action? whenClientsReady = null, bool waitForClients = true)
		{
			if (!Services.Transport.IsServer)
			{
				Log.Warn("SceneDirector", $"Client tried to switch to {sceneId}; ignoring");
				return false;
			}

			if (_serverTransition is not null)
			{
				Log.Warn("SceneDirector", $"Cannot switch to {sceneId}; transition {_serverTransition.Id} is already in progress");
				return false;
			}

			string path = MatchSceneCatalog.ResolvePath(Match, sceneId);
			if (string.IsNullOrWhiteSpace(path))
			{
				Log.Warn("SceneDirector", $"No scene path registered for {sceneId}");
				return false;
			}
			// LoadScene repeats these checks because snapshot paths reach it without passing
			// through here.
			if (!path.StartsWith("res://", StringComparison.Ordinal))
			{
				Log.Error("SceneDirector", $"Scene path for {sceneId} must be a project path, got '{path}'");
				return false;
			}

			if (!LoadScene(sceneId, path))
				return false;

			HashSet<int> peers = waitForClients ? CurrentPlayerPeerIds() : new HashSet<int>();
			if (peers.Count == 0)
			{
				whenClientsReady?.Invoke();
				return true;
			}

			// Post-increment, so the first transition gets id 1 and the next 2.
			var transition = new ServerTransition(_nextTransitionId++, sceneId, peers, Time.GetTicksMsec(), whenClientsReady);
			_serverTransition = transition;

			Log.Info("SceneDirector", $"Transition {transition.Id}: loading {sceneId} for peers [{string.Join(",", peers)}]");
			Services.Transport.BroadcastPacket(new MatchSceneLoadRequestPacket
			{
				TransitionId = transition.Id,
				Scene = (byte)sceneId,
				Path = path,
			});
			return true;
		}

		/// <summary>
		/// An idle server writes TransitionId 0 and IsLoading false.
		/// </summary>
		public byte[] WriteSnapshot()
		{
			var state = new SceneSnapshotState
			{
				Scene = (byte)CurrentSceneId,
				TransitionId = _serverTransition?.Id ?? 0,
				IsLoading = _serverTransition is not null,
			};
			return MessagePackSerializer.Serialize(state, MsgPackOpts);
		}

		/// <summary>
		/// None leaves the current scene as it is; if the snapshot was taken mid-transition, the
		/// client adopts that id and stays blocked until the matching complete packet.
		/// </summary>
		public void ReadSnapshot(byte[] data)
		{
			var state = MessagePackSerializer.Deserialize<SceneSnapshotState>(data, MsgPackOpts);
			var sceneId = (MatchSceneId)state.Scene;
			if (sceneId == MatchSceneId.None) return;

			string path = MatchSceneCatalog.ResolvePath(Match, sceneId);
			if (!LoadScene(sceneId, path)) return;

			if (state.IsLoading)
			{
				_clientActiveTransitionId = state.TransitionId;
				_clientWaitingForComplete = true;
				ShowLoading("Waiting for " + MatchSceneCatalog.DisplayName(sceneId) + "...");
			}
		}

		/// <summary>
		/// Returns true without reloading when the same scene is already live; otherwise it tears
		/// down the old world, clears scene-scoped state, instantiates the new one and registers it
		/// with the match systems. On a failed load the old scene is already gone and
		/// CurrentSceneId becomes None.
		/// </summary>
		private bool LoadScene(MatchSceneId sceneId, string path)
		{
			if (string.IsNullOrWhiteSpace(path) || !path.StartsWith("res://", StringComparison.Ordinal))
			{
				Log.Error("SceneDirector", $"Cannot load {sceneId}: invalid project scene path '{path}'");
				CurrentSceneId = MatchSceneId.None;
				return false;
			}

			if (CurrentSceneId == sceneId && _currentScene is not null && GodotObject.IsInstanceValid(_currentScene))
				return true;

			// Occupancy is released on the server before the old world's nodes are removed.
			if (Services.Transport.IsServer)
				Match.WorldObjects.ServerReleaseOccupancyForSceneSwap();

			if (_currentScene is not null && GodotObject.IsInstanceValid(_currentScene))
			{
				// Detaching now, rather than waiting for QueueFree's deferred deletion, keeps the
				// old node out of the tree when the new one is added under the same name.
				RemoveChild(_currentScene);
				_currentScene.QueueFree();
				_currentScene = null;
			}
			Match.Transforms.ClearSceneTransforms();
			ResetSceneScopedStateForLoad();

			// For the mansion, Match.WorldSceneOverride replaces the packed scene at path, which
			// is then used only for logging.
			PackedScene? packed = sceneId == MatchSceneId.Mansion && Match.WorldSceneOverride is not null
				? Match.WorldSceneOverride
				: GD.Load<PackedScene>(path);
			if (packed is null)
			{
				Log.Error("SceneDirector", $"Failed to load scene '{path}'");
				CurrentSceneId = MatchSceneId.None;
				return false;
			}

			Node scene = packed.Instantiate();
			scene.Name = "World";
			_currentScene = scene;
			CurrentSceneId = sceneId;
			AddChild(scene, forceReadableName: false, @internal: Node.InternalMode.Disabled);
			Match.SetActiveWorld(scene);
			Match.WorldObjects.RegisterFromScene(scene);
			Match.Inventory.RegisterFromScene(scene);
			Match.LootSpawns.RegisterFromScene(scene);
			// Chores receives WorldObjects, which has already registered this scene's objects.
			Match.Chores.RegisterFromScene(scene, Match.WorldObjects);
			Match.AudioPropagation.RegisterFromScene(scene);
			Match.WorldObjects.ClearInvalidPlacementLocks(GetTree());
			Log.Info("SceneDirector", $"Loaded {sceneId} from {path}");
			// Fired only after a successful load, including loads started from a snapshot.
			SceneChanged?.Invoke(sceneId);
			return true;
		}

		private void ResetSceneScopedStateForLoad()
		{
			Match.WorldObjects.ResetForSceneSwap();
			Match.Inventory.ResetForSceneSwap();
			Match.Chores.ResetForSceneSwap();
			Match.AudioPropagation.ResetForSceneSwap();
		}

		/// <summary>
		/// Equal or higher ids are accepted. The client replies even when loading failed, with
		/// Loaded false, so the server can count it rather than wait for the timeout.
		/// </summary>
		private void HandleClientLoadRequest(MatchSceneLoadRequestPacket packet)
		{
			if (Services.Transport.IsServer) return;
			if (packet.TransitionId < _clientActiveTransitionId) return;

			var sceneId = (MatchSceneId)packet.Scene;
			_clientActiveTransitionId = packet.TransitionId;
			_clientWaitingForComplete = true;
			ShowLoading("Loading " + MatchSceneCatalog.DisplayName(sceneId) + "...");

			bool loaded = LoadScene(sceneId, packet.Path);
			if (loaded)
				ShowLoading("Waiting for other players...");

			Services.Transport.SendPacketToServer(new MatchSceneLoadedPacket
			{
				TransitionId = packet.TransitionId,
				Loaded = loaded,
			});
		}

		private void HandleClientLoadComplete(MatchSceneLoadCompletePacket packet)
		{
			if (Services.Transport.IsServer) return;
			if (packet.TransitionId != _clientActiveTransitionId) return;
			_clientWaitingForComplete = false;
			HideLoading();
		}

		/// <summary>
		/// Packets for other or finished transitions are ignored; a failed load still counts as a
		/// reply and only logs a warning, and a duplicate reply changes nothing because Remove
		/// returns false.
		/// </summary>
		private void HandleServerLoaded(int peerId, MatchSceneLoadedPacket packet)
		{
			if (_serverTransition is null || packet.TransitionId != _serverTransition.Id) return;

			if (!packet.Loaded)
				Log.Warn("SceneDirector", $"Peer {peerId} reported failed scene load for transition {packet.TransitionId}");

			if (_serverTransition.PendingPeerIds.Remove(peerId))
				Log.Info("SceneDirector", $"Peer {peerId} loaded transition {_serverTransition.Id}; pending={_serverTransition.PendingPeerIds.Count}");

			if (_serverTransition.PendingPeerIds.Count == 0)
				CompleteServerTransition();
		}

		/// <summary>
		/// A disconnecting peer is no longer waited for; if it was the last pending one, the
		/// transition completes.
		/// </summary>
		private void OnPeerDisconnected(int peerId)
		{
			if (_serverTransition is null) return;
			if (!_serverTransition.PendingPeerIds.Remove(peerId)) return;

			Log.Info("SceneDirector", $"Peer {peerId} disconnected during transition {_serverTransition.Id}; pending={_serverTransition.PendingPeerIds.Count}");
			if (_serverTransition.PendingPeerIds.Count == 0)
				CompleteServerTransition();
		}

		/// <summary>
		/// The field is cleared before the callback runs, so the callback can start another
		/// ServerSwitchScene without being rejected as already in progress.
		/// </summary>
		private void CompleteServerTransition()
		{
			if (_serverTransition is null) return;

			ServerTransition completed = _serverTransition;
			_serverTransition = null;

			Log.Info("SceneDirector", $"Transition {completed.Id} complete: {completed.Scene}");
			completed.WhenClientsReady?.Invoke();
			Services.Transport.BroadcastPacket(new MatchSceneLoadCompletePacket
			{
				TransitionId = completed.Id,
				Scene = (byte)completed.Scene,
			});
		}

		/// <summary>
		/// A set, so players sharing a peer id are waited for once.
		/// </summary>
		private HashSet<int> CurrentPlayerPeerIds()
		{
			var peers = new HashSet<int>();
			foreach (MatchPlayer player in Match.Players.Players)
				peers.Add(player.PeerId);
			return peers;
		}

		/// <summary>
		/// Layer 100 draws above canvas layers with lower numbers, and the root's Stop mouse filter
		/// keeps clicks from reaching controls beneath it.
		/// </summary>
		private void CreateLoadingOverlay()
		{
			_loadingLayer = new CanvasLayer
			{
				Name = "SceneLoadingOverlay",
				Layer = 100,
				Visible = false,
			};

			var root = new Control { Name = "Root", MouseFilter = Control.MouseFilterEnum.Stop };
			root.SetAnchorsPreset(Control.LayoutPreset.FullRect);

			var dim = new ColorRect
			{
				Name = "Dim",
				Color = new Color(0.02f, 0.02f, 0.025f, 0.94f),
			};
			dim.SetAnchorsPreset(Control.LayoutPreset.FullRect);

			_loadingLabel = new Label
			{
				Name = "StatusLabel",
				Text = "Loading...",
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center,
			};
			_loadingLabel.AddThemeFontSizeOverride("font_size", 28);
			_loadingLabel.SetAnchorsPreset(Control.LayoutPreset.FullRect);

			root.AddChild(dim, forceReadableName: false, @internal: Node.InternalMode.Disabled);
			root.AddChild(_loadingLabel, forceReadableName: false, @internal: Node.InternalMode.Disabled);
			_loadingLayer.AddChild(root, forceReadableName: false, @internal: Node.InternalMode.Disabled);
			AddChild(_loadingLayer, forceReadableName: false, @internal: Node.InternalMode.Disabled);
		}

		/// <summary>
		/// Also makes the cursor visible; HideLoading does not restore the previous mouse mode.
		/// </summary>
		private void ShowLoading(string text)
		{
			if (_loadingLayer is null || _loadingLabel is null) return;
			_loadingLabel.Text = text;
			_loadingLayer.Visible = true;
			Input.MouseMode = Input.MouseModeEnum.Visible;
		}

		private void HideLoading()
		{
			if (_loadingLayer is null) return;
			_loadingLayer.Visible = false;
		}

		/// <summary>
		/// Integer keys fix the serialized field order, so changing them makes existing snapshot
		/// bytes unreadable.
		/// </summary>
		[MessagePackObject]
		public sealed class SceneSnapshotState
		{
			[Key(0)] public byte Scene { get; set; }
			[Key(1)] public int TransitionId { get; set; }
			[Key(2)] public bool IsLoading { get; set; }
		}

		/// <summary>
		/// Server bookkeeping for the single in-flight switch; PendingPeerIds shrinks as peers
		/// reply or disconnect.
		/// </summary>
		private sealed class ServerTransition
		{
			public ServerTransition(int id, MatchSceneId scene, HashSet<int> pendingPeerIds, ulong startedAtMs, Action? whenClientsReady)
			{
				Id = id;
				Scene = scene;
				PendingPeerIds = pendingPeerIds;
				StartedAtMs = startedAtMs;
				WhenClientsReady = whenClientsReady;
			}

			public int Id { get; }
			public MatchSceneId Scene { get; }
			public HashSet<int> PendingPeerIds { get; }
			public ulong StartedAtMs { get; }
			public Action? WhenClientsReady { get; }
		}
	}
}
