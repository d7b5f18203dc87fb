using ButlersMansion.Match.Actions;

namespace ButlersMansion.Game.Chores;

/// <summary>
/// Converts gameplay-local chore metadata into engine-neutral action identifiers.
/// </summary>
public static class ChoreActionIds
{
    /// <summary>
    /// Builds a stable replicated action id from chore identity metadata.
    /// </summary>
    /// <param name="action">The action context sent to the chore by the core.</param>
    /// <returns>A deterministic action id that other clients can resolve back to the chore action.</returns>
    public static GameplayActionId From(in ChoreActionContext action)
    {
        string choreId = NormalizeSegment(action.ChoreId, "unknown");
        string partKey = NormalizeSegment(action.PartKey, "root");
        string actionKey = NormalizeSegment(action.ActionKey, "action");
        // Yields "chore.<choreId>.<partKey>.<actionKey>"; all-blank input gives
        // "chore.unknown.root.action". Segments are not escaped, so a dot inside a segment shifts
        // the apparent boundaries.
        return new GameplayActionId($"chore.{choreId}.{partKey}.{actionKey}");
    }

    private static string NormalizeSegment(string value, string fallback)
    {
        // Null, empty or whitespace-only values take the fallback; others are trimmed so padded
        // keys match.
        return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
    }
}
