/*
 * Identifies a server to connect to by IP address and port.
 */
namespace ButlersMansion.Network.Transport;

public sealed record IpConnectionTarget(string Address, int Port) : ConnectionTarget;
