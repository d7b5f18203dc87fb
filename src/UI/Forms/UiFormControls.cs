/*
 * Builds a labelled password input: a vertical row with a margin inset holding the caption, and a
 * masked LineEdit beneath it, both sized through UiControlMetrics. The inset is named
 * "LabelInset", so a later label-layout pass over an ancestor resizes it like any other form
 * label.
 */
using Godot;

namespace ButlersMansion.UI.Forms;

/// <summary>Creates reusable form controls.</summary>
public static class UiFormControls
{
    public static VBoxContainer CreatePasswordField(string labelText, string placeholder, out LineEdit input)
    {
        var row = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        // This replaces the ExpandFill flag set just above with ShrinkBegin and fixes the row
        // width at 292.
        UiControlMetrics.ApplyFieldContainer(row, UiControlWidth.Standard, Control.SizeFlags.ShrinkBegin);
        row.AddThemeConstantOverride("separation", 0);
        var labelInset = new MarginContainer
        {
            Name = "LabelInset",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        ApplyLabelInset(labelInset);
        row.AddChild(labelInset);
        labelInset.AddChild(new Label
        {
            Text = labelText,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Secret masks the typed characters; the caller reads the value through the out parameter.
        input = new LineEdit { PlaceholderText = placeholder, Secret = true };
        UiControlMetrics.ApplyLineEdit(input, UiControlWidth.Standard, Control.SizeFlags.ShrinkBegin);
        row.AddChild(input);
        return row;
    }

    /// <summary>
    /// Bottom margin of 2 matches UiControlMetrics' label gap, but the width and size flags are
    /// left for the label pass to set.
    /// </summary>
    private static void ApplyLabelInset(MarginContainer margin)
    {
        margin.AddThemeConstantOverride("margin_left", 0);
        margin.AddThemeConstantOverride("margin_top", 0);
        margin.AddThemeConstantOverride("margin_right", 0);
        margin.AddThemeConstantOverride("margin_bottom", 2);
    }
}
