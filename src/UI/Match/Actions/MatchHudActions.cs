using System;
using ButlersMansion.Network.Protocol;
using ButlersMansion.Network.Protocol.Packets;
using ButlersMansion.Network.Transport;

namespace ButlersMansion.UI.Match.Actions;

/// <summary>
/// HUD 动作发送层：把玩家在 UI 中的操作转换为协议包，
/// 统一走 <c>INetTransport</c> 抽象发送。
///
/// 设计要点：
///   - 保持 View 轻量，不把网络细节泄漏到 UI 层。
///   - 发送逻辑集中在 Actions，方便后续扩展与 UI 状态联动。
///   - 离开房间是客户端本地流转，只发出 LeaveRequested 事件，由订阅方处理。
/// </summary>
public sealed class MatchHudActions
{
    private readonly INetTransport _transport;

    public MatchHudActions(INetTransport transport)
    {
        _transport = transport;
    }

    /// <summary>
    /// 请求离开当前比赛房间。
    /// </summary>
    public event Action LeaveRequested;

    /// <summary>
    /// Asks to preview the named animation on the local pawn; it stays on this client.
    /// </summary>
    public event Action<string> PreviewAnimationRequested;

    public void SetReady(bool isReady)
    {
        // Sends the absolute ready value rather than a toggle, so a repeated call with the same
        // value resends the same state.
        _transport.SendPacketToServer(
            new SetReadyPacket()
            {
                IsReady = isReady,
            }
        );
    }

    /// <summary>请求推进阶段。</summary>
    public void AdvancePhase()
    {
        _transport.SendPacketToServer(new AdvancePhaseRequestPacket());
    }

    /// <summary>请求把大厅状态重置回 Prepare 阶段。</summary>
    public void ResetToPrepare()
    {
        _transport.SendPacketToServer(new ResetToPrepareRequestPacket());
    }

    /// <summary>请求召开紧急会议。</summary>
    public void CallMeeting()
    {
        _transport.SendPacketToServer(new BellMeetingRequestPacket());
    }

    /// <summary>投票给指定玩家。</summary>
    public void CastVote(int targetPeerId)
    {
        // The peer id is sent as given, with no check on this side.
        _transport.SendPacketToServer(new VoteCastPacket
        {
            TargetPeerId = targetPeerId,
        });
    }

    /// <summary>Asks the server to dress the player's slot in the given garment.</summary>
    public void SelectWardrobeGarment(string slot, string garmentId)
    {
        _transport.SendPacketToServer(new WardrobeSelectGarmentRequestPacket
        {
            Slot = slot,
            GarmentId = garmentId,
        });
    }

    /// <summary>Asks the server to let the player step out of the wardrobe.</summary>
    public void ExitWardrobe()
    {
        _transport.SendPacketToServer(new WardrobeExitRequestPacket());
    }

    public void PlayPreviewAnimation(string animationName)
    {
        // Like leaving, a preview stays on this client: subscribers play it on the local pawn.
        PreviewAnimationRequested?.Invoke(animationName);
    }

    public void LeaveMatch()
    {
        // Nothing is sent to the server here; leaving is handled locally by subscribers, and with
        // no subscriber this call does nothing.
        LeaveRequested?.Invoke();
    }
}
