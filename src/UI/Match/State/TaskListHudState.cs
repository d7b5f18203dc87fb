/*
 * Immutable task list HUD records: visibility plus chores, each with completion, progress and
 * steps.
 */
namespace ButlersMansion.UI.Match.State;

public sealed record TaskListHudState(
    bool IsVisible,
    TaskHudItem[] Items)
{
    /// <summary>
    /// Default hides the list, with an empty, non-null item array.
    /// </summary>
    public static TaskListHudState Empty { get; } =
        new(
            IsVisible: false,
            Items: System.Array.Empty<TaskHudItem>());
}

public sealed record TaskHudItem(
    string ChoreId,
    string DisplayName,
    bool IsComplete,
    float Progress01,
    TaskStepHudItem[] Steps);

public sealed record TaskStepHudItem(
    string Key,
    bool IsComplete,
    float Progress01);
