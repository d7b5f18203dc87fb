/*
 * Holds a bounded, time-stamped log of console output and runs text commands against a registry of
 * command objects. Log messages, command echoes and result lines all reach the buffer through
 * AddEntry, which trims the oldest entries and then notifies listeners. A command line is
 * tokenized, its first token is looked up in the registry, and the flag checks run before the
 * command itself. The node publishes itself as the static Instance while it is in the tree, and it
 * registers the built-in commands with itself as owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace ButlersMansion.Core.DebugConsole;

/// <summary>
/// Developer console state. Captures output from any subsystem (log sink,
/// command echoes and results) into a bounded ring; also owns command
/// parsing and execution.
/// </summary>
public partial class ConsoleService : Node
{
    /// <summary>
    /// Cap on stored entries. Adding the 1001st entry removes the oldest, so the count returns to
    /// 1000.
    /// </summary>
    private const int DefaultMaxEntries = 1000;

    private readonly List<ConsoleEntry> _entries = new();

    /// <summary>
    /// The last node to enter the tree takes this slot. It is cleared only if the node leaving is
    /// still the current instance.
    /// </summary>
    public static ConsoleService Instance { get; private set; }

    public IReadOnlyList<ConsoleEntry> Entries => _entries;
    public ConsoleCommandRegistry Commands { get; } = new();
    public bool IsOverlayOpen { get; private set; }

    public event Action<ConsoleEntry> EntryAdded;
    public event Action Cleared;

    public override void _EnterTree()
    {
        Instance = this;
        RegisterDefaults();
    }

    public override void _ExitTree()
    {
        // Releases the commands that were registered with this node as the owner.
        Commands.UnregisterOwner(this);
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Log sink. Messages logged while no instance exists are dropped.
    /// </summary>
    public static void CaptureLog(ConsoleEntrySeverity severity, string subsystem, string message)
        => Instance?.AddEntry(severity, subsystem, message);

    /// <summary>
    /// Records whether the console overlay is open.
    /// </summary>
    public void SetOverlayOpen(bool open) => IsOverlayOpen = open;

    public void AddEntry(ConsoleEntrySeverity severity, string source, string message, int peerId = -1)
    {
        var entry = new ConsoleEntry(DateTimeOffset.Now, severity, source, message, peerId);
        _entries.Add(entry);
        // The EntryAdded event fires only after trimming, so listeners never see more than the
        // cap.
        while (_entries.Count > DefaultMaxEntries)
        {
            _entries.RemoveAt(0);
        }
        EntryAdded?.Invoke(entry);
    }

    public void Clear()
    {
        _entries.Clear();
        Cleared?.Invoke();
    }

    /// <summary>Local console panel: print the command, execute, append results.</summary>
    public void SubmitLocalCommand(string commandText)
    {
        var trimmed = commandText.Trim();
        if (trimmed.Length == 0)
        {
            // Blank or whitespace-only input is dropped without adding an echo line.
            return;
        }

        AddEntry(ConsoleEntrySeverity.Command, "Console", "> " + trimmed);
        // Local submissions always run with isServer false. Server-only commands therefore fail
        // here, and client-only commands pass the check.
        var result = ExecuteCommand(
            trimmed, ConsoleCommandOrigin.Local, peerId: -1, isServer: false);
        AppendResult(result, "Console");
    }

    public ConsoleCommandResult ExecuteCommand(
        string commandText,
        ConsoleCommandOrigin origin,
        int peerId,
        bool isServer)
    {
        if (!ConsoleCommandTokenizer.TryTokenize(
                commandText, out var tokens, out var parseError))
        {
            return ConsoleCommandResult.Fail(parseError);
        }

        if (tokens.Length == 0)
        {
            // Input that tokenizes to nothing gives an empty result, not an error.
            return ConsoleCommandResult.Empty;
        }

        var name = tokens[0];
        var args = tokens.Skip(1).ToArray();
        var context = new ConsoleCommandContext(
            this, Commands, origin, peerId, isServer);

        if (!Commands.TryGet(name, out var command))
        {
            return ConsoleCommandResult.Fail($"Unknown command '{name}'. Type 'help' for a list.");
        }

        return ExecuteCommand(command, context, args);
    }

    public void AppendResult(ConsoleCommandResult result, string source)
    {
        // Every line of one result shares a severity. A result with no lines adds nothing to the
        // buffer.
        var severity = result.Success
            ? ConsoleEntrySeverity.Info
            : ConsoleEntrySeverity.Error;
        foreach (var line in result.Lines)
        {
            AddEntry(severity, source, line);
        }
    }

    private ConsoleCommandResult ExecuteCommand(
        IConsoleCommand command,
        ConsoleCommandContext context,
        string[] args)
    {
        // Checks run in order and the first one to fail returns. A command flagged both ServerOnly
        // and ClientOnly can never run.
        if (command.Flags.HasFlag(ConsoleCommandFlags.LocalOnly)
            && context.Origin != ConsoleCommandOrigin.Local)
        {
            return ConsoleCommandResult.Fail($"{command.Name}: command is local-only.");
        }
        if (command.Flags.HasFlag(ConsoleCommandFlags.ServerOnly) && !context.IsServer)
        {
            return ConsoleCommandResult.Fail($"{command.Name}: command is server-only.");
        }
        if (command.Flags.HasFlag(ConsoleCommandFlags.ClientOnly) && context.IsServer)
        {
            return ConsoleCommandResult.Fail($"{command.Name}: command is client-only.");
        }

        return command.Execute(context, args);
    }

    private void RegisterDefaults()
    {
        Commands.Register(this, new DelegateConsoleCommand(
            name: "help",
            description: "Lists commands.",
            execute: Help));
        Commands.Register(this, new DelegateConsoleCommand(
            name: "clear",
            description: "Clears the console buffer.",
            execute: (context, _) =>
            {
                // When run from the panel, "> clear" is echoed first and then wiped. The buffer
                // therefore ends holding only "Console cleared.".
                context.Console.Clear();
                return ConsoleCommandResult.Ok("Console cleared.");
            },
            flags: ConsoleCommandFlags.LocalOnly));
        Commands.Register(this, new DelegateConsoleCommand(
            name: "echo",
            description: "Prints text back to the console.",
            execute: (_, args) => ConsoleCommandResult.Ok(string.Join(" ", args))));
    }

    private static ConsoleCommandResult Help(ConsoleCommandContext context, string[] args)
    {
        // One argument describes that command, even when it is flagged Hidden.
        if (args.Length == 1)
        {
            if (context.Commands.TryGet(args[0], out var command))
            {
                return ConsoleCommandResult.Ok($"{command.Name}: {command.Description}");
            }
            return ConsoleCommandResult.Fail($"No command named '{args[0]}'.");
        }

        if (args.Length > 1)
        {
            return ConsoleCommandResult.Fail("usage: help [command]");
        }

        var lines = new List<string> { "Commands:" };
        // Hidden commands are left out of the listing. Entries appear in the order the registry's
        // All returns them.
        lines.AddRange(context.Commands.All
            .Where(command => !command.Flags.HasFlag(ConsoleCommandFlags.Hidden))
            .Select(command => $"  {command.Name} - {command.Description}"));
        return ConsoleCommandResult.Ok(lines.ToArray());
    }
}
