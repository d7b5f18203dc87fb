/*
 * Server-side gramophone state: tracks whether it is playing and flips that on every tap. OnTap
 * broadcasts a GramophoneStatePacket built by BuildStatePacket and fires a started or stopped
 * event through the hub. ResetWorldObjectState restores the constructor's start state without
 * broadcasting anything.
 */
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.Core.Logging;
using ButlersMansion.Match.World;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Game.World.Props.Audio.Gramophone;

/// <summary>
///     Any player taps to toggle the gramophone; the playing state is broadcast to all clients.
/// </summary>
public sealed class ServerGramophone : IServerWorldObject, IInteractableTap, IInteractable, IServerWorldObjectResettable
{
	public string Id { get; }
	public Vector3 Position { get; }
	public bool IsPlaying { get; private set; }

	private readonly bool _initiallyPlaying;
	private readonly string _startLabel;
	private readonly string _stopLabel;

	public ServerGramophone(
		string id,
		Vector3 position,
		bool initiallyPlaying,
		string startLabel,
		string stopLabel)
	{
		Id = id;
		Position = position;
		_initiallyPlaying = initiallyPlaying;
		IsPlaying = initiallyPlaying;
		// Blank labels fall back to fixed defaults, so prompts never show empty text.
		_startLabel = string.IsNullOrWhiteSpace(startLabel) ? "Start music" : startLabel;
		_stopLabel = string.IsNullOrWhiteSpace(stopLabel) ? "Stop music" : stopLabel;
	}

	public static InteractionDescriptor? Describe(
		bool isAlive,
		bool isPlaying,
		string startLabel,
		string stopLabel)
	{
		if (!isAlive)
		{
			return null;
		}

		// The prompt offers the opposite action: a playing gramophone shows the stop label.
		return InteractionDescriptor.Tap(
			isPlaying ? stopLabel : startLabel
		);
	}

	public InteractionDescriptor? GetDescriptor(in InteractionContext ctx)
	{
		return Describe(ctx.IsAlive, IsPlaying, _startLabel, _stopLabel);
	}

	/// <summary>
	/// The explicit interface member passes the WorldObjects hub on to the public overload as an
	/// IServerWorldRuntime.
	/// </summary>
	void IInteractableTap.OnTap(int peerId, WorldObjects hub) => OnTap(peerId, hub);

	public void OnTap(int peerId, IServerWorldRuntime hub)
	{
		// The toggle comes first so the broadcast packet and fired event both carry the new state.
		IsPlaying = !IsPlaying;
		Log.Info(nameof(World), $"Gramophone '{Id}' -> {(IsPlaying ? "playing" : "stopped")} (peer {peerId})");
		hub.Broadcast(BuildStatePacket());
		hub.FireEvent(Id, IsPlaying ? "gramophone.started" : "gramophone.stopped");
	}

	public ButlersMansion.Network.Protocol.IPacket BuildStatePacket()
	{
		return new GramophoneStatePacket
		{
			ObjectId = Id,
			IsPlaying = IsPlaying
		};
	}

	public void ResetWorldObjectState()
	{
		IsPlaying = _initiallyPlaying;
	}
}
