/*
 * Connects the controls page of the settings screen to the gameplay part of a settings edit
 * session: mouse sensitivity, field of view, Y inversion, and hold-or-toggle modes for run and
 * crouch. ConfigureControls sets slider ranges from the GameplaySettings limits, and
 * PopulateOptions fills both mode dropdowns. Sync or a GameplayChanged event writes stored values
 * into the controls inside SyncControls. The UI handlers skip work while IsSyncing is set and
 * otherwise pass each change to the draft through EditDraftSettings. SubscribeUiEvents
 * dereferences every control, so it relies on Bind having returned true.
 */
using ButlersMansion.Core.Settings;
using Godot;

namespace ButlersMansion.UI.Settings;

internal sealed class ControlsSettingsSection : SettingsSection
{
    private HSlider? _mouseSensitivitySlider;
    private Label? _mouseSensitivityValueLabel;
    private HSlider? _fieldOfViewSlider;
    private Label? _fieldOfViewValueLabel;
    private CheckBox? _invertMouseYCheckBox;
    private OptionButton? _runInputModeOption;
    private OptionButton? _crouchInputModeOption;

    public ControlsSettingsSection(Control root) : base(root, "Controls")
    {
    }

    public override bool Bind()
    {
        _mouseSensitivitySlider = Find<HSlider>("%MouseSensitivitySlider");
        _mouseSensitivityValueLabel = Find<Label>("%MouseSensitivityValueLabel");
        _fieldOfViewSlider = Find<HSlider>("%FieldOfViewSlider");
        _fieldOfViewValueLabel = Find<Label>("%FieldOfViewValueLabel");
        _invertMouseYCheckBox = Find<CheckBox>("%InvertMouseYCheckBox");
        _runInputModeOption = Find<OptionButton>("%RunInputModeOption");
        _crouchInputModeOption = Find<OptionButton>("%CrouchInputModeOption");

        // A false result means at least one node was missing; SubscribeUiEvents would then fail on
        // the null-forgiving dereferences.
        return AllPresent(
            _mouseSensitivitySlider,
            _mouseSensitivityValueLabel,
            _fieldOfViewSlider,
            _fieldOfViewValueLabel,
            _invertMouseYCheckBox,
            _runInputModeOption,
            _crouchInputModeOption);
    }

    public override void ConfigureControls()
    {
        // If either slider is missing, neither is configured, and both keep their scene ranges.
        if (_mouseSensitivitySlider is null || _fieldOfViewSlider is null)
        {
            return;
        }

        _mouseSensitivitySlider.MinValue = GameplaySettings.MinMouseSensitivity;
        _mouseSensitivitySlider.MaxValue = GameplaySettings.MaxMouseSensitivity;
        // Godot's Range snaps values to its step, so a fine step lets the slider hold stored
        // sensitivities nearly unchanged.
        _mouseSensitivitySlider.Step = 0.0001;

        _fieldOfViewSlider.MinValue = GameplaySettings.MinFieldOfViewDegrees;
        _fieldOfViewSlider.MaxValue = GameplaySettings.MaxFieldOfViewDegrees;
        // Field of view moves in whole degrees.
        _fieldOfViewSlider.Step = 1;
    }

    public override void PopulateOptions()
    {
        // Both dropdowns get the same items, so one BinaryInputMode enum serves run and crouch.
        if (_runInputModeOption is not null)
        {
            PopulateInputModeOptions(_runInputModeOption);
        }

        if (_crouchInputModeOption is not null)
        {
            PopulateInputModeOptions(_crouchInputModeOption);
        }
    }

    public override void SubscribeUiEvents()
    {
        // The null-forgiving operators make this valid only after a successful Bind; the
        // unsubscribe side checks each field because it may run after a failed one.
        _mouseSensitivitySlider!.ValueChanged += OnMouseSensitivityChanged;
        _fieldOfViewSlider!.ValueChanged += OnFieldOfViewChanged;
        _invertMouseYCheckBox!.Toggled += OnInvertMouseYToggled;
        _runInputModeOption!.ItemSelected += OnRunInputModeSelected;
        _crouchInputModeOption!.ItemSelected += OnCrouchInputModeSelected;
    }

    public override void UnsubscribeUiEvents()
    {
        if (_mouseSensitivitySlider is not null)
        {
            _mouseSensitivitySlider.ValueChanged -= OnMouseSensitivityChanged;
        }

        if (_fieldOfViewSlider is not null)
        {
            _fieldOfViewSlider.ValueChanged -= OnFieldOfViewChanged;
        }

        if (_invertMouseYCheckBox is not null)
        {
            _invertMouseYCheckBox.Toggled -= OnInvertMouseYToggled;
        }

        if (_runInputModeOption is not null)
        {
            _runInputModeOption.ItemSelected -= OnRunInputModeSelected;
        }

        if (_crouchInputModeOption is not null)
        {
            _crouchInputModeOption.ItemSelected -= OnCrouchInputModeSelected;
        }
    }

    public override void SubscribeSettingsEvents(SettingsEditSession settings)
    {
        settings.GameplayChanged += OnGameplaySettingsChanged;
    }

    public override void UnsubscribeSettingsEvents(SettingsEditSession settings)
    {
        settings.GameplayChanged -= OnGameplaySettingsChanged;
    }

    public override void Sync(SettingsEditSession? settings)
    {
        SyncGameplaySettings(settings?.Gameplay ?? GameplaySettings.Default);
    }

    private void SyncGameplaySettings(GameplaySettings gameplay)
    {
        if (_mouseSensitivitySlider is null ||
            _mouseSensitivityValueLabel is null ||
            _fieldOfViewSlider is null ||
            _fieldOfViewValueLabel is null ||
            _invertMouseYCheckBox is null ||
            _runInputModeOption is null ||
            _crouchInputModeOption is null)
        {
            return;
        }

        // Values are set inside SyncControls so the handlers see IsSyncing and do not echo them
        // back as draft edits. Selections are made by item id, which matches the enum values used
        // as ids.
        SyncControls(() =>
        {
            _mouseSensitivitySlider.Value = gameplay.MouseSensitivity;
            _fieldOfViewSlider.Value = gameplay.FieldOfViewDegrees;
            _invertMouseYCheckBox.ButtonPressed = gameplay.InvertMouseY;
            SettingsUiHelpers.SelectOptionById(_runInputModeOption, (int)gameplay.RunInputMode);
            SettingsUiHelpers.SelectOptionById(_crouchInputModeOption, (int)gameplay.CrouchInputMode);
        });

        // Labels are set here because the slider handlers return before updating them while
        // syncing.
        _mouseSensitivityValueLabel.Text = FormatSensitivity(gameplay.MouseSensitivity);
        _fieldOfViewValueLabel.Text = FormatFieldOfView(gameplay.FieldOfViewDegrees);
    }

    private void OnGameplaySettingsChanged(GameplaySettings gameplay)
    {
        SyncGameplaySettings(gameplay);
    }

    private void OnMouseSensitivityChanged(double value)
    {
        if (IsSyncing)
        {
            return;
        }

        // The label is refreshed during the drag, since outside a sync only this handler updates
        // it.
        float sensitivity = (float)value;
        if (_mouseSensitivityValueLabel is not null)
        {
            _mouseSensitivityValueLabel.Text = FormatSensitivity(sensitivity);
        }

        EditDraftSettings(settings => settings.SetMouseSensitivity(sensitivity));
    }

    private void OnFieldOfViewChanged(double value)
    {
        if (IsSyncing)
        {
            return;
        }

        float fieldOfView = (float)value;
        if (_fieldOfViewValueLabel is not null)
        {
            _fieldOfViewValueLabel.Text = FormatFieldOfView(fieldOfView);
        }

        EditDraftSettings(settings => settings.SetFieldOfViewDegrees(fieldOfView));
    }

    private void OnInvertMouseYToggled(bool enabled)
    {
        if (IsSyncing)
        {
            return;
        }

        EditDraftSettings(settings => settings.SetInvertMouseY(enabled));
    }

    private void OnRunInputModeSelected(long index)
    {
        if (IsSyncing || _runInputModeOption is null)
        {
            return;
        }

        // The item id, not the index, carries the enum value, so the order of items in
        // PopulateInputModeOptions does not change which mode is stored.
        var mode = (BinaryInputMode)_runInputModeOption.GetItemId((int)index);
        EditDraftSettings(settings => settings.SetRunInputMode(mode));
    }

    private void OnCrouchInputModeSelected(long index)
    {
        if (IsSyncing || _crouchInputModeOption is null)
        {
            return;
        }

        var mode = (BinaryInputMode)_crouchInputModeOption.GetItemId((int)index);
        EditDraftSettings(settings => settings.SetCrouchInputMode(mode));
    }

    private static void PopulateInputModeOptions(OptionButton option)
    {
        // Clearing first lets repeated calls rebuild the list instead of appending duplicate
        // items.
        option.Clear();
        // Each item's id is its BinaryInputMode value; both selecting and reading go through ids.
        option.AddItem("Hold", (int)BinaryInputMode.Hold);
        option.AddItem("Toggle", (int)BinaryInputMode.Toggle);
    }

    private static string FormatSensitivity(float value)
    {
        // Shows sensitivity as a multiple of the default with two decimals. A value 1.5 times the
        // default shows "1.50x", and the default itself shows "1.00x".
        return $"{value / GameplaySettings.DefaultMouseSensitivity:0.00}x";
    }

    private static string FormatFieldOfView(float value)
    {
        // Example: 89.6 rounds to 90 and shows "90 deg".
        return $"{Mathf.RoundToInt(value)} deg";
    }
}
