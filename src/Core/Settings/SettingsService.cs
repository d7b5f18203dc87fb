using System;
using ButlersMansion.Core.Logging;
using Godot;
using Error = Godot.Error;

namespace ButlersMansion.Core.Settings;

/// <summary>
/// Holds the player's settings, applies them to the engine and keeps them in
/// <see cref="SettingsPath"/> through <see cref="SettingsStore"/>. An autoload, read through
/// <see cref="Instance"/>.
/// </summary>
public partial class SettingsService : Node
{
    /// <summary>The settings file.</summary>
    public const string SettingsPath = "user://settings.cfg";

    private const string MasterBusName = "Master";
    private const string MusicBusName = "Music";
    private const string SfxBusName = "Sfx";

    private GameSettings _current = GameSettings.Default;

    /// <summary>The service in the tree, or null while none is.</summary>
    public static SettingsService? Instance { get; private set; }

    /// <summary>All current settings, normalized.</summary>
    public GameSettings Current => _current;

    /// <summary>The current volumes and output device.</summary>
    public AudioSettings Audio => _current.Audio;

    /// <summary>The current mouse and movement options.</summary>
    public GameplaySettings Gameplay => _current.Gameplay;

    /// <summary>The current window and rendering options.</summary>
    public GraphicsSettings Graphics => _current.Graphics;

    /// <summary>The current HUD options.</summary>
    public HudSettings Hud => _current.Hud;

    /// <summary>The current UI scale and motion options.</summary>
    public InterfaceSettings Interface => _current.Interface;

    /// <summary>The current microphone options.</summary>
    public VoiceSettings Voice => _current.Voice;

    /// <summary>The current input bindings.</summary>
    public InputBindingsSettings InputBindings => _current.InputBindings;

    /// <summary>Raised with the new audio settings after they change.</summary>
    public event Action<AudioSettings>? AudioChanged;

    /// <summary>Raised with the new gameplay settings after they change.</summary>
    public event Action<GameplaySettings>? GameplayChanged;

    /// <summary>Raised with the new graphics settings after they change.</summary>
    public event Action<GraphicsSettings>? GraphicsChanged;

    /// <summary>Raised with the new HUD settings after they change.</summary>
    public event Action<HudSettings>? HudChanged;

    /// <summary>Raised with the new interface settings after they change.</summary>
    public event Action<InterfaceSettings>? InterfaceChanged;

    /// <summary>
    /// Loads the settings file, or keeps the defaults when there is none, and applies every group,
    /// so the settings hold before the autoloads after this one are ready.
    /// </summary>
    public override void _EnterTree()
    {
        Instance = this;
        // Load leaves the defaults in loaded when the file is missing or unreadable.
        var error = SettingsStore.Load(SettingsPath, out var loaded);
        if (error != Error.Ok && error != Error.FileNotFound)
        {
            Log.Warn("Settings", $"Could not load {SettingsPath} ({error}); using default settings.");
        }

        _current = loaded.Normalized();
        ApplyAudio(_current.Audio);
        // The window keeps the size the command line or project gave it at start; a saved
        // resolution is applied once it is set again.
        ApplyGraphics(_current.Graphics, applyResolution: false);
        ApplyVoice(_current.Voice);
        ApplyInputBindings(_current.InputBindings);
    }

    public override void _ExitTree()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Returns <paramref name="busName"/> when that audio bus exists, else the Master bus, so
    /// players never point at a missing bus.
    /// </summary>
    public static string ResolveBus(string busName)
    {
        return AudioServer.GetBusIndex(busName) >= 0 ? busName : MasterBusName;
    }

    /// <summary>
    /// Makes <paramref name="settings"/> current: they are normalized, each group that changed is
    /// applied and its event raised, and the file is written when <paramref name="save"/> is set.
    /// </summary>
    public void Store(GameSettings settings, bool save)
    {
        var previous = _current;
        _current = settings.Normalized();

        if (!previous.Audio.Equals(_current.Audio))
        {
            ApplyAudio(_current.Audio);
            AudioChanged?.Invoke(_current.Audio);
        }

        if (!previous.Gameplay.Equals(_current.Gameplay))
        {
            GameplayChanged?.Invoke(_current.Gameplay);
        }

        if (!previous.Graphics.Equals(_current.Graphics))
        {
            // The window is resized only when the resolution changes or windowed mode returns, so
            // other graphics changes leave a resized window alone.
            ApplyGraphics(
                _current.Graphics,
                applyResolution: previous.Graphics.Resolution != _current.Graphics.Resolution
                    || previous.Graphics.WindowMode != _current.Graphics.WindowMode);
            GraphicsChanged?.Invoke(_current.Graphics);
        }

        if (!previous.Hud.Equals(_current.Hud))
        {
            HudChanged?.Invoke(_current.Hud);
        }

        if (!previous.Interface.Equals(_current.Interface))
        {
            InterfaceChanged?.Invoke(_current.Interface);
        }

        if (!previous.Voice.Equals(_current.Voice))
        {
            ApplyVoice(_current.Voice);
        }

        if (!previous.InputBindings.Equals(_current.InputBindings))
        {
            ApplyInputBindings(_current.InputBindings);
        }

        if (save)
        {
            Save();
        }
    }

    /// <summary>Writes the current settings to <see cref="SettingsPath"/>.</summary>
    public Error Save()
    {
        var error = SettingsStore.Save(SettingsPath, _current);
        if (error != Error.Ok)
        {
            Log.Warn("Settings", $"Could not save {SettingsPath}: {error}");
        }

        return error;
    }

    /// <summary>
    /// Reads <see cref="SettingsPath"/> and makes its settings current. On failure the current
    /// settings stay as they are.
    /// </summary>
    public Error Load()
    {
        var error = SettingsStore.Load(SettingsPath, out var loaded);
        if (error != Error.Ok)
        {
            Log.Warn("Settings", $"Could not load {SettingsPath}: {error}");
            return error;
        }

        Store(loaded, false);
        return Error.Ok;
    }

    /// <summary>Sets the master volume (0.0 to 1.0) and saves.</summary>
    public void SetMasterVolume(float value)
    {
        Store(_current with { Audio = _current.Audio with { MasterVolume = value } }, true);
    }

    /// <summary>Sets the music volume (0.0 to 1.0) and saves.</summary>
    public void SetMusicVolume(float value)
    {
        Store(_current with { Audio = _current.Audio with { MusicVolume = value } }, true);
    }

    /// <summary>Sets the sound-effect volume (0.0 to 1.0) and saves.</summary>
    public void SetSfxVolume(float value)
    {
        Store(_current with { Audio = _current.Audio with { SfxVolume = value } }, true);
    }

    /// <summary>Sets the mouse look sensitivity and saves.</summary>
    public void SetMouseSensitivity(float value)
    {
        Store(_current with { Gameplay = _current.Gameplay with { MouseSensitivity = value } }, true);
    }

    /// <summary>Sets the window mode and saves.</summary>
    public void SetWindowMode(WindowDisplayMode mode)
    {
        Store(_current with { Graphics = _current.Graphics with { WindowMode = mode } }, true);
    }

    /// <summary>Sets the windowed resolution and saves; sizes outside the limits are clamped.</summary>
    public void SetResolution(Vector2I resolution)
    {
        Store(
            _current with
            {
                Graphics = _current.Graphics with
                {
                    ResolutionWidth = resolution.X,
                    ResolutionHeight = resolution.Y,
                },
            },
            true);
    }

    /// <summary>Sets the V-Sync mode and saves.</summary>
    public void SetVSyncMode(VSyncSetting mode)
    {
        Store(_current with { Graphics = _current.Graphics with { VSyncMode = mode } }, true);
    }

    /// <summary>Sets the frame-rate cap (0 for none) and saves.</summary>
    public void SetFrameRateLimit(int value)
    {
        Store(_current with { Graphics = _current.Graphics with { FrameRateLimit = value } }, true);
    }

    /// <summary>Shows or hides the game-info overlay and saves.</summary>
    public void SetShowGameInfo(bool value)
    {
        Store(_current with { Hud = _current.Hud with { ShowGameInfo = value } }, true);
    }

    /// <summary>Sets the game-info overlay's corner and saves.</summary>
    public void SetGameInfoCorner(GameInfoCorner corner)
    {
        Store(_current with { Hud = _current.Hud with { GameInfoCorner = corner } }, true);
    }

    /// <summary>
    /// Sets each bus volume, creating the Music and Sfx buses (sending to Master) when the project
    /// has none, and selects the output device.
    /// </summary>
    private static void ApplyAudio(AudioSettings audio)
    {
        SetBusVolume(EnsureBus(MasterBusName), audio.MasterVolume);
        SetBusVolume(EnsureBus(MusicBusName), audio.MusicVolume);
        SetBusVolume(EnsureBus(SfxBusName), audio.SfxVolume);
        AudioServer.SetOutputDevice(AudioSettings.NormalizeOutputDeviceName(audio.OutputDeviceName));
    }

    private static int EnsureBus(string busName)
    {
        var index = AudioServer.GetBusIndex(busName);
        if (index >= 0)
        {
            return index;
        }

        AudioServer.AddBus();
        index = AudioServer.GetBusCount() - 1;
        AudioServer.SetBusName(index, busName);
        AudioServer.SetBusSend(index, MasterBusName);
        return index;
    }

    /// <summary>
    /// Volume 0 mutes the bus, since its decibel value is negative infinity.
    /// </summary>
    private static void SetBusVolume(int busIndex, float volume)
    {
        AudioServer.SetBusMute(busIndex, volume <= 0f);
        AudioServer.SetBusVolumeDb(busIndex, volume <= 0f ? -80f : Mathf.LinearToDb(volume));
    }

    /// <summary>
    /// A headless server has no window, so there the display options are only held.
    /// </summary>
    private static void ApplyGraphics(GraphicsSettings graphics, bool applyResolution)
    {
        if (DisplayServer.GetName() == "headless")
        {
            return;
        }

        DisplayServer.WindowSetMode(graphics.WindowMode switch
        {
            WindowDisplayMode.Fullscreen => DisplayServer.WindowMode.Fullscreen,
            WindowDisplayMode.ExclusiveFullscreen => DisplayServer.WindowMode.ExclusiveFullscreen,
            _ => DisplayServer.WindowMode.Windowed,
        });
        DisplayServer.WindowSetVsyncMode(graphics.VSyncMode switch
        {
            VSyncSetting.Disabled => DisplayServer.VSyncMode.Disabled,
            VSyncSetting.Adaptive => DisplayServer.VSyncMode.Adaptive,
            VSyncSetting.Mailbox => DisplayServer.VSyncMode.Mailbox,
            _ => DisplayServer.VSyncMode.Enabled,
        });
        Engine.MaxFps = graphics.FrameRateLimit;

        // The resolution is the windowed size; fullscreen modes take the screen's size.
        if (applyResolution && graphics.WindowMode == WindowDisplayMode.Windowed)
        {
            DisplayServer.WindowSetSize(graphics.Resolution);
        }
    }

    private static void ApplyVoice(VoiceSettings voice)
    {
        AudioServer.SetInputDevice(VoiceSettings.NormalizeInputDeviceName(voice.InputDeviceName));
    }

    /// <summary>
    /// Replaces each game action's InputMap events with its current bindings; an unbound slot adds
    /// no event.
    /// </summary>
    private static void ApplyInputBindings(InputBindingsSettings inputBindings)
    {
        foreach (var (actionName, bindings) in inputBindings.EnumerateBindings())
        {
            if (!InputMap.HasAction(actionName))
            {
                InputMap.AddAction(actionName);
            }

            InputMap.ActionEraseEvents(actionName);
            foreach (var binding in new[] { bindings.Primary, bindings.Secondary })
            {
                if (binding.ToInputEvent() is { } inputEvent)
                {
                    InputMap.ActionAddEvent(actionName, inputEvent);
                }
            }
        }
    }
}
