/*
 * Holds the player limit, server name and server description for a direct connection, built either
 * from fixed defaults or from an AppBootstrap.
 */
using Godot;

namespace ButlersMansion.App;

/// <summary>
/// Direct connection settings.
/// </summary>
internal readonly record struct AppConnectionConfig
    (int MaxPlayers, string ServerName, string ServerDescription)
{
    /// <summary>
    /// Expression-bodied, so each access builds a fresh value with a limit of eight players.
    /// </summary>
    public static AppConnectionConfig Defaults
        => new(8,
            "Butler's Mansion",
            "Private mansion session");

    public static AppConnectionConfig FromBootstrap(AppBootstrap bootstrap)
        => new(bootstrap.MaxPlayers,
            bootstrap.ServerName,
            bootstrap.ServerDescription);
}
