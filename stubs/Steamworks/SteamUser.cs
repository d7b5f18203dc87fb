// Stand-in for the Facepunch.Steamworks API: no Steam client runs on this machine, so every member
// behaves as Steam does when it is not initialised. Only the members the game calls are here.

namespace Steamworks;

public static class SteamUser
{
#pragma warning disable CS0067 // Never raised: no Steam client.
    /// <summary>Arguments: steam id, owner steam id, response.</summary>
    public static event Action<SteamId, SteamId, AuthResponse>? OnValidateAuthTicketResponse;
#pragma warning restore CS0067

    /// <summary>No ticket without Steam: returns null.</summary>
    public static Task<AuthTicket?> GetAuthSessionTicketAsync(double timeoutSeconds = 10.0)
        => Task.FromResult<AuthTicket?>(null);

    /// <summary>No ticket can be checked without Steam.</summary>
    public static BeginAuthResult BeginAuthSession(byte[] ticketData, SteamId steamid)
        => BeginAuthResult.InvalidTicket;

    public static void EndAuthSession(SteamId steamid)
    {
    }
}

public class AuthTicket : IDisposable
{
    public byte[]? Data { get; }

    public void Dispose()
    {
    }
}

public enum BeginAuthResult
{
    OK = 0,
    InvalidTicket = 1,
}

public enum AuthResponse
{
    OK = 0,
}
