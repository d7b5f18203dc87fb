/*
 * Three geometry detail levels, low, medium and high, numbered 0 to 2.
 */
namespace ButlersMansion.Core.Settings;

public enum GeometryDetail { Low = 0, Medium = 1, High = 2 }
