/*
 * Binds the Video tab's three option buttons and keeps them in step with a SettingsEditSession in
 * both directions. A user selection becomes a draft edit through EditDraftSettings. Sync calls and
 * GraphicsChanged events write the graphics values back into the buttons inside SyncControls, and
 * the selection handlers return early while IsSyncing is set. Window mode and VSync items carry
 * enum values as item ids. Frame-rate items are matched by position against _frameRateChoices, a
 * list rebuilt only when the set of rates changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ButlersMansion.Core.Settings;
using Godot;

namespace ButlersMansion.UI.Settings;

/// <summary>Owns the Video tab: window mode, VSync, and frame rate.</summary>
internal sealed class VideoSettingsSection : SettingsSection
{
    /// <summary>
    /// Preset rates for the frame-rate list, with 0 meaning no cap. A stored limit outside this set
    /// gets its own extra entry from BuildFrameRateOptions.
    /// </summary>
    private static readonly FrameRateOption[] DefaultFrameRateOptions =
    [
        new(0, "Unlimited"),
        new(30, "30 FPS"),
        new(60, "60 FPS"),
        new(75, "75 FPS"),
        new(90, "90 FPS"),
        new(120, "120 FPS"),
        new(144, "144 FPS"),
        new(165, "165 FPS"),
        new(240, "240 FPS"),
    ];

    /// <summary>
    /// FPS value for each frame-rate item, in item order. Those items are added without ids, so a
    /// selected index maps to a rate only through this list.
    /// </summary>
    private readonly List<int> _frameRateChoices = new();

    private OptionButton? _windowModeOption;
    private OptionButton? _vSyncOption;
    private OptionButton? _frameRateOption;
    /// <summary>
    /// FPS values of the items last added, joined with pipes, such as
    /// "0|30|60|75|90|120|144|165|240". Empty until the first populate, so the first sync always
    /// builds the items.
    /// </summary>
    private string _frameRateOptionsSignature = string.Empty;

    public VideoSettingsSection(Control root) : base(root, "Video")
    {
    }

    public override bool Bind()
    {
        _windowModeOption = Find<OptionButton>("%WindowModeOption");
        _vSyncOption = Find<OptionButton>("%VSyncOption");
        _frameRateOption = Find<OptionButton>("%FrameRateOption");

        if (!AllPresent(_windowModeOption, _vSyncOption, _frameRateOption))
        {
            return false;
        }

        return true;
    }

    public override void PopulateOptions()
    {
        // The frame-rate button is not filled here, because its items depend on the current limit
        // and are built during sync.
        if (_windowModeOption is null || _vSyncOption is null)
        {
            return;
        }

        _windowModeOption.Clear();
        // Each enum value is stored as the item id, so the handlers and SelectOptionById go by id
        // rather than by position.
        _windowModeOption.AddItem("Windowed", (int)WindowDisplayMode.Windowed);
        _windowModeOption.AddItem("Fullscreen", (int)WindowDisplayMode.Fullscreen);
        _windowModeOption.AddItem("Exclusive Fullscreen", (int)WindowDisplayMode.ExclusiveFullscreen);

        _vSyncOption.Clear();
        _vSyncOption.AddItem("Disabled", (int)VSyncSetting.Disabled);
        _vSyncOption.AddItem("Enabled", (int)VSyncSetting.Enabled);
        _vSyncOption.AddItem("Adaptive", (int)VSyncSetting.Adaptive);
        _vSyncOption.AddItem("Mailbox", (int)VSyncSetting.Mailbox);
    }

    public override void SubscribeUiEvents()
    {
        // The null-forgiving operators rely on Bind having returned true first.
        _windowModeOption!.ItemSelected += OnWindowModeSelected;
        _vSyncOption!.ItemSelected += OnVSyncSelected;
        _frameRateOption!.ItemSelected += OnFrameRateSelected;
    }

    public override void UnsubscribeUiEvents()
    {
        if (_windowModeOption is not null)
        {
            _windowModeOption.ItemSelected -= OnWindowModeSelected;
        }

        if (_vSyncOption is not null)
        {
            _vSyncOption.ItemSelected -= OnVSyncSelected;
        }

        if (_frameRateOption is not null)
        {
            _frameRateOption.ItemSelected -= OnFrameRateSelected;
        }
    }

    public override void SubscribeSettingsEvents(SettingsEditSession settings)
    {
        settings.GraphicsChanged += OnGraphicsSettingsChanged;
    }

    public override void UnsubscribeSettingsEvents(SettingsEditSession settings)
    {
        settings.GraphicsChanged -= OnGraphicsSettingsChanged;
    }

    public override void Sync(SettingsEditSession? settings)
    {
        // With no session, the controls show GraphicsSettings.Default.
        SyncGraphicsSettings(settings?.Graphics ?? GraphicsSettings.Default);
    }

    private void SyncGraphicsSettings(GraphicsSettings graphics)
    {
        if (_windowModeOption is null || _vSyncOption is null || _frameRateOption is null)
        {
            return;
        }

        SyncControls(() =>
        {
            // Items must be rebuilt before the index lookup below, since a non-preset limit only
            // has an entry after this; otherwise IndexOf finds nothing and returns -1.
            PopulateFrameRateOptions(graphics);
            SettingsUiHelpers.SelectOptionById(_windowModeOption, (int)graphics.WindowMode);
            SettingsUiHelpers.SelectOptionById(_vSyncOption, (int)graphics.VSyncMode);
            SettingsUiHelpers.SelectOptionByIndex(_frameRateOption, FindFrameRateChoiceIndex(graphics.FrameRateLimit));
        });
    }

    private void OnGraphicsSettingsChanged(GraphicsSettings graphics)
    {
        SyncGraphicsSettings(graphics);
    }

    private void OnWindowModeSelected(long index)
    {
        if (IsSyncing || _windowModeOption is null)
        {
            return;
        }

        // Converts the position to the stored item id and casts it back to the enum.
        var mode = (WindowDisplayMode)_windowModeOption.GetItemId((int)index);
        EditDraftSettings(settings => settings.SetWindowMode(mode));
    }

    private void OnVSyncSelected(long index)
    {
        if (IsSyncing || _vSyncOption is null)
        {
            return;
        }

        var mode = (VSyncSetting)_vSyncOption.GetItemId((int)index);
        EditDraftSettings(settings => settings.SetVSyncMode(mode));
    }

    private void OnFrameRateSelected(long index)
    {
        if (IsSyncing)
        {
            return;
        }

        var choiceIndex = (int)index;
        // An index outside _frameRateChoices is ignored instead of throwing.
        if (choiceIndex < 0 || choiceIndex >= _frameRateChoices.Count)
        {
            return;
        }

        var frameRateLimit = _frameRateChoices[choiceIndex];
        EditDraftSettings(settings => settings.SetFrameRateLimit(frameRateLimit));
    }

    private void PopulateFrameRateOptions(GraphicsSettings graphics)
    {
        if (_frameRateOption is null)
        {
            return;
        }

        var options = BuildFrameRateOptions(graphics.FrameRateLimit);
        // For a limit of 100 this gives "0|30|60|75|90|100|120|144|165|240". Invariant culture
        // keeps the digits the same on every locale.
        var optionsSignature = string.Join(
            "|",
            options.Select(option => option.Fps.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        // When the rates are unchanged, the existing items are kept rather than cleared and
        // re-added on every sync.
        if (_frameRateOptionsSignature == optionsSignature)
        {
            return;
        }

        // Both lists are cleared and filled in the same loop, so item positions and
        // _frameRateChoices stay aligned.
        _frameRateOption.Clear();
        _frameRateChoices.Clear();
        foreach (var option in options)
        {
            _frameRateOption.AddItem(option.Label);
            _frameRateChoices.Add(option.Fps);
        }

        _frameRateOptionsSignature = optionsSignature;
    }

    /// <summary>
    /// Returns -1 when the rate has no entry.
    /// </summary>
    private int FindFrameRateChoiceIndex(int fps)
    {
        return _frameRateChoices.IndexOf(fps);
    }

    private static FrameRateOption[] BuildFrameRateOptions(int currentFps)
    {
        // For a preset rate, the shared static array is returned as is.
        if (DefaultFrameRateOptions.Any(option => option.Fps == currentFps))
        {
            return DefaultFrameRateOptions;
        }

        // Sorting maps 0 to int.MinValue so Unlimited stays first. A limit of 100 lands between 90
        // and 120, labelled "100 FPS".
        return DefaultFrameRateOptions
            .Append(new FrameRateOption(currentFps, FormatFrameRate(currentFps)))
            .OrderBy(option => option.Fps == 0 ? int.MinValue : option.Fps)
            .ToArray();
    }

    /// <summary>
    /// Zero or any negative rate is labelled Unlimited.
    /// </summary>
    private static string FormatFrameRate(int fps)
    {
        return fps <= 0 ? "Unlimited" : $"{fps} FPS";
    }

    private readonly record struct FrameRateOption(int Fps, string Label);
}
