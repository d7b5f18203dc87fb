/*
 * Flags that scope console commands. Each value owns one bit, so a command can combine several,
 * for example LocalOnly | Hidden.
 */
using System;

namespace ButlersMansion.Core.DebugConsole;

[Flags]
public enum ConsoleCommandFlags
{
    None = 0,
    LocalOnly = 1 << 0,
    ServerOnly = 1 << 1,
    ClientOnly = 1 << 2,
    Hidden = 1 << 3,
    AdminOnly = 1 << 4
}
