using System;

namespace ButlersMansion.Core.DebugConsole;

/// <summary>
/// Convenience IConsoleCommand built from a delegate. No arity parsing —
/// the delegate inspects string[] args. For typed-first commands, write a
/// full IConsoleCommand implementation directly.
/// </summary>
public sealed class DelegateConsoleCommand : IConsoleCommand
{
    /// <summary>
    /// Invoked unchanged for each execution; arity and argument validation are left entirely to
    /// this delegate.
    /// </summary>
    private readonly Func<ConsoleCommandContext, string[], ConsoleCommandResult> _execute;

    public DelegateConsoleCommand(
        string name,
        string description,
        Func<ConsoleCommandContext, string[], ConsoleCommandResult> execute,
        ConsoleCommandFlags flags = ConsoleCommandFlags.None)
    {
        Name = name;
        Description = description;
        // Defaults to None, so the command runs from any origin on both server and client.
        Flags = flags;
        _execute = execute;
    }

    public string Name { get; }
    public string Description { get; }
    public ConsoleCommandFlags Flags { get; }

    public ConsoleCommandResult Execute(ConsoleCommandContext context, string[] args)
        => _execute(context, args);
}
