/*
 * Drives a MatchRig of lobby clients and a server through frame steps to check several behaviours:
 * pawn spawning, local movement and look, server validation and correction of transforms, footstep
 * and voice relay by distance, voice between dead players, sound routing through portals, and the
 * remote voice jitter buffer. Most tests start from StartWithPawns. They steer pawns through the
 * process-wide Input singleton and wait with rig.Until for replicated state to settle. Server-side
 * results are read from the Transforms and Voice diagnostics snapshots, whose counters are
 * compared before and after steps. The last test uses no rig and feeds a RemoteVoiceStream
 * directly with encoded frames.
 */
using ButlersMansion.Game.Audio;
using ButlersMansion.Game.Pawn;
using ButlersMansion.Game.Voice;
using ButlersMansion.Game.Voice.Encoding;
using ButlersMansion.Game.Voice.Playback;
using ButlersMansion.Game.World.Occupancy;
using ButlersMansion.Match.Replication;
using ButlersMansion.Network.Protocol.Packets;
using Godot;

namespace ButlersMansion.Tests;

/// <summary>Pawns, movement replication, footsteps, voice chat and audio propagation, in the lobby.</summary>
public class PawnTests {
	/// <summary>
	/// Returns an empty list when the world or PawnRoot is missing, so waits that count pawns keep
	/// polling during setup instead of throwing. Freed instances are filtered out.
	/// </summary>
	private static List<PlayerPawn> Pawns(MatchRig.Peer peer) =>
		peer.Match.World?.GetNodeOrNull("PawnRoot")?.GetChildren().OfType<PlayerPawn>().Where(GodotObject.IsInstanceValid).ToList() ?? new();

	/// <summary>
	/// Single throws unless exactly one pawn matches, so each use also asserts that this peer holds
	/// one local-authority pawn or one pawn for that owner.
	/// </summary>
	private static PlayerPawn LocalPawn(MatchRig.Peer peer) => Pawns(peer).Single(p => p.IsLocalAuthority);
	private static PlayerPawn PawnOf(MatchRig.Peer peer, MatchRig.Peer owner) => Pawns(peer).Single(p => p.OwnerPeerId == owner.PeerId);

	/// <summary>
	/// Waits until every client holds one pawn per name, exactly one of them its own
	/// local-authority pawn; with names A and B that is two pawns per client, one of them local.
	/// </summary>
	private static MatchRig StartWithPawns(params string[] names) {
		var rig = MatchRig.Start(names);
		rig.Until(() => rig.Clients.All(c => Pawns(c).Count == names.Length && Pawns(c).Count(p => p.IsLocalAuthority) == 1));
		return rig;
	}

	[Fact]
	public void Each_client_spawns_a_pawn_per_player_and_sees_the_other_move_as_the_server_accepts_it() {
		using var rig = StartWithPawns("A", "B");
		var (a, b) = (rig.Clients[0], rig.Clients[1]);
		// Each client's local pawn belongs to its own peer, while the copy of A's pawn on B is a
		// remote proxy without authority.
		Assert.All(rig.Clients, c => Assert.Equal(c.PeerId, LocalPawn(c).OwnerPeerId));
		Assert.False(PawnOf(b, a).IsLocalAuthority);
		Vector3 start = LocalPawn(a).GlobalPosition;

		// Input is process-wide, so both local pawns walk.
		Input.ActionPress("player_move_forward");
		// Thirty steps of held forward input must carry A more than 1 m from its start.
		rig.Step(30);
		Input.ActionRelease("player_move_forward");
		// Waiting for zero velocity after release fixes the final position before the server and
		// B's proxy are compared against it.
		rig.Until(() => LocalPawn(a).Velocity.IsZeroApprox());
		Vector3 moved = LocalPawn(a).GlobalPosition;
		Assert.True(start.DistanceTo(moved) > 1f, $"{start} -> {moved}");
		// The server's latest accepted sample and B's proxy must each come within 0.05 m of A's
		// local position, and no transform may have been rejected on the way.
		rig.Until(() => rig.Server.Match.Transforms.TryGetServerLatest(a.PeerId, out var s) && s.DistanceTo(moved) < 0.05f);
		rig.Until(() => PawnOf(b, a).GlobalPosition.DistanceTo(moved) < 0.05f);
		Assert.Equal(0ul, rig.Server.Match.Transforms.GetDiagnosticsSnapshot().ServerRejectedTransforms);
	}

	[Fact]
	public void Local_pawn_runs_crouches_keeps_crouching_under_a_low_ceiling_and_looks_with_clamped_pitch() {
		using var rig = StartWithPawns("A");
		var a = rig.Clients[0];
		var pawn = LocalPawn(a);

		// Run is held together with forward, so the movement mode reports Run after 20 steps.
		Input.ActionPress("player_run");
		Input.ActionPress("player_move_forward");
		rig.Step(20);
		Assert.True(pawn.Movement.IsRunning);
		Assert.Equal(PawnMovementMode.Run, pawn.Movement.CurrentMovementMode);
		Input.ActionRelease("player_run");
		Input.ActionRelease("player_move_forward");

		Input.ActionPress("player_crouch");
		rig.Step(10);
		Assert.True(pawn.Movement.IsCrouching);
		// A 2 × 0.2 × 2 box placed 1.5 m above the pawn blocks standing up, so releasing crouch
		// leaves the pawn crouched until the ceiling is freed.
		var ceiling = new StaticBody3D { Name = "Ceiling" };
		ceiling.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(2, 0.2f, 2) } });
		a.Match.World!.AddChild(ceiling);
		ceiling.GlobalPosition = pawn.GlobalPosition + new Vector3(0, 1.5f, 0);
		Input.ActionRelease("player_crouch");
		rig.Step(10);
		Assert.True(pawn.Movement.IsCrouching);
		ceiling.QueueFree();
		rig.Until(() => !pawn.Movement.IsCrouching);

		// Mouse look turns the body and pitches the camera up to its limit; a seat locking both
		// axes leaves the body at the seat's yaw and turns the head within its allowance only.
		Input.MouseMode = Input.MouseModeEnum.Captured;
		// Pushes mouse motion into the client's viewport at its centre, so the pawn's input
		// handling receives it as captured-mouse movement.
		void Look(float x, float y) => a.Viewport.PushInput(new InputEventMouseMotion { Relative = new Vector2(x, y), Position = a.Viewport.GetVisibleRect().Size / 2 });
		pawn.Rotation = Vector3.Zero;
		// From zero rotation, a relative x of 100 gives a body yaw of -0.2, and a vertical motion
		// of -5000 drives the camera pitch beyond its range so it rests at MaxPitch.
		Look(100, -5000);
		Assert.Equal(-0.2f, pawn.Rotation.Y, 3);
		Assert.Equal(pawn.Look.MaxPitch, pawn.Camera.Rotation.X, 3);
		// The lock pose has yaw 1 and the 0.5 argument matches the asserted camera yaw limit:
		// after a large look the body stays at yaw 1 and the camera turns only to -0.5 on Y.
		pawn.ApplyPlacementLock("seat", new PlayerWorldPose(pawn.GlobalPosition, 1f, 0f, false), true, true, 0.5f, "");
		Look(1000, 1000);
		Assert.Equal(1f, pawn.Rotation.Y, 3);
		Assert.True(pawn.Camera.Rotation.IsEqualApprox(new Vector3(0, -0.5f, 0)), $"{pawn.Camera.Rotation}");
	}

	[Fact]
	public void A_forced_server_pose_rejects_the_next_transform_and_snaps_the_client_with_a_correction() {
		using var rig = StartWithPawns("A");
		var a = rig.Clients[0];
		var corrections = a.Record<PlayerTransformCorrectionPacket>();
		// Forcing the server's pose 200 m away makes the client's next reported transform too
		// large a move from it. The server rejects it and sends one correction, and the client
		// snaps to within 1 m of the forced spot.
		rig.Server.Match.Transforms.ServerForceTransform(a.PeerId, new PlayerWorldPose(new Vector3(200, 0, 0), 0, 0, false));

		rig.Until(() => corrections.Count > 0);
		var serverDiagnostics = rig.Server.Match.Transforms.GetDiagnosticsSnapshot();
		Assert.Equal(PlayerTransformRejectionReason.MovementTooLarge, serverDiagnostics.LastServerRejectionReason);
		Assert.Equal(1ul, serverDiagnostics.ServerCorrectionsSent);
		Assert.Equal(1ul, a.Match.Transforms.GetDiagnosticsSnapshot().ClientCorrectionsReceived);
		Assert.True(LocalPawn(a).GlobalPosition.DistanceTo(new Vector3(200, 0, 0)) < 1f);
	}

	[Fact]
	public void An_action_transform_resolves_to_the_latest_a_fresh_or_stale_sample_and_rejects_a_sample_too_far_away() {
		using var rig = StartWithPawns("A");
		int peer = rig.Clients[0].PeerId;
		var transforms = rig.Server.Match.Transforms;
		// More than two accepted samples guarantee that TryGetServerLatest has a position to
		// offset from.
		rig.Until(() => transforms.GetDiagnosticsSnapshot().ServerAcceptedTransforms > 2);
		Assert.True(transforms.TryGetServerLatest(peer, out var at));
		// Builds a sample offset dx metres along X from the latest accepted position and returns
		// which path resolution took; the resolved transform itself is discarded.
		ActionTransformResolutionPath Resolve(uint sequence, float dx, out PlayerTransformRejectionReason reason) {
			var sample = new TransformEntry { PeerId = peer, X = at.X + dx, Y = at.Y, Z = at.Z };
			transforms.TryResolveActionTransform(peer, new PlayerActionTransform { Sequence = sequence, Sample = sample }, out _, out reason, out var path);
			return path;
		}

		// A null action transform falls back to the server's latest sample, whose position equals
		// at.
		Assert.True(transforms.TryResolveActionTransform(peer, null, out var latest, out _, out var latestPath));
		Assert.Equal(ActionTransformResolutionPath.LatestFallback, latestPath);
		Assert.Equal(at, TransformReplication.PositionOf(latest));
		// Sequence 1,000,000 is newer than anything sent, so a 0.5 m offset is accepted as fresh.
		// Sequence 0 is older, so the same offset is accepted as stale. A 100 m offset is rejected
		// as MovementTooLarge despite a new sequence.
		Assert.Equal(ActionTransformResolutionPath.FreshAccepted, Resolve(1_000_000, 0.5f, out _));
		Assert.Equal(ActionTransformResolutionPath.StaleAccepted, Resolve(0, 0.5f, out _));
		Assert.Equal(ActionTransformResolutionPath.Rejected, Resolve(1_000_001, 100f, out var reason));
		Assert.Equal(PlayerTransformRejectionReason.MovementTooLarge, reason);
	}

	[Fact]
	public void Footsteps_of_a_walking_pawn_reach_clients_within_walking_range_only() {
		using var rig = StartWithPawns("A", "B");
		var (a, b) = (rig.Clients[0], rig.Clients[1]);
		var heardAtA = new List<FootstepEventPacket>();
		var heardAtB = new List<FootstepEventPacket>();
		// Only packets from A's peer are inspected, because B's pawn also walks under the shared
		// Input.
		a.Match.Footsteps.FootstepReceived += heardAtA.Add;
		b.Match.Footsteps.FootstepReceived += heardAtB.Add;

		// Steps are at least 1.3 m and 160 ms apart, so each walk lasts until one is heard.
		Input.ActionPress("player_move_forward");
		// The first walk starts with both pawns near their spawn points, so B hears A within
		// range.
		rig.Until(() => heardAtB.Any(f => f.PeerId == a.PeerId));
		Input.ActionRelease("player_move_forward");

		// 18 m away is beyond the 14 m a walking step carries; the stepping player still hears it.
		Assert.True(rig.Server.Match.Transforms.TryGetServerLatest(a.PeerId, out var at));
		// Moving B 18 m along X puts it out of walking range. Waiting on B's local pawn ensures
		// the forced pose reached the client before the lists are cleared.
		rig.Server.Match.Transforms.ServerForceTransform(b.PeerId, new PlayerWorldPose(at + new Vector3(18, 0, 0), 0, 0, false));
		rig.Until(() => LocalPawn(b).GlobalPosition.DistanceTo(at) > 17f);
		heardAtA.Clear();
		heardAtB.Clear();
		Input.ActionPress("player_move_back");
		// A walks back until it hears its own step, then ten more steps give any relayed packet
		// time to reach B before the check that none did.
		rig.Until(() => heardAtA.Any(f => f.PeerId == a.PeerId));
		Input.ActionRelease("player_move_back");
		rig.Step(10);
		Assert.DoesNotContain(heardAtB, f => f.PeerId == a.PeerId);
	}

	[Fact]
	public void Push_to_talk_sends_voice_that_the_other_client_plays_from_the_speakers_pawn_until_out_of_range() {
		using var rig = StartWithPawns("A", "B");
		var (a, b) = (rig.Clients[0], rig.Clients[1]);
		// B's proxy of A plays voice through this generator; fewer free frames than at the start
		// means decoded samples were pushed into it.
		var generator = (AudioStreamGeneratorPlayback)PawnOf(b, a).Voice.GetStreamPlayback()!;
		int capacity = generator.GetFramesAvailable();

		Input.ActionPress("player_push_to_talk");
		rig.Until(() => b.Match.Voice.GetActiveSpeakerPeerIds().Contains(a.PeerId) && generator.GetFramesAvailable() < capacity);
		Assert.NotNull(b.Match.Voice.TryGetStream(a.PeerId));
		Assert.Contains(a.PeerId, a.Match.Voice.GetActiveSpeakerPeerIds());
		// At spawn distance, frames are relayed and none are counted out of range.
		var near = rig.Server.Match.Voice.CreateDiagnosticsSnapshot();
		Assert.True(near.ServerFramesRelayed > 0);
		Assert.Equal(0ul, near.ServerFramesOutOfRange);

		// Relayed with -6 dB per doubling of distance past 2 m (-12 dB at 8 m), less through a wall, and not at all beyond 35 m.
		var heard = b.Record<VoiceFramePacket>();
		var transforms = rig.Server.Match.Transforms;
		Assert.True(transforms.TryGetServerLatest(b.PeerId, out var listener));
		// Recording starts before the move, so waiting for five frames lets the newest packet
		// reflect the 8 m pose.
		transforms.ServerForceTransform(a.PeerId, new PlayerWorldPose(listener + new Vector3(8, 0, 0), 0, 0, false));
		rig.Until(() => heard.Count >= 5);
		Assert.Equal(-12, heard.Last().GainDb);
		// A 12 dB obstructor placed at 4 m lies between speaker and listener. Once its 800 Hz
		// cutoff shows in packets, the -12 dB from distance plus 12 dB from the wall gives -24.
		var wall = new VoiceObstructor { CollisionLayer = 128, DbAttenuation = 12, LowPassCutoffHz = 800 };
		wall.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(0.2f, 10, 10) } });
		rig.Server.Match.World!.AddChild(wall);
		wall.GlobalPosition = listener + new Vector3(4, 0, 0);
		rig.Until(() => heard.Last().LowPassCutoffHz == 800);
		Assert.Equal(-24, heard.Last().GainDb);
		// At 40 m frames are counted out of range, and the relayed counter stays flat over ten
		// more steps.
		transforms.ServerForceTransform(a.PeerId, new PlayerWorldPose(listener + new Vector3(40, 0, 0), 0, 0, false));
		rig.Until(() => rig.Server.Match.Voice.CreateDiagnosticsSnapshot().ServerFramesOutOfRange > 3);
		ulong relayed = rig.Server.Match.Voice.CreateDiagnosticsSnapshot().ServerFramesRelayed;
		rig.Step(10);
		Assert.Equal(relayed, rig.Server.Match.Voice.CreateDiagnosticsSnapshot().ServerFramesRelayed);
		// Releasing push to talk eventually removes A from B's active speakers.
		Input.ActionRelease("player_push_to_talk");
		rig.Until(() => !b.Match.Voice.GetActiveSpeakerPeerIds().Contains(a.PeerId));
	}

	[Fact]
	public void A_dead_player_is_heard_by_the_dead_only_through_dead_voice_playback() {
		using var rig = StartWithPawns("A", "B");
		var (a, b) = (rig.Clients[0], rig.Clients[1]);
		var players = rig.Server.Match.Players;
		var relayed = () => rig.Server.Match.Voice.CreateDiagnosticsSnapshot().ServerFramesRelayed;
		// A is marked dead on the server, and the test waits for the client's copy of the flag
		// before speaking.
		players.ServerSetAlive(a.PeerId, false);
		rig.Until(() => a.Match.Players.Find(a.PeerId)?.IsAlive == false);

		Input.ActionPress("player_push_to_talk");
		rig.Until(() => a.Match.Voice.GetActiveSpeakerPeerIds().Contains(a.PeerId));
		rig.Step(10);
		// While A is dead and B alive, nothing is relayed. Once B is dead too, frames flow and B
		// plays them on a DeadVoice player named from A's peer id.
		Assert.Equal(0ul, relayed());
		players.ServerSetAlive(b.PeerId, false);
		rig.Until(() => b.Match.Voice.GetNodeOrNull<AudioStreamPlayer>($"DeadVoice/DeadVoice_{a.PeerId}") is not null);
		Assert.True(relayed() > 0);
		Assert.Contains(a.PeerId, b.Match.Voice.GetActiveSpeakerPeerIds());
	}

	[Fact]
	public void A_sound_routes_through_an_open_portal_and_is_muffled_through_the_wall_when_its_door_is_closed() {
		using var rig = StartWithPawns("A");
		var match = rig.Clients[0].Match;
		// The client's active camera position serves as the listening point for all placements.
		Vector3 ear = rig.Clients[0].Viewport.GetCamera3D()!.GlobalPosition;
		var wall = new AudioObstructor { Name = "Wall", CollisionLayer = 128, MaterialPreset = AudioObstructionMaterial.FloorCeiling };
		wall.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(20, 10, 0.2f) } });
		var portal = new AudioPortal { Name = "Portal", ShowAuthoringVisuals = false };
		var music = new AudioPropagationStreamPlayer3D { Name = "Music", Stream = new AudioStreamWav(), VolumeDb = -3 };
		foreach (var node in new Node3D[] { wall, portal, music }) match.World!.AddChild(node);
		// Wall and portal share a spot 3 m in front of the ear and the music sits 6 m in front, so
		// the direct line crosses both.
		wall.GlobalPosition = portal.GlobalPosition = ear + new Vector3(0, 0, -3);
		music.GlobalPosition = ear + new Vector3(0, 0, -6);
		// Registration reads the portal and obstructor nodes from the scene. It is repeated after
		// the door id changes so the new door is taken into account.
		match.AudioPropagation.RegisterFromScene(match.World!);

		music.SetPropagatedPlaying(true);
		Assert.True(music.Playing);
		// Through the open portal the route costs -6 dB, which is added to the authored -3 dB to
		// give a volume of -9.
		Assert.Equal(-6, music.LastDecision.GainDb);
		Assert.Equal(-9f, music.VolumeDb, 3);

		portal.DoorObjectId = "x"; // a door with no known state reads closed
		match.AudioPropagation.RegisterFromScene(match.World!);
		// UpdateRoute recomputes the decision. With the door closed the sound goes through the
		// wall: gain drops to -36 dB and the filter cutoff to 650 Hz.
		music.UpdateRoute();
		Assert.Equal(-36, music.LastDecision.GainDb);
		Assert.Equal(650f, music.AttenuationFilterCutoffHz, 3);
	}

	[Fact]
	public void A_remote_voice_stream_waits_out_its_jitter_delay_reorders_conceals_short_gaps_skips_long_ones_and_applies_gain() {
		var encoder = new VoiceFrameEncoder();
		// Twelve frames of a half-amplitude sine are encoded, giving payloads indexed by sequence
		// numbers 0 to 11.
		for (int i = 0; i < VoiceConstants.FrameSize * 12; i++) encoder.PushMonoFloat(0.5f * MathF.Sin(i * 0.2f));
		var payloads = new List<byte[]>();
		while (encoder.TryDequeueFrame(out var frame)) payloads.Add(frame.Payload);
		var drops = new List<VoiceDropReason>();
		var stream = new RemoteVoiceStream(drops.Add);
		int Drain() { int n = 0; while (stream.TryReadSample(out _)) n++; return n; }

		// Frames 1, 0 and 3 are enqueued out of order at time 1000. With a delay of 60, nothing is
		// readable at 1059. At 1060, frames 0 to 3 come out in order, with 2 concealed.
		foreach (uint seq in new uint[] { 1, 0, 3 }) stream.Enqueue(seq, payloads[(int)seq], 0, 0, 1000);
		stream.Process(1059, 60);
		Assert.Equal(0, Drain());
		stream.Process(1060, 60);
		Assert.Equal(4 * VoiceConstants.FrameSize, Drain()); // 0, 1, 2 concealed, 3
		// Frame 2 arrives after its slot was concealed and is dropped as late. Frame 10 leaves a
		// gap of 4 to 9 that is skipped, so only frame 10 plays, and both drop reasons are
		// reported in that order.
		stream.Enqueue(2, payloads[2], 0, 0, 1061);
		stream.Enqueue(10, payloads[10], 0, 0, 1100);
		stream.Process(1160, 60);
		Assert.Equal(VoiceConstants.FrameSize, Drain()); // 4..9 skipped
		Assert.Equal(new[] { VoiceDropReason.ListenerLatePacket, VoiceDropReason.ListenerGapSkip }, drops);

		// Sums absolute sample values of one frame decoded at the given gain. Since -6 dB roughly
		// halves amplitude, the ratio to 0 dB is 0.5 within two decimals.
		float Loudness(sbyte gainDb) {
			var s = new RemoteVoiceStream();
			s.Enqueue(0, payloads[5], gainDb, 0, 0);
			s.Process(100, 60);
			float sum = 0;
			while (s.TryReadSample(out float sample)) sum += MathF.Abs(sample);
			return sum;
		}
		Assert.Equal(0.5f, Loudness(-6) / Loudness(0), 2);
	}
}
