/*
 * Multisample anti-aliasing levels: disabled, 2x, 4x or 8x, stored as 0 to 3.
 */
namespace ButlersMansion.Core.Settings;

public enum MsaaQuality { Disabled = 0, X2 = 1, X4 = 2, X8 = 3 }
