namespace ButlersMansion.Network.Transport;

/// <summary>
/// Marks a transport whose peers come through Steam, so handshakes on it carry and check a Steam
/// auth ticket.
/// </summary>
public interface ISteamAuthenticatedTransport
{
}
