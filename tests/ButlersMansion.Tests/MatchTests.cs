/*
 * Runs a dedicated match server and loopback clients through MatchRig. Each test steps the shared
 * tree until server and client views agree, then checks joining, lobby readiness and map choice,
 * scene switching, chat, and whole rounds from roles to the result. Every test owns its rig in a
 * using, so the rig is disposed when the test ends. Record<T> collects packets of one type as a
 * client receives them, Until waits on a condition while the rig runs, and Step runs a fixed
 * number of steps. Private helpers find pawns under World/PawnRoot, move a client's own pawn until
 * the server holds the pose, and confirm the lobby reset. The kill-policy theory calls
 * KillPolicy.EvaluateTarget directly and needs no rig.
 */
using ButlersMansion.Game.Pawn;
using ButlersMansion.Match;
using ButlersMansion.Match.Actions;
using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Roles;
using ButlersMansion.Match.Rules;
using ButlersMansion.Match.Rules.Policy;
using ButlersMansion.Match.Rules.State;
using ButlersMansion.Match.Scenes;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.UI.Match.State;
using Godot;
using Peer = ButlersMansion.Tests.MatchRig.Peer;

namespace ButlersMansion.Tests;

/// <summary>The match core on a dedicated server with clients on 127.0.0.1: joining, the lobby,
/// scene switches, chat, and rounds from roles through kill, meeting and vote to the result.</summary>
public class MatchTests {
	[Fact]
	public void Joining_admits_players_toasts_the_others_and_promotes_the_next_leader_when_the_leader_leaves() {
		// Alice is admitted first and so leads; the leader assertions before and after she leaves
		// depend on that order.
		using var rig = MatchRig.Start("Alice", "Bob");
		Peer alice = rig.Clients[0], bob = rig.Clients[1];
		// Recording starts before Carol connects so her join toast is caught; carolToasts stays
		// empty because a joiner gets no toast of her own arrival.
		var aliceToasts = alice.Record<ToastNotificationPacket>();
		var bobToasts = bob.Record<ToastNotificationPacket>();
		var carol = rig.Connect("Carol");
		var carolToasts = carol.Record<ToastNotificationPacket>();
		// The server trims the spaces and tab around the name, so the roster shows plain "Carol".
		carol.StartSession("  Carol \t ");
		// Waits for Alice's own roster and both toasts, so the assertions below read settled
		// state.
		rig.Until(() => alice.Match.Players.Players.Count == 3 && bobToasts.Count == 1 && aliceToasts.Count == 1);

		Assert.Equal("Test Manor", carol.AcceptedServerName);
		Assert.Equal(new[] { "Alice", "Bob", "Carol" }, rig.Server.Match.Players.Players.Select(p => p.DisplayName));
		Assert.Equal(alice.PeerId, rig.Server.Match.Players.LeaderPeerId);
		Assert.True(alice.Match.Players.IAmLeader);
		Assert.Equal("Carol joined the lobby.", bobToasts[0].Message);
		Assert.Empty(carolToasts);

		// A second handshake from an admitted peer is ignored: no rename, no rejection.
		carol.Send(new HandshakeRequestPacket { DisplayName = "Mallory" });
		// A fixed step count is used instead of Until because the expected outcome is that nothing
		// changes.
		rig.Step(15);
		Assert.Equal("Carol", rig.Server.Match.Players.Find(carol.PeerId).DisplayName);
		Assert.True(carol.Connected);
		Assert.Null(carol.LastError);

		// Alice leads, so her leaving hands leadership to Bob, the next remaining player, on the
		// server and on his own client.
		alice.Leave();
		rig.Until(() => bob.Match.Players.Players.Count == 2 && carolToasts.Count == 1);
		Assert.Equal(bob.PeerId, rig.Server.Match.Players.LeaderPeerId);
		Assert.True(bob.Match.Players.IAmLeader);
		Assert.True(bob.Match.Players.Find(bob.PeerId).IsLeader);
		Assert.Equal("Alice left the lobby.", carolToasts[0].Message);
	}

	[Theory]
	[InlineData("password", "Lobby password is incorrect")]
	[InlineData("name", "Display name is required")]
	[InlineData("full", "Match is full")]
	[InlineData("phase", "Match is already in progress")]
	[InlineData("transition", "Match is starting")]
	public void Joining_is_refused_with_the_reason(string refusal, string reason) {
		// Only the password and capacity cases need a specially built server; every other case
		// starts a default one with Alice.
		using var rig = refusal switch {
			"password" => MatchRig.StartWithPassword("secret", "Alice"),
			"full" => MatchRig.StartCapped(1, "Alice"),
			_ => MatchRig.Start("Alice"),
		};
		var server = rig.Server.Match;
		// Forcing the server into Action makes the match count as already in progress.
		if (refusal == "phase") server.PhaseMachine.TransitionTo(MatchPhase.Action);
		// Deafening Alice keeps the switch from finishing, so the server is still mid-transition
		// when Eve tries to join.
		if (refusal == "transition") {
			Deafen(rig.Clients[0]);
			Assert.True(server.SceneDirector.ServerSwitchScene(MatchSceneId.Mansion));
		}

		var eve = rig.Connect("Eve");
		// The blank name and the wrong password each break only their own check; the other cases
		// send a valid name and an empty password.
		eve.StartSession(refusal == "name" ? " \t " : "Eve", refusal == "password" ? "wrong" : "");
		// Waits for both the error text and the disconnect, since a refusal ends the connection.
		rig.Until(() => eve.LastError is not null && !eve.Connected);

		Assert.Equal(reason, eve.LastError);
		// A refused session never gets a match object.
		Assert.Null(eve.Session!.Match);
		Assert.Single(server.Players.Players);
		// A correct password wrapped in spaces still admits Zed, so surrounding whitespace does
		// not block the check.
		if (refusal == "password") Assert.NotNull(rig.Join("Zed", " secret ").Match);
	}

	[Fact]
	public void Lobby_counts_down_once_at_least_two_players_are_all_ready_and_the_leader_picks_the_map() {
		using var rig = MatchRig.Start("Alice");
		var alice = rig.Clients[0];
		var server = rig.Server.Match;
		// The phase object holds the countdown state, so this casts each client's current phase to
		// read it.
		PreparePhase Prepare(Peer p) => (PreparePhase)p.Match.PhaseMachine.Current;
		// Captured once; it stays meaningful only while the server remains in Prepare.
		var serverPrepare = (PreparePhase)server.PhaseMachine.Current;

		alice.Send(new SetReadyPacket { IsReady = true });
		rig.Until(() => alice.Match.Players.Find(alice.PeerId).IsReady);
		// Thirty steps give a countdown time to start if a lone ready player could start one.
		rig.Step(30);
		Assert.False(serverPrepare.CountdownActive); // one player is too few

		var bob = rig.Join("Bob");
		// Recording starts after Bob joins, so the one packet later counted is the dev_map_2 pick.
		var mapStates = bob.Record<MapSelectionStatePacket>();
		alice.Send(new SelectMapRequestPacket { MapId = "dev_map_2" });
		rig.Until(() => bob.Match.MapSelection.SelectedMapId == "dev_map_2");
		// This and the next request are both dropped: Bob does not lead, and an unknown map id is
		// refused.
		bob.Send(new SelectMapRequestPacket { MapId = "mansion_v1" }); // not the leader
		alice.Send(new SelectMapRequestPacket { MapId = "no_such_map" });
		rig.Step(15);
		Assert.Equal("dev_map_2", server.MapSelection.SelectedMapId);
		Assert.False(serverPrepare.CountdownActive); // Bob is not ready

		bob.Send(new SetReadyPacket { IsReady = true });
		rig.Until(() => Prepare(alice).CountdownActive && Prepare(bob).CountdownActive);
		// The countdown begins at ReadyCountdownMs; the 8000 lower bound only allows for time
		// spent while the clients caught up.
		Assert.InRange(Prepare(bob).CountdownRemainingMs, 8000u, PreparePhase.ReadyCountdownMs);
		alice.Send(new SelectMapRequestPacket { MapId = "mansion_v1" }); // the map is frozen while counting down
		rig.Step(15);
		Assert.Equal("dev_map_2", server.MapSelection.SelectedMapId);
		// One state packet means the two refused picks and the pick during the countdown broadcast
		// nothing.
		Assert.Single(mapStates);

		// A single player turning unready cancels the countdown on the server and on each client.
		bob.Send(new SetReadyPacket { IsReady = false });
		rig.Until(() => !Prepare(alice).CountdownActive && !serverPrepare.CountdownActive);

		// Outside Prepare a ready request is ignored, so Bob stays not ready.
		server.PhaseMachine.TransitionTo(MatchPhase.Action);
		bob.Send(new SetReadyPacket { IsReady = true });
		rig.Step(15);
		Assert.False(server.Players.Find(bob.PeerId).IsReady); // ready only counts in Prepare
	}

	[Fact]
	public void Scene_switch_completes_on_every_reply_on_a_disconnect_and_after_the_20_s_timeout() {
		using var rig = MatchRig.Start("Alice", "Bob");
		Peer alice = rig.Clients[0], bob = rig.Clients[1];
		var director = rig.Server.Match.SceneDirector;
		// Alice records each load request and each completion; one complete packet marks one
		// finished switch.
		var requests = alice.Record<MatchSceneLoadRequestPacket>();
		var completes = alice.Record<MatchSceneLoadCompletePacket>();
		// Counts calls of the callback passed to ServerSwitchScene, which runs once when a switch
		// finishes.
		int ready = 0;

		// ServerSwitchScene returns true when it accepts a switch; the next call returns false
		// because this one is still running.
		Assert.True(director.ServerSwitchScene(MatchSceneId.Mansion, () => ready++));
		Assert.False(director.ServerSwitchScene(MatchSceneId.Lobby)); // one at a time
		rig.Until(() => completes.Count == 1 && bob.Match.SceneDirector.CurrentSceneId == MatchSceneId.Mansion);
		// The load request carries the resource path that the Mansion id stands for.
		Assert.Equal((1, "res://scenes/levels/mansion.tscn"), (ready, requests[0].Path));
		Assert.False(director.IsServerTransitionInProgress);
		Assert.False(alice.Match.SceneDirector.IsInputBlocked);
		Assert.Equal(MatchSceneId.Mansion, alice.Match.SceneDirector.CurrentSceneId);
		// Entering the mansion spawns a pawn for the other player on Alice's client.
		Assert.NotNull(Entity(alice, $"Pawn_{bob.PeerId}"));

		// Bob never answers: the switch waits for him, and ready changes are refused meanwhile,
		// until he disconnects.
		Deafen(bob);
		// Alice still loads the lobby, but without Bob's reply the server transition stays open
		// and blocks her input.
		Assert.True(director.ServerSwitchScene(MatchSceneId.Lobby, () => ready++));
		rig.Until(() => alice.Match.SceneDirector.CurrentSceneId == MatchSceneId.Lobby);
		alice.Send(new SetReadyPacket { IsReady = true });
		rig.Step(30);
		Assert.True(director.IsServerTransitionInProgress && alice.Match.SceneDirector.IsInputBlocked);
		Assert.False(rig.Server.Match.Players.Find(alice.PeerId).IsReady);
		// Bob leaving removes the only missing reply, so the second switch completes and the
		// callback runs.
		bob.Leave();
		rig.Until(() => completes.Count == 2);
		Assert.Equal(2, ready);

		// With Alice deafened and Bob gone, no client can answer; 30 steps leave the count at 2,
		// and the larger wait limit of 25 lets the 20 s timeout end the switch.
		Deafen(alice);
		Assert.True(director.ServerSwitchScene(MatchSceneId.Mansion, () => ready++));
		rig.Step(30);
		Assert.Equal(2, ready);
		rig.Until(() => !director.IsServerTransitionInProgress, 25);
		Assert.Equal(3, ready);
	}

	[Fact]
	public void Chat_is_cleaned_throttled_and_the_dead_talk_only_to_the_dead() {
		using var rig = MatchRig.Start("Alice", "Bob", "Carol");
		Peer alice = rig.Clients[0], bob = rig.Clients[1], carol = rig.Clients[2];
		// heard[i] belongs to rig.Clients[i]: index 0 Alice, 1 Bob, 2 Carol.
		var heard = rig.Clients.Select(c => c.Record<ChatMessagePacket>()).ToArray();
		void Say(Peer p, string body) => p.Send(new ChatSendRequestPacket { Body = body });

		// Runs of whitespace collapse to one space and the ends are trimmed, giving "hello world".
		Say(alice, "  hello \t\n  world ");
		Say(alice, "too soon"); // under 250 ms after the last
		// The 300 characters are cut to MaxBodyLength, and the blank body below is dropped, so
		// each client hears exactly two messages.
		Say(bob, new string('x', 300));
		Say(bob, "   ");
		rig.Until(() => heard.All(h => h.Count == 2));
		// The two senders' messages may arrive in either order, so Alice's is picked by sender id.
		var first = heard[2][0].SenderPeerId == alice.PeerId ? heard[2][0] : heard[2][1];
		Assert.Equal((ChatMessagePacket.KindPlayer, ChatMessagePacket.ChannelAll, "Alice", "hello world"),
			(first.Kind, first.Channel, first.SenderName, first.Body));
		Assert.Equal(ChatSendRequestPacket.MaxBodyLength, heard[2].Single(m => m.SenderPeerId == bob.PeerId).Body.Length);

		// Three more sends 400 ms apart fill the window of four; the fifth is dropped.
		for (int i = 2; i <= 5; i++) {
			// A 400 ms gap keeps each send clear of the 250 ms minimum, so only the window limit
			// can refuse message 5.
			WaitMs(rig, 400);
			Say(alice, $"message {i}");
		}
		// The last wait lets message 5 arrive if it had been accepted before the absence is
		// checked.
		WaitMs(rig, 200);
		Assert.Equal(new[] { "hello world", "message 2", "message 3", "message 4" },
			heard[1].Where(m => m.SenderPeerId == alice.PeerId).Select(m => m.Body));

		// Marks Bob and Carol dead directly on the server, without a kill.
		rig.Server.Match.Players.ServerSetAlive(bob.PeerId, false);
		rig.Server.Match.Players.ServerSetAlive(carol.PeerId, false);
		Say(carol, "boo");
		// Bob and Carol each held five messages (two opening ones plus messages 2 to 4), so a
		// sixth can only be "boo".
		rig.Until(() => heard[1].Count == 6 && heard[2].Count == 6);
		Assert.All(new[] { heard[1][^1], heard[2][^1] }, m => Assert.Equal((ChatMessagePacket.ChannelDead, "boo"), (m.Channel, m.Body)));
		// Extra steps give a stray delivery to the living Alice time to land before asserting it
		// did not.
		rig.Step(15);
		Assert.DoesNotContain(heard[0], m => m.Body == "boo");
	}

	[Fact]
	public void A_round_runs_from_roles_through_a_kill_and_a_meeting_to_the_innocents_win_and_back_to_the_lobby() {
		using var rig = MatchRig.Start("Alice", "Bob", "Carol", "Dave");
		var server = rig.Server.Match;
		var chats = rig.Clients.Select(c => c.Record<ChatMessagePacket>()).ToArray();
		// StartRound assigns roles and moves everyone into the mansion.
		rig.StartRound();

		// Roles: one murderer, each told privately.
		Peer murderer = Assert.Single(rig.Clients, c => c.Match.Players.MyRole == Role.Murderer);
		var innocents = rig.Innocents.ToArray();
		Assert.Equal(3, innocents.Length);
		// Each client's private role matches the server's record for that client.
		Assert.All(rig.Clients, c => Assert.Equal(server.Players.ServerGetRole(c.PeerId), c.Match.Players.MyRole));
		Assert.All(rig.Clients, c => Assert.Equal(MatchSceneId.Mansion, c.Match.SceneDirector.CurrentSceneId));
		Assert.All(chats, c => Assert.Contains(c, m => m.Kind == ChatMessagePacket.KindAnnouncement && m.Body == "Round started"));
		Peer victim = innocents[0], witness = innocents[1], caller = innocents[2];

		// Kill: refused for an innocent, out of range, and through a wall; then done.
		Vector3 target = ServerPosition(rig, victim), outward = target.Normalized();
		// A 1 rad yaw on the victim is checked later on the body.
		Pawn(victim).Rotation = new Vector3(0, 1.0f, 0);
		// The witness stands 1.5 m from the victim, inside kill range, so its refusal can come
		// only from being innocent.
		WalkTo(rig, witness, target + outward * 1.5f, target);
		var cooldowns = murderer.Record<KillCooldownPacket>();
		// Sends a kill for the victim and, after 15 steps, confirms the victim is still alive.
		void RefusedKill(Peer killer) {
			killer.Send(new KillRequestPacket { TargetPeerId = victim.PeerId });
			rig.Step(15);
			Assert.True(server.Players.Find(victim.PeerId).IsAlive);
		}
		RefusedKill(witness);
		// At 2.6 m the murderer is beyond the 2.2 m KillRange used by the theory data below.
		WalkTo(rig, murderer, target - outward * 2.6f, target);
		RefusedKill(murderer);
		// The wall stands 0.9 m out on the murderer's side, between the murderer at 1.8 m and the
		// victim; raised 1.5 m, its 3 m tall box spans the victim's height from 0 to 3 m.
		var wall = new StaticBody3D { Name = "Wall", Position = target - outward * 0.9f + Vector3.Up * 1.5f };
		wall.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(0.4f, 3f, 0.4f) } });
		// Added to the server's World so the server's line-of-sight check hits it.
		server.SceneDirector.GetNode("World").AddChild(wall);
		WalkTo(rig, murderer, target - outward * 1.8f, target);
		RefusedKill(murderer);
		// Refused kills start no cooldown, so no cooldown packet was sent.
		Assert.Empty(cooldowns);

		// Free removes the wall at once, clearing the line for the next request from 1.8 m.
		wall.Free();
		murderer.Send(new KillRequestPacket { TargetPeerId = victim.PeerId });
		rig.Until(() => rig.Clients.All(c => !c.Match.Players.Find(victim.PeerId).IsAlive && c.Match.Rules.Bodies.Count == 1) && cooldowns.Count == 1);
		// A successful kill reports the full cooldown.
		Assert.Equal(KillPolicy.KillCooldownMs, cooldowns[0].RemainingMs);
		var body = witness.Match.Rules.Bodies[0];
		Assert.Equal(victim.PeerId, body.VictimPeerId);
		// The body keeps the victim's last server position and the 1 rad yaw set earlier.
		Assert.True(new Vector3(body.X, body.Y, body.Z).DistanceTo(target) < 0.01f);
		Assert.Equal(1.0f, body.Yaw, 3);
		// The body's garments match the victim's wardrobe slot for slot.
		Assert.Equal(server.Wardrobe.BuildPeerGarments(victim.PeerId).Select(g => (g.Slot, g.GarmentId)),
			body.Garments.Select(g => (g.Slot, g.GarmentId)));
		Assert.NotEmpty(body.Garments);
		Assert.Equal($"{victim.Name} was killed.", witness.Match.Rules.StatusMessage);
		Assert.Equal(RoundWinner.None, server.Rules.Winner); // one murderer, two innocents
		// The witness is 3.3 m from the murderer (1.5 m plus 1.8 m), but the cooldown gate comes
		// before range, so the reply is a cooldown packet with less than the full time left.
		murderer.Send(new KillRequestPacket { TargetPeerId = witness.PeerId });
		rig.Until(() => cooldowns.Count == 2);
		Assert.InRange(cooldowns[1].RemainingMs, 1u, KillPolicy.KillCooldownMs - 1);
		Assert.True(server.Players.Find(witness.PeerId).IsAlive);

		// Spectating: the dead get a spectator only on their own client.
		Assert.NotNull(Entity(victim, $"Spectator_{victim.PeerId}"));
		// The victim loses their pawn on their own client, and the witness sees neither a pawn nor
		// a spectator for them.
		Assert.Null(Entity(victim, $"Pawn_{victim.PeerId}"));
		Assert.Null(Entity(witness, $"Pawn_{victim.PeerId}") ?? Entity(witness, $"Spectator_{victim.PeerId}"));
		Assert.NotNull(Entity(witness, $"Pawn_{murderer.PeerId}"));
		// The dead victim's HUD tracks no pawn, while a living client's HUD tracks its own.
		Assert.Null(Hud(victim).TrackedPawn);
		Assert.Same(Pawn(witness), Hud(witness).TrackedPawn);

		// A meeting: the dead cannot ring, the living can; a 10 s notice, then voting.
		victim.Send(new BellMeetingRequestPacket());
		rig.Step(15);
		Assert.Equal(MeetingState.None, server.Rules.MeetingState);
		caller.Send(new BellMeetingRequestPacket());
		rig.Until(() => rig.Clients.All(c => c.Match.Rules.MeetingState == MeetingState.Notice));
		// The notice counts down from MeetingNoticeDurationMs; the 8000 bound allows for steps
		// already run.
		Assert.InRange(caller.Match.Rules.StateRemainingMs, 8000u, MurderRoundRules.MeetingNoticeDurationMs);

		// Body inspection meanwhile: in range, out of range, and by the dead.
		var reports = witness.Record<BodyInspectionResultPacket>();
		witness.Send(new BodyInspectionRequestPacket { BodyId = body.BodyId });
		rig.Until(() => reports.Count == 1);
		Assert.Equal((true, "body.inspect"), (witness.Match.ActionFeedback.LastResult!.Succeeded, witness.Match.ActionFeedback.LastResult.ActionId.ToString()));
		Assert.Equal((victim.PeerId, victim.Name, (byte)DeathCause.Murder), (reports[0].VictimPeerId, reports[0].VictimName, reports[0].Cause));
		// Three metres from the body puts the witness out of inspection range.
		WalkTo(rig, witness, target + outward * 3f, target);
		witness.Send(new BodyInspectionRequestPacket { BodyId = body.BodyId });
		rig.Until(() => witness.Match.ActionFeedback.LastResult!.BlockReason == GameplayActionBlockReason.OutOfRange);
		victim.Send(new BodyInspectionRequestPacket { BodyId = body.BodyId });
		// The null-conditional read covers the victim having no result yet.
		rig.Until(() => victim.Match.ActionFeedback.LastResult?.BlockReason == GameplayActionBlockReason.Dead);
		Assert.Single(reports);

		// The limit of 15 outlasts the 10 s notice.
		rig.Until(() => rig.Clients.All(c => c.Match.Rules.MeetingState == MeetingState.Voting), 15);
		Assert.InRange(server.Rules.StateRemainingMs, 18000u, MurderRoundRules.VoteDurationMs);
		victim.Send(new VoteCastPacket { TargetPeerId = murderer.PeerId }); // dead: ignored
		murderer.Send(new VoteCastPacket { TargetPeerId = VoteCastPacket.SkipVote }); // skip: kept, not counted
		murderer.Send(new VoteCastPacket { TargetPeerId = murderer.PeerId });      // self: ignored
		witness.Send(new VoteCastPacket { TargetPeerId = murderer.PeerId });
		caller.Send(new VoteCastPacket { TargetPeerId = murderer.PeerId });
		// Three entries: the murderer's skip and two votes against the murderer; the dead victim's
		// vote and the self vote add none.
		rig.Until(() => server.Rules.VoteCount == 3 && caller.Match.Rules.VoteCount == 3);
		// The ignored self vote does not overwrite the murderer's earlier skip.
		Assert.Equal(VoteCastPacket.SkipVote, server.Rules.Votes[murderer.PeerId]);
		Assert.False(server.Rules.Votes.ContainsKey(victim.PeerId));
		// Two votes against the murderer and one skip eject the murderer.
		server.Rules.ServerResolveVote(); // rather than wait out the 20 s

		// Ejecting the murderer reveals the role and ends the round for the innocents.
		rig.Until(() => rig.Clients.All(c => c.Match.PhaseMachine.Current.Id == MatchPhase.Result));
		Assert.False(caller.Match.Players.Find(murderer.PeerId).IsAlive);
		Assert.Equal(RoundWinner.Innocents, caller.Match.Rules.Winner);
		Assert.Equal($"{murderer.Name} was ejected. Role: Murderer.\nInnocents win.", caller.Match.Rules.StatusMessage);
		rig.Until(() => chats.All(c => c.Any(msg => msg.Kind == ChatMessagePacket.KindAnnouncement && msg.Body == "Round ended")));

		// Five seconds of result, then the lobby with everything cleared.
		rig.Until(() => rig.Clients.All(c => c.Match.PhaseMachine.Current.Id == MatchPhase.Prepare
			&& c.Match.SceneDirector.CurrentSceneId == MatchSceneId.Lobby && c.Match.Players.MyRole == Role.Unassigned), 10);
		AssertBackInLobby(rig);
		// The victim gets a pawn again once the lobby is loaded.
		rig.Until(() => Entity(victim, $"Pawn_{victim.PeerId}") is not null);
	}

	[Fact]
	public void Kills_wait_out_the_vote_a_tie_ejects_nobody_and_the_murderer_wins_alone_with_one_innocent() {
		using var rig = MatchRig.Start("Alice", "Bob");
		var server = rig.Server.Match;
		rig.StartRound();
		// Two players give exactly one murderer and one innocent.
		Peer murderer = rig.Murderer, innocent = rig.Innocents.Single();
		Vector3 target = ServerPosition(rig, innocent);
		// Places the murderer halfway from the world origin to the innocent, close enough for the
		// later kill to pass every gate without moving again.
		WalkTo(rig, murderer, target * 0.5f, target);

		innocent.Send(new BellMeetingRequestPacket());
		rig.Until(() => server.Rules.MeetingState == MeetingState.Notice);
		server.Rules.ServerBeginVote(); // rather than wait out the 10 s notice
		rig.Until(() => rig.Clients.All(c => c.Match.Rules.MeetingState == MeetingState.Voting));
		// The kill sent during voting is refused, so the innocent is still alive once both votes
		// are in.
		murderer.Send(new KillRequestPacket { TargetPeerId = innocent.PeerId });
		murderer.Send(new VoteCastPacket { TargetPeerId = innocent.PeerId });
		innocent.Send(new VoteCastPacket { TargetPeerId = murderer.PeerId });
		rig.Until(() => server.Rules.VoteCount == 2);
		Assert.True(server.Players.Find(innocent.PeerId).IsAlive);
		// One vote each is a tie, and a tie ejects nobody.
		server.Rules.ServerResolveVote();
		rig.Until(() => innocent.Match.Rules.MeetingState == MeetingState.VoteResult);
		Assert.Equal("No one was ejected.", innocent.Match.Rules.StatusMessage);
		Assert.All(server.Players.Players, p => Assert.True(p.IsAlive));

		// Five seconds of vote result, then play goes on.
		rig.Until(() => rig.Clients.All(c => c.Match.Rules.MeetingState == MeetingState.None), 8);
		// Back in Action the status message is cleared.
		Assert.Equal((MatchPhase.Action, ""), (murderer.Match.PhaseMachine.Current.Id, murderer.Match.Rules.StatusMessage));

		// With no meeting left to block it, killing the only innocent ends the round for the
		// murderer.
		murderer.Send(new KillRequestPacket { TargetPeerId = innocent.PeerId });
		rig.Until(() => rig.Clients.All(c => c.Match.PhaseMachine.Current.Id == MatchPhase.Result));
		Assert.Equal(RoundWinner.Murderer, innocent.Match.Rules.Winner);
		Assert.Equal($"{innocent.Name} was killed.\nMurderer wins.", innocent.Match.Rules.StatusMessage);

		// The leader's reset goes back to the lobby at once; anyone else's does nothing.
		var other = rig.Clients.Single(c => c != rig.Leader);
		other.Send(new ResetToPrepareRequestPacket());
		rig.Step(15);
		Assert.Equal(MatchPhase.Result, server.PhaseMachine.Current.Id);
		rig.Leader.Send(new ResetToPrepareRequestPacket());
		rig.Until(() => rig.Clients.All(c => c.Match.PhaseMachine.Current.Id == MatchPhase.Prepare
			&& c.Match.SceneDirector.CurrentSceneId == MatchSceneId.Lobby && c.Match.Players.MyRole == Role.Unassigned), 3);
		AssertBackInLobby(rig);
	}

	/// <summary>
	/// Each row pairs one change with the expected reason; several rows prove order: "self" also
	/// makes the target a murderer, "unknown" also makes it dead, "no transform" also drops line of
	/// sight, "dead innocent" shows role is checked before aliveness, "voting and on cooldown" puts
	/// the vote gate before cooldown, and "notice" shows a notice blocks nothing.
	/// </summary>
	public static TheoryData<string, KillBlockReason> KillRefusals => new() {
		{ "role", KillBlockReason.NotMurderer }, { "dead", KillBlockReason.Dead }, { "phase", KillBlockReason.NotInActionPhase },
		{ "not started", KillBlockReason.RoundNotStarted }, { "won", KillBlockReason.RoundEnded }, { "voting", KillBlockReason.VoteInProgress },
		{ "cooldown", KillBlockReason.OnCooldown }, { "self", KillBlockReason.SelfTarget }, { "unknown", KillBlockReason.UnknownTarget },
		{ "target dead", KillBlockReason.TargetDead }, { "target murderer", KillBlockReason.TargetNotInnocent },
		{ "no transform", KillBlockReason.TransformUnavailable }, { "2.21 m", KillBlockReason.OutOfRange },
		{ "wall", KillBlockReason.LineOfSightBlocked }, { "2.2 m", KillBlockReason.None }, { "notice", KillBlockReason.None },
		{ "dead innocent", KillBlockReason.NotMurderer }, { "voting and on cooldown", KillBlockReason.VoteInProgress },
	};

	/// <summary>Each kill gate on its own against inputs that pass every other one, and the order
	/// that decides the reason when several fail.</summary>
	[Theory]
	[MemberData(nameof(KillRefusals))]
	public void Kill_policy_refuses_with_the_first_failing_gate(string change, KillBlockReason expected) {
		// The baseline passes every gate: a living murderer in Action, round started, no winner,
		// no meeting, zero cooldown, aimed at another known living innocent 1.5 m away with known
		// distance and clear sight.
		var ambient = new KillPolicy.AmbientInputs(Role.Murderer, true, MatchPhase.Action, true, RoundWinner.None, MeetingState.None, 0);
		var target = new KillPolicy.TargetInputs(false, true, true, Role.Innocent, true, 1.5f, true);
		(ambient, target) = change switch {
			"role" => (ambient with { MyRole = Role.Innocent }, target),
			"dead" => (ambient with { IAmAlive = false }, target),
			"phase" => (ambient with { Phase = MatchPhase.RoleReveal }, target),
			"not started" => (ambient with { RoundStarted = false }, target),
			"won" => (ambient with { Winner = RoundWinner.Innocents }, target),
			"voting" => (ambient with { MeetingState = MeetingState.Voting }, target),
			"cooldown" => (ambient with { CooldownRemainingMs = 1 }, target),
			"self" => (ambient, target with { TargetIsSelf = true, TargetRole = Role.Murderer }),
			"unknown" => (ambient, target with { TargetIsKnown = false, TargetIsAlive = false, TargetRole = Role.Unassigned }),
			"target dead" => (ambient, target with { TargetIsAlive = false }),
			"target murderer" => (ambient, target with { TargetRole = Role.Murderer }),
			"no transform" => (ambient, target with { DistanceKnown = false, Distance = 0, HasLineOfSight = false }),
			"2.21 m" => (ambient, target with { Distance = 2.21f }),
			"wall" => (ambient, target with { HasLineOfSight = false }),
			"2.2 m" => (ambient, target with { Distance = KillPolicy.KillRange }),
			"notice" => (ambient with { MeetingState = MeetingState.Notice }, target),
			"dead innocent" => (ambient with { MyRole = Role.Innocent, IAmAlive = false }, target),
			_ => (ambient with { MeetingState = MeetingState.Voting, CooldownRemainingMs = 500 }, target),
		};
		// EvaluateTarget returns the reason of the first gate that fails, or None when all pass.
		Assert.Equal(expected, KillPolicy.EvaluateTarget(ambient, target));
	}

	// ---------- helpers ----------

	/// <summary>The client stops answering scene loads, as a stuck client would.</summary>
	private static void Deafen(Peer client) => client.Router.UnsubscribeOwner(client.Match.SceneDirector);

	/// <summary>
	/// Pawns and spectators sit under World/PawnRoot as Pawn_ or Spectator_ plus the peer id; null
	/// when that node does not exist.
	/// </summary>
	private static Node? Entity(Peer viewer, string name) => viewer.Match.SceneDirector.GetNodeOrNull($"World/PawnRoot/{name}");

	/// <summary>
	/// The HUD store is found by name anywhere under the client's UI.
	/// </summary>
	private static MatchHudStateStore Hud(Peer client) => (MatchHudStateStore)client.Match.Ui.FindChild("HudState", true, false)!;

	private static PlayerPawn Pawn(Peer client) => (PlayerPawn)Entity(client, $"Pawn_{client.PeerId}")!;

	internal static Vector3 ServerPosition(MatchRig rig, Peer client) {
		// Fails the test when the server holds no transform for the client yet.
		Assert.True(rig.Server.Match.Transforms.TryGetServerLatest(client.PeerId, out var position));
		return position;
	}

	/// <summary>Walks the client's own pawn in half-metre steps (within what the server accepts
	/// per tick), turns it to face a point, and waits until the server holds that pose.</summary>
	internal static void WalkTo(MatchRig rig, Peer client, Vector3 to, Vector3 face) {
		// Moves at most 0.5 m per loop with two steps between moves, and stops within 1 mm of the
		// goal.
		var pawn = Pawn(client);
		while (pawn.GlobalPosition.DistanceTo(to) > 0.001f) {
			pawn.GlobalPosition = pawn.GlobalPosition.MoveToward(to, 0.5f);
			rig.Step(2);
		}
		var look = (face - to).Normalized();
		// Yaw atan2(-x, -z) turns the pawn's -Z forward onto look; facing along +X gives atan2(-1,
		// 0), a yaw of -π/2.
		pawn.Rotation = new Vector3(0, Mathf.Atan2(-look.X, -look.Z), 0);
		// Waits until the server's view ray is within a dot of 0.999 of look, about 2.6°, and its
		// position within 1 cm of the goal.
		rig.Until(() => rig.Server.Match.Transforms.TryGetServerViewRay(client.PeerId, out _, out var forward)
			&& forward.Dot(look) > 0.999f && ServerPosition(rig, client).DistanceTo(to) < 0.01f);
	}

	private static void WaitMs(MatchRig rig, int ms) {
		// Waits on the wall clock while the rig keeps running, as the chat test spaces its sends
		// in real milliseconds.
		var until = DateTime.UtcNow.AddMilliseconds(ms);
		rig.Until(() => DateTime.UtcNow >= until);
	}

	/// <summary>After a round: nobody ready, everyone alive, no bodies, no winner, roles cleared.</summary>
	private static void AssertBackInLobby(MatchRig rig) {
		// The server side is checked at once; the clients are awaited because their views update
		// by packet.
		Assert.Equal(MatchSceneId.Lobby, rig.Server.Match.SceneDirector.CurrentSceneId);
		Assert.All(rig.Clients, c => Assert.Equal(Role.Unassigned, rig.Server.Match.Players.ServerGetRole(c.PeerId)));
		rig.Until(() => rig.Clients.All(c => c.Match.Players.Players.All(p => !p.IsReady && p.IsAlive)
			&& c.Match.Rules.Bodies.Count == 0 && !c.Match.Rules.RoundStarted && c.Match.Rules.Winner == RoundWinner.None));
	}
}
