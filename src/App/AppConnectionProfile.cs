/*
 * Holds the target and results of the current connection attempt: the pending display name and
 * passwords, the address and port, and the server name and description received on handshake.
 * Setters trim passwords and fall back on blank metadata, and the clear methods reset groups of
 * these fields independently.
 */
namespace ButlersMansion.App;

internal sealed class AppConnectionProfile
{
    public string PendingDisplayName { get; set; } = string.Empty;

    public string ConnectedAddress { get; private set; } = string.Empty;

    public int ConnectedPort { get; private set; }

    public string PendingLobbyPassword { get; private set; } = string.Empty;

    public string HostLobbyPassword { get; private set; } = string.Empty;

    public string ConnectedServerName { get; private set; } = string.Empty;

    public string ConnectedServerDescription { get; private set; } = string.Empty;

    /// <summary>
    /// A new target also wipes the previous server's metadata so it is not shown against the new
    /// one. The host password defaults to empty for plain joins.
    /// </summary>
    public void SetClientTarget(string displayName, string address, int port, string pendingLobbyPassword, string hostLobbyPassword = "")
    {
        PendingDisplayName = displayName;
        ConnectedAddress = address;
        ConnectedPort = port;
        PendingLobbyPassword = NormalizeLobbyPassword(pendingLobbyPassword);
        HostLobbyPassword = NormalizeLobbyPassword(hostLobbyPassword);
        ClearConnectedServerMetadata();
    }

    /// <summary>
    /// Used when this app also hosts: the same password is stored as both the join password and the
    /// host password.
    /// </summary>
    public void SetHostedClientTarget(string displayName, string address, int port, string lobbyPassword)
    {
        SetClientTarget(displayName, address, port, lobbyPassword, lobbyPassword);
    }

    public void SetConnectedServerMetadata(
        string serverName,
        string serverNameFallback,
        string serverDescription,
        string serverDescriptionFallback)
    {
        ConnectedServerName = NormalizeMetadata(serverName, serverNameFallback);
        ConnectedServerDescription = NormalizeMetadata(serverDescription, serverDescriptionFallback);
    }

    public void ClearConnectedServerMetadata()
    {
        ConnectedServerName = string.Empty;
        ConnectedServerDescription = string.Empty;
    }

    public void ClearLobbyPasswords()
    {
        PendingLobbyPassword = string.Empty;
        HostLobbyPassword = string.Empty;
    }

    public void ClearClientTarget()
    {
        ConnectedAddress = string.Empty;
        ConnectedPort = 0;
    }

    /// <summary>
    /// Clears everything except PendingDisplayName, which persists across connections.
    /// </summary>
    public void ClearRuntimeConnection()
    {
        ClearClientTarget();
        ClearLobbyPasswords();
        ClearConnectedServerMetadata();
    }

    /// <summary>
    /// Example: "  Mansion " becomes "Mansion", while null or "   " returns the fallback.
    /// </summary>
    public static string NormalizeMetadata(string? value, string fallback)
    {
        var normalized = value?.Trim() ?? string.Empty;
        return normalized.Length > 0 ? normalized : fallback;
    }

    public static string NormalizeLobbyPassword(string? value)
    {
        return value?.Trim() ?? string.Empty;
    }
}
