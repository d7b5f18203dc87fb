/*
 * Handles a peer's request to inspect a body on the server. It finds the body in round state,
 * looks up death evidence by body id and resolves where the inspector stands. Body existence,
 * evidence, position and distance then go to BodyInspectionPolicy, which makes the decision. If
 * the decision allows it, a result packet is built from the evidence. If not, the report stays
 * null and the policy's refusal is returned under the inspect-body action id.
 */
using System.Numerics;
using ButlersMansion.Match.Actions;
using ButlersMansion.Match.Rules.Policy;
using ButlersMansion.Network.Protocol.Packets;

namespace ButlersMansion.Match.Rules.Server;

internal sealed class ServerBodyInspectionService
{
    private readonly MurderRoundRules _rules;

    public ServerBodyInspectionService(MurderRoundRules rules) => _rules = rules;

    /// <summary>Pure inspection: reads evidence and writes a result packet, no round state changes.</summary>
    public GameplayActionResult TryInspect(
        int inspectorPeerId,
        int bodyId,
        PlayerActionTransform movement,
        out BodyInspectionResultPacket report)
    {
        // Setting the report to null first means every refused path hands the caller a null
        // report.
        report = null;
        Match match = _rules.RoundMatch;
        ServerGameplayActionContext context = ServerGameplayActionContext.FromMatch(
            inspectorPeerId,
            bodyId.ToString(),
            match);

        bool bodyExists = TryFindBody(bodyId, out BodyStateEntry body);
        bool hasEvidence = match.Evidence.ServerTryGetDeathByBodyId(bodyId, out Evidence.DeathEvidenceEntry evidence);

        bool hasPosition = TryResolveInspectionTransform(inspectorPeerId, movement, out Godot.Vector3 inspectorPosition);
        // Distance is positive infinity whenever the body or the inspector position is missing, so
        // no real distance is ever computed from a default position.
        float distance = bodyExists && hasPosition
            ? inspectorPosition.DistanceTo(new Godot.Vector3(body.X, body.Y, body.Z))
            : float.PositiveInfinity;

        GameplayActionDecision decision = BodyInspectionPolicy.Evaluate(
            context,
            bodyExists,
            hasEvidence,
            hasPosition,
            distance);
        if (!decision.Allowed)
        {
            return GameplayActionResult.FromDecision(MurderRoundRules.InspectBodyActionId, decision);
        }

        report = BuildReport(evidence);
        return GameplayActionResult.Success(
            MurderRoundRules.InspectBodyActionId,
            GameplayActionEffects.Evidence,
            "Body inspected.");
    }

    /// <summary>
    /// Scans bodies in order and returns the first entry with a matching id, so duplicate ids
    /// resolve to the earliest. On a miss it yields null and false.
    /// </summary>
    private bool TryFindBody(int bodyId, out BodyStateEntry body)
    {
        foreach (BodyStateEntry candidate in _rules.State.Bodies)
        {
            if (candidate.BodyId == bodyId)
            {
                body = candidate;
                return true;
            }
        }

        body = null;
        return false;
    }

    private bool TryResolveInspectionTransform(
        int inspectorPeerId,
        PlayerActionTransform movement,
        out Godot.Vector3 inspectorPosition)
    {
        Replication.TransformReplication transforms = _rules.RoundMatch.Transforms;
        // Prefers the transform matched to the action's movement sample. It falls back to the
        // server's latest position when there is no sample or the match fails.
        if (movement?.Sample != null
            && transforms.TryResolveActionTransform(
                inspectorPeerId,
                movement,
                out TransformEntry action,
                out _))
        {
            inspectorPosition = Replication.TransformReplication.PositionOf(action);
            return true;
        }

        return transforms.TryGetServerLatest(inspectorPeerId, out inspectorPosition);
    }

    private BodyInspectionResultPacket BuildReport(Evidence.DeathEvidenceEntry evidence)
    {
        string victimName = _rules.PlayerName(evidence.VictimPeerId);
        // Death time and cause are always flagged as present. The uncertainty is the policy's
        // basic constant, not a value derived from the evidence.
        return new BodyInspectionResultPacket
        {
            BodyId = evidence.BodyId,
            VictimPeerId = evidence.VictimPeerId,
            VictimName = victimName,
            HasEstimatedDeathTime = true,
            EstimatedDeathTimeRoundMs = evidence.RoundMs,
            DeathTimeUncertaintyMs = BodyInspectionPolicy.BasicDeathTimeUncertaintyMs,
            HasCause = true,
            Cause = (byte)evidence.Cause,
            Summary = BuildSummary(victimName, evidence.RoundMs),
        };
    }

    private static string BuildSummary(string victimName, uint killedAtRoundMs)
    {
        // Integer division truncates, so 61999 ms becomes 61s.
        uint seconds = killedAtRoundMs / 1000u;
        // A null, empty or whitespace victim name falls back to the wording "This body".
        return string.IsNullOrWhiteSpace(victimName)
            ? $"This body died around {seconds}s into the round."
            : $"{victimName} died around {seconds}s into the round.";
    }
}
