using System;
using Godot;

namespace ButlersMansion.UI.Toasts;

/// <summary>
/// One toast to show: its text, how long it stays, which screen corner or edge it stacks at and an
/// optional icon. <see cref="Icon"/> wins over <see cref="IconPath"/> when both are set.
/// </summary>
public sealed record ToastRequest
{
    /// <summary>The duration used when a request carries none that can be shown.</summary>
    public const float DefaultDurationSeconds = 3.0f;

    /// <summary>Bold first line; may be empty when the message stands alone.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>Body text, wrapped under the title.</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>Seconds the toast stays fully shown before it slides out.</summary>
    public float DurationSeconds { get; init; } = DefaultDurationSeconds;

    /// <summary>The stack the toast joins.</summary>
    public ToastPosition Position { get; init; } = ToastPosition.BottomLeft;

    /// <summary>res:// path of an icon texture; empty for none.</summary>
    public string IconPath { get; init; } = string.Empty;

    /// <summary>An icon texture already loaded; null for none.</summary>
    public Texture2D? Icon { get; init; }

    /// <summary>
    /// Returns a copy that can be shown as is: null texts become empty and are trimmed, a duration
    /// that is not a positive finite number becomes <see cref="DefaultDurationSeconds"/>, and a
    /// position outside <see cref="ToastPosition"/> (for example a byte from a packet) becomes
    /// BottomLeft.
    /// </summary>
    public ToastRequest Normalized()
    {
        return this with
        {
            Title = (Title ?? string.Empty).Trim(),
            Message = (Message ?? string.Empty).Trim(),
            DurationSeconds = float.IsFinite(DurationSeconds) && DurationSeconds > 0f ? DurationSeconds : DefaultDurationSeconds,
            Position = Enum.IsDefined(Position) ? Position : ToastPosition.BottomLeft,
            IconPath = (IconPath ?? string.Empty).Trim(),
        };
    }
}
