/*
 * Bundles the transport, packet router, match services factory, Steam auth service and app
 * callbacks that a Session reads through its Services property.
 */
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Transport;
using ButlersMansion.Platform.Steam;

namespace ButlersMansion.Sessions;

public sealed class SessionServices
{
	/// <summary>
	/// Stores each argument as given, with no null checks, and the get-only properties cannot be
	/// reassigned after construction.
	/// </summary>
	public SessionServices(
		INetTransport transport,
		PacketRouter packetRouter,
		IMatchServicesFactory matchServicesFactory,
		ISteamAuthService steamAuth,
		ISessionAppCallbacks appCallbacks)
	{
		Transport = transport;
		PacketRouter = packetRouter;
		MatchServicesFactory = matchServicesFactory;
		SteamAuth = steamAuth;
		AppCallbacks = appCallbacks;
	}

	public INetTransport Transport { get; }
	public PacketRouter PacketRouter { get; }
	public IMatchServicesFactory MatchServicesFactory { get; }
	public ISteamAuthService SteamAuth { get; }
	public ISessionAppCallbacks AppCallbacks { get; }
}
