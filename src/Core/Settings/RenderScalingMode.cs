/*
 * Upscaling filter choices for render scaling: bilinear, FSR 1 or FSR 2, numbered 0 to 2.
 */
namespace ButlersMansion.Core.Settings;

public enum RenderScalingMode { Bilinear = 0, Fsr1 = 1, Fsr2 = 2 }
