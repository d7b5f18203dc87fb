/*
 * Exposes an event raised with each footstep packet the runtime receives.
 */
using System;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Game.Pawn;

public interface IPawnFootstepRuntime
{
	event Action<FootstepEventPacket> FootstepReceived;
}
