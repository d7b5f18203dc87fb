/*
 * Holds the local peer id, player limit, server name and description, bind address, port and lobby
 * password for a match session. The values are fixed by the constructor, and the class offers only
 * getters. MatchController reads LocalPeerId through MatchServices.Runtime to tell the local
 * player apart.
 */
namespace ButlersMansion.Match;

/// <summary>Bundle of session/runtime values exposed to match entities.</summary>
public sealed class MatchRuntimeContext
{
    public MatchRuntimeContext(
        int localPeerId,
        int maxPlayers,
        string serverName,
        string serverDescription,
        string bindAddress,
        int port,
        string lobbyPassword)
    {
        LocalPeerId = localPeerId;
        MaxPlayers = maxPlayers;
        ServerName = serverName;
        ServerDescription = serverDescription;
        BindAddress = bindAddress;
        Port = port;
        LobbyPassword = lobbyPassword;
    }

    /// <summary>
    /// MatchController stores this value and compares it against each pawn's OwnerPeerId to find
    /// the local pawn.
    /// </summary>
    public int LocalPeerId { get; }
    public int MaxPlayers { get; }
    public string ServerName { get; }
    public string ServerDescription { get; }
    public string BindAddress { get; }
    public int Port { get; }
    public string LobbyPassword { get; }
}
