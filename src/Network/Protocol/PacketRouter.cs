/*
 * Routes packets raised by a PacketBus to handlers registered per packet type. Server and client
 * handlers are looked up by the packet's exact runtime type, while a separate client list is
 * matched by assignability. Configure hooks the bus events, DisconnectBus unhooks them, and
 * _ExitTree also drops every subscription. Each handler is stored as a wrapper that casts the
 * IPacket back to the subscribed type, tagged with an owner so UnsubscribeOwner can remove a group
 * at once. Every call is guarded, so a throwing handler is logged and later handlers still run.
 */
using System;
using System.Collections.Generic;
using ButlersMansion.Core.Logging;
using Godot;

namespace ButlersMansion.Network.Protocol;

public partial class PacketRouter : Node
{
    /// <summary>
    /// The cast inside Handle succeeds because dispatch only picks the list keyed by the packet's
    /// exact type.
    /// </summary>
    private readonly record struct ServerSubscription(object Owner, Action<int, IPacket> Handle);
    private readonly record struct ClientSubscription(object Owner, Action<IPacket> Handle);
    /// <summary>
    /// PacketType is kept because these handlers are matched per packet with IsAssignableFrom
    /// rather than by dictionary key.
    /// </summary>
    private readonly record struct ClientAssignableSubscription(object Owner, Type PacketType, Action<IPacket> Handle);

    /// <summary>
    /// When false, this router neither sets nor clears the static Instance, so extra routers can
    /// exist without replacing the shared one.
    /// </summary>
    public bool ExposeAsInstance { get; set; } = true;
    public static PacketRouter Instance { get; private set; }

    private PacketBus _bus;
    private readonly Dictionary<Type, List<ServerSubscription>> _serverHandlers = new();
    private readonly Dictionary<Type, List<ClientSubscription>> _clientHandlers = new();
    private readonly List<ClientAssignableSubscription> _clientAssignableHandlers = new();

    public override void _EnterTree()
    {
        if (ExposeAsInstance)
        {
            Instance = this;
        }
    }

    public void Configure(PacketBus bus)
    {
        // Reconfiguring with the same bus returns early; otherwise the handlers would be attached
        // twice and each packet dispatched twice.
        if (_bus == bus)
        {
            return;
        }

        // Detaches from any previous bus first, so the old bus stops delivering to this router.
        DisconnectBus();
        _bus = bus;
        _bus.ServerPacketReceived += DispatchServer;
        _bus.ClientPacketReceived += DispatchClient;
    }

    public override void _ExitTree()
    {
        DisconnectBus();
        // Subscriptions do not survive leaving the tree; owners must subscribe again and Configure
        // must be called again after re-entry.
        _serverHandlers.Clear();
        _clientHandlers.Clear();
        _clientAssignableHandlers.Clear();
        // Instance is cleared only if it still points here, so a router that entered later keeps
        // its registration.
        if (ExposeAsInstance && Instance == this)
        {
            Instance = null;
        }
    }

    public void DisconnectBus()
    {
        if (_bus == null)
        {
            return;
        }

        _bus.ServerPacketReceived -= DispatchServer;
        _bus.ClientPacketReceived -= DispatchClient;
        _bus = null;
    }

    public void OnServer<TPacket>(object owner, Action<int, TPacket> handler)
        where TPacket : class, IPacket
    {
        var packetType = typeof(TPacket);
        // Lists are created on first subscription per type and stay in the dictionary even after
        // UnsubscribeOwner empties them.
        if (!_serverHandlers.TryGetValue(packetType, out var subscriptions))
        {
            subscriptions = new List<ServerSubscription>();
            _serverHandlers[packetType] = subscriptions;
        }

        // No duplicate check: subscribing the same handler twice makes it run twice per packet, in
        // subscription order.
        subscriptions.Add(new ServerSubscription(owner, (peerId, packet) => handler(peerId, (TPacket)packet)));
    }

    public void OnClient<TPacket>(object owner, Action<TPacket> handler)
        where TPacket : class, IPacket
    {
        var packetType = typeof(TPacket);
        if (!_clientHandlers.TryGetValue(packetType, out var subscriptions))
        {
            subscriptions = new List<ClientSubscription>();
            _clientHandlers[packetType] = subscriptions;
        }

        subscriptions.Add(new ClientSubscription(owner, packet => handler((TPacket)packet)));
    }

    public void OnClientAssignable<TPacket>(object owner, Action<TPacket> handler)
        where TPacket : class, IPacket
    {
        var packetType = typeof(TPacket);
        // IPacket is rejected because IsAssignableFrom would match every packet, turning the
        // subscription into a catch-all.
        if (packetType == typeof(IPacket))
        {
            throw new ArgumentException("IPacket catch-all client subscriptions are not allowed.", nameof(TPacket));
        }

        _clientAssignableHandlers.Add(new ClientAssignableSubscription(owner, packetType, packet => handler((TPacket)packet)));
    }

    /// <summary>
    /// Owners are compared with == on object, which is reference equality, so only subscriptions
    /// made with that very instance are removed.
    /// </summary>
    public void UnsubscribeOwner(object owner)
    {
        foreach (var subscriptions in _serverHandlers.Values)
        {
            subscriptions.RemoveAll(s => s.Owner == owner);
        }

        foreach (var subscriptions in _clientHandlers.Values)
        {
            subscriptions.RemoveAll(s => s.Owner == owner);
        }

        _clientAssignableHandlers.RemoveAll(s => s.Owner == owner);
    }

    private void DispatchServer(int peerId, IPacket packet)
    {
        // Exact type lookup: a packet whose class derives from a subscribed type does not reach
        // that type's server handlers.
        if (_serverHandlers.TryGetValue(packet.GetType(), out var subscriptions))
        {
            // Iterating a snapshot lets handlers subscribe or unsubscribe during dispatch; such
            // changes apply from the next packet.
            foreach (var subscription in subscriptions.ToArray())
            {
                InvokeServerHandler(subscription, peerId, packet);
            }
        }
    }

    private void DispatchClient(IPacket packet)
    {
        if (_clientHandlers.TryGetValue(packet.GetType(), out var subscriptions))
        {
            foreach (var subscription in subscriptions.ToArray())
            {
                InvokeClientHandler(subscription, packet);
            }
        }

        // Exact-type handlers run first, then assignable ones; a packet matching both kinds is
        // delivered to both.
        foreach (var subscription in _clientAssignableHandlers.ToArray())
        {
            if (subscription.PacketType.IsAssignableFrom(packet.GetType()))
            {
                InvokeClientAssignableHandler(subscription, packet);
            }
        }
    }

    private static void InvokeServerHandler(ServerSubscription handler, int peerId, IPacket packet)
    {
        try
        {
            handler.Handle(peerId, packet);
        }
        catch (Exception exception)
        {
            // The owner's type name and the peer id identify which subscriber failed; the
            // exception is not rethrown.
            Log.Error("Protocol", $"Server packet handler {OwnerName(handler.Owner)} failed for {packet.GetType().Name} from peer {peerId}: {exception}");
        }
    }

    private static void InvokeClientHandler(ClientSubscription handler, IPacket packet)
    {
        try
        {
            handler.Handle(packet);
        }
        catch (Exception exception)
        {
            Log.Error("Protocol", $"Client packet handler {OwnerName(handler.Owner)} failed for {packet.GetType().Name}: {exception}");
        }
    }

    private static void InvokeClientAssignableHandler(ClientAssignableSubscription handler, IPacket packet)
    {
        try
        {
            handler.Handle(packet);
        }
        catch (Exception exception)
        {
            Log.Error("Protocol", $"Client assignable packet handler {OwnerName(handler.Owner)} failed for {packet.GetType().Name}: {exception}");
        }
    }

    private static string OwnerName(object owner) => owner.GetType().Name;
}
