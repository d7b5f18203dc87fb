/*
 * Chooses whether an on/off input acts while held or toggles on each press.
 */
namespace ButlersMansion.Core.Settings;

public enum BinaryInputMode { Hold = 0, Toggle = 1 }
