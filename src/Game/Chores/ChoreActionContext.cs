namespace ButlersMansion.Game.Chores;

/// <summary>
/// One peer's action on one part of a chore, as the chore system hands it to the chore.
/// </summary>
/// <param name="ChoreId">Id of the chore acted on.</param>
/// <param name="PartKey">Key of the scene part acted on (e.g. "pipe", a sweep zone key).</param>
/// <param name="ActionKey">Key of the action (e.g. "fix", "sweep", "place").</param>
/// <param name="PeerId">The acting peer.</param>
public readonly record struct ChoreActionContext(string ChoreId, string PartKey, string ActionKey, int PeerId);
