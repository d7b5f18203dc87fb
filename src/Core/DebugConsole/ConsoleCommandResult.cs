/*
 * Pairs a success flag with output lines; Empty is one shared successful result with no lines, and
 * Ok and Fail set the flag.
 */
using System;

namespace ButlersMansion.Core.DebugConsole;

public readonly record struct ConsoleCommandResult(bool Success, string[] Lines)
{
    public static ConsoleCommandResult Empty { get; } = new(true, Array.Empty<string>());

    public static ConsoleCommandResult Ok(params string[] lines) => new(true, lines);

    public static ConsoleCommandResult Fail(params string[] lines) => new(false, lines);
}
