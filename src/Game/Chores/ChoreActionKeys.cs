namespace ButlersMansion.Game.Chores;

public static class ChoreActionKeys
{
    // Stable voluntary action keys stored in chore step definitions as eligibility data.
    public const string Sweep = "sweep";
    /// <summary>
    /// Stored in authored step data; renaming a value breaks existing definitions.
    /// </summary>
    public const string Place = "place";
    public const string Fix = "fix";
}
