/*
 * Metadata keys a Steam lobby uses to advertise its transport, host Steam id, virtual port, server
 * name, description, and whether it has a password.
 */
namespace ButlersMansion.Platform.Steam;

public static class SteamLobbyMetadataKeys
{
    public const string Transport = "transport";
    public const string TransportSteamRelay = "steam_relay";
    public const string HostSteamId = "host_steam_id";
    public const string VirtualPort = "virtual_port";
    public const string ServerName = "server_name";
    public const string ServerDescription = "server_description";
    public const string HasPassword = "has_password";

    /// <summary>
    /// Boolean lobby values such as HasPassword are stored as the strings "1" and "0".
    /// </summary>
    public const string BooleanTrue = "1";
    public const string BooleanFalse = "0";
}
