/*
 * Byte-sized screen anchors for toasts, with fixed stable values.
 */
namespace ButlersMansion.UI.Toasts;

public enum ToastPosition : byte
{
    BottomLeft   = 0,
    BottomRight  = 1,
    TopLeft      = 2,
    TopRight     = 3,
    BottomCenter = 4,
    TopCenter    = 5,
}
