using System;

namespace ButlersMansion.Core.DebugConsole;

/// <summary>
/// Entry written by the debug console pipeline.
/// </summary>
/// <param name="Timestamp">Timestamp of when the log record was captured.</param>
/// <param name="Severity">
/// Severity of the event, as a <see cref="ConsoleEntrySeverity"/>.
/// </param>
/// <param name="Source">
/// Subsystem identifier (e.g. <c>"net.server"</c>, <c>"flow.day_night"</c>).
/// </param>
/// <param name="Message">Already-formatted, human-readable message body.</param>
/// <param name="PeerId">
/// Optional peer id the event relates to. <c>-1</c> when the event is not
/// peer-scoped (for example, a server boot banner).
/// </param>
public readonly record struct ConsoleEntry(
    DateTimeOffset Timestamp,
    ConsoleEntrySeverity Severity,
    string Source,
    string Message,
    int PeerId = -1);
