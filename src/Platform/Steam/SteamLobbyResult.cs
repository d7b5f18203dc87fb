/*
 * The outcome of a lobby operation: success carries the session and an empty message, while
 * failure carries a message and no session.
 */
namespace ButlersMansion.Platform.Steam;

public sealed record SteamLobbyResult(
    bool Succeeded,
    SteamLobbySession? Lobby,
    string ErrorMessage
)
{
    public static SteamLobbyResult Success(SteamLobbySession lobby)
    {
        return new SteamLobbyResult( true, lobby, string.Empty );
    }

    public static SteamLobbyResult Failure( string message )
    {
        return new SteamLobbyResult( false, null, message );
    }
}
