/*
 * Sends each message to the Godot output with its subsystem in square brackets, as a plain print,
 * a pushed warning or a pushed error. It also passes the message to the debug console's log
 * capture with the matching severity.
 */
using Godot;
using ButlersMansion.Core.DebugConsole;

namespace ButlersMansion.Core.Logging;

public static class Log
{
    public static void Info(string subsystem, string message)
    {
        GD.Print($"[{subsystem}] {message}");
        ConsoleService.CaptureLog(ConsoleEntrySeverity.Info, subsystem, message);
    }

    public static void Warn(string subsystem, string message)
    {
        GD.PushWarning($"[{subsystem}] {message}");
        ConsoleService.CaptureLog(ConsoleEntrySeverity.Warning, subsystem, message);
    }

    public static void Error(string subsystem, string message)
    {
        GD.PushError($"[{subsystem}] {message}");
        ConsoleService.CaptureLog(ConsoleEntrySeverity.Error, subsystem, message);
    }
}
