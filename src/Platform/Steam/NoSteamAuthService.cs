/*
 * Null-object auth service used when Steam is absent: it reports no identity, yields no ticket,
 * and fails every session begin with a fixed reason, while the end and callback calls do nothing.
 */
using System;
using System.Threading.Tasks;

namespace ButlersMansion.Platform.Steam;

public sealed class NoSteamAuthService : ISteamAuthService
{
    /// <summary>
    /// Single shared instance; the private constructor prevents any other instance.
    /// </summary>
    public static readonly NoSteamAuthService Instance = new();

    private NoSteamAuthService()
    {
    }

    public bool IsAvailable => false;
    public ulong LocalSteamId => 0;
    public string LocalPersonaName => string.Empty;

#pragma warning disable CS0067
    /// <summary>
    /// Never raised; it exists only to satisfy the interface.
    /// </summary>
    public event Action<SteamAuthSessionResponse>? SessionResponse;
#pragma warning restore CS0067

    public Task<SteamAuthTicket?> CreateSessionTicketAsync(double timeoutSeconds = 5.0)
    {
        return Task.FromResult<SteamAuthTicket?>(null);
    }

    public SteamAuthSessionResult BeginAuthSession(ulong steamId, byte[] ticketData)
    {
        return SteamAuthSessionResult.Failure(steamId, "Steam is unavailable");
    }

    public void EndAuthSession(ulong steamId)
    {
    }

    public void SubscribeCallbacks()
    {
    }

    public void UnsubscribeCallbacks()
    {
    }
}
