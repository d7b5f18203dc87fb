using ButlersMansion.Match.Phases;
using ButlersMansion.Match.Roles;
using ButlersMansion.Match.Scenes;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Tests;

public class MatchRoundTests {
	[Fact]
	public void Two_players_join_get_ready_and_start_a_round_with_one_murderer() {
		using var rig = MatchRig.Start("Alice", "Bob", "Carol");

		Assert.Equal(new[] { "Alice", "Bob", "Carol" }, rig.Server.Match.Players.Players.Select(p => p.DisplayName));
		Assert.Equal("Test Manor", rig.Clients[0].AcceptedServerName);
		rig.StartRound();

		Assert.Single(rig.Clients, c => c.Match.Players.MyRole == Role.Murderer);
		Assert.Equal(2, rig.Innocents.Count());
		Assert.All(rig.Clients, c => Assert.Equal(MatchSceneId.Mansion, c.Match.SceneDirector.CurrentSceneId));
	}
}
