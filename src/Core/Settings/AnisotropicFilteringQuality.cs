/*
 * Anisotropic filtering settings levels: disabled, or 2x through 16x, stored as 0 to 4.
 */
namespace ButlersMansion.Core.Settings;

public enum AnisotropicFilteringQuality { Disabled = 0, X2 = 1, X4 = 2, X8 = 3, X16 = 4 }
