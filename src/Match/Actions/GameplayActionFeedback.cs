/*
 * Carries a server-side action outcome to one client and rebuilds it there. The server calls
 * ServerReport, which flattens the result into a packet and sends it to that peer; on the client,
 * the router hands the packet to HandleResult, which rebuilds the result, keeps it in LastResult
 * and raises ResultReceived. ToPacket and FromPacket must stay mirror images so that every field
 * survives the trip.
 */
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Match.Actions;

/// <summary>
/// Routes validated server gameplay-action results to the acting client. This is deliberately not
/// a presentation manager: it exposes a typed C# result and leaves UI policy to whoever listens.
/// </summary>
public partial class GameplayActionFeedback : MatchSystem
{
    public GameplayActionResult? LastResult { get; private set; }

    public event Action<GameplayActionResult>? ResultReceived;

    public override void _Ready()
    {
        Services.PacketRouter.OnClient<GameplayActionResultPacket>(this, HandleResult);
    }

    public override void _ExitTree() => Services.PacketRouter.UnsubscribeOwner(this);

    public void ServerReport(int peerId, GameplayActionResult result)
    {
        // Does nothing on a client, or for a peer id of zero or below.
        if (!Services.Transport.IsServer || peerId <= 0) return;
        Services.Transport.SendPacket(peerId, ToPacket(result));
    }

    public static GameplayActionResultPacket ToPacket(GameplayActionResult result) => new()
    {
        ActionId = result.ActionId.ToString(),
        Succeeded = result.Succeeded,
        BlockReason = (int)result.BlockReason,
        Effects = (int)result.Effects,
        Message = result.Message,
    };

    /// <summary>
    /// A missing message becomes an empty string.
    /// </summary>
    public static GameplayActionResult FromPacket(GameplayActionResultPacket packet) => new(
        new GameplayActionId(packet.ActionId),
        packet.Succeeded,
        (GameplayActionBlockReason)packet.BlockReason,
        (GameplayActionEffects)packet.Effects,
        packet.Message ?? string.Empty);

    private void HandleResult(GameplayActionResultPacket packet)
    {
        // LastResult is set before the event fires, so listeners reading it see the same result.
        LastResult = FromPacket(packet);
        ResultReceived?.Invoke(LastResult);
    }
}
