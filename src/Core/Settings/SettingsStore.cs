/*
 * Saves and loads the game's settings as a Godot ConfigFile, one section per settings group. Load
 * and Save wrap the ConfigFile in GodotSettingsConfig and call ReadSettings or WriteSettings,
 * which see only the ISettingsConfig interface. Each read helper fetches the stored value as text
 * and parses it, using the given default when the key is absent or the text does not parse, then
 * clamps or normalizes it. The assembled GameSettings is normalized once more. Writing normalizes
 * first and stores enums as ints, except window mode, vsync and HUD corner, which are stored as
 * lowercase names.
 */
using System.Globalization;
using ButlersMansion.Core.Input;
using ButlersMansion.Game.Controls;
using Godot;
using Error = Godot.Error;

namespace ButlersMansion.Core.Settings;

public static class SettingsStore
{
    /// <summary>
    /// These section and key names are the file format: renaming one makes existing files miss the
    /// value, which then reads as its default.
    /// </summary>
    private const string AudioSection = "audio";
    private const string MasterVolumeKey = "master_volume";
    private const string MusicVolumeKey = "music_volume";
    private const string SfxVolumeKey = "sfx_volume";
    private const string OutputDeviceKey = "output_device";

    private const string GameplaySection = "gameplay";
    private const string MouseSensitivityKey = "mouse_sensitivity";
    private const string FieldOfViewKey = "field_of_view";
    private const string InvertMouseYKey = "invert_mouse_y";
    private const string RunInputModeKey = "run_input_mode";
    private const string CrouchInputModeKey = "crouch_input_mode";

    private const string GraphicsSection = "graphics";
    private const string WindowModeKey = "window_mode";
    private const string VSyncModeKey = "vsync";
    private const string FrameRateLimitKey = "frame_rate_limit";
    private const string ResolutionWidthKey = "resolution_width";
    private const string ResolutionHeightKey = "resolution_height";
    private const string QualityPresetKey = "quality_preset";
    private const string RenderScaleModeKey = "render_scale_mode";
    private const string RenderScaleKey = "render_scale";
    private const string FsrSharpnessKey = "fsr_sharpness";
    private const string Msaa3DKey = "msaa_3d";
    private const string ScreenSpaceAAKey = "screen_space_aa";
    private const string TemporalAntiAliasingKey = "temporal_aa";
    private const string AnisotropicFilteringKey = "anisotropic_filtering";
    private const string ShadowQualityKey = "shadow_quality";
    private const string GeometryDetailKey = "geometry_detail";
    private const string DebandingKey = "debanding";
    private const string BrightnessKey = "brightness";
    private const string ContrastKey = "contrast";
    private const string SaturationKey = "saturation";

    private const string HudSection = "hud";
    private const string ShowGameInfoKey = "show_game_info";
    private const string GameInfoCornerKey = "game_info_corner";
    /// <summary>
    /// Legacy keys are only read, as fallbacks when the matching newer hud key is absent; nothing
    /// writes them, so the next save drops them from the file.
    /// </summary>
    private const string LegacyShowFpsCounterKey = "show_fps_counter";
    private const string LegacyFpsCounterCornerKey = "fps_counter_corner";
    private const string EdgeMarginXKey = "edge_margin_x";
    private const string EdgeMarginYKey = "edge_margin_y";

    private const string InterfaceSection = "interface";
    private const string UiScaleKey = "ui_scale";
    private const string ReducedMotionKey = "reduced_motion";

    private const string VoiceSection = "voice";
    private const string InputDeviceKey = "input_device";
    private const string TransmissionModeKey = "transmission_mode";

    /// <summary>
    /// One key per slot of each rebindable action, e.g. "player_interact_primary = key:E", written
    /// with InputBinding.ToConfigString. Fixed actions are not written and keep their defaults.
    /// </summary>
    private const string InputSection = "input";
    /// <summary>
    /// A binding key is the action name plus one of these suffixes, so each rebindable action owns
    /// two keys in the input section.
    /// </summary>
    private const string PrimaryBindingSuffix = "_primary";
    private const string SecondaryBindingSuffix = "_secondary";

    public static Error Load(string path, out GameSettings settings)
    {
        // Defaults are assigned before loading, so on a load error the caller still gets usable
        // settings alongside the returned error code.
        settings = GameSettings.Default;
        var config = new ConfigFile();
        var result = config.Load(path);
        if (result != Error.Ok)
        {
            return result;
        }
        // A loaded file with missing sections or keys is still read, since each absent key falls
        // back to its default.
        settings = ReadSettings(new GodotSettingsConfig(config));
        return Error.Ok;
    }

    public static Error Save(string path, GameSettings settings)
    {
        // A fresh ConfigFile is written rather than the file on disk being updated, so any key
        // WriteSettings does not set is gone from the file after saving.
        var config = new ConfigFile();
        WriteSettings(new GodotSettingsConfig(config), settings);
        return config.Save(path);
    }

    /// <summary>
    /// Takes the interface rather than a ConfigFile, so any ISettingsConfig can supply the values;
    /// the sections are read independently and only then normalized together.
    /// </summary>
    internal static GameSettings ReadSettings(ISettingsConfig config)
    {
        return new GameSettings(
            ReadAudio(config),
            ReadGameplay(config),
            ReadGraphics(config),
            ReadHud(config),
            ReadInterface(config),
            ReadVoice(config),
            ReadInputBindings(config)
        ).Normalized();
    }

    internal static void WriteSettings(ISettingsConfig config, GameSettings settings)
    {
        // The normalized copy is written instead of the argument, so out-of-range values from the
        // caller reach the file in their normalized form.
        var normalized = settings.Normalized();
        WriteAudio(config, normalized.Audio);
        WriteGameplay(config, normalized.Gameplay);
        WriteGraphics(config, normalized.Graphics);
        WriteHud(config, normalized.Hud);
        WriteInterface(config, normalized.Interface);
        WriteVoice(config, normalized.Voice);
        WriteInputBindings(config, normalized.InputBindings);
    }

    /// <summary>
    /// The three volumes share AudioSettings.ClampVolume. The device name goes through
    /// NormalizeOutputDeviceName even when the key is absent and the default is used.
    /// </summary>
    private static AudioSettings ReadAudio(ISettingsConfig config)
    {
        return new AudioSettings(
            ReadFloat(config, AudioSection, MasterVolumeKey, AudioSettings.DefaultMasterVolume, AudioSettings.ClampVolume),
            ReadFloat(config, AudioSection, MusicVolumeKey, AudioSettings.DefaultMusicVolume, AudioSettings.ClampVolume),
            ReadFloat(config, AudioSection, SfxVolumeKey, AudioSettings.DefaultSfxVolume, AudioSettings.ClampVolume),
            ReadString(
                config,
                AudioSection,
                OutputDeviceKey,
                AudioSettings.DefaultOutputDeviceName,
                AudioSettings.NormalizeOutputDeviceName
            )
        );
    }

    /// <summary>
    /// Sensitivity and field of view fall back to named constants and are clamped; the bool and the
    /// two input modes fall back to the values in GameplaySettings.Default.
    /// </summary>
    private static GameplaySettings ReadGameplay(ISettingsConfig config)
    {
        return new GameplaySettings(
            ReadFloat(
                config,
                GameplaySection,
                MouseSensitivityKey,
                GameplaySettings.DefaultMouseSensitivity,
                GameplaySettings.ClampMouseSensitivity
            ),
            ReadFloat(
                config,
                GameplaySection,
                FieldOfViewKey,
                GameplaySettings.DefaultFieldOfViewDegrees,
                GameplaySettings.ClampFieldOfViewDegrees
            ),
            ReadBool(config, GameplaySection, InvertMouseYKey, GameplaySettings.Default.InvertMouseY),
            ReadEnum(config, GameplaySection, RunInputModeKey, GameplaySettings.Default.RunInputMode),
            ReadEnum(config, GameplaySection, CrouchInputModeKey, GameplaySettings.Default.CrouchInputMode)
        );
    }

    private static GraphicsSettings ReadGraphics(ISettingsConfig config)
    {
        // The first five values go through the constructor and the rest through the initializer,
        // with defaults taken from this snapshot; window mode and vsync are read from names, not
        // ints.
        var defaults = GraphicsSettings.Default;
        return new GraphicsSettings(
            ReadWindowMode(config),
            ReadVSyncMode(config),
            ReadInt(
                config,
                GraphicsSection,
                FrameRateLimitKey,
                GraphicsSettings.Default.FrameRateLimit,
                GraphicsSettings.ClampFrameRateLimit
            ),
            ReadInt(
                config,
                GraphicsSection,
                ResolutionWidthKey,
                GraphicsSettings.DefaultResolutionWidth,
                GraphicsSettings.ClampResolutionWidth
            ),
            ReadInt(
                config,
                GraphicsSection,
                ResolutionHeightKey,
                GraphicsSettings.DefaultResolutionHeight,
                GraphicsSettings.ClampResolutionHeight
            )
        )
        {
            QualityPreset = ReadEnum(config, GraphicsSection, QualityPresetKey, defaults.QualityPreset),
            RenderScaleMode = ReadEnum(config, GraphicsSection, RenderScaleModeKey, defaults.RenderScaleMode),
            RenderScale = ReadFloat(
                config,
                GraphicsSection,
                RenderScaleKey,
                defaults.RenderScale,
                GraphicsSettings.ClampRenderScale
            ),
            FsrSharpness = ReadFloat(
                config,
                GraphicsSection,
                FsrSharpnessKey,
                defaults.FsrSharpness,
                GraphicsSettings.ClampFsrSharpness
            ),
            Msaa3D = ReadEnum(config, GraphicsSection, Msaa3DKey, defaults.Msaa3D),
            ScreenSpaceAA = ReadEnum(config, GraphicsSection, ScreenSpaceAAKey, defaults.ScreenSpaceAA),
            TemporalAntiAliasing = ReadBool(config, GraphicsSection, TemporalAntiAliasingKey, defaults.TemporalAntiAliasing),
            AnisotropicFiltering = ReadEnum(config, GraphicsSection, AnisotropicFilteringKey, defaults.AnisotropicFiltering),
            ShadowQuality = ReadEnum(config, GraphicsSection, ShadowQualityKey, defaults.ShadowQuality),
            GeometryDetail = ReadEnum(config, GraphicsSection, GeometryDetailKey, defaults.GeometryDetail),
            Debanding = ReadBool(config, GraphicsSection, DebandingKey, defaults.Debanding),
            // The colour multipliers are clamped by GraphicsSettings.Normalized, which ReadSettings
            // runs on the assembled settings.
            Brightness = ReadFloat(config, GraphicsSection, BrightnessKey, defaults.Brightness, static value => value),
            Contrast = ReadFloat(config, GraphicsSection, ContrastKey, defaults.Contrast, static value => value),
            Saturation = ReadFloat(config, GraphicsSection, SaturationKey, defaults.Saturation, static value => value),
        };
    }

    private static HudSettings ReadHud(ISettingsConfig config)
    {
        // ShowGameInfo falls back to the legacy show_fps_counter key when show_game_info is
        // absent; the two margins share one default but are clamped per axis.
        return new HudSettings(
            ReadBoolCompat(config, HudSection, ShowGameInfoKey, LegacyShowFpsCounterKey, HudSettings.Default.ShowGameInfo),
            ReadGameInfoCorner(config)
        )
        {
            EdgeMarginX = ReadFloat(
                config,
                HudSection,
                EdgeMarginXKey,
                HudSettings.DefaultEdgeMargin,
                HudSettings.ClampEdgeMarginX
            ),
            EdgeMarginY = ReadFloat(
                config,
                HudSection,
                EdgeMarginYKey,
                HudSettings.DefaultEdgeMargin,
                HudSettings.ClampEdgeMarginY
            ),
        };
    }

    /// <summary>
    /// UI scale is clamped; reduced motion accepts the same text spellings as the other bool
    /// settings.
    /// </summary>
    private static InterfaceSettings ReadInterface(ISettingsConfig config)
    {
        return new InterfaceSettings(
            ReadFloat(
                config,
                InterfaceSection,
                UiScaleKey,
                InterfaceSettings.DefaultUiScale,
                InterfaceSettings.ClampUiScale
            ),
            ReadBool(config, InterfaceSection, ReducedMotionKey, InterfaceSettings.DefaultReducedMotion)
        );
    }

    /// <summary>
    /// The device name is normalized even when it falls back to the default, and the transmission
    /// mode goes through ReadEnum's member check.
    /// </summary>
    private static VoiceSettings ReadVoice(ISettingsConfig config)
    {
        return new VoiceSettings(
            ReadString(
                config,
                VoiceSection,
                InputDeviceKey,
                VoiceSettings.DefaultInputDeviceName,
                VoiceSettings.NormalizeInputDeviceName
            ),
            ReadEnum(config, VoiceSection, TransmissionModeKey, VoiceSettings.DefaultTransmissionMode)
        );
    }

    /// <summary>
    /// A slot that is absent or does not parse keeps its default binding; "none" parses as an
    /// explicit unbinding and is kept.
    /// </summary>
    private static InputBindingsSettings ReadInputBindings(ISettingsConfig config)
    {
        var bindings = new List<KeyValuePair<string, InputActionBindings>>();
        // Walks GameInputActions.All and skips fixed actions, so the result holds only rebindable
        // actions, each with its primary and secondary slot read separately.
        foreach (var definition in GameInputActions.All)
        {
            if (!definition.Rebindable)
            {
                continue;
            }

            var defaults = definition.DefaultBindings;
            bindings.Add(new KeyValuePair<string, InputActionBindings>(
                definition.ActionName,
                new InputActionBindings(
                    ReadBinding(config, definition.ActionName + PrimaryBindingSuffix, defaults.Primary),
                    ReadBinding(config, definition.ActionName + SecondaryBindingSuffix, defaults.Secondary)
                )
            ));
        }

        return new InputBindingsSettings(bindings);
    }

    private static InputBinding ReadBinding(ISettingsConfig config, string key, InputBinding defaultValue)
    {
        // An absent key returns the default binding directly instead of round-tripping it through
        // its config text.
        if (!config.HasSectionKey(InputSection, key))
        {
            return defaultValue;
        }

        // The stored value is turned into text, whatever its Godot type, before
        // InputBinding.TryParse sees it.
        return InputBinding.TryParse(config.GetString(InputSection, key, defaultValue.ToConfigString()), out var binding)
            ? binding
            : defaultValue;
    }

    private static void WriteAudio(ISettingsConfig config, AudioSettings audio)
    {
        // Written as they are, since WriteSettings has already normalized them.
        config.SetValue(AudioSection, MasterVolumeKey, audio.MasterVolume);
        config.SetValue(AudioSection, MusicVolumeKey, audio.MusicVolume);
        config.SetValue(AudioSection, SfxVolumeKey, audio.SfxVolume);
        config.SetValue(AudioSection, OutputDeviceKey, audio.OutputDeviceName);
    }

    private static void WriteGameplay(ISettingsConfig config, GameplaySettings gameplay)
    {
        config.SetValue(GameplaySection, MouseSensitivityKey, gameplay.MouseSensitivity);
        config.SetValue(GameplaySection, FieldOfViewKey, gameplay.FieldOfViewDegrees);
        config.SetValue(GameplaySection, InvertMouseYKey, gameplay.InvertMouseY);
        // The input modes are stored as ints, which ReadEnum turns back into members and rejects
        // when no member has that value.
        config.SetValue(GameplaySection, RunInputModeKey, (int)gameplay.RunInputMode);
        config.SetValue(GameplaySection, CrouchInputModeKey, (int)gameplay.CrouchInputMode);
    }

    private static void WriteGraphics(ISettingsConfig config, GraphicsSettings graphics)
    {
        // Window mode and vsync are stored as the lowercase names from the Format methods, which
        // ReadWindowMode and ReadVSyncMode map back.
        config.SetValue(GraphicsSection, WindowModeKey, FormatWindowMode(graphics.WindowMode));
        config.SetValue(GraphicsSection, VSyncModeKey, FormatVSyncMode(graphics.VSyncMode));
        config.SetValue(GraphicsSection, FrameRateLimitKey, graphics.FrameRateLimit);
        config.SetValue(GraphicsSection, ResolutionWidthKey, graphics.ResolutionWidth);
        config.SetValue(GraphicsSection, ResolutionHeightKey, graphics.ResolutionHeight);
        // Enum options are saved as their int values, which their enums keep fixed.
        config.SetValue(GraphicsSection, QualityPresetKey, (int)graphics.QualityPreset);
        config.SetValue(GraphicsSection, RenderScaleModeKey, (int)graphics.RenderScaleMode);
        config.SetValue(GraphicsSection, RenderScaleKey, graphics.RenderScale);
        config.SetValue(GraphicsSection, FsrSharpnessKey, graphics.FsrSharpness);
        config.SetValue(GraphicsSection, Msaa3DKey, (int)graphics.Msaa3D);
        config.SetValue(GraphicsSection, ScreenSpaceAAKey, (int)graphics.ScreenSpaceAA);
        config.SetValue(GraphicsSection, TemporalAntiAliasingKey, graphics.TemporalAntiAliasing);
        config.SetValue(GraphicsSection, AnisotropicFilteringKey, (int)graphics.AnisotropicFiltering);
        config.SetValue(GraphicsSection, ShadowQualityKey, (int)graphics.ShadowQuality);
        config.SetValue(GraphicsSection, GeometryDetailKey, (int)graphics.GeometryDetail);
        config.SetValue(GraphicsSection, DebandingKey, graphics.Debanding);
        config.SetValue(GraphicsSection, BrightnessKey, graphics.Brightness);
        config.SetValue(GraphicsSection, ContrastKey, graphics.Contrast);
        config.SetValue(GraphicsSection, SaturationKey, graphics.Saturation);
    }

    private static void WriteHud(ISettingsConfig config, HudSettings hud)
    {
        config.SetValue(HudSection, ShowGameInfoKey, hud.ShowGameInfo);
        // The corner goes out as a name that ReadGameInfoCorner maps back; an unrecognized name
        // there reads as top right.
        config.SetValue(HudSection, GameInfoCornerKey, FormatGameInfoCorner(hud.GameInfoCorner));
        config.SetValue(HudSection, EdgeMarginXKey, hud.EdgeMarginX);
        config.SetValue(HudSection, EdgeMarginYKey, hud.EdgeMarginY);
    }

    private static void WriteInterface(ISettingsConfig config, InterfaceSettings ui)
    {
        config.SetValue(InterfaceSection, UiScaleKey, ui.UiScale);
        config.SetValue(InterfaceSection, ReducedMotionKey, ui.ReducedMotion);
    }

    private static void WriteVoice(ISettingsConfig config, VoiceSettings voice)
    {
        config.SetValue(VoiceSection, InputDeviceKey, voice.InputDeviceName);
        // The transmission mode is stored as its int value and read back by ReadEnum with the same
        // member check.
        config.SetValue(VoiceSection, TransmissionModeKey, (int)voice.TransmissionMode);
    }

    private static void WriteInputBindings(ISettingsConfig config, InputBindingsSettings inputBindings)
    {
        // Both slots of each rebindable action are written, even when they match the defaults, so
        // a saved file lists every rebindable action in full.
        foreach (var definition in GameInputActions.All)
        {
            if (!definition.Rebindable)
            {
                continue;
            }

            var bindings = inputBindings.GetBindings(definition.ActionName);
            config.SetValue(InputSection, definition.ActionName + PrimaryBindingSuffix, bindings.Primary.ToConfigString());
            config.SetValue(InputSection, definition.ActionName + SecondaryBindingSuffix, bindings.Secondary.ToConfigString());
        }
    }

    public static string FormatWindowMode(WindowDisplayMode mode)
    {
        // Anything that is neither fullscreen variant, Windowed included, is written as
        // "windowed". Each string here must stay a case in ReadWindowMode, or it will read back as
        // windowed.
        return mode switch
        {
            WindowDisplayMode.Fullscreen => "fullscreen",
            WindowDisplayMode.ExclusiveFullscreen => "exclusive_fullscreen",
            _ => "windowed",
        };
    }

    public static string FormatVSyncMode(VSyncSetting mode)
    {
        // Enabled, and any value not listed, is written as "enabled", which ReadVSyncMode also
        // uses as its fallback.
        return mode switch
        {
            VSyncSetting.Disabled => "disabled",
            VSyncSetting.Adaptive => "adaptive",
            VSyncSetting.Mailbox => "mailbox",
            _ => "enabled",
        };
    }

    public static string FormatGameInfoCorner(GameInfoCorner corner)
    {
        // TopRight and any unlisted value are written as "top_right", matching the fallback in
        // ReadGameInfoCorner.
        return corner switch
        {
            GameInfoCorner.TopLeft => "top_left",
            GameInfoCorner.BottomLeft => "bottom_left",
            GameInfoCorner.BottomRight => "bottom_right",
            _ => "top_right",
        };
    }

    private static WindowDisplayMode ReadWindowMode(ISettingsConfig config)
    {
        // A missing key gives the default mode's name, which maps back to that mode. Stored text
        // is trimmed and lower-cased and accepts the aliases borderless_fullscreen and exclusive.
        // Any other text, empty included, gives Windowed rather than the mode in
        // GraphicsSettings.Default.
        return config.GetString(
            GraphicsSection,
            WindowModeKey,
            FormatWindowMode(GraphicsSettings.Default.WindowMode)
        ).Trim().ToLowerInvariant() switch
        {
            "fullscreen" or "borderless_fullscreen" => WindowDisplayMode.Fullscreen,
            "exclusive_fullscreen" or "exclusive" => WindowDisplayMode.ExclusiveFullscreen,
            _ => WindowDisplayMode.Windowed,
        };
    }

    private static VSyncSetting ReadVSyncMode(ISettingsConfig config)
    {
        // Same scheme as ReadWindowMode, with "off" as an alias for disabled; unrecognized text,
        // e.g. "on", reads as Enabled.
        return config.GetString(
            GraphicsSection,
            VSyncModeKey,
            FormatVSyncMode(GraphicsSettings.Default.VSyncMode)
        ).Trim().ToLowerInvariant() switch
        {
            "disabled" or "off" => VSyncSetting.Disabled,
            "adaptive" => VSyncSetting.Adaptive,
            "mailbox" => VSyncSetting.Mailbox,
            _ => VSyncSetting.Enabled,
        };
    }

    private static GameInfoCorner ReadGameInfoCorner(ISettingsConfig config)
    {
        // The newer corner key wins when present. Otherwise the legacy fps_counter_corner key is
        // read, and if that is absent too, the default corner's name is used.
        var key = config.HasSectionKey(HudSection, GameInfoCornerKey)
            ? GameInfoCornerKey
            : LegacyFpsCounterCornerKey;
        // Both word orders are accepted, e.g. "left_top" reads as TopLeft; anything else reads as
        // TopRight.
        return config.GetString(
            HudSection,
            key,
            FormatGameInfoCorner(HudSettings.Default.GameInfoCorner)
        ).Trim().ToLowerInvariant() switch
        {
            "top_left" or "left_top" => GameInfoCorner.TopLeft,
            "bottom_left" or "left_bottom" => GameInfoCorner.BottomLeft,
            "bottom_right" or "right_bottom" => GameInfoCorner.BottomRight,
            _ => GameInfoCorner.TopRight,
        };
    }

    private static bool ReadBoolCompat(
        ISettingsConfig config,
        string section,
        string key,
        string legacyKey,
        bool defaultValue
    )
    {
        // The legacy key is consulted only when the new key is absent, so a present but unreadable
        // new value gives the default rather than the legacy value.
        return ReadBool(config, section, config.HasSectionKey(section, key) ? key : legacyKey, defaultValue);
    }

    private static bool ReadBool(ISettingsConfig config, string section, string key, bool defaultValue)
    {
        // Matching is trimmed and case-insensitive, so " Yes " is true; text in neither list, e.g.
        // "maybe", gives the default rather than false.
        return config.GetString(section, key, defaultValue).Trim().ToLowerInvariant() switch
        {
            "true" or "yes" or "on" or "1" => true,
            "false" or "no" or "off" or "0" => false,
            _ => defaultValue,
        };
    }

    private static float ReadFloat(
        ISettingsConfig config,
        string section,
        string key,
        float defaultValue,
        System.Func<float, float> normalize
    )
    {
        // The default is passed as a float, so GetString asks ConfigFile for a float. The text is
        // parsed with the invariant culture, so "0.5" parses under any system locale while "0,5"
        // fails and yields the default.
        if (!float.TryParse(
            config.GetString(section, key, defaultValue),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var value
        ))
        {
            // Unparsed text returns the default unchanged, so normalize sees only parsed values.
            return defaultValue;
        }
        return normalize(value);
    }

    private static int ReadInt(
        ISettingsConfig config,
        string section,
        string key,
        int defaultValue,
        System.Func<int, int> normalize
    )
    {
        // NumberStyles.Integer allows surrounding whitespace and a leading sign but no decimal
        // point, so stored text such as "60.5" gives the default instead of being rounded.
        if (!int.TryParse(
            config.GetString(section, key, defaultValue),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var value
        ))
        {
            return defaultValue;
        }
        return normalize(value);
    }

    /// <summary>
    /// Reads an enum saved as its int value; text that is not a whole number, or a number that
    /// names no member, gives the default.
    /// </summary>
    private static TEnum ReadEnum<TEnum>(ISettingsConfig config, string section, string key, TEnum defaultValue)
        where TEnum : struct, System.Enum
    {
        // The default is converted to its int, so a missing key reads back as that number and
        // parses to the default member.
        if (!int.TryParse(
            config.GetString(section, key, System.Convert.ToInt32(defaultValue, CultureInfo.InvariantCulture)),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var value
        ))
        {
            return defaultValue;
        }
        // Enum.ToObject accepts any int without checking it, which is why IsDefined follows.
        var parsed = (TEnum)System.Enum.ToObject(typeof(TEnum), value);
        return System.Enum.IsDefined(parsed) ? parsed : defaultValue;
    }

    private static string ReadString(
        ISettingsConfig config,
        string section,
        string key,
        string defaultValue,
        System.Func<string, string> normalize
    )
    {
        // The text is not trimmed here; normalize alone decides how it is cleaned, and it also
        // runs on the default when the key is absent.
        return normalize(config.GetString(section, key, defaultValue));
    }

    /// <summary>
    /// Three operations are all the readers and writers need: a presence check for fallbacks, a
    /// read that yields text, and a write of a single value.
    /// </summary>
    internal interface ISettingsConfig
    {
        bool HasSectionKey(string section, string key);

        string GetString(string section, string key, object defaultValue);

        void SetValue(string section, string key, object value);
    }

    /// <summary>
    /// Adapts one Godot ConfigFile, captured by the primary constructor, to ISettingsConfig; Load
    /// and Save each create their own instance.
    /// </summary>
    private sealed class GodotSettingsConfig(ConfigFile config) : ISettingsConfig
    {
        public bool HasSectionKey(string section, string key)
        {
            return config.HasSectionKey(section, key);
        }

        public string GetString(string section, string key, object defaultValue)
        {
            // ConfigFile.GetValue takes a Variant default, which C# converts implicitly from bool,
            // int, float and string but not from object, so the switch picks the typed call.
            // Whatever type is stored, AsString hands the caller text to parse. Any other default
            // type is passed as its ToString text.
            return defaultValue switch
            {
                bool value => config.GetValue(section, key, value).AsString(),
                int value => config.GetValue(section, key, value).AsString(),
                float value => config.GetValue(section, key, value).AsString(),
                string value => config.GetValue(section, key, value).AsString(),
                _ => config.GetValue(section, key, defaultValue.ToString() ?? string.Empty).AsString(),
            };
        }

        public void SetValue(string section, string key, object value)
        {
            // Same reason as GetString: each case passes a concrete type that converts to a
            // Variant. Any other value, such as an enum passed without an int cast, is stored as
            // its ToString text.
            switch (value)
            {
                case bool boolValue:
                    config.SetValue(section, key, boolValue);
                    break;
                case int intValue:
                    config.SetValue(section, key, intValue);
                    break;
                case float floatValue:
                    config.SetValue(section, key, floatValue);
                    break;
                case string stringValue:
                    config.SetValue(section, key, stringValue);
                    break;
                default:
                    config.SetValue(section, key, value.ToString() ?? string.Empty);
                    break;
            }
        }
    }
}
