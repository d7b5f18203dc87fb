/*
 * Connects the settings widgets in a Godot scene to the shared SettingsService in both directions.
 * Widget events call SettingsService setters. The service's change events come back through the
 * Sync*SettingsUi methods, which rewrite the widgets while _syncingUi is set so the handlers don't
 * write the values straight back. Graphics dropdowns are rebuilt from preset lists plus the
 * current value only when their item list actually changes. A separate sizing path clamps the
 * panel between a minimum and a full size and picks one or two graphics columns; it runs on
 * viewport resizes, on this control's resize notification and when a host calls SetEmbeddedSize.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ButlersMansion.Core.Logging;
using ButlersMansion.Core.Settings;
using ButlersMansion.UI.Audio;
using Godot;

namespace ButlersMansion.UI.Settings;

public partial class SettingsPanel : Control
{
    /// <summary>
    /// With clamped widths running from 380 to 760, only widths from 740 up to 760 get the
    /// two-column graphics grid.
    /// </summary>
    private const float TwoColumnGraphicsMinPanelWidth = 740f;
    /// <summary>
    /// These paddings are subtracted from the viewport size only in the last fallback of
    /// GetAvailablePanelSize, when neither this control nor its parent is large enough.
    /// </summary>
    private const float HorizontalViewportPadding = 560f;
    private const float VerticalViewportPadding = 500f;

    /// <summary>
    /// Upper and lower bounds that ClampPanelSize applies to each axis on its own.
    /// </summary>
    private static readonly Vector2 FullPanelSize = new(760f, 500f);
    private static readonly Vector2 MinimumPanelSize = new(380f, 280f);
    /// <summary>
    /// Preset resolutions. If the current resolution is not among them, BuildResolutionOptions
    /// appends it at the end instead of dropping it.
    /// </summary>
    private static readonly ResolutionOption[] DefaultResolutionOptions =
    {
        new(new Vector2I(1280, 720), "1280 x 720"),
        new(new Vector2I(1600, 900), "1600 x 900"),
        new(new Vector2I(1920, 1080), "1920 x 1080"),
        new(new Vector2I(2560, 1440), "2560 x 1440"),
        new(new Vector2I(3840, 2160), "3840 x 2160"),
    };

    /// <summary>
    /// An Fps of 0 stands for no limit and is kept first when a custom rate is sorted in.
    /// </summary>
    private static readonly FrameRateOption[] DefaultFrameRateOptions =
    {
        new(0, "Unlimited"),
        new(30, "30 FPS"),
        new(60, "60 FPS"),
        new(120, "120 FPS"),
        new(144, "144 FPS"),
        new(165, "165 FPS"),
        new(240, "240 FPS"),
    };

    /// <summary>
    /// Each list runs parallel to its dropdown's item order, so a selected index maps straight to a
    /// value. Both must be cleared and filled together.
    /// </summary>
    private readonly List<Vector2I> _resolutionChoices = new();
    private readonly List<int> _frameRateChoices = new();

    /// <summary>
    /// A pipe-joined key of the last option list built, such as "1280x720|1600x900|...". A rebuild
    /// is skipped when the new key matches.
    /// </summary>
    private string _resolutionOptionsSignature = string.Empty;
    private string _frameRateOptionsSignature = string.Empty;

    private HSlider? _mouseSensitivitySlider;
    private Label? _mouseSensitivityValueLabel;
    private HSlider? _masterVolumeSlider;
    private HSlider? _musicVolumeSlider;
    private HSlider? _sfxVolumeSlider;
    private Label? _masterVolumeValueLabel;
    private Label? _musicVolumeValueLabel;
    private Label? _sfxVolumeValueLabel;
    private OptionButton? _windowModeOption;
    private OptionButton? _resolutionOption;
    private OptionButton? _vSyncOption;
    private OptionButton? _frameRateOption;
    private CheckBox? _showGameInfoCheckBox;
    private OptionButton? _gameInfoCornerOption;
    private TabContainer? _tabs;
    private GridContainer? _graphicsGrid;

    private UiSoundDeck? _uiSounds;
    /// <summary>
    /// Set while code writes widget values, so the change handlers return early instead of echoing
    /// the same value back to the settings service.
    /// </summary>
    private bool _syncingUi;
    /// <summary>
    /// False when BindSceneNodes failed. The public and sizing entry points then do nothing, and
    /// the handlers never get subscribed.
    /// </summary>
    private bool _sceneReady;
    /// <summary>
    /// Re-entry guard for ApplyPanelSize.
    /// </summary>
    private bool _updatingResponsiveSizing;

    /// <summary>
    /// The order matters. Slider ranges and static dropdown items must exist before SyncSettingsUi
    /// writes values, or the values would be snapped to the slider's default range and the ids
    /// would not be found. Handlers are subscribed before the first sync, which is harmless because
    /// the sync sets _syncingUi.
    /// </summary>
    public override void _Ready()
    {
        _sceneReady = BindSceneNodes();
        if (!_sceneReady)
        {
            return;
        }

        ApplyControlRanges();
        PopulateStaticOptions();
        SubscribeUiEvents();
        SubscribeSettingsEvents();
        SubscribeViewportEvents();
        UpdateResponsiveSizing();
        SyncSettingsUi();

        // The sound deck is created only after a successful bind, so a broken scene gets no UI
        // sounds.
        _uiSounds = new UiSoundDeck(this);
        _uiSounds.BindTree(this);
    }

    public override void _Notification(int what)
    {
        if (what == NotificationResized)
        {
            // Resizes of this control rerun the same clamp-and-columns logic that viewport resizes
            // trigger.
            UpdateResponsiveSizing();
        }
    }

    public override void _ExitTree()
    {
        // Every subscription made in _Ready is removed here, so the singleton service and the
        // viewport keep no delegates pointing at a freed panel.
        UnsubscribeUiEvents();
        UnsubscribeSettingsEvents();
        UnsubscribeViewportEvents();
    }

    /// <summary>
    /// Lets a host set the panel size directly. For example, (1000, 400) clamps to (760, 400).
    /// CustomMinimumSize is set as well so a parent container reserves that space.
    /// </summary>
    public void SetEmbeddedSize(Vector2 availableSize)
    {
        if (!_sceneReady)
        {
            return;
        }

        Vector2 panelSize = ClampPanelSize(availableSize);
        CustomMinimumSize = panelSize;
        ApplyPanelSize(panelSize);
    }

    /// <summary>
    /// The widgets are looked up by scene-unique "%" names, while the tab container and the
    /// graphics grid use plain relative paths. A true result means all sixteen nodes were found.
    /// </summary>
    private bool BindSceneNodes()
    {
        _mouseSensitivitySlider = GetNodeOrNull<HSlider>("%MouseSensitivitySlider");
        _mouseSensitivityValueLabel = GetNodeOrNull<Label>("%MouseSensitivityValueLabel");
        _masterVolumeSlider = GetNodeOrNull<HSlider>("%MasterVolumeSlider");
        _musicVolumeSlider = GetNodeOrNull<HSlider>("%MusicVolumeSlider");
        _sfxVolumeSlider = GetNodeOrNull<HSlider>("%SfxVolumeSlider");
        _masterVolumeValueLabel = GetNodeOrNull<Label>("%MasterVolumeValueLabel");
        _musicVolumeValueLabel = GetNodeOrNull<Label>("%MusicVolumeValueLabel");
        _sfxVolumeValueLabel = GetNodeOrNull<Label>("%SfxVolumeValueLabel");
        _windowModeOption = GetNodeOrNull<OptionButton>("%WindowModeOption");
        _resolutionOption = GetNodeOrNull<OptionButton>("%ResolutionOption");
        _vSyncOption = GetNodeOrNull<OptionButton>("%VSyncOption");
        _frameRateOption = GetNodeOrNull<OptionButton>("%FrameRateOption");
        _showGameInfoCheckBox = GetNodeOrNull<CheckBox>("%ShowGameInfoCheckBox");
        _gameInfoCornerOption = GetNodeOrNull<OptionButton>("%GameInfoCornerOption");
        _tabs = GetNodeOrNull<TabContainer>("Tabs");
        _graphicsGrid = GetNodeOrNull<GridContainer>("Tabs/Graphics/Scroll/Content");

        if (_mouseSensitivitySlider is not null &&
            _mouseSensitivityValueLabel is not null &&
            _masterVolumeSlider is not null &&
            _musicVolumeSlider is not null &&
            _sfxVolumeSlider is not null &&
            _masterVolumeValueLabel is not null &&
            _musicVolumeValueLabel is not null &&
            _sfxVolumeValueLabel is not null &&
            _windowModeOption is not null &&
            _resolutionOption is not null &&
            _vSyncOption is not null &&
            _frameRateOption is not null &&
            _showGameInfoCheckBox is not null &&
            _gameInfoCornerOption is not null &&
            _tabs is not null &&
            _graphicsGrid is not null)
        {
            return true;
        }

        // Missing nodes are logged once here, and the panel stays inert instead of throwing later.
        Log.Error("UI", "Settings panel scene is missing one or more required unique nodes.");
        return false;
    }

    /// <summary>
    /// The null-forgiving operators rely on _sceneReady, which is true only when every node was
    /// found.
    /// </summary>
    private void SubscribeUiEvents()
    {
        if (!_sceneReady)
        {
            return;
        }

        _mouseSensitivitySlider!.ValueChanged += OnMouseSensitivityChanged;
        _masterVolumeSlider!.ValueChanged += OnMasterVolumeChanged;
        _musicVolumeSlider!.ValueChanged += OnMusicVolumeChanged;
        _sfxVolumeSlider!.ValueChanged += OnSfxVolumeChanged;
        _windowModeOption!.ItemSelected += OnWindowModeSelected;
        _resolutionOption!.ItemSelected += OnResolutionSelected;
        _vSyncOption!.ItemSelected += OnVSyncSelected;
        _frameRateOption!.ItemSelected += OnFrameRateSelected;
        _showGameInfoCheckBox!.Toggled += OnShowGameInfoToggled;
        _gameInfoCornerOption!.ItemSelected += OnGameInfoCornerSelected;
    }

    /// <summary>
    /// Each widget is checked on its own, because the nodes may already be freed by the time the
    /// tree is torn down.
    /// </summary>
    private void UnsubscribeUiEvents()
    {
        if (!_sceneReady)
        {
            return;
        }

        if (_mouseSensitivitySlider is not null)
        {
            _mouseSensitivitySlider.ValueChanged -= OnMouseSensitivityChanged;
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

        if (_windowModeOption is not null)
        {
            _windowModeOption.ItemSelected -= OnWindowModeSelected;
        }

        if (_resolutionOption is not null)
        {
            _resolutionOption.ItemSelected -= OnResolutionSelected;
        }

        if (_vSyncOption is not null)
        {
            _vSyncOption.ItemSelected -= OnVSyncSelected;
        }

        if (_frameRateOption is not null)
        {
            _frameRateOption.ItemSelected -= OnFrameRateSelected;
        }

        if (_showGameInfoCheckBox is not null)
        {
            _showGameInfoCheckBox.Toggled -= OnShowGameInfoToggled;
        }

        if (_gameInfoCornerOption is not null)
        {
            _gameInfoCornerOption.ItemSelected -= OnGameInfoCornerSelected;
        }
    }

    /// <summary>
    /// The viewport signal covers window resizes that don't change this control's own size.
    /// </summary>
    private void SubscribeViewportEvents()
    {
        Viewport? viewport = GetViewport();
        if (viewport is not null)
        {
            viewport.SizeChanged += UpdateResponsiveSizing;
        }
    }

    private void UnsubscribeViewportEvents()
    {
        Viewport? viewport = GetViewport();
        if (viewport is not null)
        {
            viewport.SizeChanged -= UpdateResponsiveSizing;
        }
    }

    /// <summary>
    /// With no service instance there are no live updates, and the panel shows whatever
    /// SyncSettingsUi loaded once.
    /// </summary>
    private void SubscribeSettingsEvents()
    {
        SettingsService? settings = SettingsService.Instance;
        if (settings is null)
        {
            return;
        }

        settings.AudioChanged += OnAudioSettingsChanged;
        settings.GameplayChanged += OnGameplaySettingsChanged;
        settings.GraphicsChanged += OnGraphicsSettingsChanged;
        settings.HudChanged += OnHudSettingsChanged;
    }

    private void UnsubscribeSettingsEvents()
    {
        SettingsService? settings = SettingsService.Instance;
        if (settings is null)
        {
            return;
        }

        settings.AudioChanged -= OnAudioSettingsChanged;
        settings.GameplayChanged -= OnGameplaySettingsChanged;
        settings.GraphicsChanged -= OnGraphicsSettingsChanged;
        settings.HudChanged -= OnHudSettingsChanged;
    }

    /// <summary>
    /// Each item's id is the enum value, not its position. The handlers and SelectOptionById
    /// therefore convert through GetItemId, and the display order can change without breaking the
    /// mapping.
    /// </summary>
    private void PopulateStaticOptions()
    {
        if (_windowModeOption is null ||
            _vSyncOption is null ||
            _gameInfoCornerOption is null)
        {
            return;
        }

        _windowModeOption.Clear();
        _windowModeOption.AddItem("Windowed", (int)WindowDisplayMode.Windowed);
        _windowModeOption.AddItem("Fullscreen", (int)WindowDisplayMode.Fullscreen);
        _windowModeOption.AddItem("Exclusive Fullscreen", (int)WindowDisplayMode.ExclusiveFullscreen);

        _vSyncOption.Clear();
        _vSyncOption.AddItem("Disabled", (int)VSyncSetting.Disabled);
        _vSyncOption.AddItem("Enabled", (int)VSyncSetting.Enabled);
        _vSyncOption.AddItem("Adaptive", (int)VSyncSetting.Adaptive);
        _vSyncOption.AddItem("Mailbox", (int)VSyncSetting.Mailbox);

        _gameInfoCornerOption.Clear();
        _gameInfoCornerOption.AddItem("Top Left", (int)GameInfoCorner.TopLeft);
        _gameInfoCornerOption.AddItem("Top Right", (int)GameInfoCorner.TopRight);
        _gameInfoCornerOption.AddItem("Bottom Left", (int)GameInfoCorner.BottomLeft);
        _gameInfoCornerOption.AddItem("Bottom Right", (int)GameInfoCorner.BottomRight);
    }

    private void SyncSettingsUi()
    {
        // When no service exists, each section falls back to its Default, so the widgets still
        // show valid values.
        SettingsService? settings = SettingsService.Instance;
        SyncAudioSettingsUi(settings?.Audio ?? AudioSettings.Default);
        SyncGameplaySettingsUi(settings?.Gameplay ?? GameplaySettings.Default);
        SyncGraphicsSettingsUi(settings?.Graphics ?? GraphicsSettings.Default);
        SyncHudSettingsUi(settings?.Hud ?? HudSettings.Default);
    }

    private void SyncAudioSettingsUi(AudioSettings audio)
    {
        if (_masterVolumeSlider is null ||
            _musicVolumeSlider is null ||
            _sfxVolumeSlider is null ||
            _masterVolumeValueLabel is null ||
            _musicVolumeValueLabel is null ||
            _sfxVolumeValueLabel is null)
        {
            return;
        }

        // Only the slider writes sit inside the guard. The labels are set afterwards, because the
        // guarded handlers skip their own label updates.
        _syncingUi = true;
        _masterVolumeSlider.Value = audio.MasterVolume;
        _musicVolumeSlider.Value = audio.MusicVolume;
        _sfxVolumeSlider.Value = audio.SfxVolume;
        _syncingUi = false;

        _masterVolumeValueLabel.Text = FormatVolume(audio.MasterVolume);
        _musicVolumeValueLabel.Text = FormatVolume(audio.MusicVolume);
        _sfxVolumeValueLabel.Text = FormatVolume(audio.SfxVolume);
    }

    private void SyncGameplaySettingsUi(GameplaySettings gameplay)
    {
        if (_mouseSensitivitySlider is null || _mouseSensitivityValueLabel is null)
        {
            return;
        }

        // The slider may snap the value to its 0.0001 step, but the label formats the unrounded
        // setting.
        _syncingUi = true;
        _mouseSensitivitySlider.Value = gameplay.MouseSensitivity;
        _syncingUi = false;
        _mouseSensitivityValueLabel.Text = FormatSensitivity(gameplay.MouseSensitivity);
    }

    private void SyncGraphicsSettingsUi(GraphicsSettings graphics)
    {
        if (_windowModeOption is null || _resolutionOption is null || _vSyncOption is null || _frameRateOption is null)
        {
            return;
        }

        // Rebuilding comes before selecting, so the indices found next refer to the rebuilt choice
        // lists. BuildResolutionOptions and BuildFrameRateOptions always include the current
        // value, so those lookups find a match.
        _syncingUi = true;
        PopulateResolutionOptions(graphics);
        PopulateFrameRateOptions(graphics);
        SelectOptionById(_windowModeOption, (int)graphics.WindowMode);
        SelectOptionByIndex(_resolutionOption, FindResolutionChoiceIndex(graphics.Resolution));
        SelectOptionById(_vSyncOption, (int)graphics.VSyncMode);
        SelectOptionByIndex(_frameRateOption, FindFrameRateChoiceIndex(graphics.FrameRateLimit));
        _syncingUi = false;
    }

    private void SyncHudSettingsUi(HudSettings hud)
    {
        if (_showGameInfoCheckBox is null || _gameInfoCornerOption is null)
        {
            return;
        }

        _syncingUi = true;
        _showGameInfoCheckBox.ButtonPressed = hud.ShowGameInfo;
        SelectOptionById(_gameInfoCornerOption, (int)hud.GameInfoCorner);
        _syncingUi = false;
    }

    /// <summary>
    /// These four handlers receive the new values that the service pushes after any change,
    /// including changes this panel asked for.
    /// </summary>
    private void OnAudioSettingsChanged(AudioSettings audio)
    {
        SyncAudioSettingsUi(audio);
    }

    private void OnGameplaySettingsChanged(GameplaySettings gameplay)
    {
        SyncGameplaySettingsUi(gameplay);
    }

    private void OnGraphicsSettingsChanged(GraphicsSettings graphics)
    {
        SyncGraphicsSettingsUi(graphics);
    }

    private void OnHudSettingsChanged(HudSettings hud)
    {
        SyncHudSettingsUi(hud);
    }

    private void OnMouseSensitivityChanged(double value)
    {
        // The label is updated here as the user drags, then the value is forwarded. The service's
        // change event later re-syncs the slider under the guard.
        if (_syncingUi)
        {
            return;
        }

        float sensitivity = (float)value;
        if (_mouseSensitivityValueLabel is not null)
        {
            _mouseSensitivityValueLabel.Text = FormatSensitivity(sensitivity);
        }

        SettingsService.Instance?.SetMouseSensitivity(sensitivity);
    }

    private void OnMasterVolumeChanged(double value)
    {
        if (_syncingUi)
        {
            return;
        }

        float percent = (float)value;
        if (_masterVolumeValueLabel is not null)
        {
            _masterVolumeValueLabel.Text = FormatVolume(percent);
        }

        SettingsService.Instance?.SetMasterVolume(percent);
    }

    private void OnMusicVolumeChanged(double value)
    {
        if (_syncingUi)
        {
            return;
        }

        float percent = (float)value;
        if (_musicVolumeValueLabel is not null)
        {
            _musicVolumeValueLabel.Text = FormatVolume(percent);
        }

        SettingsService.Instance?.SetMusicVolume(percent);
    }

    private void OnSfxVolumeChanged(double value)
    {
        if (_syncingUi)
        {
            return;
        }

        float percent = (float)value;
        if (_sfxVolumeValueLabel is not null)
        {
            _sfxVolumeValueLabel.Text = FormatVolume(percent);
        }

        SettingsService.Instance?.SetSfxVolume(percent);
    }

    private void OnWindowModeSelected(long index)
    {
        if (_syncingUi || _windowModeOption is null)
        {
            return;
        }

        // The index is turned into an item id, which PopulateStaticOptions set to the enum value.
        WindowDisplayMode mode = (WindowDisplayMode)_windowModeOption.GetItemId((int)index);
        SettingsService.Instance?.SetWindowMode(mode);
    }

    private void OnResolutionSelected(long index)
    {
        if (_syncingUi || _resolutionOption is null)
        {
            return;
        }

        // The index goes straight into _resolutionChoices, which matches the item order.
        // Out-of-range indices, such as -1 when nothing is selected, are ignored.
        int resolutionIndex = (int)index;
        if (resolutionIndex < 0 || resolutionIndex >= _resolutionChoices.Count)
        {
            return;
        }

        SettingsService.Instance?.SetResolution(_resolutionChoices[resolutionIndex]);
    }

    private void OnVSyncSelected(long index)
    {
        if (_syncingUi || _vSyncOption is null)
        {
            return;
        }

        VSyncSetting vSyncMode = (VSyncSetting)_vSyncOption.GetItemId((int)index);
        SettingsService.Instance?.SetVSyncMode(vSyncMode);
    }

    private void OnFrameRateSelected(long index)
    {
        if (_syncingUi || _frameRateOption is null)
        {
            return;
        }

        // The same parallel-list lookup is used for frame rates. Index 0 is normally the 0
        // "Unlimited" entry.
        int frameRateIndex = (int)index;
        if (frameRateIndex < 0 || frameRateIndex >= _frameRateChoices.Count)
        {
            return;
        }

        SettingsService.Instance?.SetFrameRateLimit(_frameRateChoices[frameRateIndex]);
    }

    private void OnShowGameInfoToggled(bool enabled)
    {
        if (_syncingUi)
        {
            return;
        }

        SettingsService.Instance?.SetShowGameInfo(enabled);
    }

    private void OnGameInfoCornerSelected(long index)
    {
        if (_syncingUi || _gameInfoCornerOption is null)
        {
            return;
        }

        GameInfoCorner corner = (GameInfoCorner)_gameInfoCornerOption.GetItemId((int)index);
        SettingsService.Instance?.SetGameInfoCorner(corner);
    }

    /// <summary>
    /// Measures the available space, clamps it, and applies the result. It does nothing until the
    /// scene is bound.
    /// </summary>
    private void UpdateResponsiveSizing()
    {
        if (!_sceneReady || _tabs is null || _graphicsGrid is null)
        {
            return;
        }

        ApplyPanelSize(ClampPanelSize(GetAvailablePanelSize()));
    }

    private void ApplyPanelSize(Vector2 panelSize)
    {
        // Setting the minimum size can resize the control and fire the resize path again. The flag
        // makes such a nested call return at once.
        if (_updatingResponsiveSizing || _tabs is null || _graphicsGrid is null)
        {
            return;
        }

        _updatingResponsiveSizing = true;
        _tabs.CustomMinimumSize = panelSize;
        // For example, a panel width of 750 gives 2 columns, and 720 gives 1.
        _graphicsGrid.Columns = panelSize.X >= TwoColumnGraphicsMinPanelWidth ? 2 : 1;
        _updatingResponsiveSizing = false;
    }

    /// <summary>
    /// Each axis is clamped on its own. For example, (300, 900) becomes (380, 500).
    /// </summary>
    private static Vector2 ClampPanelSize(Vector2 availableSize)
    {
        return new Vector2(
            Mathf.Clamp(availableSize.X, MinimumPanelSize.X, FullPanelSize.X),
            Mathf.Clamp(availableSize.Y, MinimumPanelSize.Y, FullPanelSize.Y));
    }

    /// <summary>
    /// Falls back in three steps: this control's size, then the parent Control's size, then the
    /// viewport minus padding. The viewport result never goes below the minimum. For example, a
    /// 1280x720 viewport gives (720, 280), which ApplyPanelSize shows as one column, while
    /// 1920x1080 gives (1360, 580), which clamps to (760, 500).
    /// </summary>
    private Vector2 GetAvailablePanelSize()
    {
        if (Size.X >= MinimumPanelSize.X && Size.Y >= MinimumPanelSize.Y)
        {
            return Size;
        }

        if (GetParent() is Control parent && parent.Size.X >= MinimumPanelSize.X && parent.Size.Y >= MinimumPanelSize.Y)
        {
            return parent.Size;
        }

        Vector2 viewportSize = GetViewportRect().Size;
        return new Vector2(
            Mathf.Max(MinimumPanelSize.X, viewportSize.X - HorizontalViewportPadding),
            Mathf.Max(MinimumPanelSize.Y, viewportSize.Y - VerticalViewportPadding));
    }

    private void PopulateResolutionOptions(GraphicsSettings graphics)
    {
        if (_resolutionOption is null)
        {
            return;
        }

        // The key compares sizes only, because labels follow from sizes. Rebuilding clears the
        // selection, so it is avoided when the list is unchanged.
        ResolutionOption[] options = BuildResolutionOptions(graphics.Resolution);
        string signature = string.Join("|", options.Select(option => $"{option.Size.X}x{option.Size.Y}"));
        if (_resolutionOptionsSignature == signature)
        {
            return;
        }

        // Both collections are cleared and refilled in the same loop to keep them parallel.
        // AddItem gets no id, so each item's index is its position in the choice list.
        _resolutionOption.Clear();
        _resolutionChoices.Clear();
        foreach (ResolutionOption option in options)
        {
            _resolutionOption.AddItem(option.Label);
            _resolutionChoices.Add(option.Size);
        }

        _resolutionOptionsSignature = signature;
    }

    private void PopulateFrameRateOptions(GraphicsSettings graphics)
    {
        if (_frameRateOption is null)
        {
            return;
        }

        FrameRateOption[] options = BuildFrameRateOptions(graphics.FrameRateLimit);
        // The invariant culture keeps the key's numbers independent of locale.
        string signature = string.Join("|", options.Select(option => option.Fps.ToString(CultureInfo.InvariantCulture)));
        if (_frameRateOptionsSignature == signature)
        {
            return;
        }

        _frameRateOption.Clear();
        _frameRateChoices.Clear();
        foreach (FrameRateOption option in options)
        {
            _frameRateOption.AddItem(option.Label);
            _frameRateChoices.Add(option.Fps);
        }

        _frameRateOptionsSignature = signature;
    }

    /// <summary>
    /// Without these ranges the slider would keep its default range and step, which would clamp or
    /// round the sensitivity values set later.
    /// </summary>
    private void ApplyControlRanges()
    {
        if (_mouseSensitivitySlider is null)
        {
            return;
        }

        _mouseSensitivitySlider.MinValue = GameplaySettings.MinMouseSensitivity;
        _mouseSensitivitySlider.MaxValue = GameplaySettings.MaxMouseSensitivity;
        _mouseSensitivitySlider.Step = 0.0001;
    }

    /// <summary>
    /// Finds the item whose id matches. If none does, such as an enum value with no item, it
    /// selects the first item instead of leaving a stale selection.
    /// </summary>
    private static void SelectOptionById(OptionButton option, int id)
    {
        for (int i = 0; i < option.ItemCount; i++)
        {
            if (option.GetItemId(i) == id)
            {
                option.Select(i);
                return;
            }
        }

        option.Select(0);
    }

    /// <summary>
    /// Out-of-range indices, including the -1 that the Find methods return for no match, fall back
    /// to the first item.
    /// </summary>
    private static void SelectOptionByIndex(OptionButton option, int index)
    {
        option.Select(index >= 0 && index < option.ItemCount ? index : 0);
    }

    private int FindResolutionChoiceIndex(Vector2I resolution)
    {
        return _resolutionChoices.FindIndex(choice => choice == resolution);
    }

    private int FindFrameRateChoiceIndex(int fps)
    {
        return _frameRateChoices.IndexOf(fps);
    }

    /// <summary>
    /// For example, a current resolution of 1366x768 is not a preset. It is appended after 3840 x
    /// 2160 with the label "1366 x 768", and the presets are not re-sorted.
    /// </summary>
    private static ResolutionOption[] BuildResolutionOptions(Vector2I current)
    {
        return DefaultResolutionOptions.Any(option => option.Size == current)
            ? DefaultResolutionOptions
            : DefaultResolutionOptions
                .Append(new ResolutionOption(current, $"{current.X} x {current.Y}"))
                .ToArray();
    }

    /// <summary>
    /// For example, a current limit of 75 produces Unlimited, 30, 60, 75, 120, 144, 165, 240. The
    /// int.MinValue sort key keeps the 0 entry first, and unlike resolutions the merged list is
    /// sorted.
    /// </summary>
    private static FrameRateOption[] BuildFrameRateOptions(int currentFps)
    {
        return DefaultFrameRateOptions.Any(option => option.Fps == currentFps)
            ? DefaultFrameRateOptions
            : DefaultFrameRateOptions
                .Append(new FrameRateOption(currentFps, FormatFrameRate(currentFps)))
                .OrderBy(option => option.Fps == 0 ? int.MinValue : option.Fps)
                .ToArray();
    }

    /// <summary>
    /// Scales by 100 and rounds, so 0.756 is shown as "76%".
    /// </summary>
    private static string FormatVolume(float value)
    {
        return $"{Mathf.RoundToInt(value * 100.0f)}%";
    }

    /// <summary>
    /// Shows the value as a multiple of the default sensitivity, so twice the default reads
    /// "2.00x". The decimal separator follows the current culture.
    /// </summary>
    private static string FormatSensitivity(float value)
    {
        return $"{value / GameplaySettings.DefaultMouseSensitivity:0.00}x";
    }

    /// <summary>
    /// Any value of zero or below is labelled "Unlimited". Positive values read like "75 FPS".
    /// </summary>
    private static string FormatFrameRate(int fps)
    {
        return fps <= 0 ? "Unlimited" : $"{fps} FPS";
    }

    /// <summary>
    /// Record structs, so comparing sizes and rates uses value equality.
    /// </summary>
    private readonly record struct ResolutionOption(Vector2I Size, string Label);

    private readonly record struct FrameRateOption(int Fps, string Label);
}
