/*
 * Holds one active client transport at a time and forwards its connect and disconnect events as
 * this controller's own. Every Attach call, including re-attaching the same instance, rewires
 * packet services to the current transport. It does this either through a supplied delegate or by
 * configuring the bus, then the router, then the console bridge. Current and everything built on
 * it, including Poll and RestoreDefaultIfNeeded, throw until Attach has run once.
 */
using System;
using ButlersMansion.Core.DebugConsole;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Transport;

namespace ButlersMansion.App
{
    /// <summary>
    /// Owns the app-level client transport selection and autoload service hookup.
    /// Scenes and UI request/restore transports without knowing transport internals.
    /// </summary>
    internal sealed class AppClientTransportController
    {
        private readonly PacketBus _packetBus;
        private readonly PacketRouter _packetRouter;
        private readonly INetTransport _defaultTransport;
        private readonly Action<INetTransport> _configureTransport;
        private INetTransport _transport;

        public AppClientTransportController(
            PacketBus packetBus,
            PacketRouter packetRouter,
            INetTransport defaultTransport = null,
            Action<INetTransport> configureTransport = null)
        {
            _packetBus = packetBus;
            _packetRouter = packetRouter;
            // A null default falls back to the shared NetTransport.Instance, and
            // IsDefaultTransport compares against it by reference.
            _defaultTransport = defaultTransport ?? NetTransport.Instance;
            _configureTransport = configureTransport;
        }

        public INetTransport Current =>
            _transport ?? throw new InvalidOperationException("AppClientTransportController has no active transport.");

        public bool IsActive => Current.IsActive;
        public bool IsDefaultTransport => ReferenceEquals(Current, _defaultTransport);
        public string TransportName => Current.GetType().Name;

        public event Action ConnectedToServer;
        public event Action DisconnectedFromServer;

        public void Attach(INetTransport transport)
        {
            // For the same instance, resubscribing is skipped so handlers are not added twice, but
            // service configuration still reruns.
            if (ReferenceEquals(_transport, transport))
            {
                ConfigureAutoloadServices();
                return;
            }

            // The old transport is unsubscribed first so its events stop reaching this
            // controller's listeners after the swap.
            if (_transport != null)
            {
                _transport.ConnectedToServer -= OnConnectedToServer;
                _transport.DisconnectedFromServer -= OnDisconnectedFromServer;
            }

            _transport = transport;
            _transport.ConnectedToServer += OnConnectedToServer;
            _transport.DisconnectedFromServer += OnDisconnectedFromServer;
            ConfigureAutoloadServices();
        }

        public void RestoreDefault()
        {
            Attach(_defaultTransport);
        }

        public void RestoreDefaultIfNeeded()
        {
            if (!IsDefaultTransport)
                RestoreDefault();
        }

        public void Poll()
        {
            if (Current is IManualNetTransport manual)
                manual.Poll();
        }

        public NetworkDiagnosticsSnapshot GetDiagnosticsSnapshot() => Current.GetDiagnosticsSnapshot();

        private void ConfigureAutoloadServices()
        {
            // A supplied delegate replaces the default wiring entirely, so the bus and router may
            // be null in that case.
            if (_configureTransport != null)
            {
                _configureTransport(Current);
                return;
            }

            if (_packetBus == null || _packetRouter == null)
                throw new InvalidOperationException("Packet bus/router services are required when no transport configure delegate is provided.");

            // The bus is bound to the transport before the router is bound to that bus.
            _packetBus.Configure(Current);
            _packetRouter.Configure(_packetBus);
            // The console bridge is optional and is skipped when no instance exists.
            ConsoleNetworkBridge.Instance?.Configure(Current, _packetRouter, ConsoleService.Instance, true);
        }

        private void OnConnectedToServer() => ConnectedToServer?.Invoke();

        private void OnDisconnectedFromServer() => DisconnectedFromServer?.Invoke();
    }
}
