using ButlersMansion.Core.Settings;
using Godot;

namespace ButlersMansion.UI.Scaling;

/// <summary>
/// Holds the current interface settings and scale, tracks registered root controls, and converts
/// viewport sizes and motion durations; Changed carries the settings.
/// </summary>
public interface IUiScaleService
{
    InterfaceSettings Current { get; }
    float Scale { get; }
    bool ReducedMotion { get; }
    event Action<InterfaceSettings> Changed;
    void RegisterRoot(Control root);
    void UnregisterRoot(Control root);
    Vector2 LogicalViewportSizeFor(Node node);
    /// <summary>
    /// Overloads take seconds as double or float.
    /// </summary>
    double MotionDuration(double seconds);
    float MotionDuration(float seconds);
}
