/*
 * Shows corpse objects on clients only; on the server the system hooks nothing and never syncs. On
 * a client, rule changes and scene changes trigger a sync. Each sync walks the rules' body entries
 * and creates or reuses one corpse node per positive body id under a body root in the world. It
 * then applies the entry's state and frees nodes whose ids no longer appear. The _bodies map links
 * sync, stale removal and clearing. A scene change or reset clears every node and drops the cached
 * root, so the next sync finds the root again in the new world.
 */
using ButlersMansion.Core.Logging;
using ButlersMansion.Game.World.Bodies;
using ButlersMansion.Match.Scenes;
using ButlersMansion.Network.Protocol.Packets;
using Godot;
using System;
using System.Collections.Generic;

namespace ButlersMansion.Match.Bodies;

/// <summary>
/// Client-side match system that instantiates corpse objects for the body
/// entries held in the match rules and removes them when they go away.
/// </summary>
public partial class BodyPresentationSystem : MatchSystem, IMatchSceneResettable
{
	private const string DefaultCorpseScenePath = "res://src/Game/World/Bodies/body_corpse.tscn";
	private const string BodyRootName = "RuntimeBodies";

	/// <summary>
	/// Keyed by body id; an entry can point to a node that has since been freed, so lookups check
	/// IsInstanceValid before reuse.
	/// </summary>
	private readonly Dictionary<int, BodyCorpseObject> _bodies = new Dictionary<int, BodyCorpseObject>();

	private Node3D? _bodyRoot;
	/// <summary>
	/// Set once in _Ready; when false, no events are hooked and SyncFromRules returns at once.
	/// </summary>
	private bool _clientActive;

	[Export]
	public PackedScene? CorpseScene { get; set; }

	public int SceneResetOrder => MatchLifecycleResetOrder.SceneBodyPresentation;

	public override void _Ready()
	{
		_clientActive = !Services.Transport.IsServer;
		if (!_clientActive)
			return;

		Match.Rules.Changed += SyncFromRules;
		Match.SceneDirector.SceneChanged += OnSceneChanged;
		// Initial sync so bodies already present in the rules appear without waiting for a Changed
		// event.
		SyncFromRules();
	}

	public override void _ExitTree()
	{
		if (_clientActive)
		{
			if (GodotObject.IsInstanceValid(Match.Rules))
				Match.Rules.Changed -= SyncFromRules;
			if (GodotObject.IsInstanceValid(Match.SceneDirector))
				Match.SceneDirector.SceneChanged -= OnSceneChanged;
		}

		ClearPresentations();
	}

	/// <summary>
	/// Clears all body presentations and forgets the body root before the
	/// scene is swapped.
	/// </summary>
	public void ResetForSceneSwap()
	{
		ClearPresentations();
		_bodyRoot = null;
	}

	private void OnSceneChanged(MatchSceneId sceneId)
	{
		ClearPresentations();
		// The cached root belonged to the previous world; nulling it makes EnsureBodyRoot search
		// the new world.
		_bodyRoot = null;
		SyncFromRules();
	}

	private void SyncFromRules()
	{
		if (!_clientActive)
			return;

		Node3D? root = EnsureBodyRoot();
		if (root == null)
			return;

		HashSet<int> seen = new HashSet<int>();
		foreach (BodyStateEntry entry in Match.Rules.Bodies)
		{
			// Non-positive ids are never presented and never added to _bodies.
			if (entry.BodyId <= 0)
				continue;

			seen.Add(entry.BodyId);
			BodyCorpseObject body = EnsureBodyObject(root, entry.BodyId);
			body.ApplyState(entry);
		}

		RemoveStaleBodies(seen);
	}

	private Node3D? EnsureBodyRoot()
	{
		if (_bodyRoot != null && GodotObject.IsInstanceValid(_bodyRoot))
			return _bodyRoot;

		Node? worldRoot = Match.World;
		if (worldRoot == null || !GodotObject.IsInstanceValid(worldRoot))
			return null;

		if (worldRoot is not Node3D world3d)
		{
			Log.Warn("Bodies", "Cannot create body presentation root because the active world is not Node3D.");
			return null;
		}

		// Prefers Gameplay/RuntimeBodies, then a direct RuntimeBodies child; a new root is created
		// only when neither exists.
		_bodyRoot = world3d.GetNodeOrNull<Node3D>("Gameplay/RuntimeBodies")
			?? world3d.GetNodeOrNull<Node3D>(BodyRootName);

		if (_bodyRoot != null)
			return _bodyRoot;

		_bodyRoot = new Node3D { Name = BodyRootName };
		world3d.AddChild(_bodyRoot);
		return _bodyRoot;
	}

	private BodyCorpseObject EnsureBodyObject(Node3D root, int bodyId)
	{
		// A freed node left in the map is replaced by a new instance, which overwrites the
		// dictionary entry.
		if (_bodies.TryGetValue(bodyId, out BodyCorpseObject? existing) && GodotObject.IsInstanceValid(existing))
			return existing;

		BodyCorpseObject body = InstantiateCorpse(bodyId);
		root.AddChild(body);
		_bodies[bodyId] = body;
		return body;
	}

	private BodyCorpseObject InstantiateCorpse(int bodyId)
	{
		// The exported scene overrides the default path; if loading fails or the root is not a
		// BodyCorpseObject, a bare instance is used instead.
		PackedScene? scene = CorpseScene ?? ResourceLoader.Load<PackedScene>(DefaultCorpseScenePath);
		if (scene?.Instantiate() is BodyCorpseObject corpse)
			return corpse;

		Log.Warn("Bodies", $"Corpse scene failed to instantiate for body {bodyId}; using a minimal runtime body.");
		return new BodyCorpseObject();
	}

	private void RemoveStaleBodies(HashSet<int> seen)
	{
		// Ids are collected first because removing from the dictionary while enumerating its keys
		// would throw.
		List<int> stale = new List<int>();
		foreach (int bodyId in _bodies.Keys)
		{
			if (!seen.Contains(bodyId))
				stale.Add(bodyId);
		}

		foreach (int bodyId in stale)
		{
			if (_bodies.Remove(bodyId, out BodyCorpseObject? body)
				&& GodotObject.IsInstanceValid(body))
				body.QueueFree();
		}
	}

	private void ClearPresentations()
	{
		foreach (BodyCorpseObject body in _bodies.Values)
		{
			if (GodotObject.IsInstanceValid(body))
				body.QueueFree();
		}

		// QueueFree defers deletion, but the map is emptied at once, so the next sync builds fresh
		// nodes.
		_bodies.Clear();
	}
}
