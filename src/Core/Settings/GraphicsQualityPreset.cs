/*
 * Graphics presets from Low (1) to Ultra (4), plus Custom as value 0.
 */
namespace ButlersMansion.Core.Settings;

public enum GraphicsQualityPreset { Custom = 0, Low = 1, Medium = 2, High = 3, Ultra = 4 }
