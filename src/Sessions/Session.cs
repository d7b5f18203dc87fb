/*
 * Base for sessions: on entering the tree it registers client-side handlers for handshake
 * acceptance and rejection with the packet router, with this node as owner so _ExitTree can remove
 * them all at once. Acceptance stores the assigned peer id, creates the Match child and notifies
 * the app; rejection records the reason as the last error.
 */
using Godot;
using ButlersMansion.Core.Logging;
using ButlersMansion.Match;
using ButlersMansion.Match.Modes;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Network.Transport;
using ButlersMansion.Platform.Steam;

namespace ButlersMansion.Sessions;

public abstract partial class Session : Node
{
    public abstract bool IsServer { get; }
    /// <summary>
    /// Stays -1 until a handshake is accepted.
    /// </summary>
    public int MyPeerId { get; protected set; } = -1;
    public SessionServices Services { get; init; }
    public Match.Match Match { get; protected set; }

    public override void _Ready()
    {
        // Services is init-only, so it must be set in the object initializer before the node is
        // added.
        if (Services == null)
            throw new System.InvalidOperationException(
                "Session.Services must be configured before the Session enters the scene tree.");

        Services.PacketRouter.OnClient<HandshakeAcceptedPacket>(
            this, OnHandshakeAccepted);
        Services.PacketRouter.OnClient<ConnectionRejectedPacket>(
            this, OnConnectionRejected);
    }

    public override void _ExitTree()
    {
        Services?.PacketRouter.UnsubscribeOwner(this);
    }

    protected void EnsureMatch()
    {
        // The match is created only once, so later calls keep the first match and the services
        // built for the peer id at that time.
        if (Match != null)
            return;

        Match = new Match.Match
        {
            Name = "Match",
            Mode = ModeRegistry.Default,
            Services = Services.MatchServicesFactory.Create(MyPeerId),
        };
        AddChild(Match);
    }

    private void OnHandshakeAccepted(HandshakeAcceptedPacket accepted)
    {
        // The id is stored before EnsureMatch because the match services are created from it.
        MyPeerId = accepted.AssignedPeerId;
        Log.Info("Session", $"Handshake accepted - my peer id = {MyPeerId}");
        EnsureMatch();
        Services.AppCallbacks.MarkHandshakeAccepted(
            accepted.ServerName,
            accepted.ServerDescription);
    }

    private void OnConnectionRejected(ConnectionRejectedPacket rejected)
    {
        Log.Warn("Session", "Rejected by server: " + rejected.Reason);
        Services.AppCallbacks.SetLastError(rejected.Reason);
    }
}
