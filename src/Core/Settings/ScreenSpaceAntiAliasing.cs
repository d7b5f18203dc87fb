/*
 * Post-process anti-aliasing choices: disabled, FXAA or SMAA, numbered 0 to 2.
 */
namespace ButlersMansion.Core.Settings;

public enum ScreenSpaceAntiAliasing { Disabled = 0, Fxaa = 1, Smaa = 2 }
