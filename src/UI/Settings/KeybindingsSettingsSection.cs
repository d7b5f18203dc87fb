/*
 * Builds and runs a keybinding editor inside a settings screen. ConfigureControls creates one row
 * for each rebindable action in GameInputActions.All, grouped under headings, and each row has
 * primary and secondary capture buttons and a reset button. Pressing a capture button sets
 * _capture. Input then turns the next key or mouse event into a binding: Escape cancels and
 * Backspace or Delete clears the slot. If the current settings report a conflict, the binding
 * waits in _pendingConflict until the conflict dialog confirms or cancels it; otherwise it is
 * written at once through EditDraftSettings. SyncInputBindings redraws the button labels whenever
 * the bindings or the capture state change.
 */
using System;
using System.Collections.Generic;
using ButlersMansion.Core.Input;
using ButlersMansion.Core.Settings;
using ButlersMansion.Game.Controls;
using ButlersMansion.UI.Forms;
using Godot;

namespace ButlersMansion.UI.Settings;

internal sealed class KeybindingsSettingsSection : SettingsSection
{
    /// <summary>
    /// Mouse button events that arrive within this many milliseconds of BeginCapture are ignored,
    /// so the click that pressed the capture button is not read as the new binding.
    /// </summary>
    private const ulong CaptureClickGuardMs = 120;
    /// <summary>
    /// These widths are shared by the column header labels and the row cells, so the Action,
    /// Primary, Secondary and reset columns line up across every group.
    /// </summary>
    private const float BindingActionLabelWidth = 210f;
    private const float BindingButtonWidth = 128f;
    private const float BindingResetButtonWidth = 112f;
    private const float BindingRowHeight = 36f;
    /// <summary>
    /// Maps each action name to its row. BuildBindingRows fills it once, and a non-empty map is how
    /// that method knows the rows already exist.
    /// </summary>
    private readonly Dictionary<string, BindingRow> _bindingRows = new(StringComparer.Ordinal);
    private VBoxContainer? _bindingsList;
    private Label? _bindingStatusLabel;
    private Button? _resetAllBindingsButton;
    private KeybindingsConflictDialog? _conflictDialog;
    /// <summary>
    /// When non-null, the section is listening for input for exactly one action and slot; when
    /// null, Input ignores all events.
    /// </summary>
    private CaptureRequest? _capture;
    /// <summary>
    /// Holds a captured binding while the conflict dialog is open. AssignCapturedBinding clears
    /// _capture when it sets this field, so the two are not both set by that path.
    /// </summary>
    private PendingBinding? _pendingConflict;
    /// <summary>
    /// Tick count in milliseconds from Time.GetTicksMsec, stored by BeginCapture and compared
    /// against CaptureClickGuardMs in Input.
    /// </summary>
    private ulong _captureStartedMs;

    public KeybindingsSettingsSection(Control root)
        : base(root, "Keybindings")
    {
    }

    /// <summary>
    /// Resolves the three scene nodes by unique name and returns the AllPresent result for them.
    /// The later setup steps use these fields.
    /// </summary>
    public override bool Bind()
    {
        _bindingsList = Find<VBoxContainer>("%BindingsList");
        _bindingStatusLabel = Find<Label>("%BindingStatusLabel");
        _resetAllBindingsButton = Find<Button>("%ResetAllBindingsButton");
        return AllPresent(_bindingsList, _bindingStatusLabel, _resetAllBindingsButton);
    }

    /// <summary>
    /// Row building is skipped if rows already exist. The conflict dialog is built here, so
    /// SubscribeUiEvents only wires it when this method has run first.
    /// </summary>
    public override void ConfigureControls()
    {
        _bindingsList?.AddThemeConstantOverride("separation", 14);
        _resetAllBindingsButton?.AddThemeFontSizeOverride("font_size", 13);
        BuildBindingRows();
        _conflictDialog = new KeybindingsConflictDialog(Root);
        _conflictDialog.Build();
    }

    /// <summary>
    /// The reset-all button is dereferenced with a null-forgiving operator, so this assumes Bind
    /// found it. Row handlers are the delegates stored in each BindingRow, which lets
    /// UnsubscribeUiEvents remove the same delegate instances.
    /// </summary>
    public override void SubscribeUiEvents()
    {
        _resetAllBindingsButton!.Pressed += OnResetAllBindingsPressed;
        if (_conflictDialog is not null)
        {
            _conflictDialog.Confirmed += OnBindingConflictConfirmed;
            _conflictDialog.Cancelled += OnBindingConflictCanceled;
        }

        foreach (BindingRow row in _bindingRows.Values)
        {
            row.PrimaryButton.Pressed += row.OnPrimaryPressed;
            row.SecondaryButton.Pressed += row.OnSecondaryPressed;
            row.ResetButton.Pressed += row.OnResetPressed;
        }
    }

    /// <summary>
    /// Mirrors SubscribeUiEvents but tolerates a missing reset-all button, and it also unbinds the
    /// conflict dialog.
    /// </summary>
    public override void UnsubscribeUiEvents()
    {
        if (_resetAllBindingsButton is not null)
            _resetAllBindingsButton.Pressed -= OnResetAllBindingsPressed;

        if (_conflictDialog is not null)
        {
            _conflictDialog.Confirmed -= OnBindingConflictConfirmed;
            _conflictDialog.Cancelled -= OnBindingConflictCanceled;
            _conflictDialog.Unbind();
        }

        foreach (BindingRow row in _bindingRows.Values)
        {
            row.PrimaryButton.Pressed -= row.OnPrimaryPressed;
            row.SecondaryButton.Pressed -= row.OnSecondaryPressed;
            row.ResetButton.Pressed -= row.OnResetPressed;
        }
    }

    public override void SubscribeSettingsEvents(SettingsEditSession settings)
    {
        settings.InputBindingsChanged += OnInputBindingsChanged;
    }

    public override void UnsubscribeSettingsEvents(SettingsEditSession settings)
    {
        settings.InputBindingsChanged -= OnInputBindingsChanged;
    }

    /// <summary>
    /// With no edit session, the rows show InputBindingsSettings.Default.
    /// </summary>
    public override void Sync(SettingsEditSession? settings)
    {
        SyncInputBindings(settings?.InputBindings ?? InputBindingsSettings.Default);
    }

    /// <summary>
    /// Runs only while a capture is active. Escape and Backspace/Delete are handled before general
    /// conversion, so they are never recorded as bindings themselves.
    /// </summary>
    public override void Input(InputEvent inputEvent)
    {
        if (_capture is null)
            return;

        // Drops only mouse button events inside the guard window. Key events are handled at once
        // even right after the capture button was pressed.
        if (inputEvent is InputEventMouseButton && Time.GetTicksMsec() - _captureStartedMs < CaptureClickGuardMs)
            return;

        if (inputEvent is InputEventKey key && key.Pressed && !key.Echo)
        {
            // Uses the layout keycode when it is set and falls back to the physical keycode when
            // Keycode is Key.None.
            Key keycode = key.Keycode != Key.None ? key.Keycode : key.PhysicalKeycode;
            if (keycode == Key.Escape)
            {
                CancelCapture();
                Root.GetViewport()?.SetInputAsHandled();
                return;
            }

            // Clearing goes through AssignCapturedBinding like any other binding, so an empty
            // binding is still checked for conflicts by the settings.
            if (keycode is Key.Backspace or Key.Delete)
            {
                AssignCapturedBinding(InputBinding.None);
                Root.GetViewport()?.SetInputAsHandled();
                return;
            }
        }

        // Events that InputBinding.TryFromEvent cannot turn into a binding are left unhandled, and
        // capture keeps listening.
        if (!InputBinding.TryFromEvent(inputEvent, out InputBinding binding))
            return;

        AssignCapturedBinding(binding);
        // Marking the event handled stops it from also reaching other controls or game input once
        // it has been used as a binding.
        Root.GetViewport()?.SetInputAsHandled();
    }

    private void OnInputBindingsChanged(InputBindingsSettings inputBindings)
    {
        SyncInputBindings(inputBindings);
    }

    /// <summary>
    /// Walks GameInputActions.All in order and starts a new group container each time Group differs
    /// from the previous rebindable action's group. If actions of one group are not next to each
    /// other, for example groups A, A, B, A, three group blocks are created, and the second A block
    /// has its own heading. rowIndex restarts at 0 for each block, so striping begins fresh under
    /// each heading.
    /// </summary>
    private void BuildBindingRows()
    {
        if (_bindingsList is null || _bindingRows.Count > 0)
            return;

        string currentGroup = string.Empty;
        VBoxContainer? groupBody = null;
        int rowIndex = 0;
        foreach (InputActionDefinition definition in GameInputActions.All)
        {
            if (!definition.Rebindable)
                continue;

            if (!string.Equals(definition.Group, currentGroup, StringComparison.Ordinal))
            {
                currentGroup = definition.Group;
                rowIndex = 0;

                groupBody = CreateBindingGroup(currentGroup);
                _bindingsList.AddChild(groupBody);
            }

            BindingRow row = CreateBindingRow(definition, rowIndex++);
            _bindingRows[definition.ActionName] = row;
            groupBody?.AddChild(row.Container);
        }
    }

    /// <summary>
    /// Builds a panel that holds a horizontal row: the action label, two binding buttons and a
    /// reset button. The three callbacks capture the definition, so each row's buttons start
    /// capture or reset for their own action.
    /// </summary>
    private BindingRow CreateBindingRow(InputActionDefinition definition, int rowIndex)
    {
        PanelContainer root = new()
        {
            Name = $"{definition.ActionName}_Row",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0f, BindingRowHeight),
        };
        // Row parity picks one of two background colors, which gives alternating stripes inside a
        // group.
        root.AddThemeStyleboxOverride("panel", CreateBindingRowStyle(rowIndex));

        HBoxContainer content = new()
        {
            Name = "Cells",
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
            CustomMinimumSize = new Vector2(0f, BindingRowHeight),
            Alignment = BoxContainer.AlignmentMode.Begin,
        };
        content.AddThemeConstantOverride("separation", 8);
        root.AddChild(content);

        Label actionLabel = new()
        {
            Text = definition.DisplayName,
            CustomMinimumSize = new Vector2(BindingActionLabelWidth, BindingRowHeight),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
            ClipText = true,
            VerticalAlignment = VerticalAlignment.Center,
        };
        actionLabel.AddThemeFontSizeOverride("font_size", 14);
        content.AddChild(actionLabel);

        Button primary = CreateBindingButton($"{definition.ActionName}_BindingPrimaryButton");
        content.AddChild(primary);

        Button secondary = CreateBindingButton($"{definition.ActionName}_BindingSecondaryButton");
        content.AddChild(secondary);

        Button reset = new()
        {
            Name = $"{definition.ActionName}_ResetBindingButton",
            Text = "Reset",
            TooltipText = $"Restore {definition.DisplayName}",
        };
        ApplyBindingResetButtonStyle(reset);
        UiControlMetrics.ApplyButton(
            reset,
            new Vector2(BindingResetButtonWidth, BindingRowHeight),
            Control.SizeFlags.ShrinkEnd);
        content.AddChild(reset);

        return new BindingRow(
            definition,
            root,
            primary,
            secondary,
            reset,
            () => BeginCapture(definition, InputBindingSlot.Primary),
            () => BeginCapture(definition, InputBindingSlot.Secondary),
            () => ResetBinding(definition));
    }

    /// <summary>
    /// Creates a group block with a heading line (title label and a divider that fills the rest of
    /// the width), followed by a column header row whose label widths match the row cells.
    /// </summary>
    private static VBoxContainer CreateBindingGroup(string text)
    {
        VBoxContainer group = new()
        {
            Name = $"{SafeNodeName(text)}BindingGroup",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        group.AddThemeConstantOverride("separation", 4);

        HBoxContainer heading = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0f, 30f),
        };
        heading.AddThemeConstantOverride("separation", 10);
        group.AddChild(heading);

        Label label = new()
        {
            Text = text,
            CustomMinimumSize = new Vector2(BindingActionLabelWidth, 30f),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.AddThemeFontSizeOverride("font_size", 18);
        label.AddThemeColorOverride("font_color", new Color(1f, 0.88f, 0.58f));
        label.AddThemeColorOverride("font_outline_color", new Color(0.05f, 0.025f, 0.015f, 0.94f));
        label.AddThemeConstantOverride("outline_size", 1);
        heading.AddChild(label);

        ColorRect divider = new()
        {
            Color = new Color(0.84f, 0.64f, 0.38f, 0.34f),
            CustomMinimumSize = new Vector2(0f, 1f),
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        heading.AddChild(divider);

        HBoxContainer header = new()
        {
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
            CustomMinimumSize = new Vector2(0f, 22f),
        };
        header.AddThemeConstantOverride("separation", 8);
        group.AddChild(header);

        header.AddChild(CreateBindingHeaderLabel("Action", BindingActionLabelWidth, HorizontalAlignment.Left));
        header.AddChild(CreateBindingHeaderLabel("Primary", BindingButtonWidth, HorizontalAlignment.Center));
        header.AddChild(CreateBindingHeaderLabel("Secondary", BindingButtonWidth, HorizontalAlignment.Center));
        // This header label is empty and only reserves the width of the reset column, so the
        // header row keeps the same column widths as the rows.
        header.AddChild(CreateBindingHeaderLabel(string.Empty, BindingResetButtonWidth, HorizontalAlignment.Center));
        return group;
    }

    private static Label CreateBindingHeaderLabel(string text, float width, HorizontalAlignment alignment)
    {
        Label label = new()
        {
            Text = text,
            CustomMinimumSize = new Vector2(width, 22f),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
            HorizontalAlignment = alignment,
            VerticalAlignment = VerticalAlignment.Center,
        };
        label.AddThemeFontSizeOverride("font_size", 12);
        label.AddThemeColorOverride("font_color", new Color(0.72f, 0.64f, 0.52f, 0.88f));
        return label;
    }

    private static Button CreateBindingButton(string name)
    {
        Button button = new()
        {
            Name = name,
            CustomMinimumSize = new Vector2(BindingButtonWidth, BindingRowHeight),
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd,
            ClipText = true,
        };
        ApplyBindingButtonStyle(button);
        return button;
    }

    /// <summary>
    /// Sets colors and a style box for each button state. The focus style has a fully transparent
    /// background, so only its brighter border is drawn over the current state.
    /// </summary>
    private static void ApplyBindingButtonStyle(Button button)
    {
        button.AddThemeFontSizeOverride("font_size", 14);
        button.AddThemeColorOverride("font_color", new Color(0.94f, 0.82f, 0.55f));
        button.AddThemeColorOverride("font_hover_color", new Color(1f, 0.92f, 0.68f));
        button.AddThemeColorOverride("font_pressed_color", new Color(0.96f, 0.78f, 0.42f));
        button.AddThemeColorOverride("font_disabled_color", new Color(0.58f, 0.53f, 0.45f, 0.72f));
        button.AddThemeColorOverride("font_outline_color", new Color(0.05f, 0.025f, 0.015f, 0.94f));
        button.AddThemeConstantOverride("outline_size", 1);
        button.AddThemeStyleboxOverride("normal", CreateBindingButtonStyle(new Color(0.035f, 0.030f, 0.026f, 0.78f), new Color(0.84f, 0.64f, 0.38f, 0.32f)));
        button.AddThemeStyleboxOverride("hover", CreateBindingButtonStyle(new Color(0.11f, 0.070f, 0.038f, 0.84f), new Color(0.84f, 0.64f, 0.38f, 0.54f)));
        button.AddThemeStyleboxOverride("pressed", CreateBindingButtonStyle(new Color(0.18f, 0.100f, 0.045f, 0.90f), new Color(0.92f, 0.68f, 0.32f, 0.68f)));
        button.AddThemeStyleboxOverride("disabled", CreateBindingButtonStyle(new Color(0.025f, 0.021f, 0.018f, 0.46f), new Color(0.84f, 0.64f, 0.38f, 0.16f)));
        button.AddThemeStyleboxOverride("focus", CreateBindingButtonStyle(new Color(0f, 0f, 0f, 0f), new Color(1f, 0.86f, 0.50f, 0.72f)));
    }

    /// <summary>
    /// Applies the full binding button style, then overrides the font size from 14 to 13. The later
    /// override replaces the earlier one for the same theme key.
    /// </summary>
    private static void ApplyBindingResetButtonStyle(Button button)
    {
        ApplyBindingButtonStyle(button);
        button.AddThemeFontSizeOverride("font_size", 13);
    }

    private static StyleBoxFlat CreateBindingButtonStyle(Color background, Color border)
    {
        StyleBoxFlat style = new()
        {
            BgColor = background,
            BorderColor = border,
            BorderWidthLeft = 1,
            BorderWidthTop = 1,
            BorderWidthRight = 1,
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 3,
            CornerRadiusTopRight = 3,
            CornerRadiusBottomRight = 3,
            CornerRadiusBottomLeft = 3,
        };
        style.SetContentMargin(Side.Left, 8f);
        style.SetContentMargin(Side.Top, 4f);
        style.SetContentMargin(Side.Right, 8f);
        style.SetContentMargin(Side.Bottom, 4f);
        return style;
    }

    /// <summary>
    /// Even indexes get the first background color and odd indexes the second. Only the bottom
    /// border is drawn, which separates the rows with a thin line.
    /// </summary>
    private static StyleBoxFlat CreateBindingRowStyle(int rowIndex)
    {
        StyleBoxFlat style = new()
        {
            BgColor = rowIndex % 2 == 0
                ? new Color(0.040f, 0.032f, 0.024f, 0.42f)
                : new Color(0.080f, 0.055f, 0.032f, 0.36f),
            BorderColor = new Color(0.84f, 0.64f, 0.38f, 0.16f),
            BorderWidthBottom = 1,
            CornerRadiusTopLeft = 3,
            CornerRadiusTopRight = 3,
            CornerRadiusBottomRight = 3,
            CornerRadiusBottomLeft = 3,
        };
        style.SetContentMargin(Side.Left, 8f);
        style.SetContentMargin(Side.Top, 2f);
        style.SetContentMargin(Side.Right, 8f);
        style.SetContentMargin(Side.Bottom, 2f);
        return style;
    }

    /// <summary>
    /// Keeps only letters and digits for use in a node name, so "Camera Controls!" becomes
    /// "CameraControls". If no such characters remain, the result is "Input", which gives
    /// "InputBindingGroup".
    /// </summary>
    private static string SafeNodeName(string value)
    {
        string safe = string.Empty;
        foreach (char c in value)
        {
            if (char.IsLetterOrDigit(c))
                safe += c;
        }

        return string.IsNullOrEmpty(safe) ? "Input" : safe;
    }

    /// <summary>
    /// Starting a capture replaces any earlier capture or pending conflict. The resync makes the
    /// chosen button show "..." and returns any previously listening button to its binding text.
    /// </summary>
    private void BeginCapture(InputActionDefinition definition, InputBindingSlot slot)
    {
        _pendingConflict = null;
        _capture = new CaptureRequest(definition.ActionName, slot);
        _captureStartedMs = Time.GetTicksMsec();
        SyncInputBindings(Settings?.InputBindings ?? InputBindingsSettings.Default);
        SetBindingStatus("Listening for input");
    }

    /// <summary>
    /// Drops both the capture and any pending conflict, then redraws the labels so the "..."
    /// placeholder disappears.
    /// </summary>
    private void CancelCapture()
    {
        _pendingConflict = null;
        _capture = null;
        SyncInputBindings(Settings?.InputBindings ?? InputBindingsSettings.Default);
        SetBindingStatus("Binding unchanged");
    }

    /// <summary>
    /// When there is no edit session, Settings?. yields null, the comparison with true is false,
    /// and the binding goes straight to CommitCapturedBinding.
    /// </summary>
    private void AssignCapturedBinding(InputBinding binding)
    {
        CaptureRequest? capture = _capture;
        if (capture is null)
            return;

        if (Settings?.InputBindings.TryFindConflict(capture.ActionName, capture.Slot, binding, out InputBindingConflict conflict) == true)
        {
            // Capture ends before the dialog opens, so Input stops listening while the user
            // decides, and the resync removes the "..." from the button.
            _capture = null;
            _pendingConflict = new PendingBinding(capture, binding);
            SyncInputBindings(Settings?.InputBindings ?? InputBindingsSettings.Default);
            ShowBindingConflictDialog(capture, binding, conflict);
            return;
        }

        CommitCapturedBinding(capture, binding);
    }

    /// <summary>
    /// SetInputBinding returns the name of the action that lost the binding, or null. The value is
    /// read after EditDraftSettings returns, so the status shows it only if that call runs the
    /// callback before returning.
    /// </summary>
    private void CommitCapturedBinding(CaptureRequest capture, InputBinding binding)
    {
        string? displaced = null;
        EditDraftSettings(settings =>
        {
            displaced = settings.SetInputBinding(capture.ActionName, capture.Slot, binding);
        });

        _capture = null;
        SyncInputBindings(Settings?.InputBindings ?? InputBindingsSettings.Default);
        SetBindingStatus(displaced is null ? "Binding updated" : $"Reassigned from {displaced}");
    }

    /// <summary>
    /// Abandons any capture or pending conflict, then restores the defaults for this one action in
    /// the draft settings.
    /// </summary>
    private void ResetBinding(InputActionDefinition definition)
    {
        _pendingConflict = null;
        _capture = null;
        EditDraftSettings(settings => settings.ResetInputAction(definition.ActionName));
        SetBindingStatus($"{definition.DisplayName} reset");
    }

    private void OnResetAllBindingsPressed()
    {
        _capture = null;
        _pendingConflict = null;
        EditDraftSettings(settings => settings.ResetAllInputBindings());
        SetBindingStatus("Bindings reset");
    }

    /// <summary>
    /// Uses the action's display name when GameInputActions knows it and the raw action name
    /// otherwise. The message names the action and slot that currently own the binding.
    /// </summary>
    private void ShowBindingConflictDialog(CaptureRequest capture, InputBinding binding, InputBindingConflict conflict)
    {
        string targetName = GameInputActions.TryGetDefinition(capture.ActionName, out InputActionDefinition definition)
            ? definition.DisplayName
            : capture.ActionName;
        string conflictSlot = FormatSlotName(conflict.Slot);
        SetBindingStatus("Confirm reassignment");
        _conflictDialog?.Show(
            $"{binding.ToDisplayString()} is already assigned to {conflict.DisplayName} ({conflictSlot}).\n\nReassign it to {targetName}?");
    }

    /// <summary>
    /// Returns without doing anything if nothing is pending, so a stray or repeated confirm signal
    /// cannot commit a binding. Otherwise the stored capture and binding are committed as if no
    /// conflict had been found.
    /// </summary>
    private void OnBindingConflictConfirmed()
    {
        PendingBinding? pending = _pendingConflict;
        if (pending is null)
            return;

        HideBindingConflictDialog();
        _pendingConflict = null;
        CommitCapturedBinding(pending.Capture, pending.Binding);
    }

    /// <summary>
    /// Discards the pending binding and leaves the settings untouched, then resyncs the labels.
    /// </summary>
    private void OnBindingConflictCanceled()
    {
        HideBindingConflictDialog();
        _pendingConflict = null;
        SyncInputBindings(Settings?.InputBindings ?? InputBindingsSettings.Default);
        SetBindingStatus("Binding unchanged");
    }

    private void HideBindingConflictDialog()
    {
        _conflictDialog?.Hide();
    }

    /// <summary>
    /// For each row, shows "..." on the slot being captured and the display string of the current
    /// binding everywhere else. The default hint is written only when no capture is active and the
    /// status label is blank, so it never replaces a more specific message.
    /// </summary>
    private void SyncInputBindings(InputBindingsSettings inputBindings)
    {
        foreach (BindingRow row in _bindingRows.Values)
        {
            InputActionBindings bindings = inputBindings.GetBindings(row.Definition.ActionName);
            bool primaryListening = IsCapturing(row.Definition.ActionName, InputBindingSlot.Primary);
            bool secondaryListening = IsCapturing(row.Definition.ActionName, InputBindingSlot.Secondary);
            row.PrimaryButton.Text = primaryListening ? "..." : bindings.Primary.ToDisplayString();
            row.SecondaryButton.Text = secondaryListening ? "..." : bindings.Secondary.ToDisplayString();
        }

        if (_capture is null && _bindingStatusLabel is not null && string.IsNullOrWhiteSpace(_bindingStatusLabel.Text))
            _bindingStatusLabel.Text = "Saved bindings apply after Apply";
    }

    /// <summary>
    /// True only for the single action and slot held in _capture.
    /// </summary>
    private bool IsCapturing(string actionName, InputBindingSlot slot)
    {
        return _capture is not null && _capture.ActionName == actionName && _capture.Slot == slot;
    }

    private void SetBindingStatus(string text)
    {
        if (_bindingStatusLabel is not null)
            _bindingStatusLabel.Text = text;
    }

    /// <summary>
    /// Any slot value other than Secondary is shown as "Primary".
    /// </summary>
    private static string FormatSlotName(InputBindingSlot slot)
    {
        return slot == InputBindingSlot.Secondary ? "Secondary" : "Primary";
    }

    /// <summary>
    /// A captured binding waiting for the user to confirm a conflict, together with the capture
    /// request it belongs to.
    /// </summary>
    private sealed record PendingBinding(CaptureRequest Capture, InputBinding Binding);

    /// <summary>
    /// Keeps a row's controls together with the exact delegates attached to its buttons, so they
    /// can be detached later.
    /// </summary>
    private sealed record BindingRow(
        InputActionDefinition Definition,
        Control Container,
        Button PrimaryButton,
        Button SecondaryButton,
        Button ResetButton,
        Action OnPrimaryPressed,
        Action OnSecondaryPressed,
        Action OnResetPressed);

    /// <summary>
    /// Identifies the action and slot that the next input will be assigned to.
    /// </summary>
    private sealed record CaptureRequest(string ActionName, InputBindingSlot Slot);
}
