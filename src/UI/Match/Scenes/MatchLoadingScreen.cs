/*
 * Runs a full-screen loading overlay for a match. Show resets every counter and turns on per-frame
 * processing, callers then push progress and peer text through SetProgress and SetPeerProgress,
 * and RequestHide only raises a flag. _Process eases the bar toward its target and rotates tips.
 * Once a hide is requested and MinShowMs has passed, it pins the bar at 100, waits CompleteHoldMs,
 * then hides the layer and stops processing. _Ready must run before Show because it resolves the
 * node references.
 */
using System;
using Godot;
using ButlersMansion.UI.Theme;

namespace ButlersMansion.UI.Match.Scenes
{
    public partial class MatchLoadingScreen : CanvasLayer
    {
        public bool IsShowing => _isShowing;

        /// <summary>
        /// Hold at least this long after the lobby decides the match is ready
        /// so the progress bar doesn't just twitch before disappearing.
        /// </summary>
        public const int MinShowMs = 600;

        /// <summary>How long the bar sits at 100% before we actually
        /// yank the loading screen down.</summary>
        const float CompleteHoldMs = 200f;

        /// <summary>How often to cycle through the in-loading tips.</summary>
        const float TipRotateMs = 2500f;

        /// <summary>
        /// Tips are shown in array order starting at index 0 and wrap back to the start after the
        /// last one.
        /// </summary>
        static readonly string[] TipPool = new[]
        {
            "Tip: The killer leaves their mark — watch for evidence.",
            "Tip: Chores look ordinary, but they let you check on your neighbors.",
            "Tip: Ring the bell to call a meeting if something feels wrong.",
            "Tip: Voice carries through walls. Whisper if you must conspire.",
            "Tip: A locked door is a clue. Listen before you knock.",
            "Tip: The murderer is one of you. Watch the body language.",
            "Tip: Cooldowns matter — a hurried kill is a sloppy kill.",
            "Tip: Even ghosts can watch the living. Tab through the survivors.",
        };

        Control _root = null!;
        Label _titleLabel = null!;
        Label _statusLabel = null!;
        Label _peersLabel = null!;
        Label _tipLabel = null!;
        ProgressBar _progressBar = null!;
        PanelContainer _panel = null!;

        bool _isShowing;
        bool _requestedHide;
        /// <summary>
        /// Milliseconds since the last Show; compared against MinShowMs.
        /// </summary>
        float _elapsedMs;
        float _tipElapsedMs;
        /// <summary>
        /// Counts only the frames after both hide conditions hold, so the 100% hold starts no
        /// earlier than MinShowMs.
        /// </summary>
        float _completingMs;
        int _tipIndex;
        float _targetProgress;
        float _displayedProgress;

        public override void _Ready()
        {
            // A high layer number draws the overlay above canvas layers with lower numbers.
            Layer = 100;
            Visible = false;
            // The peers label is not part of the scene, so create it at
            // runtime right below the status label.
            _root = GetNode<Control>("Root");
            _panel = GetNode<PanelContainer>("Root/Center/Panel");
            _titleLabel = GetNode<Label>("Root/Center/Panel/Margin/Content/TitleLabel");
            _progressBar = GetNode<ProgressBar>("Root/Center/Panel/Margin/Content/ProgressBar");
            _statusLabel = GetNode<Label>("Root/Center/Panel/Margin/Content/StatusLabel");
            _tipLabel = GetNode<Label>("Root/Center/Panel/Margin/Content/TipLabel");
            _peersLabel = new Label
            {
                Name = "PeersLabel",
                AutowrapMode = TextServer.AutowrapMode.Off,
                Visible = false,
                Modulate = new Color(1f, 1f, 1f, 0.7f),
            };
            var content = _statusLabel.GetParent();
            content.AddChild(_peersLabel);
            // MoveChild puts the new label at the index just after the status label, so it renders
            // directly beneath it.
            content.MoveChild(_peersLabel, _statusLabel.GetIndex() + 1);
            _panel.AddThemeStyleboxOverride("panel", UiThemeProfile.Current.CreateModalPanelStyle());
            // Processing stays off until Show, so an unshown overlay costs no per-frame work.
            SetProcess(false);
        }

        public void Show(string title)
        {
            _titleLabel.Text = string.IsNullOrWhiteSpace(title) ? "Loading..." : title;
            _requestedHide = false;
            _elapsedMs = 0f;
            _tipElapsedMs = 0f;
            _completingMs = 0f;
            _tipIndex = 0;
            _targetProgress = 0f;
            _displayedProgress = 0f;
            _progressBar.Value = 0.0;
            _statusLabel.Text = "Loading...";
            _peersLabel.Text = string.Empty;
            _peersLabel.Visible = false;
            _tipLabel.Text = TipPool[0];
            _isShowing = true;
            Visible = true;
            // Show the cursor while the overlay is up.
            Input.MouseMode = Input.MouseModeEnum.Visible;
            SetProcess(true);
        }

        public void RequestHide()
        {
            _requestedHide = true;
        }

        public void SetProgress(float pct, string? phaseLabel)
        {
            // The fraction maps onto the bar's 0–100 scale: 0.45 becomes 45, and 1.3 clamps to
            // 100.
            _targetProgress = Mathf.Clamp(pct, 0f, 1f) * 100f;
            // A null or blank phase label keeps the previous status text.
            if (!string.IsNullOrWhiteSpace(phaseLabel))
            {
                _statusLabel.Text = phaseLabel;
            }
        }

        public void SetPeerProgress(string? lines)
        {
            // Blank input clears the label and hides it, so an empty peer list takes no space.
            bool hasLines = !string.IsNullOrWhiteSpace(lines);
            _peersLabel.Text = hasLines ? lines! : string.Empty;
            _peersLabel.Visible = hasLines;
        }

        public override void _Process(double delta)
        {
            if (!_isShowing) return;

            var deltaMs = (float)(delta * 1000.0);
            _elapsedMs += deltaMs;
            _tipElapsedMs += deltaMs;

            // A hide request made before MinShowMs keeps the bar easing until that minimum has
            // passed.
            if (!_requestedHide || _elapsedMs < MinShowMs)
            {
                // Smoothly roll the displayed bar toward the target so
                // transitions feel "alive" instead of jumping ~0 → 100.
                // Exponential pull normalised to 60Hz frames.
                float t = 1f - MathF.Pow(0.92f, deltaMs / 16.67f);
                _displayedProgress += (_targetProgress - _displayedProgress) * t;
                _progressBar.Value = _displayedProgress;
            }

            if (_tipElapsedMs >= TipRotateMs)
            {
                // Resetting to zero instead of subtracting TipRotateMs drops any overshoot, so
                // later tips can drift slightly later.
                _tipElapsedMs = 0f;
                _tipIndex = (_tipIndex + 1) % TipPool.Length;
                _tipLabel.Text = TipPool[_tipIndex];
            }

            // For example, if a hide is requested at 100 ms, the bar jumps to 100 at about 600 ms
            // and the overlay hides at about 800 ms.
            if (_requestedHide && _elapsedMs >= MinShowMs)
            {
                _progressBar.Value = 100.0;
                _completingMs += deltaMs;
                if (_completingMs >= CompleteHoldMs)
                {
                    // Clearing the flag stops a stale request from carrying over, and turning
                    // processing off makes the overlay idle again until the next Show.
                    _isShowing = false;
                    _requestedHide = false;
                    Visible = false;
                    SetProcess(false);
                }
            }
        }
    }
}
