/*
 * Pairs a loopback network with a server identifier; record equality compares both values.
 */
using System.Diagnostics.CodeAnalysis;

namespace ButlersMansion.Network.Transport;

public sealed record LoopbackListenTarget(LoopbackNetwork Network, string ServerId) : TransportListenTarget;
