/*
 * Registers developer-console commands that read or change game settings held by
 * SettingsService.Instance. When the node becomes ready, RegisterCommands walks four static spec
 * tables (float, int, bool and choice settings). It passes each row to a typed helper, which wraps
 * the row's getter and setter in a DelegateConsoleCommand lambda; the resolution, settings_save
 * and settings_load commands are built separately. Every command is registered with this node as
 * its owner and with ConsoleCommandFlags.LocalOnly, so _ExitTree can remove them all with a single
 * UnregisterOwner call. The setting commands share one pattern: no argument prints the current
 * value, one argument is parsed and applied, and anything else returns a usage failure.
 */
using System;
using System.Globalization;
using ButlersMansion.Core.DebugConsole;
using Godot;

namespace ButlersMansion.Core.Settings;

public partial class SettingsConsoleCommands : Node
{
    /// <summary>
    /// Registration happens once, when the node enters the scene tree, so ConsoleService must
    /// already exist by then.
    /// </summary>
    public override void _Ready()
    {
        RegisterCommands();
    }

    /// <summary>
    /// Undoes _Ready: every command registered with this node as owner is removed. The
    /// null-conditional skips the call if the console service is already gone.
    /// </summary>
    public override void _ExitTree()
    {
        ConsoleService.Instance?.Commands.UnregisterOwner(this);
    }

    private void RegisterCommands()
    {
        var console = ConsoleService.Instance;
        // Without a console at ready time, no commands are registered, and nothing in this class
        // tries again later.
        if (console is null)
        {
            Logging.Log.Warn(
                "Settings",
                "Settings console commands were not registered because ConsoleService is unavailable.");
            return;
        }

        // Tables are registered in a fixed order: floats, ints, bools, choices, then the
        // resolution and file commands.
        foreach (var setting in FloatSettings)
        {
            RegisterFloatSetting(console, setting);
        }

        foreach (var setting in IntSettings)
        {
            RegisterIntSetting(console, setting);
        }

        foreach (var setting in BoolSettings)
        {
            RegisterBoolSetting(console, setting);
        }

        foreach (var setting in ChoiceSettings)
        {
            RegisterChoiceSetting(console, setting);
        }

        RegisterResolutionCommand(console);
        RegisterSettingsFileCommands(console);
    }

    private void RegisterResolutionCommand(ConsoleService console)
    {
        console.Commands.Register(this, new DelegateConsoleCommand(
            "resolution",
            "Gets or sets windowed resolution, for example 1920x1080.",
            (_, args) =>
            {
                // The service is looked up on each invocation rather than captured at
                // registration, so a command fails cleanly if the service is absent when it runs.
                var settings = SettingsService.Instance;
                if (settings is null)
                {
                    return ConsoleCommandResult.Fail("Settings service is not available.");
                }

                if (args.Length == 0)
                {
                    return ConsoleCommandResult.Ok(
                        $"resolution = {settings.Graphics.ResolutionWidth}x{settings.Graphics.ResolutionHeight}");
                }

                if (args.Length != 1)
                {
                    return ConsoleCommandResult.Fail("usage: resolution [WIDTHxHEIGHT]");
                }

                // TryParseResolution clamps each axis through GraphicsSettings, so the value
                // applied and echoed back can differ from what was typed.
                if (!TryParseResolution(args[0], out var resolution))
                {
                    return ConsoleCommandResult.Fail("resolution: expected WIDTHxHEIGHT.");
                }

                settings.SetResolution(resolution);
                return ConsoleCommandResult.Ok(
                    $"resolution = {resolution.X}x{resolution.Y}");
            },
            ConsoleCommandFlags.LocalOnly));
    }

    private void RegisterSettingsFileCommands(ConsoleService console)
    {
        console.Commands.Register(this, new DelegateConsoleCommand(
            "settings_save",
            "Writes current settings to disk.",
            (_, args) =>
            {
                // Unlike the setting commands, the argument count is checked before the service
                // lookup, so a usage error is reported even when the service is missing.
                if (args.Length != 0)
                {
                    return ConsoleCommandResult.Fail("usage: settings_save");
                }

                var settings = SettingsService.Instance;
                if (settings is null)
                {
                    return ConsoleCommandResult.Fail("Settings service is not available.");
                }

                // Save returns a Godot Error, and only Error.Ok counts as success. The file path
                // in the success message is fixed text here and is not read from the service.
                var error = settings.Save();
                return error == Error.Ok
                    ? ConsoleCommandResult.Ok("Settings saved to user://settings.cfg.")
                    : ConsoleCommandResult.Fail($"Could not save settings: {error}");
            },
            ConsoleCommandFlags.LocalOnly));

        console.Commands.Register(this, new DelegateConsoleCommand(
            "settings_load",
            "Reloads settings from disk.",
            (_, args) =>
            {
                if (args.Length != 0)
                {
                    return ConsoleCommandResult.Fail("usage: settings_load");
                }

                var settings = SettingsService.Instance;
                if (settings is null)
                {
                    return ConsoleCommandResult.Fail("Settings service is not available.");
                }

                // Load follows the same Error.Ok convention as Save, and any other code is shown
                // in the failure message.
                var error = settings.Load();
                return error == Error.Ok
                    ? ConsoleCommandResult.Ok("Settings loaded from user://settings.cfg.")
                    : ConsoleCommandResult.Fail($"Could not load settings: {error}");
            },
            ConsoleCommandFlags.LocalOnly));
    }

    /// <summary>
    /// Unpacks a BoolSettingSpec row into the overload that builds the actual command; the other
    /// three adapters below do the same for their spec types.
    /// </summary>
    private void RegisterBoolSetting(ConsoleService console, BoolSettingSpec setting)
    {
        RegisterBoolSetting(console, setting.Name, setting.Description, setting.GetValue, setting.SetValue);
    }

    private void RegisterChoiceSetting(ConsoleService console, ChoiceSettingSpec setting)
    {
        RegisterChoiceSetting(console, setting.Name, setting.Description, setting.GetValue, setting.SetValue);
    }

    private void RegisterIntSetting(ConsoleService console, IntSettingSpec setting)
    {
        RegisterIntSetting(
            console,
            setting.Name,
            setting.Description,
            setting.GetValue,
            setting.SetValue,
            setting.DefaultValue,
            setting.MinValue,
            setting.MaxValue);
    }

    private void RegisterFloatSetting(ConsoleService console, FloatSettingSpec setting)
    {
        RegisterFloatSetting(
            console,
            setting.Name,
            setting.Description,
            setting.GetValue,
            setting.SetValue,
            setting.DefaultValue,
            setting.MinValue,
            setting.MaxValue);
    }

    /// <summary>
    /// Builds an on/off command. Reading prints FormatBool of the getter, and writing accepts any
    /// spelling that TryParseBool knows.
    /// </summary>
    private void RegisterBoolSetting(
        ConsoleService console,
        string name,
        string description,
        Func<SettingsService, bool> getValue,
        Action<SettingsService, bool> setValue)
    {
        console.Commands.Register(this, new DelegateConsoleCommand(
            name,
            description,
            (_, args) =>
            {
                var settings = SettingsService.Instance;
                if (settings is null)
                {
                    return ConsoleCommandResult.Fail("Settings service is not available.");
                }

                if (args.Length == 0)
                {
                    return ConsoleCommandResult.Ok($"{name} = {FormatBool(getValue(settings))}");
                }

                if (args.Length > 1)
                {
                    return ConsoleCommandResult.Fail($"usage: {name} [on|off]");
                }

                if (!TryParseBool(args[0], out var value))
                {
                    return ConsoleCommandResult.Fail($"{name}: expected on or off.");
                }

                // The echoed value is the parsed one, not a fresh read from the service after the
                // setter runs.
                setValue(settings, value);
                return ConsoleCommandResult.Ok($"{name} = {FormatBool(value)}");
            },
            ConsoleCommandFlags.LocalOnly));
    }

    /// <summary>
    /// The setter here both parses and applies, returning false when the text is not a known
    /// choice. That lets one helper serve window mode, V-Sync and the overlay corner.
    /// </summary>
    private void RegisterChoiceSetting(
        ConsoleService console,
        string name,
        string description,
        Func<SettingsService, string> getValue,
        Func<SettingsService, string, bool> setValue)
    {
        console.Commands.Register(this, new DelegateConsoleCommand(
            name,
            description,
            (_, args) =>
            {
                var settings = SettingsService.Instance;
                if (settings is null)
                {
                    return ConsoleCommandResult.Fail("Settings service is not available.");
                }

                if (args.Length == 0)
                {
                    return ConsoleCommandResult.Ok($"{name} = {getValue(settings)}");
                }

                if (args.Length > 1)
                {
                    return ConsoleCommandResult.Fail($"usage: {name} [value]");
                }

                if (!setValue(settings, args[0]))
                {
                    return ConsoleCommandResult.Fail($"{name}: invalid value.");
                }

                // After a successful set, the value is read back through the getter, so the reply
                // shows the canonical name. For example, "borderless_fullscreen" is echoed as
                // whatever FormatWindowMode produces for Fullscreen.
                return ConsoleCommandResult.Ok($"{name} = {getValue(settings)}");
            },
            ConsoleCommandFlags.LocalOnly));
    }

    /// <summary>
    /// Builds a whole-number command whose bounds are inclusive and checked here, before the setter
    /// is called. The default value is shown only when reading.
    /// </summary>
    private void RegisterIntSetting(
        ConsoleService console,
        string name,
        string description,
        Func<SettingsService, int> getValue,
        Action<SettingsService, int> setValue,
        int defaultValue,
        int minValue,
        int maxValue)
    {
        console.Commands.Register(this, new DelegateConsoleCommand(
            name,
            description,
            (_, args) =>
            {
                var settings = SettingsService.Instance;
                if (settings is null)
                {
                    return ConsoleCommandResult.Fail("Settings service is not available.");
                }

                if (args.Length == 0)
                {
                    return ConsoleCommandResult.Ok($"{name} = {getValue(settings)} (default {defaultValue})");
                }

                if (args.Length > 1)
                {
                    return ConsoleCommandResult.Fail($"usage: {name} [value]");
                }

                // NumberStyles.Integer allows surrounding whitespace and a leading sign, so "-5"
                // parses and is then rejected by the range check. Input too large for int, such as
                // "99999999999", fails here as not a whole number.
                if (!int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
                {
                    return ConsoleCommandResult.Fail($"{name}: expected a whole number.");
                }

                // Both ends are inclusive: for max_fps, 0 and GraphicsSettings.MaxFrameRateLimit
                // are accepted.
                if (value < minValue || value > maxValue)
                {
                    return ConsoleCommandResult.Fail($"{name}: value must be between {minValue} and {maxValue}.");
                }

                setValue(settings, value);
                return ConsoleCommandResult.Ok($"{name} = {value}");
            },
            ConsoleCommandFlags.LocalOnly));
    }

    /// <summary>
    /// Builds a decimal command in the same shape as the int version, with all numbers printed
    /// through Format.
    /// </summary>
    private void RegisterFloatSetting(
        ConsoleService console,
        string name,
        string description,
        Func<SettingsService, float> getValue,
        Action<SettingsService, float> setValue,
        float defaultValue,
        float minValue,
        float maxValue)
    {
        console.Commands.Register(this, new DelegateConsoleCommand(
            name,
            description,
            (_, args) =>
            {
                var settings = SettingsService.Instance;
                if (settings is null)
                {
                    return ConsoleCommandResult.Fail("Settings service is not available.");
                }

                if (args.Length == 0)
                {
                    return ConsoleCommandResult.Ok($"{name} = {Format(getValue(settings))} (default {Format(defaultValue)})");
                }

                if (args.Length > 1)
                {
                    return ConsoleCommandResult.Fail($"usage: {name} [value]");
                }

                // The invariant culture means a period is always the decimal separator, whatever
                // the system locale. NumberStyles.Float also accepts exponent forms, so "5e-1"
                // parses as 0.5.
                if (!float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                {
                    return ConsoleCommandResult.Fail($"{name}: expected a number.");
                }

                // For the volume settings, 1.5 fails here with "value must be between 0 and 1."
                // and the setting is left unchanged.
                if (value < minValue || value > maxValue)
                {
                    return ConsoleCommandResult.Fail($"{name}: value must be between {Format(minValue)} and {Format(maxValue)}.");
                }

                setValue(settings, value);
                return ConsoleCommandResult.Ok($"{name} = {Format(value)}");
            },
            ConsoleCommandFlags.LocalOnly));
    }

    /// <summary>
    /// Prints up to six decimal places and drops trailing zeros, so 0.5f shows as "0.5" and 1f as
    /// "1", always with a period.
    /// </summary>
    private static string Format(float value)
    {
        return value.ToString("0.######", CultureInfo.InvariantCulture);
    }

    private static string FormatBool(bool value)
    {
        return value ? "on" : "off";
    }

    /// <summary>
    /// Input is trimmed and lowercased before matching, so " Fullscreen " is accepted.
    /// "borderless_fullscreen" is an alias for Fullscreen, and "exclusive" is an alias for
    /// exclusive_fullscreen.
    /// </summary>
    private static bool TryParseWindowMode(string value, out WindowDisplayMode mode)
    {
        switch (value.Trim().ToLowerInvariant())
        {
            case "windowed":
                mode = WindowDisplayMode.Windowed;
                return true;
            case "fullscreen":
            case "borderless_fullscreen":
                mode = WindowDisplayMode.Fullscreen;
                return true;
            case "exclusive":
            case "exclusive_fullscreen":
                mode = WindowDisplayMode.ExclusiveFullscreen;
                return true;
            default:
                // The out value must be assigned on every path; callers ignore it when false is
                // returned.
                mode = WindowDisplayMode.Windowed;
                return false;
        }
    }

    /// <summary>
    /// Besides the enum names, "off" and "on" are accepted as aliases for Disabled and Enabled.
    /// </summary>
    private static bool TryParseVSyncMode(string value, out VSyncSetting mode)
    {
        switch (value.Trim().ToLowerInvariant())
        {
            case "disabled":
            case "off":
                mode = VSyncSetting.Disabled;
                return true;
            case "enabled":
            case "on":
                mode = VSyncSetting.Enabled;
                return true;
            case "adaptive":
                mode = VSyncSetting.Adaptive;
                return true;
            case "mailbox":
                mode = VSyncSetting.Mailbox;
                return true;
            default:
                mode = VSyncSetting.Disabled;
                return false;
        }
    }

    /// <summary>
    /// Either word order is accepted, so "left_top" and "top_left" both select TopLeft.
    /// </summary>
    private static bool TryParseGameInfoCorner(string value, out GameInfoCorner corner)
    {
        switch (value.Trim().ToLowerInvariant())
        {
            case "top_left":
            case "left_top":
                corner = GameInfoCorner.TopLeft;
                return true;
            case "top_right":
            case "right_top":
                corner = GameInfoCorner.TopRight;
                return true;
            case "bottom_left":
            case "left_bottom":
                corner = GameInfoCorner.BottomLeft;
                return true;
            case "bottom_right":
            case "right_bottom":
                corner = GameInfoCorner.BottomRight;
                return true;
            default:
                corner = GameInfoCorner.TopLeft;
                return false;
        }
    }

    /// <summary>
    /// Matching is case-insensitive, and the accepted spellings are on/true/yes/1 and
    /// off/false/no/0. Anything else, including an empty string, returns false.
    /// </summary>
    private static bool TryParseBool(string value, out bool parsed)
    {
        switch (value.Trim().ToLowerInvariant())
        {
            case "on":
            case "true":
            case "yes":
            case "1":
                parsed = true;
                return true;
            case "off":
            case "false":
            case "no":
            case "0":
                parsed = false;
                return true;
            default:
                parsed = false;
                return false;
        }
    }

    /// <summary>
    /// Lowercasing lets "1920X1080" split on 'x', and TrimEntries allows "1920 x 1080". Exactly two
    /// parts are required, so "1920x1080x32" fails, and an empty side such as "x1080" fails the int
    /// parse.
    /// </summary>
    private static bool TryParseResolution(string value, out Vector2I resolution)
    {
        // Assigned first so every early return leaves the out value at (0, 0).
        resolution = default;
        var parts = value.Trim().ToLowerInvariant().Split('x', StringSplitOptions.TrimEntries);
        if (parts.Length != 2)
        {
            return false;
        }

        if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var width) ||
            !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var height))
        {
            return false;
        }

        // Each axis is clamped by GraphicsSettings after parsing, so out-of-range sizes are
        // adjusted rather than rejected, unlike the range check in the int and float commands.
        resolution = new Vector2I(
            GraphicsSettings.ClampResolutionWidth(width),
            GraphicsSettings.ClampResolutionHeight(height));
        return true;
    }

    /// <summary>
    /// One row per numeric console setting: command name, help text, accessors on SettingsService,
    /// the default shown when reading, and the inclusive bounds used for validation.
    /// </summary>
    private readonly record struct FloatSettingSpec(
        string Name,
        string Description,
        Func<SettingsService, float> GetValue,
        Action<SettingsService, float> SetValue,
        float DefaultValue,
        float MinValue,
        float MaxValue);

    private readonly record struct IntSettingSpec(
        string Name,
        string Description,
        Func<SettingsService, int> GetValue,
        Action<SettingsService, int> SetValue,
        int DefaultValue,
        int MinValue,
        int MaxValue);

    /// <summary>
    /// Bool and choice rows have no default or bounds, because their parsers define the valid
    /// inputs.
    /// </summary>
    private readonly record struct BoolSettingSpec(
        string Name,
        string Description,
        Func<SettingsService, bool> GetValue,
        Action<SettingsService, bool> SetValue);

    private readonly record struct ChoiceSettingSpec(
        string Name,
        string Description,
        Func<SettingsService, string> GetValue,
        Func<SettingsService, string, bool> SetValue);

    /// <summary>
    /// The three volume rows accept 0.0 to 1.0 inclusive. Mouse sensitivity takes its default and
    /// bounds from GameplaySettings, so changing those constants changes what this command accepts.
    /// </summary>
    private static readonly FloatSettingSpec[] FloatSettings =
    [
        new(
            "volume",
            "Gets or sets master output volume from 0.0 to 1.0.",
            settings => settings.Audio.MasterVolume,
            (settings, value) => settings.SetMasterVolume(value),
            AudioSettings.DefaultMasterVolume,
            0f,
            1f),
        new(
            "music_volume",
            "Gets or sets music volume from 0.0 to 1.0.",
            settings => settings.Audio.MusicVolume,
            (settings, value) => settings.SetMusicVolume(value),
            AudioSettings.DefaultMusicVolume,
            0f,
            1f),
        new(
            "sfx_volume",
            "Gets or sets sound effect volume from 0.0 to 1.0.",
            settings => settings.Audio.SfxVolume,
            (settings, value) => settings.SetSfxVolume(value),
            AudioSettings.DefaultSfxVolume,
            0f,
            1f),
        new(
            "mouse_sensitivity",
            "Gets or sets mouse look sensitivity.",
            settings => settings.Gameplay.MouseSensitivity,
            (settings, value) => settings.SetMouseSensitivity(value),
            GameplaySettings.DefaultMouseSensitivity,
            GameplaySettings.MinMouseSensitivity,
            GameplaySettings.MaxMouseSensitivity)
    ];

    /// <summary>
    /// The lower bound of 0 lets the value described as unlimited pass the range check.
    /// </summary>
    private static readonly IntSettingSpec[] IntSettings =
    [
        new(
            "max_fps",
            "Gets or sets the frame rate limit. Use 0 for unlimited.",
            settings => settings.Graphics.FrameRateLimit,
            (settings, value) => settings.SetFrameRateLimit(value),
            GraphicsSettings.Default.FrameRateLimit,
            0,
            GraphicsSettings.MaxFrameRateLimit)
    ];

    private static readonly BoolSettingSpec[] BoolSettings =
    [
        new(
            "game_info",
            "Gets or sets whether the game info overlay is visible.",
            settings => settings.Hud.ShowGameInfo,
            (settings, value) => settings.SetShowGameInfo(value))
    ];

    /// <summary>
    /// Each getter formats through SettingsStore, so the names printed come from there, while the
    /// accepted input names come from the TryParse methods above. Each setter parses the text and
    /// only calls the service setter on success.
    /// </summary>
    private static readonly ChoiceSettingSpec[] ChoiceSettings =
    [
        new(
            "window_mode",
            "Gets or sets display mode: windowed, fullscreen, exclusive_fullscreen.",
            settings => SettingsStore.FormatWindowMode(settings.Graphics.WindowMode),
            (settings, value) =>
            {
                // On a failed parse, false is returned before the service is touched, so the
                // command reports "invalid value" and the setting is unchanged.
                if (!TryParseWindowMode(value, out var mode))
                {
                    return false;
                }

                settings.SetWindowMode(mode);
                return true;
            }),
        new(
            "vsync",
            "Gets or sets V-Sync mode: disabled, enabled, adaptive, mailbox.",
            settings => SettingsStore.FormatVSyncMode(settings.Graphics.VSyncMode),
            (settings, value) =>
            {
                if (!TryParseVSyncMode(value, out var mode))
                {
                    return false;
                }

                settings.SetVSyncMode(mode);
                return true;
            }),
        new(
            "game_info_corner",
            "Gets or sets game info overlay corner: top_left, top_right, bottom_left, bottom_right.",
            settings => SettingsStore.FormatGameInfoCorner(settings.Hud.GameInfoCorner),
            (settings, value) =>
            {
                if (!TryParseGameInfoCorner(value, out var corner))
                {
                    return false;
                }

                settings.SetGameInfoCorner(corner);
                return true;
            })
    ];
}
