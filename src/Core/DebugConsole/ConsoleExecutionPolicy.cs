/*
 * Checks rules in a fixed order and returns the message for the first one that fails, or null when
 * the command may run.
 */
namespace ButlersMansion.Core.DebugConsole
{
    public static class ConsoleExecutionPolicy
    {
        public static string CheckDenial(ConsoleCommandFlags flags, ConsoleCommandOrigin origin, bool isServer, string commandName)
        {
            if (flags.HasFlag(ConsoleCommandFlags.LocalOnly) && origin != ConsoleCommandOrigin.Local)
                return commandName + ": command is local-only.";

            // A remote client can only run commands flagged AdminOnly. LocalOnly is checked first,
            // so a local-only admin command is still refused remotely.
            if (origin == ConsoleCommandOrigin.RemoteClient && !flags.HasFlag(ConsoleCommandFlags.AdminOnly))
                return commandName + ": remote execution requires admin permission.";

            if (flags.HasFlag(ConsoleCommandFlags.ServerOnly) && !isServer)
                return commandName + ": command is server-only.";

            if (flags.HasFlag(ConsoleCommandFlags.ClientOnly) && isServer)
                return commandName + ": command is client-only.";

            return null;
        }
    }
}
