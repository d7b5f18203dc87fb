/*
 * Lists tasks as one label each inside a VBoxContainer, rebuilt from scratch on every Render call,
 * and hides the whole panel when the state is not visible or has no items.
 */
using Godot;
using System;
using System.Linq;
using ButlersMansion.UI.Match.State;

namespace ButlersMansion.UI.Match.Views;

public partial class ChoreListView : PanelContainer
{
    private VBoxContainer _list = null!;

    public override void _Ready()
    {
        _list = GetNode<VBoxContainer>("Margin/Content/List");
        Render(TaskListHudState.Empty);
    }

    public void Render(TaskListHudState state)
    {
        // Rows are always cleared first, so hiding the panel leaves no stale rows; QueueFree
        // deletes them at frame end, not immediately.
        foreach (var child in _list.GetChildren())
            child.QueueFree();

        if (!state.IsVisible || state.Items.Length == 0)
        {
            Visible = false;
            return;
        }

        Visible = true;
        foreach (var task in state.Items)
        {
            var label = new Label
            {
                Text = FormatTask(task)
            };
            _list.AddChild(label);
        }
    }

    private static string FormatTask(TaskHudItem task)
    {
        var checkbox = task.IsComplete ? "[x]" : "[ ]";
        // With steps, the suffix counts completed steps, so 2 of 3 gives " (2/3)"; without steps,
        // an incomplete task at 0.456 gives " (46%)", and a complete or zero-progress task gets no
        // suffix.
        var progress = task.Steps.Length == 0
            ? (!task.IsComplete && task.Progress01 > 0f ? $" ({Mathf.RoundToInt(task.Progress01 * 100f)}%)" : string.Empty)
            : $" ({task.Steps.Count(step => step.IsComplete)}/{task.Steps.Length})";
        return $"{checkbox} {task.DisplayName}{progress}";
    }
}
