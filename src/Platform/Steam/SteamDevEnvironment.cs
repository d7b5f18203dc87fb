/*
 * Prepares a development run for Steam by setting the SteamAppId and SteamGameId environment
 * variables and making sure a steam_appid.txt holding the id sits in the Godot project, app base,
 * working and executable directories. Each file's outcome is collected into a report that can be
 * rendered as console lines.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ButlersMansion.Platform.Steam;

public static class SteamDevEnvironment
{
    private const string AppIdFileName = "steam_appid.txt";

    public static SteamAppIdSetupReport EnsureAppIdFiles(uint appId)
    {
        string appIdText = appId.ToString(CultureInfo.InvariantCulture);
        Environment.SetEnvironmentVariable("SteamAppId", appIdText);
        Environment.SetEnvironmentVariable("SteamGameId", appIdText);

        // Holds full file paths compared case-insensitively, so directories reached by several
        // routes get a single check.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddDirectory(paths, Godot.ProjectSettings.GlobalizePath("res://"));
        AddDirectory(paths, AppContext.BaseDirectory);
        AddDirectory(paths, Environment.CurrentDirectory);
        AddDirectory(paths, Path.GetDirectoryName(Godot.OS.GetExecutablePath()));

        var results = new List<SteamAppIdFileResult>();
        foreach (var path in paths)
        {
            results.Add(EnsureFile(path, appIdText));
        }

        return new SteamAppIdSetupReport(appId, results);
    }

    private static void AddDirectory(HashSet<string> paths, string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            return;
        }

        // A path that GetFullPath rejects is not caught here and propagates out of
        // EnsureAppIdFiles.
        var normalized = Path.GetFullPath(Path.Combine(directory, AppIdFileName));
        paths.Add(normalized);
    }

    private static SteamAppIdFileResult EnsureFile(string path, string appIdText)
    {
        try
        {
            bool existed = File.Exists(path);
            // The comparison is trimmed: for id 12345, a file reading '12345' plus a newline
            // counts as current and is left untouched, reported as existed and not written.
            if (existed && File.ReadAllText(path).Trim() == appIdText)
            {
                return new SteamAppIdFileResult(path, existed, false, string.Empty);
            }

            string? directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(path, appIdText + Environment.NewLine);
            return new SteamAppIdFileResult(path, existed, true, string.Empty);
        }
        catch (Exception ex)
        {
            // Failures are reported per file instead of thrown, so one unwritable directory does
            // not stop the others.
            return new SteamAppIdFileResult(path, File.Exists(path), false, ex.Message);
        }
    }
}

public sealed record SteamAppIdSetupReport(uint AppId, IReadOnlyList<SteamAppIdFileResult> Files)
{
    public string[] ToConsoleLines()
    {
        var lines = new List<string>
        {
            $"Steam app id = {AppId}",
            "Steam app id file checks:",
        };

        foreach (var file in Files)
        {
            // Any error takes precedence over the write flag; otherwise a rewritten file shows
            // 'wrote' and an untouched one shows 'ok'.
            string status = string.IsNullOrEmpty(file.ErrorMessage)
                ? (file.Wrote ? "wrote" : "ok")
                : "failed: " + file.ErrorMessage;
            lines.Add($"  {status}: {file.Path}");
        }

        return lines.ToArray();
    }
}
