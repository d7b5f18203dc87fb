/*
 * Client-side scene node for a gramophone prop that builds its server counterpart and mirrors the
 * server's playing state into audio and spinning parts. CreateServerObject hands the exported
 * start state and labels to a ServerGramophone. On the client, _Ready resolves the child nodes,
 * subscribes to the world runtime's StateChanged and applies the last known state, falling back to
 * StartsPlaying. Later packets for this object id pass through OnHubStateChanged to ApplyState,
 * which sets _isPlaying for _Process and toggles propagated audio. In the editor, _Ready and
 * _Process return early and the node only reports configuration warnings.
 */
using System.Collections.Generic;
using ButlersMansion.Game.Audio;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Game.World.Props.Audio.Gramophone;

/// <summary>
///     Placeable client/server looping gramophone. Non-owning.
/// </summary>
[Tool]
[GlobalClass]
[ScriptPath("res://prefabs/audio_props/gramophone/GramophoneObject.cs")]
public partial class GramophoneObject : InteractableObject
{
	[ExportGroup("Gramophone")]
	[Export]
	public bool StartsPlaying { get; set; }

	[Export]
	public string StartLabel { get; set; } = "Start music";

	[Export]
	public string StopLabel { get; set; } = "Stop music";

	[ExportGroup("Gramophone Nodes")]
	[Export]
	public NodePath AudioPath { get; set; } = new("Music");

	[Export]
	public NodePath TurntablePath { get; set; } = new();

	[Export]
	public float TurntableSpinDegreesPerSecond { get; set; } = 50f;

	[Export]
	public NodePath CrankHandlePath { get; set; } = new();

	[Export]
	public float CrankHandleSpinDegreesPerSecond { get; set; } = 180f;

	private AudioPropagationStreamPlayer3D? _audio;
	private Node3D? _turntable;
	private Node3D? _crankHandle;
	private IClientWorldRuntime? _worldRuntime;

	private bool _isPlaying;

	public override IServerWorldObject
		CreateServerObject()
	{
		return new ServerGramophone(EffectiveObjectId, GlobalPosition, StartsPlaying, StartLabel, StopLabel);
	}

	public override InteractionDescriptor? GetClientDescriptor(in InteractionContext ctx)
	{
		// Uses the latest replicated packet for this id when there is one, otherwise the exported
		// start state, so the prompt is right before any packet arrives.
		bool isPlaying =
			ClientWorldRuntime != null &&
			ClientWorldRuntime.TryGetState(EffectiveObjectId, out GramophoneStatePacket state)
				? state.IsPlaying
				: StartsPlaying;

		// Shares ServerGramophone's label rule so client and server prompts agree; a dead player
		// gets null and no target is attached.
		return ServerGramophone.Describe(ctx.IsAlive, isPlaying, StartLabel, StopLabel)
			?.WithTarget(DisplayName);
	}

	public override
		void _Ready()
	{
		base._Ready();

		// Editor instances stop here, so they never subscribe to runtime events or start playback.
		if (Engine.IsEditorHint())
		{
			return;
		}

		_audio = GetNodeOrNull<AudioPropagationStreamPlayer3D>(AudioPath);
		_turntable = this.ResolveOptionalNode<Node3D>(TurntablePath);
		_crankHandle = this.ResolveOptionalNode<Node3D>(CrankHandlePath);

		// Cached so _ExitTree unsubscribes from the same runtime it subscribed to.
		_worldRuntime = ClientWorldRuntime;
		if (_worldRuntime != null)
		{
			_worldRuntime.StateChanged += OnHubStateChanged;
			ApplyState(_worldRuntime.TryGetState(EffectiveObjectId, out GramophoneStatePacket state)
				? state.IsPlaying
				: StartsPlaying);
		}
		else
		{
			ApplyState(StartsPlaying);
		}
	}

	public override
		void _ExitTree()
	{
		if (_worldRuntime != null)
		{
			_worldRuntime.StateChanged -= OnHubStateChanged;
		}

		base._ExitTree();
	}

	public override void _Process(double delta)
	{
		if (Engine.IsEditorHint() || !_isPlaying)
		{
			return;
		}

		if (_turntable != null)
		{
			// A NaN or infinite speed counts as 0, so the rotation never receives a non-finite
			// angle.
			float turntableSpeed = float.IsFinite(TurntableSpinDegreesPerSecond)
				? TurntableSpinDegreesPerSecond
				: 0f;
			// At 50 degrees per second and a 0.016 s frame, the turntable turns about 0.8 degrees.
			_turntable.RotateY(Mathf.DegToRad(turntableSpeed) * (float)delta);
		}

		if (_crankHandle != null)
		{
			float crankHandleSpeed = float.IsFinite(CrankHandleSpinDegreesPerSecond)
				? CrankHandleSpinDegreesPerSecond
				: 0f;
			_crankHandle.RotateX(Mathf.DegToRad(crankHandleSpeed) * (float)delta);
		}
	}

	public override string[] _GetConfigurationWarnings()
	{
		var warnings = new List<string>();
		AddNodeWarning<AudioPropagationStreamPlayer3D>(warnings, AudioPath, nameof(AudioPath));
		AddOptionalNodeWarning<Node3D>(warnings, TurntablePath, nameof(TurntablePath));
		AddOptionalNodeWarning<Node3D>(warnings, CrankHandlePath, nameof(CrankHandlePath));

		if (string.IsNullOrWhiteSpace(StartLabel))
		{
			warnings.Add($"{nameof(StartLabel)} is empty.");
		}

		if (string.IsNullOrWhiteSpace(StopLabel))
		{
			warnings.Add($"{nameof(StopLabel)} is empty.");
		}

		return warnings.ToArray();
	}

	public override void _ValidateProperty(Godot.Collections.Dictionary property)
	{
		// Refreshes the editor warning list whenever a property is validated.
		if (Engine.IsEditorHint())
		{
			UpdateConfigurationWarnings();
		}
	}

	private void OnHubStateChanged(string id, IWorldObjectStatePacket packet)
	{
		// Ignores state changes for other objects and packets of any other type.
		if (id != EffectiveObjectId ||
		    packet is not GramophoneStatePacket state)
		{
			return;
		}

		ApplyState(state.IsPlaying);
	}

	private void ApplyState(bool isPlaying)
	{
		_isPlaying = isPlaying;
		_audio?.SetPropagatedPlaying(isPlaying);
	}

	private void AddNodeWarning<T>(
		List<string> warnings,
		NodePath path,
		string fieldName)
		where T : Node
	{
		if (string.IsNullOrWhiteSpace(path.ToString()))
		{
			warnings.Add($"{fieldName} is empty.");
			return;
		}

		Node? node = GetNodeOrNull<Node>(path);
		if (node == null)
		{
			warnings.Add($"{fieldName} '{path}' could not be resolved.");
		}
		else if (node is not T)
		{
			warnings.Add(
				$"{fieldName} '{path}' should point to {typeof(T).Name} but points to {node.GetType().Name}."
			);
		}
		else if (!IsOwnedNode(node))
		{
			warnings.Add(
				$"{fieldName} '{path}' points outside this gramophone. Duplicated gramophones should use local child paths."
			);
		}
	}

	private T? ResolveOptionalNode<T>(NodePath path)
		where T : Node
	{
		// An empty path yields null without a lookup, so optional parts may be left unset.
		return string.IsNullOrWhiteSpace(path.ToString())
			? null
			: GetNodeOrNull<T>(path);
	}

	private void AddOptionalNodeWarning<T>(
		List<string> warnings,
		NodePath path,
		string fieldName)
		where T : Node
	{
		// Optional paths left empty raise no warning; set ones get the full required-node checks.
		if (string.IsNullOrWhiteSpace(path.ToString()))
		{
			return;
		}

		AddNodeWarning<T>(warnings, path, fieldName);
	}

	/// <summary>
	/// Walks up from node through its parents and returns true once this gramophone is reached,
	/// including when node is this gramophone itself.
	/// </summary>
	private bool IsOwnedNode(Node node)
	{
		Node? current = node;
		while (current != null)
		{
			if (ReferenceEquals(current, this))
			{
				return true;
			}

			current = current.GetParent();
		}

		return false;
	}
}
