/*
 * Connects the Graphics page of a Godot settings screen to a SettingsEditSession, in both
 * directions. Bind looks up the controls by scene-unique name, ConfigureControls sets slider
 * ranges, and PopulateOptions fills the dropdowns with enum values as item ids. User edits go from
 * the UI event handlers into EditDraftSettings. Session changes come back through GraphicsChanged
 * into SyncGraphicsSettings, which writes every control inside SyncControls; each handler returns
 * early while IsSyncing is set, so those writes are not sent back as edits. The render scale
 * dropdown is rebuilt during sync rather than in PopulateOptions, because its list depends on the
 * current scale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ButlersMansion.Core.Settings;
using Godot;

namespace ButlersMansion.UI.Settings;

/// <summary>
/// Every handler below has the same shape: ignore the event while syncing, read the new value from
/// the control, and pass one setter call to EditDraftSettings.
/// </summary>
internal sealed class GraphicsSettingsSection : SettingsSection
{
    /// <summary>
    /// Ascending fixed render scales offered in the dropdown. BuildRenderScaleOptions returns this
    /// array as is when the current scale matches an entry. Otherwise it adds one extra entry in
    /// sorted position.
    /// </summary>
    private static readonly RenderScaleOption[] DefaultRenderScaleOptions =
    [
        new(0.50f, "50% - Performance"),
        new(0.59f, "59% - Balanced"),
        new(0.67f, "67% - Quality"),
        new(0.77f, "77% - Ultra Quality"),
        new(0.85f, "85%"),
        new(1.0f, "100% - Native"),
    ];

    private OptionButton? _qualityPresetOption;
    private OptionButton? _renderScaleModeOption;
    private OptionButton? _renderScaleOption;
    private HSlider? _fsrSharpnessSlider;
    private Label? _fsrSharpnessValueLabel;
    private OptionButton? _msaa3DOption;
    private OptionButton? _screenSpaceAAOption;
    private CheckBox? _temporalAACheckBox;
    private OptionButton? _anisotropicFilteringOption;
    private OptionButton? _shadowQualityOption;
    private OptionButton? _geometryDetailOption;
    private CheckBox? _debandingCheckBox;
    private HSlider? _brightnessSlider;
    private Label? _brightnessValueLabel;
    private HSlider? _contrastSlider;
    private Label? _contrastValueLabel;
    private HSlider? _saturationSlider;
    private Label? _saturationValueLabel;
    /// <summary>
    /// Scales parallel to the render scale dropdown items, by position. Those items are added
    /// without ids, so this list is the only way to map a selected index back to a scale, and a
    /// scale back to an index.
    /// </summary>
    private readonly List<float> _renderScaleChoices = new();
    /// <summary>
    /// Joined scale strings of the list currently shown in the render scale dropdown. A built list
    /// always holds at least the six defaults, so the initial value never matches and the first
    /// sync always fills the dropdown.
    /// </summary>
    private string _renderScaleOptionsSignature = string.Empty;

    public GraphicsSettingsSection(Control root)
        : base(root, "Graphics")
    {
    }

    /// <summary>
    /// The "%" prefix is Godot's scene-unique-name lookup. The result comes from AllPresent over
    /// all eighteen lookups. SubscribeUiEvents dereferences every field with "!", so it depends on
    /// this having found them.
    /// </summary>
    public override bool Bind()
    {
        _qualityPresetOption = Find<OptionButton>("%QualityPresetOption");
        _renderScaleModeOption = Find<OptionButton>("%RenderScaleModeOption");
        _renderScaleOption = Find<OptionButton>("%RenderScaleOption");
        _fsrSharpnessSlider = Find<HSlider>("%FsrSharpnessSlider");
        _fsrSharpnessValueLabel = Find<Label>("%FsrSharpnessValueLabel");
        _msaa3DOption = Find<OptionButton>("%Msaa3DOption");
        _screenSpaceAAOption = Find<OptionButton>("%ScreenSpaceAAOption");
        _temporalAACheckBox = Find<CheckBox>("%TemporalAACheckBox");
        _anisotropicFilteringOption = Find<OptionButton>("%AnisotropicFilteringOption");
        _shadowQualityOption = Find<OptionButton>("%ShadowQualityOption");
        _geometryDetailOption = Find<OptionButton>("%GeometryDetailOption");
        _debandingCheckBox = Find<CheckBox>("%DebandingCheckBox");
        _brightnessSlider = Find<HSlider>("%BrightnessSlider");
        _brightnessValueLabel = Find<Label>("%BrightnessValueLabel");
        _contrastSlider = Find<HSlider>("%ContrastSlider");
        _contrastValueLabel = Find<Label>("%ContrastValueLabel");
        _saturationSlider = Find<HSlider>("%SaturationSlider");
        _saturationValueLabel = Find<Label>("%SaturationValueLabel");

        return AllPresent(
            _qualityPresetOption,
            _renderScaleModeOption,
            _renderScaleOption,
            _fsrSharpnessSlider,
            _fsrSharpnessValueLabel,
            _msaa3DOption,
            _screenSpaceAAOption,
            _temporalAACheckBox,
            _anisotropicFilteringOption,
            _shadowQualityOption,
            _geometryDetailOption,
            _debandingCheckBox,
            _brightnessSlider,
            _brightnessValueLabel,
            _contrastSlider,
            _contrastValueLabel,
            _saturationSlider,
            _saturationValueLabel);
    }

    public override void ConfigureControls()
    {
        // The FSR slider takes its limits from separate GraphicsSettings constants, so it is set
        // here rather than through ConfigureScalarSlider. The step of 0.05 means two decimals are
        // enough for the value label.
        if (_fsrSharpnessSlider != null)
        {
            _fsrSharpnessSlider.MinValue = GraphicsSettings.MinFsrSharpness;
            _fsrSharpnessSlider.MaxValue = GraphicsSettings.MaxFsrSharpness;
            _fsrSharpnessSlider.Step = 0.05;
        }

        ConfigureScalarSlider(_brightnessSlider, GraphicsSettings.MinBrightness, GraphicsSettings.MaxBrightness);
        ConfigureScalarSlider(_contrastSlider, GraphicsSettings.MinContrast, GraphicsSettings.MaxContrast);
        ConfigureScalarSlider(_saturationSlider, GraphicsSettings.MinSaturation, GraphicsSettings.MaxSaturation);
    }

    /// <summary>
    /// Applies the shared 0.05 step and the given range. A slider that was not found is skipped
    /// without error.
    /// </summary>
    private static void ConfigureScalarSlider(HSlider? slider, float minValue, float maxValue)
    {
        if (slider == null)
        {
            return;
        }

        slider.MinValue = minValue;
        slider.MaxValue = maxValue;
        slider.Step = 0.05;
    }

    /// <summary>
    /// If any one of these seven dropdowns is missing, none is filled. The render scale dropdown is
    /// absent from this check because PopulateRenderScaleOptions fills it during sync.
    /// </summary>
    public override void PopulateOptions()
    {
        if (
            _qualityPresetOption == null
            || _renderScaleModeOption == null
            || _msaa3DOption == null
            || _screenSpaceAAOption == null
            || _anisotropicFilteringOption == null
            || _shadowQualityOption == null
            || _geometryDetailOption == null
        )
        {
            return;
        }

        // Each item's id is the enum value, and sync and the handlers both go by id, so the
        // display order of items can change without breaking either one.
        _qualityPresetOption.Clear();
        _qualityPresetOption.AddItem("Custom", (int)GraphicsQualityPreset.Custom);
        _qualityPresetOption.AddItem("Low", (int)GraphicsQualityPreset.Low);
        _qualityPresetOption.AddItem("Medium", (int)GraphicsQualityPreset.Medium);
        _qualityPresetOption.AddItem("High", (int)GraphicsQualityPreset.High);
        _qualityPresetOption.AddItem("Ultra", (int)GraphicsQualityPreset.Ultra);

        _renderScaleModeOption.Clear();
        _renderScaleModeOption.AddItem("Bilinear", (int)RenderScalingMode.Bilinear);
        _renderScaleModeOption.AddItem("FSR 1.0", (int)RenderScalingMode.Fsr1);
        _renderScaleModeOption.AddItem("FSR 2.2", (int)RenderScalingMode.Fsr2);

        _msaa3DOption.Clear();
        _msaa3DOption.AddItem("Disabled", (int)MsaaQuality.Disabled);
        _msaa3DOption.AddItem("2x", (int)MsaaQuality.X2);
        _msaa3DOption.AddItem("4x", (int)MsaaQuality.X4);
        _msaa3DOption.AddItem("8x", (int)MsaaQuality.X8);

        _screenSpaceAAOption.Clear();
        _screenSpaceAAOption.AddItem("Disabled", (int)ScreenSpaceAntiAliasing.Disabled);
        _screenSpaceAAOption.AddItem("FXAA", (int)ScreenSpaceAntiAliasing.Fxaa);
        _screenSpaceAAOption.AddItem("SMAA", (int)ScreenSpaceAntiAliasing.Smaa);

        _anisotropicFilteringOption.Clear();
        _anisotropicFilteringOption.AddItem("Disabled", (int)AnisotropicFilteringQuality.Disabled);
        _anisotropicFilteringOption.AddItem("2x", (int)AnisotropicFilteringQuality.X2);
        _anisotropicFilteringOption.AddItem("4x", (int)AnisotropicFilteringQuality.X4);
        _anisotropicFilteringOption.AddItem("8x", (int)AnisotropicFilteringQuality.X8);
        _anisotropicFilteringOption.AddItem("16x", (int)AnisotropicFilteringQuality.X16);

        _shadowQualityOption.Clear();
        _shadowQualityOption.AddItem("Low", (int)ShadowQuality.Low);
        _shadowQualityOption.AddItem("Medium", (int)ShadowQuality.Medium);
        _shadowQualityOption.AddItem("High", (int)ShadowQuality.High);
        _shadowQualityOption.AddItem("Ultra", (int)ShadowQuality.Ultra);

        _geometryDetailOption.Clear();
        _geometryDetailOption.AddItem("Low", (int)GeometryDetail.Low);
        _geometryDetailOption.AddItem("Medium", (int)GeometryDetail.Medium);
        _geometryDetailOption.AddItem("High", (int)GeometryDetail.High);
    }

    /// <summary>
    /// The "!" operators throw if Bind did not find a control, so this must only run after a
    /// successful Bind.
    /// </summary>
    public override void SubscribeUiEvents()
    {
        _qualityPresetOption!.ItemSelected += OnQualityPresetSelected;
        _renderScaleModeOption!.ItemSelected += OnRenderScaleModeSelected;
        _renderScaleOption!.ItemSelected += OnRenderScaleSelected;
        _fsrSharpnessSlider!.ValueChanged += OnFsrSharpnessChanged;
        _msaa3DOption!.ItemSelected += OnMsaa3DSelected;
        _screenSpaceAAOption!.ItemSelected += OnScreenSpaceAASelected;
        _temporalAACheckBox!.Toggled += OnTemporalAAToggled;
        _anisotropicFilteringOption!.ItemSelected += OnAnisotropicFilteringSelected;
        _shadowQualityOption!.ItemSelected += OnShadowQualitySelected;
        _geometryDetailOption!.ItemSelected += OnGeometryDetailSelected;
        _debandingCheckBox!.Toggled += OnDebandingToggled;
        _brightnessSlider!.ValueChanged += OnBrightnessChanged;
        _contrastSlider!.ValueChanged += OnContrastChanged;
        _saturationSlider!.ValueChanged += OnSaturationChanged;
    }

    /// <summary>
    /// Null-checked one control at a time, unlike subscribe, so teardown still works after a
    /// partial Bind.
    /// </summary>
    public override void UnsubscribeUiEvents()
    {
        if (_qualityPresetOption != null)
        {
            _qualityPresetOption.ItemSelected -= OnQualityPresetSelected;
        }

        if (_renderScaleModeOption != null)
        {
            _renderScaleModeOption.ItemSelected -= OnRenderScaleModeSelected;
        }

        if (_renderScaleOption != null)
        {
            _renderScaleOption.ItemSelected -= OnRenderScaleSelected;
        }

        if (_fsrSharpnessSlider != null)
        {
            _fsrSharpnessSlider.ValueChanged -= OnFsrSharpnessChanged;
        }

        if (_msaa3DOption != null)
        {
            _msaa3DOption.ItemSelected -= OnMsaa3DSelected;
        }

        if (_screenSpaceAAOption != null)
        {
            _screenSpaceAAOption.ItemSelected -= OnScreenSpaceAASelected;
        }

        if (_temporalAACheckBox != null)
        {
            _temporalAACheckBox.Toggled -= OnTemporalAAToggled;
        }

        if (_anisotropicFilteringOption != null)
        {
            _anisotropicFilteringOption.ItemSelected -= OnAnisotropicFilteringSelected;
        }

        if (_shadowQualityOption != null)
        {
            _shadowQualityOption.ItemSelected -= OnShadowQualitySelected;
        }

        if (_geometryDetailOption != null)
        {
            _geometryDetailOption.ItemSelected -= OnGeometryDetailSelected;
        }

        if (_debandingCheckBox != null)
        {
            _debandingCheckBox.Toggled -= OnDebandingToggled;
        }

        if (_brightnessSlider != null)
        {
            _brightnessSlider.ValueChanged -= OnBrightnessChanged;
        }

        if (_contrastSlider != null)
        {
            _contrastSlider.ValueChanged -= OnContrastChanged;
        }

        if (_saturationSlider != null)
        {
            _saturationSlider.ValueChanged -= OnSaturationChanged;
        }
    }

    /// <summary>
    /// Session-side changes, including those caused by this page's own edits, come back in through
    /// OnGraphicsSettingsChanged and resync the controls.
    /// </summary>
    public override void SubscribeSettingsEvents(SettingsEditSession settings)
    {
        settings.GraphicsChanged += OnGraphicsSettingsChanged;
    }

    public override void UnsubscribeSettingsEvents(SettingsEditSession settings)
    {
        settings.GraphicsChanged -= OnGraphicsSettingsChanged;
    }

    /// <summary>
    /// A null session falls back to GraphicsSettings.Default, so the controls still show defined
    /// values.
    /// </summary>
    public override void Sync(SettingsEditSession settings)
    {
        SyncGraphicsSettings(settings?.Graphics ?? GraphicsSettings.Default);
    }

    /// <summary>
    /// All eighteen controls must be present; if any is missing, nothing is synced.
    /// </summary>
    private void SyncGraphicsSettings(GraphicsSettings graphics)
    {
        if (
            _qualityPresetOption == null
            || _renderScaleModeOption == null
            || _renderScaleOption == null
            || _fsrSharpnessSlider == null
            || _fsrSharpnessValueLabel == null
            || _msaa3DOption == null
            || _screenSpaceAAOption == null
            || _temporalAACheckBox == null
            || _anisotropicFilteringOption == null
            || _shadowQualityOption == null
            || _geometryDetailOption == null
            || _debandingCheckBox == null
            || _brightnessSlider == null
            || _brightnessValueLabel == null
            || _contrastSlider == null
            || _contrastValueLabel == null
            || _saturationSlider == null
            || _saturationValueLabel == null
        )
        {
            return;
        }

        SyncControls(() =>
        {
            // This must run before the render scale selection below. FindRenderScaleChoiceIndex
            // searches _renderScaleChoices, which this call may just have rebuilt to include a
            // non-default current scale.
            PopulateRenderScaleOptions(graphics);
            SettingsUiHelpers.SelectOptionById(_qualityPresetOption, (int)graphics.QualityPreset);
            SettingsUiHelpers.SelectOptionById(_renderScaleModeOption, (int)graphics.RenderScaleMode);
            // The render scale is selected by position, not id; the index is -1 when the scale is
            // not in the list.
            SettingsUiHelpers.SelectOptionByIndex(_renderScaleOption, FindRenderScaleChoiceIndex(graphics.RenderScale));
            _fsrSharpnessSlider.Value = graphics.FsrSharpness;
            SettingsUiHelpers.SelectOptionById(_msaa3DOption, (int)graphics.Msaa3D);
            SettingsUiHelpers.SelectOptionById(_screenSpaceAAOption, (int)graphics.ScreenSpaceAA);
            _temporalAACheckBox.ButtonPressed = graphics.TemporalAntiAliasing;
            SettingsUiHelpers.SelectOptionById(_anisotropicFilteringOption, (int)graphics.AnisotropicFiltering);
            SettingsUiHelpers.SelectOptionById(_shadowQualityOption, (int)graphics.ShadowQuality);
            SettingsUiHelpers.SelectOptionById(_geometryDetailOption, (int)graphics.GeometryDetail);
            _debandingCheckBox.ButtonPressed = graphics.Debanding;
            _brightnessSlider.Value = graphics.Brightness;
            _contrastSlider.Value = graphics.Contrast;
            _saturationSlider.Value = graphics.Saturation;
        });

        // The value labels are written outside the SyncControls block. The slider handlers that
        // normally refresh them return early during sync, so without these lines the labels would
        // show stale values.
        _fsrSharpnessValueLabel.Text = FormatFsrSharpness(graphics.FsrSharpness);
        _brightnessValueLabel.Text = FormatScalar(graphics.Brightness);
        _contrastValueLabel.Text = FormatScalar(graphics.Contrast);
        _saturationValueLabel.Text = FormatScalar(graphics.Saturation);
    }

    private void OnGraphicsSettingsChanged(GraphicsSettings graphics)
    {
        SyncGraphicsSettings(graphics);
    }

    private void OnQualityPresetSelected(long index)
    {
        if (IsSyncing || _qualityPresetOption == null)
        {
            return;
        }

        // The item id, not the index, is the enum value. For example, index 0 is "Custom" and its
        // id is (int)GraphicsQualityPreset.Custom.
        var preset = (GraphicsQualityPreset)_qualityPresetOption.GetItemId((int)index);
        EditDraftSettings(settings => settings.SetGraphicsQualityPreset(preset));
    }

    private void OnRenderScaleModeSelected(long index)
    {
        if (IsSyncing || _renderScaleModeOption == null)
        {
            return;
        }

        var mode = (RenderScalingMode)_renderScaleModeOption.GetItemId((int)index);
        EditDraftSettings(settings => settings.SetRenderScaleMode(mode));
    }

    /// <summary>
    /// Render scale items carry no ids, so the index is looked up in _renderScaleChoices instead of
    /// through GetItemId.
    /// </summary>
    private void OnRenderScaleSelected(long index)
    {
        if (IsSyncing)
        {
            return;
        }

        var selectedIndex = (int)index;
        // Guards against indices the list cannot map, such as -1 when nothing is selected.
        if (selectedIndex < 0 || selectedIndex >= _renderScaleChoices.Count)
        {
            return;
        }

        var renderScale = _renderScaleChoices[selectedIndex];
        EditDraftSettings(settings => settings.SetRenderScale(renderScale));
    }

    private void OnFsrSharpnessChanged(double value)
    {
        if (IsSyncing)
        {
            return;
        }

        // The label is updated at once during a drag, before the edit is applied; the later resync
        // also writes it.
        var sharpness = (float)value;
        if (_fsrSharpnessValueLabel != null)
        {
            _fsrSharpnessValueLabel.Text = FormatFsrSharpness(sharpness);
        }

        EditDraftSettings(settings => settings.SetFsrSharpness(sharpness));
    }

    private void OnMsaa3DSelected(long index)
    {
        if (IsSyncing || _msaa3DOption == null)
        {
            return;
        }

        // The ids from PopulateOptions are cast straight back to MsaaQuality.
        var quality = (MsaaQuality)_msaa3DOption.GetItemId((int)index);
        EditDraftSettings(settings => settings.SetMsaa3D(quality));
    }

    private void OnScreenSpaceAASelected(long index)
    {
        if (IsSyncing || _screenSpaceAAOption == null)
        {
            return;
        }

        var mode = (ScreenSpaceAntiAliasing)_screenSpaceAAOption.GetItemId((int)index);
        EditDraftSettings(settings => settings.SetScreenSpaceAA(mode));
    }

    /// <summary>
    /// The checkbox state is passed on unchanged.
    /// </summary>
    private void OnTemporalAAToggled(bool enabled)
    {
        if (IsSyncing)
        {
            return;
        }

        EditDraftSettings(settings => settings.SetTemporalAntiAliasing(enabled));
    }

    private void OnAnisotropicFilteringSelected(long index)
    {
        if (IsSyncing || _anisotropicFilteringOption == null)
        {
            return;
        }

        // Same id-to-enum mapping as the other dropdown handlers; with the items above, "16x" maps
        // to AnisotropicFilteringQuality.X16.
        var quality = (AnisotropicFilteringQuality)_anisotropicFilteringOption.GetItemId((int)index);
        EditDraftSettings(settings => settings.SetAnisotropicFiltering(quality));
    }

    private void OnShadowQualitySelected(long index)
    {
        if (IsSyncing || _shadowQualityOption == null)
        {
            return;
        }

        var quality = (ShadowQuality)_shadowQualityOption.GetItemId((int)index);
        EditDraftSettings(settings => settings.SetShadowQuality(quality));
    }

    private void OnGeometryDetailSelected(long index)
    {
        if (IsSyncing || _geometryDetailOption == null)
        {
            return;
        }

        var detail = (GeometryDetail)_geometryDetailOption.GetItemId((int)index);
        EditDraftSettings(settings => settings.SetGeometryDetail(detail));
    }

    private void OnDebandingToggled(bool enabled)
    {
        if (IsSyncing)
        {
            return;
        }

        EditDraftSettings(settings => settings.SetDebanding(enabled));
    }

    private void OnBrightnessChanged(double value)
    {
        if (IsSyncing)
        {
            return;
        }

        // Works like the FSR handler: the label gets two invariant decimals, then the value goes
        // to the draft.
        var brightness = (float)value;
        if (_brightnessValueLabel != null)
        {
            _brightnessValueLabel.Text = FormatScalar(brightness);
        }

        EditDraftSettings(settings => settings.SetBrightness(brightness));
    }

    private void OnContrastChanged(double value)
    {
        if (IsSyncing)
        {
            return;
        }

        // Same pattern as brightness: label first, then the draft setter.
        var contrast = (float)value;
        if (_contrastValueLabel != null)
        {
            _contrastValueLabel.Text = FormatScalar(contrast);
        }

        EditDraftSettings(settings => settings.SetContrast(contrast));
    }

    private void OnSaturationChanged(double value)
    {
        if (IsSyncing)
        {
            return;
        }

        // Same pattern as brightness, for saturation.
        var saturation = (float)value;
        if (_saturationValueLabel != null)
        {
            _saturationValueLabel.Text = FormatScalar(saturation);
        }

        EditDraftSettings(settings => settings.SetSaturation(saturation));
    }

    private void PopulateRenderScaleOptions(GraphicsSettings graphics)
    {
        if (_renderScaleOption == null)
        {
            return;
        }

        // Rebuilds only when the list of scales would change. For a current scale of 0.72, the
        // signature is "0.5|0.59|0.67|0.72|0.77|0.85|1". Moving to 0.67 gives the six defaults, so
        // the signature changes and the "72%" entry is dropped. Moving between two defaults leaves
        // the list untouched.
        var options = BuildRenderScaleOptions(graphics.RenderScale);
        var signature = string.Join(
            "|",
            options.Select(option => option.Scale.ToString("0.##", CultureInfo.InvariantCulture)));
        if (_renderScaleOptionsSignature == signature)
        {
            return;
        }

        // The dropdown and _renderScaleChoices are cleared and refilled together, so their
        // positions stay aligned.
        _renderScaleOption.Clear();
        _renderScaleChoices.Clear();
        foreach (var option in options)
        {
            _renderScaleOption.AddItem(option.Label);
            _renderScaleChoices.Add(option.Scale);
        }

        _renderScaleOptionsSignature = signature;
    }

    private int FindRenderScaleChoiceIndex(float scale)
    {
        // Matches within 0.001 rather than exactly, because the scales are floats. Returns -1 when
        // no choice is close enough.
        return _renderScaleChoices.FindIndex(choice => Mathf.Abs(choice - scale) < 0.001f);
    }

    private static RenderScaleOption[] BuildRenderScaleOptions(float currentScale)
    {
        // Uses the same 0.001 tolerance as FindRenderScaleChoiceIndex, so a scale accepted here as
        // a default is always found there as well.
        if (DefaultRenderScaleOptions.Any(option => Mathf.Abs(option.Scale - currentScale) < 0.001f))
        {
            return DefaultRenderScaleOptions;
        }

        // A non-default scale is added with a plain percentage label and sorted into place. For
        // example, 0.72 becomes "72%" between "67% - Quality" and "77% - Ultra Quality".
        return DefaultRenderScaleOptions
            .Append(new RenderScaleOption(currentScale, FormatRenderScale(currentScale)))
            .OrderBy(option => option.Scale)
            .ToArray();
    }

    private static string FormatRenderScale(float scale)
    {
        // Scales to a whole percent with Godot's rounding: 0.72 becomes "72%".
        return $"{Mathf.RoundToInt(scale * 100.0f)}%";
    }

    private static string FormatFsrSharpness(float sharpness)
    {
        // Invariant culture keeps "." as the decimal point whatever the system locale; 1.5 becomes
        // "1.50".
        return sharpness.ToString("0.00", CultureInfo.InvariantCulture);
    }

    private static string FormatScalar(float value)
    {
        // Same format as FormatFsrSharpness, used for brightness, contrast and saturation labels.
        return value.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Pairs a render scale with its dropdown text. Only Scale is used for matching and for the
    /// signature.
    /// </summary>
    private readonly record struct RenderScaleOption(float Scale, string Label);
}
