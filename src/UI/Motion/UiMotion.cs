/*
 * Static helpers that move a control, or fade and scale it in or out, through Godot tweens whose
 * duration first passes through the scale service's motion setting. When that duration is zero or
 * less, each helper applies the final values at once and returns null instead of a tween, so
 * callers must allow for a null result.
 */
using System;
using ButlersMansion.UI.Scaling;
using Godot;

namespace ButlersMansion.UI.Motion
{
    /// <summary>
    /// Small tween vocabulary.
    /// Every method honors reduced motion by collapsing duration to zero.
    /// </summary>
    public static class UiMotion
    {
        /// <summary>
        /// A null service leaves the duration unchanged; otherwise the service decides, for example
        /// 0.25 becomes 0 under reduced motion.
        /// </summary>
        public static float Duration(IUiScaleService scale, float seconds) =>
            scale?.MotionDuration(seconds) ?? seconds;

        public static Tween MovePosition(Control control, IUiScaleService scale, Vector2 target,
                                         float seconds,
                                         Tween.TransitionType transition = Tween.TransitionType.Sine,
                                         Tween.EaseType ease = Tween.EaseType.Out)
        {
            var duration = Duration(scale, seconds);
            // A zero or negative duration, including one from negative input, snaps the control to
            // the target with no tween.
            if (duration <= 0.0f)
            {
                control.Position = target;
                return null;
            }
            var tween = control.CreateTween();
            tween.TweenProperty(control, "position", target, duration)
                .SetTrans(transition)
                .SetEase(ease);
            return tween;
        }

        public static Tween ShowFadeScale(Control control, IUiScaleService scale, float seconds,
                                          float fromScale,
                                          Tween.TransitionType transition = Tween.TransitionType.Cubic,
                                          Tween.EaseType ease = Tween.EaseType.Out)
        {
            // Alpha and scale are forced to their starting values before any tween, so the
            // animation begins invisible and small while the RGB tint is kept.
            var color = control.Modulate;
            control.Modulate = new Color(color.R, color.G, color.B, 0.0f);
            control.Scale = new Vector2(fromScale, fromScale);

            var duration = Duration(scale, seconds);
            if (duration <= 0.0f)
            {
                control.Modulate = new Color(color.R, color.G, color.B, 1.0f);
                control.Scale = Vector2.One;
                return null;
            }

            var tween = control.CreateTween();
            // Parallel mode runs the fade and the scale together over one duration rather than one
            // after the other.
            tween.SetParallel(true);
            // The modulate:a path tweens only the alpha channel and leaves the tint untouched.
            tween.TweenProperty(control, "modulate:a", 1.0f, duration)
                .SetTrans(transition).SetEase(ease);
            tween.TweenProperty(control, "scale", Vector2.One, duration)
                .SetTrans(transition).SetEase(ease);
            return tween;
        }

        public static Tween HideFadeScale(Control control, IUiScaleService scale, float seconds,
                                          float toScale, Action onComplete = null,
                                          Tween.TransitionType transition = Tween.TransitionType.Cubic,
                                          Tween.EaseType ease = Tween.EaseType.In)
        {
            var duration = Duration(scale, seconds);
            if (duration <= 0.0f)
            {
                // On the instant path the end state is applied and onComplete runs synchronously,
                // before this method returns.
                var color = control.Modulate;
                control.Modulate = new Color(color.R, color.G, color.B, 0.0f);
                control.Scale = new Vector2(toScale, toScale);
                onComplete?.Invoke();
                return null;
            }

            var tween = control.CreateTween();
            tween.SetParallel(true);
            tween.TweenProperty(control, "modulate:a", 0.0f, duration)
                .SetTrans(transition).SetEase(ease);
            tween.TweenProperty(control, "scale", new Vector2(toScale, toScale), duration)
                .SetTrans(transition).SetEase(ease);
            // With a tween, onComplete runs only when the tween's Finished signal fires.
            if (onComplete != null) tween.Finished += () => onComplete();
            return tween;
        }
    }
}
