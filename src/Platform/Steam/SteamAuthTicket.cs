/*
 * Holds an auth ticket's bytes with its owner's id and name, and runs a release callback at most
 * once on Dispose; two records describe the result of beginning an auth session and a later
 * session response.
 */
using System;

namespace ButlersMansion.Platform.Steam;

public sealed class SteamAuthTicket : IDisposable
{
    private readonly Action _dispose;
    private bool _disposed;

    public SteamAuthTicket(ulong steamId, string personaName, byte[] data, Action dispose)
    {
        SteamId = steamId;
        PersonaName = personaName;
        Data = data;
        _dispose = dispose;
    }

    public ulong SteamId { get; }
    public string PersonaName { get; }
    public byte[] Data { get; }

    public void Dispose()
    {
        // Repeat disposals are ignored, so the release callback cannot run twice.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _dispose?.Invoke();
    }
}

public readonly record struct SteamAuthSessionResult(bool Succeeded, ulong SteamId, string DisplayName, string FailureReason)
{
    /// <summary>
    /// Success carries an empty failure reason, and Failure carries an empty display name.
    /// </summary>
    public static SteamAuthSessionResult Success(ulong steamId, string displayName)
    {
        return new SteamAuthSessionResult(true, steamId, displayName, string.Empty);
    }

    public static SteamAuthSessionResult Failure(ulong steamId, string reason)
    {
        return new SteamAuthSessionResult(false, steamId, string.Empty, reason);
    }
}

public readonly record struct SteamAuthSessionResponse(ulong SteamId, ulong OwnerSteamId, bool Succeeded, string Response);
