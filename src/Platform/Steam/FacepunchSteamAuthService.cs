/*
 * Wraps the Facepunch Steamworks SteamUser API behind ISteamAuthService. The client side requests
 * a session ticket, and the host passes the ticket bytes with the claimed id to BeginAuthSession,
 * then later calls EndAuthSession. Steam's later verdict on the ticket arrives through
 * OnValidateAuthTicketResponse, which is only received after SubscribeCallbacks has run, and is
 * re-raised as SessionResponse. Failures from Steam calls are logged or returned as a null ticket
 * or a Failure result instead of propagating.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ButlersMansion.Core.Logging;

namespace ButlersMansion.Platform.Steam;

public sealed class FacepunchSteamAuthService : ISteamAuthService
{
    private readonly ISteamRuntime _runtime;
    /// <summary>
    /// Tracks whether the handler is attached, so repeated SubscribeCallbacks calls don't deliver
    /// each callback more than once, and UnsubscribeCallbacks does nothing when nothing is
    /// attached.
    /// </summary>
    private bool _subscribed;

    public FacepunchSteamAuthService(ISteamRuntime runtime)
    {
        _runtime = runtime;
    }

    public bool IsAvailable => _runtime.IsAvailable;
    public ulong LocalSteamId => _runtime.LocalSteamId;
    public string LocalPersonaName => _runtime.LocalPersonaName;
    public event Action<SteamAuthSessionResponse>? SessionResponse;

    public async Task<SteamAuthTicket?> CreateSessionTicketAsync(double timeoutSeconds = 5.0)
    {
        // Without a local Steam identity there is nothing to sign a ticket for, so Steam is never
        // asked.
        if (!IsAvailable || LocalSteamId == 0)
        {
            return null;
        }

        try
        {
            var ticket = await Steamworks.SteamUser.GetAuthSessionTicketAsync(timeoutSeconds);
            if (ticket?.Data == null || ticket.Data.Length == 0)
            {
                // Any ticket handle that did come back is released even though its data is
                // unusable.
                ticket?.Dispose();
                Log.Warn("Steam", "Steam auth ticket request returned no ticket data");
                return null;
            }

            // The bytes are copied to a separate array, and ticket.Dispose is handed over as a
            // delegate, so the Steam ticket is not released here on success.
            byte[] copy = ticket.Data.ToArray();
            Log.Info("Steam", $"Steam auth ticket acquired ({copy.Length} byte(s))");
            return new SteamAuthTicket(LocalSteamId, LocalPersonaName, copy, ticket.Dispose);
        }
        catch (Exception ex)
        {
            Log.Warn("Steam", "Steam auth ticket request failed: " + ex.Message);
            return null;
        }
    }

    public SteamAuthSessionResult BeginAuthSession(ulong steamId, byte[] ticketData)
    {
        if (!IsAvailable)
        {
            return SteamAuthSessionResult.Failure(steamId, "Steam is unavailable");
        }
        if (steamId == 0)
        {
            return SteamAuthSessionResult.Failure(steamId, "Steam identity is missing");
        }
        if (ticketData == null || ticketData.Length == 0)
        {
            return SteamAuthSessionResult.Failure(steamId, "Steam auth ticket is missing");
        }

        try
        {
            Steamworks.BeginAuthResult result = Steamworks.SteamUser.BeginAuthSession(ticketData, (Steamworks.SteamId)steamId);
            // OK only means the session started. The final verdict for this id comes later through
            // HandleValidateAuthTicketResponse.
            if (result != Steamworks.BeginAuthResult.OK)
            {
                return SteamAuthSessionResult.Failure(steamId, $"Steam auth failed: {result}");
            }

            string resolvedPersona = ResolvePersonaName(steamId);
            Log.Info("Steam", $"Steam auth session started for {resolvedPersona} ({steamId})");
            return SteamAuthSessionResult.Success(steamId, resolvedPersona);
        }
        catch (Exception ex)
        {
            return SteamAuthSessionResult.Failure(steamId, "Steam auth failed: " + ex.Message);
        }
    }

    public void EndAuthSession(ulong steamId)
    {
        // Uses the same guards as BeginAuthSession, so zero ids and an unavailable Steam runtime
        // are ignored silently.
        if (!IsAvailable || steamId == 0)
        {
            return;
        }

        try
        {
            Steamworks.SteamUser.EndAuthSession((Steamworks.SteamId)steamId);
            Log.Info("Steam", $"Steam auth session ended for {steamId}");
        }
        catch (Exception ex)
        {
            Log.Warn("Steam", $"Steam auth session end failed for {steamId}: {ex.Message}");
        }
    }

    public void SubscribeCallbacks()
    {
        if (!IsAvailable || _subscribed)
        {
            return;
        }

        Steamworks.SteamUser.OnValidateAuthTicketResponse += HandleValidateAuthTicketResponse;
        _subscribed = true;
    }

    public void UnsubscribeCallbacks()
    {
        // IsAvailable is not checked here, so a handler attached earlier is still detached after
        // Steam becomes unavailable.
        if (!_subscribed)
        {
            return;
        }

        Steamworks.SteamUser.OnValidateAuthTicketResponse -= HandleValidateAuthTicketResponse;
        _subscribed = false;
    }

    /// <summary>
    /// Tries the cached local name first, then the Steam friend record, then a generated label.
    /// </summary>
    private string ResolvePersonaName(ulong steamId)
    {
        if (steamId == LocalSteamId && !string.IsNullOrWhiteSpace(LocalPersonaName))
        {
            return LocalPersonaName;
        }

        try
        {
            var friend = new Steamworks.Friend((Steamworks.SteamId)steamId);
            if (!string.IsNullOrWhiteSpace(friend.Name))
            {
                return friend.Name;
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Steam", $"Steam persona lookup failed for {steamId}: {ex.Message}");
        }

        // Uses the last five digits, so 76561198000012345 becomes "Steam 12345". Leading zeros
        // drop, so an id ending in 00042 gives "Steam 42".
        return $"Steam {(steamId % 100000UL)}";
    }

    private void HandleValidateAuthTicketResponse(
        Steamworks.SteamId steamId,
        Steamworks.SteamId ownerSteamId,
        Steamworks.AuthResponse response)
    {
        // Only AuthResponse.OK counts as valid. Every other response is forwarded as invalid, with
        // its enum name as the text.
        bool valid = response == Steamworks.AuthResponse.OK;
        if (valid)
        {
            Log.Info("Steam", $"Steam auth ticket validated for {steamId}");
        }
        else
        {
            Log.Warn("Steam", $"Steam auth ticket validation failed for {steamId}: {response}");
        }

        // Raised even when there are no subscribers, through the null-conditional call. Both the
        // ticket's id and the owner id are passed on unchanged.
        SessionResponse?.Invoke(new SteamAuthSessionResponse((ulong)steamId, (ulong)ownerSteamId, valid, response.ToString()));
    }
}
