namespace ButlersMansion.Match.Players;

/// <summary>
/// One roster entry. Mutable: the server flips the ready and alive flags in place, and a client
/// rebuilds its entries from every <c>MatchPlayersStatePacket</c>.
/// </summary>
public sealed class MatchPlayer
{
    public int PeerId { get; set; }

    /// <summary>
    /// 0 for a player admitted without Steam authentication, and always 0 on clients, because the
    /// roster packet does not carry it.
    /// </summary>
    public ulong SteamId { get; set; }

    public string DisplayName { get; set; } = string.Empty;
    public bool IsLeader { get; set; }
    public bool IsReady { get; set; }
    public bool IsAlive { get; set; } = true;
}
