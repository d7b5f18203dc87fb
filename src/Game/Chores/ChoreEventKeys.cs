/*
 * Defines the string keys for sweep, laundry and leakage-fix chore events. Each key follows a
 * dotted chore.<chore>.<event> pattern, grouped by chore.
 */
namespace ButlersMansion.Game.Chores
{
public static class ChoreEventKeys
{
    public const string SweepStarted = "chore.sweep.started";
    public const string SweepCancelled = "chore.sweep.cancelled";
    public const string SweepZoneStarted = "chore.sweep.zone_started";
    public const string SweepZoneCancelled = "chore.sweep.zone_cancelled";
    public const string SweepZoneSwept = "chore.sweep.zone_swept";
    public const string SweepCompleted = "chore.sweep.completed";

    public const string LaundryPlaced = "chore.laundry.placed";
    public const string LaundryCompleted = "chore.laundry.completed";

    public const string FixLeakageStarted = "chore.fix_leakage.started";
    public const string FixLeakageCancelled = "chore.fix_leakage.cancelled";
    public const string FixLeakageCompleted = "chore.fix_leakage.completed";

    /// <summary>
    /// A comma-joined list of every key, built from the constants at compile time so it can stay
    /// const. A new key has to be appended here as well as to All.
    /// </summary>
    internal const string InspectorHint =
        SweepStarted + "," + SweepCancelled + "," + SweepZoneStarted + "," +
        SweepZoneCancelled + "," + SweepZoneSwept + "," + SweepCompleted + "," +
        LaundryPlaced + "," + LaundryCompleted + "," +
        FixLeakageStarted + "," + FixLeakageCancelled + "," + FixLeakageCompleted;

    /// <summary>
    /// Holds the same eleven keys, in the same order as InspectorHint, for code that iterates over
    /// them.
    /// </summary>
    public static readonly string[] All =
    {
        SweepStarted,
        SweepCancelled,
        SweepZoneStarted,
        SweepZoneCancelled,
        SweepZoneSwept,
        SweepCompleted,
        LaundryPlaced,
        LaundryCompleted,
        FixLeakageStarted,
        FixLeakageCancelled,
        FixLeakageCompleted,
    };
}
}
