namespace ButlersMansion.Game.Items;

public enum ItemDropPolicy : byte
{
    // Future thrown-case item would launch a rigid body.
    PhysicalThrow,

    // Return-home keeps the stable spawn transform and never persists the current body pose.
    ReturnHome,

    // At-player policy places the dropped item on the ground in front of whoever drops it.
    AtPlayerFeet
}
