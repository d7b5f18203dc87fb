/*
 * Keeps console commands by name, each tied to an owner object so every command one owner
 * registered can be removed at once; the context record only bundles the console, registry,
 * origin, peer id and server flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ButlersMansion.Core.DebugConsole;

public sealed record ConsoleCommandContext(
    ConsoleService Console,
    ConsoleCommandRegistry Commands,
    ConsoleCommandOrigin Origin,
    int PeerId,
    bool IsServer);

public sealed class ConsoleCommandRegistry
{
    /// <summary>
    /// Keys ignore case, so "Help" and "help" reach the same registration.
    /// </summary>
    private readonly Dictionary<string, Registration> _commands = new(StringComparer.OrdinalIgnoreCase);

    public IEnumerable<IConsoleCommand> All => _commands.Values.Select(registration => registration.Command).OrderBy(command => command.Name);

    public void Register(object owner, IConsoleCommand command)
    {
        if (string.IsNullOrWhiteSpace(command.Name))
            throw new ArgumentException("Console command name cannot be empty.", nameof(command));
        if (command.Name.Any(char.IsWhiteSpace))
            throw new ArgumentException($"Console command '{command.Name}' cannot contain whitespace.", nameof(command));

        // Assigning by index means a repeated name replaces the earlier command and its owner
        // rather than throwing.
        _commands[command.Name] = new Registration(owner, command);
    }

    public bool TryGet(string name, out IConsoleCommand command)
    {
        if (_commands.TryGetValue(name, out Registration registration))
        {
            command = registration.Command;
            return true;
        }

        command = null;
        return false;
    }

    public void UnregisterOwner(object owner)
    {
        // Matching keys are copied to an array first, since removing entries while enumerating the
        // dictionary would throw; owners match by reference.
        foreach (string name in _commands.Where(pair => pair.Value.Owner == owner).Select(pair => pair.Key).ToArray())
            _commands.Remove(name);
    }

    private readonly record struct Registration(object Owner, IConsoleCommand Command);
}
