/*
 * Callbacks through which a session reports an accepted handshake with server details, or records
 * its last error.
 */
namespace ButlersMansion.Sessions;

public interface ISessionAppCallbacks
{
    void MarkHandshakeAccepted(string serverName, string serverDescription);
    void SetLastError(string message);
}
