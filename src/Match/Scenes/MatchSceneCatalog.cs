using ButlersMansion.Match.Phases;

namespace ButlersMansion.Match.Scenes;

/// <summary>
/// Single source of truth for SceneId -> resource path mapping. Read-only; safe to call from
/// both client (pre-warm path) and server (commit path).
/// </summary>
public static class MatchSceneCatalog
{
	public const string LobbyScenePath = "res://scenes/levels/lobby.tscn";

	/// <summary>
	/// Every phase except Prepare (the lobby) maps to the Mansion scene.
	/// </summary>
	public static MatchSceneId SceneForPhase(MatchPhase phase) => phase switch
	{
		MatchPhase.Prepare => MatchSceneId.Lobby,
		_ => MatchSceneId.Mansion,
	};

	/// <summary>
	/// An unrecognised scene yields an empty path, which callers must treat as nothing to load.
	/// </summary>
	public static string ResolvePath(Match match, MatchSceneId scene) => scene switch
	{
		MatchSceneId.Lobby => LobbyScenePath,
		MatchSceneId.Mansion => match.Mode.WorldScenePath,
		_ => string.Empty,
	};

	public static string DisplayName(MatchSceneId scene) => scene switch
	{
		MatchSceneId.Lobby => "Lobby",
		MatchSceneId.Mansion => "Mansion",
		_ => "Unknown",
	};
}
