// Stand-in for the Facepunch.Steamworks API: no Steam client runs on this machine, so every member
// behaves as Steam does when it is not initialised. Only the members the game calls are here.

namespace Steamworks.Data;

/// <summary>A networking connection handle. Without Steam no handle is valid.</summary>
public struct Connection
{
    public uint Id { get; }

    public Result Accept() => Result.InvalidParam;

    /// <summary>Returns false: there is no open connection to close.</summary>
    public bool Close(bool linger = false, int reasonCode = 0, string debugString = "Closing Connection") => false;

    public Result SendMessage(byte[] data, SendType sendType = SendType.Reliable) => Result.InvalidParam;

    public Result Flush() => Result.InvalidParam;

    public override string ToString() => Id.ToString();
}

public struct ConnectionInfo
{
    public NetIdentity Identity { get; }

    public ConnectionState State { get; }

    public NetConnectionEnd EndReason { get; }
}

/// <summary>The identity of a networking peer.</summary>
public struct NetIdentity
{
    public override string ToString() => "invalid";
}

public enum ConnectionState
{
    None = 0,
}

public enum NetConnectionEnd
{
    Invalid = 0,
}

public enum SteamNetworkingAvailability
{
    Unknown = 0,
}
