namespace ButlersMansion.Core.DebugConsole;

/// <summary>
/// Interactive console favors local clients by default: unqualified commands run local unless the caller explicitly opts into remote targeting.
/// Remote packet dispatch sets RemoteClient execution explicitly so existing netadmin server-owned handlers can branch on their origin.
/// </summary>
public enum ConsoleCommandOrigin
{
    /// <summary>
    /// Default origin for interactive input; commands run locally unless remote targeting is
    /// requested.
    /// </summary>
    Local,
    RemoteClient
}
