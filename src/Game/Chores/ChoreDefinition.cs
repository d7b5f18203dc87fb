using System;

namespace ButlersMansion.Game.Chores;

/// <summary>
/// Authored description of one chore in a scene: its ids, what the HUD shows, and how it is dealt
/// and credited. Immutable; <see cref="Match.Chores.ChoreSystem"/> fills blank ids and names with
/// <c>with</c> copies.
/// </summary>
public sealed record ChoreDefinition
{
    /// <summary>
    /// Id of this chore in the scene; the key for assignments, credit and state packets.
    /// </summary>
    public string InstanceId { get; init; } = string.Empty;

    /// <summary>
    /// Id of the chore kind (e.g. "sweep_floor"), shared by every instance of that kind.
    /// </summary>
    public string DefinitionId { get; init; } = string.Empty;

    /// <summary>
    /// Name shown to players; blank falls back to the chore id.
    /// </summary>
    public string DisplayName { get; init; } = string.Empty;

    public ChoreCategory Category { get; init; } = ChoreCategory.General;

    /// <summary>
    /// Authored weight for assignment planning; greater than zero.
    /// </summary>
    public int Difficulty { get; init; } = 1;

    /// <summary>
    /// Authored time a player needs for the chore, for assignment planning.
    /// </summary>
    public float EstimatedSeconds { get; init; } = 30.0f;

    /// <summary>
    /// Item capabilities a player must hold to work on the chore (e.g. "broom").
    /// </summary>
    public string[] RequiredCapabilities { get; init; } = Array.Empty<string>();

    public ChoreAssignmentPolicy AssignmentPolicy { get; init; } = ChoreAssignmentPolicy.Exclusive;
    public ChoreCreditPolicy CreditPolicy { get; init; } = ChoreCreditPolicy.AssignedActorOnly;

    /// <summary>
    /// False keeps the chore out of the deal at RoleReveal.
    /// </summary>
    public bool IsAssignable { get; init; } = true;

    /// <summary>
    /// A definition with only an id and a name; every other field keeps its default (exclusive,
    /// credited to the actor, assignable).
    /// </summary>
    public static ChoreDefinition Basic(string choreId, string displayName) => new()
    {
        InstanceId = choreId,
        DefinitionId = choreId,
        DisplayName = displayName,
    };
}
