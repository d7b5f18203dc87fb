/*
 * Byte-sized categories for chores: general, cleaning, delivery, or maintenance.
 */
namespace ButlersMansion.Game.Chores;

public enum ChoreCategory : byte
{
    General,
    Cleaning,
    Delivery,
    Maintenance
}
