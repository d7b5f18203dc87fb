// Stand-in for the Facepunch.Steamworks API: no Steam client runs on this machine, so every member
// behaves as Steam does when it is not initialised. Only the members the game calls are here.

using Steamworks.Data;

namespace Steamworks;

public static class SteamNetworkingSockets
{
    /// <summary>Throws: there is no Steam client to open a relay socket on.</summary>
    public static T CreateRelaySocket<T>(int virtualport = 0) where T : SocketManager, new()
        => throw NotInitialised();

    /// <summary>Throws: there is no Steam client to connect through.</summary>
    public static T ConnectRelay<T>(SteamId serverId, int virtualport = 0) where T : ConnectionManager, new()
        => throw NotInitialised();

    private static InvalidOperationException NotInitialised()
        => new("Steam networking sockets are not initialised (Steam is not running)");
}

/// <summary>Listening socket; subclasses handle its connections.</summary>
public class SocketManager
{
    /// <summary>By default accepts the connection.</summary>
    public virtual void OnConnecting(Connection connection, ConnectionInfo info)
    {
        connection.Accept();
    }

    public virtual void OnConnected(Connection connection, ConnectionInfo info)
    {
    }

    /// <summary>By default closes the ended connection.</summary>
    public virtual void OnDisconnected(Connection connection, ConnectionInfo info)
    {
        connection.Close();
    }

    public virtual void OnMessage(Connection connection, NetIdentity identity, nint data, int size, long messageNum, long recvTime, int channel)
    {
    }

    public void Receive(int bufferSize = 32)
    {
    }

    public void Close()
    {
    }
}

/// <summary>Outgoing connection; subclasses handle its events.</summary>
public class ConnectionManager
{
    public Connection Connection { get; }

    public virtual void OnConnecting(ConnectionInfo info)
    {
    }

    public virtual void OnConnected(ConnectionInfo info)
    {
    }

    /// <summary>By default closes the ended connection.</summary>
    public virtual void OnDisconnected(ConnectionInfo info)
    {
        Connection.Close();
    }

    public virtual void OnMessage(nint data, int size, long messageNum, long recvTime, int channel)
    {
    }

    public void Receive(int bufferSize = 32)
    {
    }

    public void Close()
    {
        Connection.Close();
    }
}

/// <summary>Send flags, combinable (values as in the Steam API).</summary>
[Flags]
public enum SendType
{
    Unreliable = 0,
    NoNagle = 1,
    NoDelay = 4,
    Reliable = 8,
}

/// <summary>Steam result codes (values as in the Steam API).</summary>
public enum Result
{
    OK = 1,
    InvalidParam = 8,
}
