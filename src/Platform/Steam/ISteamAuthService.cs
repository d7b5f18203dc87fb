/*
 * Steam authentication. It reports the local user, creates a session ticket with a timeout, and
 * begins or ends auth sessions for other users' tickets. Results of those sessions arrive through
 * the SessionResponse event, which fires only between SubscribeCallbacks and UnsubscribeCallbacks.
 */
using System;
using System.Threading.Tasks;

namespace ButlersMansion.Platform.Steam;

public interface ISteamAuthService
{
    bool IsAvailable { get; }
    ulong LocalSteamId { get; }
    string LocalPersonaName { get; }
    event Action<SteamAuthSessionResponse>? SessionResponse;
    Task<SteamAuthTicket?> CreateSessionTicketAsync(double timeoutSeconds = 5.0);
    SteamAuthSessionResult BeginAuthSession(ulong steamId, byte[] ticketData);
    void EndAuthSession(ulong steamId);
    void SubscribeCallbacks();
    void UnsubscribeCallbacks();
}
