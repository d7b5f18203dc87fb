/*
 * Drives the Voice tab: transmission mode and input device are edited in the draft settings, and a
 * microphone monitor plays the chosen device back while driving a level meter. Sync calls and
 * VoiceChanged events rebuild the controls inside SyncControls. Starting the monitor points the
 * AudioServer input device at the draft device, ensures a dedicated bus with a capture effect,
 * adds a microphone player on that bus and unmutes it. Process then reads captured frames to
 * update the meter. Stopping the monitor, which also runs on ExitTree, frees the player, mutes the
 * bus and restores the applied input device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ButlersMansion.Core.Settings;
using Godot;

namespace ButlersMansion.UI.Settings;

/// <summary>Owns the Voice tab: capture device, transmit mode, and mic check.</summary>
internal sealed class VoiceSettingsSection : SettingsSection
{
    /// <summary>
    /// Used both as the bus name and as the player node's name.
    /// </summary>
    private const string MonitorBusName = "VoiceSettingsMonitor";
    private const string DefaultDeviceName = "Default";
    private const float MonitorBufferSeconds = 0.2f;
    /// <summary>
    /// At most this many frames are read in one Process call; the rest stay in the capture buffer.
    /// </summary>
    private const int MaxMonitorFramesPerProcess = 4096;
    /// <summary>
    /// The raw peak is multiplied by this before clamping, so a peak of 0.25 already fills the
    /// meter.
    /// </summary>
    private const float DisplayLevelBoost = 4f;
    /// <summary>
    /// Each Process call with data moves the shown level 35% of the way to the target. From 0
    /// toward 1 that gives 0.35, then 0.5775.
    /// </summary>
    private const float LevelRiseWeight = 0.35f;
    /// <summary>
    /// With no data the level drops by 3 per second, so a full meter empties in about a third of a
    /// second.
    /// </summary>
    private const float LevelFallPerSecond = 3f;

    /// <summary>
    /// Device names in item order. AddDeviceChoice gives each item its position here as its id, and
    /// the first entry is the Default choice.
    /// </summary>
    private readonly List<string> _deviceChoices = new();

    private OptionButton? _transmissionModeOption;
    private OptionButton? _inputDeviceOption;
    private Button? _refreshDevicesButton;
    private Button? _monitorButton;
    private ProgressBar? _inputLevelMeter;
    private Label? _statusLabel;
    private AudioStreamPlayer? _monitorPlayer;
    private AudioEffectCapture? _monitorCapture;
    /// <summary>
    /// Set only once StartMonitor has got the player playing; cleared first thing in StopMonitor.
    /// </summary>
    private bool _monitoring;
    /// <summary>
    /// Smoothed meter level in the 0 to 1 range.
    /// </summary>
    private float _displayLevel;

    public VoiceSettingsSection(Control root) : base(root, "Voice")
    {
    }

    public override bool Bind()
    {
        _transmissionModeOption = Find<OptionButton>("%VoiceTransmissionModeOption");
        _inputDeviceOption = Find<OptionButton>("%VoiceInputDeviceOption");
        _refreshDevicesButton = Find<Button>("%VoiceRefreshDevicesButton");
        _monitorButton = Find<Button>("%VoiceMonitorButton");
        _inputLevelMeter = Find<ProgressBar>("%VoiceInputLevelMeter");
        _statusLabel = Find<Label>("%VoiceStatusLabel");
        return AllPresent(_transmissionModeOption, _inputDeviceOption, _refreshDevicesButton, _monitorButton,
            _inputLevelMeter, _statusLabel);
    }

    public override void ConfigureControls()
    {
        SettingsUiHelpers.ConfigureCompactRefreshButton(_refreshDevicesButton!, "Refresh input devices");
        SettingsUiHelpers.ConfigureCompactToggleButton(_monitorButton!,
            "Play your microphone back through the output device");
        if (_inputLevelMeter is null)
        {
            return;
        }

        // The 0 to 1 range with a 0.01 step matches the clamped level written by Process.
        _inputLevelMeter.MinValue = 0;
        _inputLevelMeter.MaxValue = 1;
        _inputLevelMeter.Step = 0.01;
        _inputLevelMeter.Value = 0;

        RenderMonitorState();
    }

    public override void PopulateOptions()
    {
        PopulateTransmissionModeOptions();
        // Built from the draft voice settings, or from defaults when there is no session.
        RefreshDeviceOptions(Settings?.Voice ?? VoiceSettings.Default);
    }

    public override void SubscribeUiEvents()
    {
        _transmissionModeOption!.ItemSelected += OnTransmissionModeSelected;
        _inputDeviceOption!.ItemSelected += OnInputDeviceSelected;
        _refreshDevicesButton!.Pressed += OnRefreshDevicesPressed;
        _monitorButton!.Pressed += OnMonitorButtonPressed;
    }

    public override void UnsubscribeUiEvents()
    {
        if (_transmissionModeOption is not null)
        {
            _transmissionModeOption.ItemSelected -= OnTransmissionModeSelected;
        }

        if (_inputDeviceOption is not null)
        {
            _inputDeviceOption.ItemSelected -= OnInputDeviceSelected;
        }

        if (_refreshDevicesButton is not null)
        {
            _refreshDevicesButton.Pressed -= OnRefreshDevicesPressed;
        }

        if (_monitorButton is not null)
        {
            _monitorButton.Pressed -= OnMonitorButtonPressed;
        }
    }

    public override void SubscribeSettingsEvents(SettingsEditSession settings)
    {
        settings.VoiceChanged += OnVoiceSettingsChanged;
    }

    public override void UnsubscribeSettingsEvents(SettingsEditSession settings)
    {
        settings.VoiceChanged -= OnVoiceSettingsChanged;
    }

    public override void Sync(SettingsEditSession? settings)
    {
        SyncVoiceSettings(settings?.Voice ?? VoiceSettings.Default);
    }

    public override void Process(double delta)
    {
        // When not monitoring or nothing was captured, the meter decays instead of freezing at its
        // last value.
        if (!_monitoring || _monitorCapture is null || _inputLevelMeter is null)
        {
            FadeMeter(delta);
            return;
        }

        var available = _monitorCapture.GetFramesAvailable();
        if (available <= 0)
        {
            FadeMeter(delta);
            return;
        }

        var frames = Math.Min(available, MaxMonitorFramesPerProcess);
        var buffer = _monitorCapture.GetBuffer(frames);
        var peak = 0f;
        // Each frame is a stereo pair, and the peak is the largest absolute sample on either
        // channel.
        for (var i = 0; i < buffer.Length; i++)
        {
            peak = Mathf.Max(peak, Mathf.Abs(buffer[i].X));
            peak = Mathf.Max(peak, Mathf.Abs(buffer[i].Y));
        }

        // A peak of 0.1 gives a target of 0.4, so from a level of 0 the meter shows 0.14.
        var target = Mathf.Clamp(peak * DisplayLevelBoost, 0f, 1f);
        _displayLevel = Mathf.Lerp(_displayLevel, target, LevelRiseWeight);
        _inputLevelMeter.Value = _displayLevel;
    }

    public override void ExitTree()
    {
        StopMonitor();
    }

    private void SyncVoiceSettings(VoiceSettings voice)
    {
        if (_inputDeviceOption is null)
        {
            return;
        }

        SyncControls(() =>
        {
            if (_transmissionModeOption is not null)
            {
                SettingsUiHelpers.SelectOptionById(_transmissionModeOption, (int)voice.TransmissionMode);
            }

            // The device list is rebuilt on every sync, so newly reported devices appear without a
            // manual refresh.
            RefreshDeviceOptions(voice);
        });

        // While monitoring, the live input follows the new draft device at once.
        if (_monitoring)
        {
            ApplyTemporaryInputDevice(voice.InputDeviceName);
        }
    }

    private void OnVoiceSettingsChanged(VoiceSettings voice)
    {
        SyncVoiceSettings(voice);
    }

    private void OnTransmissionModeSelected(long index)
    {
        if (IsSyncing || _transmissionModeOption is null)
        {
            return;
        }

        var mode = (VoiceTransmissionMode)_transmissionModeOption.GetItemId((int)index);
        EditDraftSettings(settings => settings.SetVoiceTransmissionMode(mode));
    }

    private void OnInputDeviceSelected(long index)
    {
        if (IsSyncing)
        {
            return;
        }

        var deviceIndex = (int)index;
        if (deviceIndex < 0 || deviceIndex >= _deviceChoices.Count)
        {
            return;
        }

        // The raw name is taken from _deviceChoices, so picking an "(unavailable)" entry stores
        // the plain name without the suffix.
        var deviceName = _deviceChoices[deviceIndex];
        EditDraftSettings(settings => settings.SetVoiceInputDeviceName(deviceName));

        // Only the monitor hears the new device now; StopMonitor puts the applied device back.
        if (_monitoring)
        {
            ApplyTemporaryInputDevice(deviceName);
        }
    }

    private void OnRefreshDevicesPressed()
    {
        RefreshDeviceOptions(Settings?.Voice ?? VoiceSettings.Default);
        if (_monitoring)
        {
            ApplyTemporaryInputDevice(CurrentDraftDeviceName());
        }
    }

    private void OnMonitorButtonPressed()
    {
        if (_monitoring)
        {
            StopMonitor();
            return;
        }

        StartMonitor();
    }

    private void StartMonitor()
    {
        if (_monitoring)
        {
            return;
        }

        // Steps run in order: switch the input device, ensure the bus and player, unmute, drop
        // stale captured frames, then play.
        try
        {
            ApplyTemporaryInputDevice(CurrentDraftDeviceName());
            EnsureMonitorPlayer();
            SetMonitorBusAudible(true);
            _monitorCapture?.ClearBuffer();
            _monitorPlayer!.Play();
            // Set only after Play succeeds, so a failure leaves the flag false.
            _monitoring = true;
            RenderMonitorState();
        }
        catch (Exception ex)
        {
            // StopMonitor undoes any partial steps, and its "Ready" status is then replaced by the
            // error text.
            StopMonitor();
            SetStatus("Monitor unavailable: " + ex.Message);
        }
    }

    private void StopMonitor()
    {
        _monitoring = false;
        // The validity check skips a player that has already been freed, for example along with
        // Root.
        if (_monitorPlayer is not null && GodotObject.IsInstanceValid(_monitorPlayer))
        {
            _monitorPlayer.Stop();
            _monitorPlayer.QueueFree();
        }

        _monitorPlayer = null;
        _monitorCapture?.ClearBuffer();
        SetMonitorBusAudible(false);
        // Restores the applied device, not the draft one, so an unsaved draft choice is heard only
        // while monitoring.
        RestoreAppliedInputDevice();
        _displayLevel = 0;
        if (_inputLevelMeter is not null)
        {
            _inputLevelMeter.Value = 0;
        }

        RenderMonitorState();
    }

    private void EnsureMonitorPlayer()
    {
        // The capture reference is refreshed on every start, even when the player is reused.
        _monitorCapture = EnsureMonitorBus();
        if (_monitorPlayer is not null && GodotObject.IsInstanceValid(_monitorPlayer))
        {
            return;
        }

        _monitorPlayer = new AudioStreamPlayer
        {
            Name = MonitorBusName,
            Stream = new AudioStreamMicrophone(),
            Bus = MonitorBusName,
        };
        // The player is parented to Root so it lives in the scene tree and can play.
        Root.AddChild(_monitorPlayer);
    }

    private AudioEffectCapture EnsureMonitorBus()
    {
        // The bus is created once, at the end of the bus list and sending to Master; later calls
        // find it by name.
        var busIndex = AudioServer.GetBusIndex(MonitorBusName);
        if (busIndex < 0)
        {
            AudioServer.AddBus(AudioServer.GetBusCount());
            busIndex = AudioServer.GetBusCount() - 1;
            AudioServer.SetBusName(busIndex, MonitorBusName);
            AudioServer.SetBusSend(busIndex, "Master");
        }

        // _monitoring is still false during StartMonitor, so the bus starts muted until
        // SetMonitorBusAudible(true) runs.
        AudioServer.SetBusMute(busIndex, !_monitoring);
        // The first capture effect found in any slot is reused with its buffer reset; otherwise a
        // new one is inserted at slot 0.
        for (var i = 0; i < AudioServer.GetBusEffectCount(busIndex); i++)
        {
            if (AudioServer.GetBusEffect(busIndex, i) is AudioEffectCapture capture)
            {
                capture.BufferLength = MonitorBufferSeconds;
                capture.ClearBuffer();
                return capture;
            }
        }

        var newCapture = new AudioEffectCapture
        {
            BufferLength = MonitorBufferSeconds,
        };
        AudioServer.AddBusEffect(busIndex, newCapture, 0);
        return newCapture;
    }

    private void SetMonitorBusAudible(bool audible)
    {
        // Does nothing if the bus was never created.
        var busIndex = AudioServer.GetBusIndex(MonitorBusName);
        if (busIndex >= 0)
        {
            AudioServer.SetBusMute(busIndex, !audible);
        }
    }

    private void RefreshDeviceOptions(VoiceSettings voice)
    {
        if (_inputDeviceOption is null)
        {
            return;
        }

        // The list is built as Default first, then each reported device, then the saved name if it
        // is missing. If the normalized saved name is "USB Mic" and only "Built-in" is reported,
        // the items are Default, Built-in and "USB Mic (unavailable)", with the third selected.
        var selectedName = VoiceSettings.NormalizeInputDeviceName(voice.InputDeviceName);
        var devices = GetAvailableInputDeviceNames();
        _inputDeviceOption.Clear();
        _deviceChoices.Clear();
        AddDeviceChoice(DefaultDeviceName, "Default");
        foreach (var device in devices)
        {
            AddDeviceChoice(device, device);
        }

        var selectedAvailable = _deviceChoices.Contains(selectedName, StringComparer.Ordinal);
        if (!selectedAvailable)
        {
            AddDeviceChoice(selectedName, selectedName + " (unavailable)");
        }

        SettingsUiHelpers.SelectOptionByIndex(_inputDeviceOption, _deviceChoices.IndexOf(selectedName));
        // The status line shows "Selected device unavailable" instead of the usual Ready or
        // Monitoring text.
        RenderMonitorState(selectedAvailable ? null : "Selected device unavailable");
    }

    private void AddDeviceChoice(string deviceName, string label)
    {
        // A name already present is skipped, which keeps each item id equal to its position in
        // _deviceChoices.
        if (_inputDeviceOption is null || _deviceChoices.Contains(deviceName, StringComparer.Ordinal))
        {
            return;
        }

        _inputDeviceOption.AddItem(label, _deviceChoices.Count);
        _deviceChoices.Add(deviceName);
    }

    private static string[] GetAvailableInputDeviceNames()
    {
        var names = new List<string>();
        foreach (var raw in AudioServer.GetInputDeviceList())
        {
            var name = VoiceSettings.NormalizeInputDeviceName(raw);
            // Drops the Default name, since the list always adds its own Default entry first, and
            // drops duplicates that normalize to the same name.
            if (name != DefaultDeviceName && !names.Contains(name, StringComparer.Ordinal))
            {
                names.Add(name);
            }
        }

        return names.ToArray();
    }

    private string CurrentDraftDeviceName()
    {
        return VoiceSettings.NormalizeInputDeviceName(Settings?.Voice.InputDeviceName);
    }

    private static void ApplyTemporaryInputDevice(string deviceName)
    {
        AudioServer.SetInputDevice(VoiceSettings.NormalizeInputDeviceName(deviceName));
    }

    private void RestoreAppliedInputDevice()
    {
        // Uses the applied settings; falls back to Default when there is no session.
        var deviceName = Settings?.Applied.Voice.InputDeviceName ?? DefaultDeviceName;
        AudioServer.SetInputDevice(VoiceSettings.NormalizeInputDeviceName(deviceName));
    }

    private void FadeMeter(double delta)
    {
        if (_inputLevelMeter is null || _displayLevel <= 0)
        {
            return;
        }

        // Linear decay: with a delta of 0.016 the level drops by 0.048.
        _displayLevel = Mathf.MoveToward(_displayLevel, 0, (float)delta * LevelFallPerSecond);
        _inputLevelMeter.Value = _displayLevel;
    }

    private void RenderMonitorState(string? statusOverride = null)
    {
        if (_monitorButton is not null)
        {
            _monitorButton.Text = _monitoring ? "■" : "▶";
            _monitorButton.TooltipText = _monitoring
                ? "Stop microphone monitoring"
                : "Play your microphone back through the output device";
        }

        SetStatus(statusOverride ?? (_monitoring ? "Monitoring — use headphones to avoid echo" : "Ready"));
    }

    private void SetStatus(string text)
    {
        if (_statusLabel is not null)
        {
            _statusLabel.Text = text;
        }
    }

    private void PopulateTransmissionModeOptions()
    {
        if (_transmissionModeOption is null)
        {
            return;
        }

        _transmissionModeOption.Clear();
        _transmissionModeOption.AddItem("Push To Talk", (int)VoiceTransmissionMode.PushToTalk);
        _transmissionModeOption.AddItem("Always On", (int)VoiceTransmissionMode.AlwaysOn);
    }
}
