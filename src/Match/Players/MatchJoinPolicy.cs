using System.Text;
using ButlersMansion.Match.Phases;

namespace ButlersMansion.Match.Players;

/// <summary>
/// Pure admission rules for a handshake that has already passed the transport, password and Steam
/// checks. Also used by the main menu, so a name the menu accepts is the name the server keeps.
/// </summary>
public static class MatchJoinPolicy
{
    /// <summary>
    /// Longest display name kept; longer names are cut after normalizing.
    /// </summary>
    public const int MaxDisplayNameLength = 32;

    /// <summary>
    /// Checks run in a fixed order (name, capacity, phase), so the first failure decides the
    /// reason. An accepted decision carries the normalized name.
    /// </summary>
    public static MatchJoinDecision Evaluate(MatchPhase phase, int playerCount, int maxPlayers, string? displayName)
    {
        string name = NormalizeDisplayName(displayName);
        if (name.Length == 0)
            return MatchJoinDecision.Reject("Display name is required");
        if (playerCount >= maxPlayers)
            return MatchJoinDecision.Reject("Match is full");
        // Players join only while the lobby is open; a running round admits nobody.
        if (phase != MatchPhase.Prepare)
            return MatchJoinDecision.Reject("Match is already in progress");
        return MatchJoinDecision.Accept(name);
    }

    /// <summary>
    /// Trims, turns every run of whitespace or control characters into one space, and cuts the
    /// result to <see cref="MaxDisplayNameLength"/>. Null gives an empty string.
    /// </summary>
    public static string NormalizeDisplayName(string? displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
            return string.Empty;

        var sb = new StringBuilder(displayName.Length);
        bool lastWasSpace = false;
        foreach (char c in displayName.Trim())
        {
            if (char.IsWhiteSpace(c) || char.IsControl(c))
            {
                if (!lastWasSpace)
                    sb.Append(' ');
                lastWasSpace = true;
                continue;
            }

            sb.Append(c);
            lastWasSpace = false;
        }

        string name = sb.ToString().Trim();
        if (name.Length > MaxDisplayNameLength)
            name = name.Substring(0, MaxDisplayNameLength).TrimEnd();
        return name;
    }
}
