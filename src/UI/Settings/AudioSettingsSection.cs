/*
 * Connects the audio page of the settings screen to a settings edit session. It binds scene
 * controls, builds the output-device dropdown from the devices the AudioServer reports, and turns
 * slider and dropdown changes into draft edits. Sync calls and AudioChanged events push stored
 * values back into the controls inside SyncControls. Every UI handler returns early while
 * IsSyncing is set, so those pushes are not written back as new edits. Bind must succeed before
 * SubscribeUiEvents, which dereferences every control without checks. When no session is present,
 * AudioSettings.Default supplies the values shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ButlersMansion.Core.Settings;
using Godot;

namespace ButlersMansion.UI.Settings;

internal sealed class AudioSettingsSection : SettingsSection
{
    private OptionButton? _outputDeviceOption;
    private Button? _refreshOutputDevicesButton;
    private HSlider? _masterVolumeSlider;
    private HSlider? _musicVolumeSlider;
    private HSlider? _sfxVolumeSlider;
    private Label? _masterVolumeValueLabel;
    private Label? _musicVolumeValueLabel;
    private Label? _sfxVolumeValueLabel;
    /// <summary>
    /// Empty container found in the scene; the headphone stereo test is built in code and parented
    /// here by ConfigureControls.
    /// </summary>
    private Control? _headphoneTestSlot;
    private HeadphoneStereoTest? _headphoneTest;
    /// <summary>
    /// Device names in dropdown order: entry i is the name for item i, whose id is also i, so a
    /// selected index can be looked up here directly. The list is rebuilt on every refresh.
    /// </summary>
    private readonly List<string> _outputDeviceChoices = new();

    public AudioSettingsSection(Control root) : base(root, "Audio")
    {
    }

    public override bool Bind()
    {
        _outputDeviceOption = Find<OptionButton>("%OutputDeviceOption");
        _refreshOutputDevicesButton = Find<Button>("%AudioRefreshDevicesButton");
        _masterVolumeSlider = Find<HSlider>("%MasterVolumeSlider");
        _musicVolumeSlider = Find<HSlider>("%MusicVolumeSlider");
        _sfxVolumeSlider = Find<HSlider>("%SfxVolumeSlider");
        _masterVolumeValueLabel = Find<Label>("%MasterVolumeValueLabel");
        _musicVolumeValueLabel = Find<Label>("%MusicVolumeValueLabel");
        _sfxVolumeValueLabel = Find<Label>("%SfxVolumeValueLabel");
        _headphoneTestSlot = Find<Control>("%HeadphoneTestSlot");

        // SubscribeUiEvents assumes a true result here, because it uses every field without null
        // checks.
        return AllPresent(
            _outputDeviceOption,
            _refreshOutputDevicesButton,
            _masterVolumeSlider,
            _musicVolumeSlider,
            _sfxVolumeSlider,
            _masterVolumeValueLabel,
            _musicVolumeValueLabel,
            _sfxVolumeValueLabel,
            _headphoneTestSlot);
    }

    public override void ConfigureControls()
    {
        SettingsUiHelpers.ConfigureCompactRefreshButton(_refreshOutputDevicesButton, "Refresh output devices");
        ConfigureVolumeSlider(_masterVolumeSlider);
        ConfigureVolumeSlider(_musicVolumeSlider);
        ConfigureVolumeSlider(_sfxVolumeSlider);
        // The null check on _headphoneTest keeps a repeated call from adding a second test node to
        // the slot.
        if (_headphoneTestSlot is not null && _headphoneTest is null)
        {
            _headphoneTest = new HeadphoneStereoTest();
            _headphoneTestSlot.AddChild(_headphoneTest);
        }
    }

    public override void PopulateOptions()
    {
        RefreshOutputDeviceOptions(Settings?.Audio ?? AudioSettings.Default);
    }

    public override void SubscribeUiEvents()
    {
        // The null-forgiving operators mean this must only run after Bind returned true. The
        // unsubscribe side checks each field instead, because it may run when binding failed.
        _outputDeviceOption!.ItemSelected += OnOutputDeviceSelected;
        _refreshOutputDevicesButton!.Pressed += OnRefreshOutputDevicesPressed;
        _masterVolumeSlider!.ValueChanged += OnMasterVolumeChanged;
        _musicVolumeSlider!.ValueChanged += OnMusicVolumeChanged;
        _sfxVolumeSlider!.ValueChanged += OnSfxVolumeChanged;
    }

    public override void UnsubscribeUiEvents()
    {
        if (_outputDeviceOption is not null)
        {
            _outputDeviceOption.ItemSelected -= OnOutputDeviceSelected;
        }

        if (_refreshOutputDevicesButton is not null)
        {
            _refreshOutputDevicesButton.Pressed -= OnRefreshOutputDevicesPressed;
        }

        if (_masterVolumeSlider is not null)
        {
            _masterVolumeSlider.ValueChanged -= OnMasterVolumeChanged;
        }

        if (_musicVolumeSlider is not null)
        {
            _musicVolumeSlider.ValueChanged -= OnMusicVolumeChanged;
        }

        if (_sfxVolumeSlider is not null)
        {
            _sfxVolumeSlider.ValueChanged -= OnSfxVolumeChanged;
        }
    }

    public override void SubscribeSettingsEvents(SettingsEditSession settings)
    {
        settings.AudioChanged += OnAudioSettingsChanged;
    }

    public override void UnsubscribeSettingsEvents(SettingsEditSession settings)
    {
        settings.AudioChanged -= OnAudioSettingsChanged;
    }

    public override void Sync(SettingsEditSession? settings)
    {
        SyncAudioSettings(settings?.Audio ?? AudioSettings.Default);
    }

    private void SyncAudioSettings(AudioSettings audio)
    {
        if (_outputDeviceOption is null ||
            _masterVolumeSlider is null ||
            _musicVolumeSlider is null ||
            _sfxVolumeSlider is null ||
            _masterVolumeValueLabel is null ||
            _musicVolumeValueLabel is null ||
            _sfxVolumeValueLabel is null)
        {
            return;
        }

        // Controls are set inside SyncControls so the ValueChanged and ItemSelected handlers see
        // IsSyncing and skip making draft edits.
        SyncControls(() =>
        {
            RefreshOutputDeviceOptions(audio);
            _masterVolumeSlider.Value = audio.MasterVolume;
            _musicVolumeSlider.Value = audio.MusicVolume;
            _sfxVolumeSlider.Value = audio.SfxVolume;
        });

        // The labels are written here rather than left to the slider handlers, because those
        // handlers return before touching labels while syncing.
        _masterVolumeValueLabel.Text = FormatVolume(audio.MasterVolume);
        _musicVolumeValueLabel.Text = FormatVolume(audio.MusicVolume);
        _sfxVolumeValueLabel.Text = FormatVolume(audio.SfxVolume);
    }

    private void OnAudioSettingsChanged(AudioSettings audio)
    {
        SyncAudioSettings(audio);
    }

    private void OnOutputDeviceSelected(long index)
    {
        if (IsSyncing)
        {
            return;
        }

        int selectedIndex = (int)index;
        // An index outside the current choice list is ignored rather than used for the lookup
        // below.
        if (selectedIndex < 0 || selectedIndex >= _outputDeviceChoices.Count)
        {
            return;
        }

        EditDraftSettings(settings => settings.SetOutputDeviceName(_outputDeviceChoices[selectedIndex]));
    }

    private void OnRefreshOutputDevicesPressed()
    {
        // Re-queries the devices and keeps the draft's chosen device selected; it makes no draft
        // edit itself.
        RefreshOutputDeviceOptions(Settings?.Audio ?? AudioSettings.Default);
    }

    private void OnMasterVolumeChanged(double value)
    {
        if (IsSyncing)
        {
            return;
        }

        float volume = (float)value;
        // The label is refreshed here as the slider moves, since outside a sync nothing else
        // updates it.
        if (_masterVolumeValueLabel is not null)
        {
            _masterVolumeValueLabel.Text = FormatVolume(volume);
        }

        EditDraftSettings(settings => settings.SetMasterVolume(volume));
    }

    private void OnMusicVolumeChanged(double value)
    {
        if (IsSyncing)
        {
            return;
        }

        float volume = (float)value;
        if (_musicVolumeValueLabel is not null)
        {
            _musicVolumeValueLabel.Text = FormatVolume(volume);
        }

        EditDraftSettings(settings => settings.SetMusicVolume(volume));
    }

    private void OnSfxVolumeChanged(double value)
    {
        if (IsSyncing)
        {
            return;
        }

        float volume = (float)value;
        if (_sfxVolumeValueLabel is not null)
        {
            _sfxVolumeValueLabel.Text = FormatVolume(volume);
        }

        EditDraftSettings(settings => settings.SetSfxVolume(volume));
    }

    private static void ConfigureVolumeSlider(HSlider? slider)
    {
        if (slider is null)
        {
            return;
        }

        // Volumes are kept as 0 to 1 fractions; a step of 0.01 gives 101 positions, one percent
        // apart.
        slider.MinValue = 0;
        slider.MaxValue = 1;
        slider.Step = 0.01;
    }

    private static string FormatVolume(float value)
    {
        // Example: 0.42 becomes 42 and shows "42%".
        return $"{Mathf.RoundToInt(value * 100f)}%";
    }

    private void RefreshOutputDeviceOptions(AudioSettings audio)
    {
        if (_outputDeviceOption is null)
        {
            return;
        }

        // Normalized so it matches the normalized names from GetAvailableOutputDeviceNames under
        // ordinal, case-sensitive comparison.
        string selectedDevice = AudioSettings.NormalizeOutputDeviceName(audio.OutputDeviceName);
        string[] devices = GetAvailableOutputDeviceNames();
        _outputDeviceOption.Clear();
        _outputDeviceChoices.Clear();

        // "Default" is always the first entry, with index and id 0; GetAvailableOutputDeviceNames
        // drops any reported "Default" so it is not listed twice.
        AddOutputDeviceChoice("Default", "Default");
        foreach (string device in devices)
        {
            AddOutputDeviceChoice(device, device);
        }

        // A saved device that is no longer reported is still appended, labelled "(unavailable)",
        // so the dropdown shows the stored choice instead of switching to another device. Example:
        // a saved device that is unplugged yields Default, then the current devices, then that
        // name with the suffix.
        if (!_outputDeviceChoices.Contains(selectedDevice, StringComparer.Ordinal))
        {
            AddOutputDeviceChoice(selectedDevice, selectedDevice + " (unavailable)");
        }

        // After the append above, IndexOf always finds selectedDevice, so the index passed is
        // never -1.
        SettingsUiHelpers.SelectOptionByIndex(
            _outputDeviceOption,
            _outputDeviceChoices.IndexOf(selectedDevice));
    }

    private void AddOutputDeviceChoice(string deviceName, string label)
    {
        // Duplicates are skipped by ordinal match, so names that differ only by case get separate
        // entries.
        if (_outputDeviceOption is null || _outputDeviceChoices.Contains(deviceName, StringComparer.Ordinal))
        {
            return;
        }

        // The id is the current count, which is the position the name takes in
        // _outputDeviceChoices, keeping ids and list indices equal.
        _outputDeviceOption.AddItem(label, _outputDeviceChoices.Count);
        _outputDeviceChoices.Add(deviceName);
    }

    private static string[] GetAvailableOutputDeviceNames()
    {
        var devices = new List<string>();
        foreach (string device in AudioServer.GetOutputDeviceList())
        {
            // Distinct reported names can normalize to the same string; only the first, in
            // AudioServer order, is kept.
            string normalized = AudioSettings.NormalizeOutputDeviceName(device);
            if (normalized == "Default" ||
                devices.Contains(normalized, StringComparer.Ordinal))
            {
                continue;
            }

            devices.Add(normalized);
        }

        return devices.ToArray();
    }
}
