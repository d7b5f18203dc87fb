/*
 * Gives the HUD a network diagnostics snapshot and the name of the active transport.
 */
using ButlersMansion.Network.Transport;

namespace ButlersMansion.UI.Hud;

public interface IGameInfoRuntime
{
    NetworkDiagnosticsSnapshot GetNetworkDiagnosticsSnapshot();
    string NetworkTransportName { get; }
}
