/*
 * Immutable snapshot of everything the server tab displays, rebuilt by ServerTabMenuProjection for
 * each update.
 */
namespace ButlersMansion.UI.Connected;

public sealed record ServerTabMenuState(
    string ServerName,
    string Description,
    string ConnectedEndpoint,
    string AdvertisedEndpoint,
    int PlayerCount,
    int MaxPlayers,
    ServerTabPlayerItem[] Players)
{
    /// <summary>
    /// Placeholder shown before real state arrives: generic name, blank text, no players.
    /// </summary>
    public static ServerTabMenuState Empty { get; } = new(
        "Server",
        string.Empty,
        string.Empty,
        string.Empty,
        0,
        0,
        System.Array.Empty<ServerTabPlayerItem>());
}
