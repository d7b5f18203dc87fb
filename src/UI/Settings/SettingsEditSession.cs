/*
 * Holds an editable copy of game settings for a settings panel, separate from the baseline the
 * settings service already holds. Each public setter reads one section from the draft, changes a
 * field, writes the section back, and routes the result through ReplaceDraft. ReplaceDraft
 * normalizes the result and raises events only for sections that changed. Apply pushes the draft
 * into the service and saves it. Only after the save succeeds does the saved value become the new
 * baseline, and then every section event is raised. Revert restores the baseline and raises every
 * section event as well.
 */
using ButlersMansion.Core.Settings;
using Godot;

namespace ButlersMansion.UI.Settings;

/// <summary>
/// Panel-local settings transaction. Bound controls mutate the draft and are
/// committed through <see cref="Apply"/>; runtime owners react only to this
/// session's explicit section events.
/// </summary>
internal sealed class SettingsEditSession
{
    private readonly SettingsService _service;
    private GameSettings _applied;
    private GameSettings _draft;

    /// <summary>
    /// A null service still yields a usable session seeded from the defaults. In that case CanApply
    /// is false and Apply returns Error.Failed, so edits can be made but never committed. Both the
    /// baseline and the draft start normalized, which lets IsDirty compare them directly.
    /// </summary>
    public SettingsEditSession(SettingsService service)
    {
        _service = service;
        _applied = (service?.Current ?? GameSettings.Default).Normalized();
        _draft = _applied;
    }

    public GameSettings Applied => _applied;
    public GameSettings Draft => _draft;
    public AudioSettings Audio => _draft.Audio;
    public GameplaySettings Gameplay => _draft.Gameplay;
    public GraphicsSettings Graphics => _draft.Graphics;
    public HudSettings Hud => _draft.Hud;
    public InterfaceSettings Interface => _draft.Interface;
    public VoiceSettings Voice => _draft.Voice;
    public InputBindingsSettings InputBindings => _draft.InputBindings;
    public bool CanApply => _service is not null;
    /// <summary>
    /// Both sides are kept normalized, so a control that sets a value normalization maps back to
    /// the baseline does not count as a change.
    /// </summary>
    public bool IsDirty => !_draft.Equals(_applied);

    public event System.Action<GameSettings>? Changed;
    public event System.Action<AudioSettings>? AudioChanged;
    public event System.Action<GameplaySettings>? GameplayChanged;
    public event System.Action<GraphicsSettings>? GraphicsChanged;
    public event System.Action<HudSettings>? HudChanged;
    public event System.Action<InterfaceSettings>? InterfaceChanged;
    public event System.Action<VoiceSettings>? VoiceChanged;
    public event System.Action<InputBindingsSettings>? InputBindingsChanged;

    /// <summary>
    /// Saves the current draft and makes it the applied baseline only after
    /// the settings file confirms the write. A failed write reapplies the old
    /// baseline so runtime services cannot silently diverge from persistence.
    /// </summary>
    public Error Apply()
    {
        if (_service is null) return Error.Failed;
        var previous = _applied;
        _service.Store(_draft, false);
        var error = _service.Save();
        if (error != Error.Ok)
        {
            _service.Store(previous, false);
            return error;
        }

        // The baseline is taken from the service's Current rather than from the draft, so whatever
        // the service holds after the store becomes authoritative.
        AcceptAppliedSettings(_service.Current);
        return Error.Ok;
    }

    /// <summary>
    /// Forced, so every section event fires even when the draft already equals the baseline. This
    /// lets listeners resync to the baseline after a revert.
    /// </summary>
    public void Revert()
    {
        ReplaceDraft(_applied, forceNotify: true);
    }

    public void SetMasterVolume(float value)
    {
        var audio = Audio;
        audio.MasterVolume = value;
        SetAudio(audio);
    }

    public void SetMusicVolume(float value)
    {
        var audio = Audio;
        audio.MusicVolume = value;
        SetAudio(audio);
    }

    public void SetSfxVolume(float value)
    {
        var audio = Audio;
        audio.SfxVolume = value;
        SetAudio(audio);
    }

    /// <summary>
    /// Shares the Audio section with the volume setters, so changing the device raises AudioChanged
    /// and Changed like a volume change does.
    /// </summary>
    public void SetOutputDeviceName(string value)
    {
        var audio = Audio;
        audio.OutputDeviceName = value;
        SetAudio(audio);
    }

    public void SetMouseSensitivity(float value)
    {
        var gameplay = Gameplay;
        gameplay.MouseSensitivity = value;
        SetGameplay(gameplay);
    }

    public void SetFieldOfViewDegrees(float value)
    {
        var gameplay = Gameplay;
        gameplay.FieldOfViewDegrees = value;
        SetGameplay(gameplay);
    }

    public void SetInvertMouseY(bool value)
    {
        var gameplay = Gameplay;
        gameplay.InvertMouseY = value;
        SetGameplay(gameplay);
    }

    public void SetRunInputMode(BinaryInputMode mode)
    {
        var gameplay = Gameplay;
        gameplay.RunInputMode = mode;
        SetGameplay(gameplay);
    }

    public void SetCrouchInputMode(BinaryInputMode mode)
    {
        var gameplay = Gameplay;
        gameplay.CrouchInputMode = mode;
        SetGameplay(gameplay);
    }

    public void SetWindowMode(WindowDisplayMode mode)
    {
        var graphics = Graphics;
        graphics.WindowMode = mode;
        SetGraphics(graphics);
    }

    public void SetVSyncMode(VSyncSetting mode)
    {
        var graphics = Graphics;
        graphics.VSyncMode = mode;
        SetGraphics(graphics);
    }

    public void SetFrameRateLimit(int value)
    {
        var graphics = Graphics;
        graphics.FrameRateLimit = value;
        SetGraphics(graphics);
    }

    /// <summary>
    /// The preset is expanded by the settings type itself. The individual detail setters below
    /// instead mark the preset as Custom, so the UI never shows a named preset whose values were
    /// hand-edited.
    /// </summary>
    public void SetGraphicsQualityPreset(GraphicsQualityPreset preset)
    {
        SetGraphics(Graphics.WithQualityPreset(preset));
    }

    public void SetRenderScaleMode(RenderScalingMode mode)
    {
        var graphics = Graphics;
        // Custom is set before the field changes so the preset label tracks any manual detail
        // edit, even one that results in the same values a preset would give.
        graphics.QualityPreset = GraphicsQualityPreset.Custom;
        graphics.RenderScaleMode = mode;
        SetGraphics(graphics);
    }

    public void SetRenderScale(float value)
    {
        var graphics = Graphics;
        graphics.QualityPreset = GraphicsQualityPreset.Custom;
        graphics.RenderScale = value;
        SetGraphics(graphics);
    }

    public void SetFsrSharpness(float value)
    {
        var graphics = Graphics;
        graphics.QualityPreset = GraphicsQualityPreset.Custom;
        graphics.FsrSharpness = value;
        SetGraphics(graphics);
    }

    public void SetMsaa3D(MsaaQuality value)
    {
        var graphics = Graphics;
        graphics.QualityPreset = GraphicsQualityPreset.Custom;
        graphics.Msaa3D = value;
        SetGraphics(graphics);
    }

    public void SetScreenSpaceAA(ScreenSpaceAntiAliasing value)
    {
        var graphics = Graphics;
        graphics.QualityPreset = GraphicsQualityPreset.Custom;
        graphics.ScreenSpaceAA = value;
        SetGraphics(graphics);
    }

    public void SetTemporalAntiAliasing(bool value)
    {
        var graphics = Graphics;
        graphics.QualityPreset = GraphicsQualityPreset.Custom;
        graphics.TemporalAntiAliasing = value;
        SetGraphics(graphics);
    }

    public void SetAnisotropicFiltering(AnisotropicFilteringQuality value)
    {
        var graphics = Graphics;
        graphics.QualityPreset = GraphicsQualityPreset.Custom;
        graphics.AnisotropicFiltering = value;
        SetGraphics(graphics);
    }

    public void SetShadowQuality(ShadowQuality value)
    {
        var graphics = Graphics;
        graphics.QualityPreset = GraphicsQualityPreset.Custom;
        graphics.ShadowQuality = value;
        SetGraphics(graphics);
    }

    public void SetGeometryDetail(GeometryDetail value)
    {
        var graphics = Graphics;
        graphics.QualityPreset = GraphicsQualityPreset.Custom;
        graphics.GeometryDetail = value;
        SetGraphics(graphics);
    }

    public void SetDebanding(bool value)
    {
        var graphics = Graphics;
        graphics.QualityPreset = GraphicsQualityPreset.Custom;
        graphics.Debanding = value;
        SetGraphics(graphics);
    }

    /// <summary>
    /// Brightness, contrast and saturation leave QualityPreset alone, so adjusting them keeps a
    /// named preset selected.
    /// </summary>
    public void SetBrightness(float value)
    {
        var graphics = Graphics;
        graphics.Brightness = value;
        SetGraphics(graphics);
    }

    public void SetContrast(float value)
    {
        var graphics = Graphics;
        graphics.Contrast = value;
        SetGraphics(graphics);
    }

    public void SetSaturation(float value)
    {
        var graphics = Graphics;
        graphics.Saturation = value;
        SetGraphics(graphics);
    }

    public void SetShowGameInfo(bool value)
    {
        var hud = Hud;
        hud.ShowGameInfo = value;
        SetHud(hud);
    }

    public void SetGameInfoCorner(GameInfoCorner value)
    {
        var hud = Hud;
        hud.GameInfoCorner = value;
        SetHud(hud);
    }

    /// <summary>
    /// Sets both axes to one value for a single linked margin control. For example, 12 gives
    /// EdgeMarginX = 12 and EdgeMarginY = 12, and one HudChanged event fires.
    /// </summary>
    public void SetHudEdgeMargin(float value)
    {
        var hud = Hud;
        hud.EdgeMarginX = value;
        hud.EdgeMarginY = value;
        SetHud(hud);
    }

    public void SetHudEdgeMarginX(float value)
    {
        var hud = Hud;
        hud.EdgeMarginX = value;
        SetHud(hud);
    }

    public void SetHudEdgeMarginY(float value)
    {
        var hud = Hud;
        hud.EdgeMarginY = value;
        SetHud(hud);
    }

    public void SetUiScale(float value)
    {
        var ui = Interface;
        ui.UiScale = value;
        SetInterface(ui);
    }

    public void SetReducedMotion(bool value)
    {
        var ui = Interface;
        ui.ReducedMotion = value;
        SetInterface(ui);
    }

    public void SetVoiceInputDeviceName(string value)
    {
        var voice = Voice;
        voice.InputDeviceName = value;
        SetVoice(voice);
    }

    public void SetVoiceTransmissionMode(VoiceTransmissionMode mode)
    {
        var voice = Voice;
        voice.TransmissionMode = mode;
        SetVoice(voice);
    }

    /// <summary>
    /// Replaces the whole bindings section in the draft. Any change in it raises
    /// InputBindingsChanged.
    /// </summary>
    public void SetInputBindings(InputBindingsSettings settings)
    {
        var draft = _draft;
        draft.InputBindings = settings;
        ReplaceDraft(draft);
    }

    public string SetInputBinding(
        string actionName,
        Core.Input.InputBindingSlot slot,
        Core.Input.InputBinding binding)
    {
        // SetBinding reports through its out parameter which action the new binding collides with.
        // The draft is updated before the method returns that report to the caller.
        var settings = InputBindings.SetBinding(actionName, slot, binding, out var conflictingAction);
        SetInputBindings(settings);
        return conflictingAction;
    }

    /// <summary>
    /// The reset result goes through the same path as any other bindings edit. If the action
    /// already had its default bindings, the normalized draft is equal and no events fire.
    /// </summary>
    public void ResetInputAction(string actionName)
    {
        SetInputBindings(InputBindings.ResetAction(actionName));
    }

    public void ResetAllInputBindings()
    {
        SetInputBindings(InputBindings.ResetAll());
    }

    /// <summary>
    /// The section helpers from here on all follow one pattern: take the current draft, replace one
    /// section, and hand the whole settings value to ReplaceDraft. No setter writes _draft
    /// directly.
    /// </summary>
    private void SetAudio(AudioSettings audio)
    {
        var draft = _draft;
        draft.Audio = audio;
        ReplaceDraft(draft);
    }

    private void SetGameplay(GameplaySettings gameplay)
    {
        var draft = _draft;
        draft.Gameplay = gameplay;
        ReplaceDraft(draft);
    }

    private void SetGraphics(GraphicsSettings graphics)
    {
        var draft = _draft;
        draft.Graphics = graphics;
        ReplaceDraft(draft);
    }

    private void SetHud(HudSettings hud)
    {
        var draft = _draft;
        draft.Hud = hud;
        ReplaceDraft(draft);
    }

    private void SetInterface(InterfaceSettings settings)
    {
        var draft = _draft;
        draft.Interface = settings;
        ReplaceDraft(draft);
    }

    private void SetVoice(VoiceSettings settings)
    {
        var draft = _draft;
        draft.Voice = settings;
        ReplaceDraft(draft);
    }

    /// <summary>
    /// Called only after a confirmed save. The forced notify means runtime owners receive every
    /// section from the saved settings.
    /// </summary>
    private void AcceptAppliedSettings(GameSettings settings)
    {
        _applied = settings.Normalized();
        ReplaceDraft(_applied, forceNotify: true);
    }

    /// <summary>
    /// This is the single place _draft is assigned after construction, so the draft is always
    /// normalized. An unforced update that normalizes to the current draft returns early without
    /// events. For example, setting MasterVolume to its existing value causes no event.
    /// </summary>
    private void ReplaceDraft(GameSettings settings, bool forceNotify = false)
    {
        var previous = _draft;
        var current = settings.Normalized();
        if (!forceNotify && current.Equals(previous)) return;

        // The draft is assigned before notifying, so any handler that reads Draft or a section
        // property sees the new values.
        _draft = current;
        NotifyChanged(previous, current, forceNotify);
    }

    /// <summary>
    /// Each section is compared on its own. A change to one field therefore raises that section's
    /// event plus the final Changed event, and never another section's event. When forced, all
    /// seven section events fire in the fixed order below.
    /// </summary>
    private void NotifyChanged(
        GameSettings previous,
        GameSettings current,
        bool forceNotify)
    {
        if (forceNotify || !previous.Audio.Equals(current.Audio)) AudioChanged?.Invoke(current.Audio);
        if (forceNotify || !previous.Gameplay.Equals(current.Gameplay)) GameplayChanged?.Invoke(current.Gameplay);
        if (forceNotify || !previous.Graphics.Equals(current.Graphics)) GraphicsChanged?.Invoke(current.Graphics);
        if (forceNotify || !previous.Hud.Equals(current.Hud)) HudChanged?.Invoke(current.Hud);
        if (forceNotify || !previous.Interface.Equals(current.Interface)) InterfaceChanged?.Invoke(current.Interface);
        if (forceNotify || !previous.Voice.Equals(current.Voice)) VoiceChanged?.Invoke(current.Voice);
        if (forceNotify || !previous.InputBindings.Equals(current.InputBindings)) InputBindingsChanged?.Invoke(current.InputBindings);

        // Fires last and on every call, so a listener on the whole settings runs after all section
        // listeners for the same update.
        Changed?.Invoke(current);
    }
}
