/*
 * Four shadow quality levels, Low through Ultra, stored as 0 to 3.
 */
namespace ButlersMansion.Core.Settings;

public enum ShadowQuality { Low = 0, Medium = 1, High = 2, Ultra = 3 }
