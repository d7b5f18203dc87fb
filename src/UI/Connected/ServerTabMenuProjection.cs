/*
 * Builds the ServerTabMenuState that ServerTabMenu renders from server info, the match players,
 * the local peer id and the address actually connected to. Missing or non-positive address parts
 * become "unknown" for the connected endpoint and an empty string for the advertised one. The
 * empty advertised value makes Render drop its "Server:" part.
 */
using System.Collections.Generic;
using System.Linq;
using ButlersMansion.Match.Players;
using ButlersMansion.Match.ServerInfo;

namespace ButlersMansion.UI.Connected;

public static class ServerTabMenuProjection
{
    public static ServerTabMenuState Build(
        ServerInfoState serverInfo,
        IReadOnlyList<MatchPlayer> players,
        int myPeerId,
        string connectedAddress,
        int connectedPort)
    {
        var connectedEndpoint = string.IsNullOrWhiteSpace(connectedAddress) || connectedPort <= 0
            ? "unknown"
            : $"{connectedAddress}:{connectedPort}";
        var advertised = string.IsNullOrWhiteSpace(serverInfo.BindAddress) || serverInfo.Port <= 0
            ? string.Empty
            : $"{serverInfo.BindAddress}:{serverInfo.Port}";

        // OrderByDescending on a bool puts leaders first. ThenBy sorts the rest by name. IsSelf
        // marks the player whose PeerId equals myPeerId.
        var playerItems = players
            .OrderByDescending(player => player.IsLeader)
            .ThenBy(player => player.DisplayName)
            .Select(player => new ServerTabPlayerItem(
                player.PeerId,
                player.DisplayName,
                player.IsLeader,
                player.IsReady,
                player.IsAlive,
                player.PeerId == myPeerId))
            .ToArray();

        return new ServerTabMenuState(
            string.IsNullOrWhiteSpace(serverInfo.Name) ? "Server" : serverInfo.Name,
            serverInfo.Description ?? string.Empty,
            connectedEndpoint,
            advertised,
            players.Count,
            serverInfo.MaxPlayers,
            playerItems);
    }
}
