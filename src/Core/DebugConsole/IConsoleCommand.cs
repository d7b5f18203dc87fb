/*
 * Contract for a console command: its name, description and scoping flags, plus an Execute call
 * that takes context and arguments and returns a result.
 */
namespace ButlersMansion.Core.DebugConsole;

public interface IConsoleCommand
{
    string Name { get; }
    string Description { get; }
    ConsoleCommandFlags Flags { get; }
    ConsoleCommandResult Execute(ConsoleCommandContext context, string[] args);
}
