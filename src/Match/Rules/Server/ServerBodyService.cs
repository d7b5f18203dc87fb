/*
 * Creates and removes bodies in the shared RoundState. It keeps the Bodies list and the
 * BodyEvidenceById map in step under the same body id. The evidence record keeps the killer and
 * death timing, which the visible body entry does not carry.
 */
using ButlersMansion.Match.Rules.State;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Match.Rules.Server;

internal sealed class ServerBodyService
{
    private readonly RoundState _state;

    public ServerBodyService(RoundState state) => _state = state;

    public BodyStateEntry CreateBody(in ServerDeathContext death)
    {
        // Post-increment hands out the current counter value and advances it, so successive bodies
        // get consecutive ids.
        int bodyId = _state.NextBodyId++;
        var body = new BodyStateEntry
        {
            BodyId = bodyId,
            VictimPeerId = death.VictimPeerId,
            X = death.BodyPosition.X, Y = death.BodyPosition.Y, Z = death.BodyPosition.Z,
            Yaw = death.BodyYaw, Garments = death.Garments
        };
        _state.Bodies.Add(body);
        _state.BodyEvidenceById[bodyId] = new BodyEvidenceEntry
        {
            BodyId = bodyId,
            VictimPeerId = death.VictimPeerId,
            KillerPeerId = death.KillerPeerId,
            DeathCause = death.Cause,
            KilledAtServerTick = death.KilledAtServerTick,
            KilledAtRoundMs = death.KilledAtRoundMs
        };
        return body;
    }

    public bool RemoveBody(int bodyId)
    {
        bool removed = _state.Bodies.RemoveAll(body => body.BodyId == bodyId) > 0;
        // Evidence is removed even when no body matched. The return value reflects only whether
        // the list held that id.
        _state.BodyEvidenceById.Remove(bodyId);
        return removed;
    }
}
