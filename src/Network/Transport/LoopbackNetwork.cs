/*
 * An in-memory hub that maps server ids to server transports, connects clients to them, and holds
 * a FIFO queue of deferred actions. Deliveries and events queued by the transports run only when
 * Pump is called, so the owner must call it regularly. Each call runs at most 1024 actions.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ButlersMansion.Network.Transport;

public sealed class LoopbackNetwork
{
    /// <summary>
    /// Actions queued during a pump run in that same pump while under the cap. With 1500 queued,
    /// 1024 run now and 476 run on the next call.
    /// </summary>
    private const int MaxEventsPerPump = 1024;

    private readonly Dictionary<string, LoopbackNetTransport> _servers =
        new(StringComparer.Ordinal);

    private readonly Queue<Action> _events = new();

    /// <summary>
    /// Reentrancy guard: a handler that calls Pump returns at once instead of nesting.
    /// </summary>
    private bool _isPumping;

    internal Error RegisterServer(
        string serverId,
        LoopbackNetTransport server
    )
    {
        if ( string.IsNullOrWhiteSpace( serverId ) )
        {
            return Error.InvalidParameter;
        }

        if ( _servers.ContainsKey( serverId ) )
        {
            return Error.AlreadyExists;
        }

        _servers[serverId] = server;

        return Error.Ok;
    }

    internal void UnregisterServer(
        string serverId,
        LoopbackNetTransport server
    )
    {
        // Removes the entry only when it belongs to this same instance, so a transport cannot drop
        // another's registration under a reused id.
        if ( _servers.TryGetValue( serverId, out var existingServer ) && existingServer == server )
        {
            _servers.Remove( serverId );
        }
    }

    internal Error ConnectClient(
        string serverId,
        LoopbackNetTransport client
    )
    {
        if ( !_servers.TryGetValue( serverId, out var server ) )
        {
            return Error.DoesNotExist;
        }

        var peerId = server.AcceptClient( client );

        if ( peerId <= 0 )
        {
            return Error.CantConnect;
        }

        client.MarkConnectedToServer( this, server, peerId );
        // The server's PeerConnected is queued ahead of the client's ConnectedToServer, so the
        // pump fires them in that order.
        Enqueue( () => server.NotifyPeerConnected( peerId ) );
        Enqueue( client.NotifyConnectedToServer );

        return Error.Ok;
    }

    internal void Enqueue(
        Action action
    )
    {
        _events.Enqueue( action );
    }

    public void Pump()
    {
        if ( _isPumping )
        {
            return;
        }

        _isPumping = true;

        try
        {
            var eventsHandled = 0;

            while ( _events.Count > 0 && eventsHandled < MaxEventsPerPump )
            {
                eventsHandled++;
                var action = _events.Dequeue();
                action();
            }
        }
        finally
        {
            _isPumping = false;
        }
    }
}
