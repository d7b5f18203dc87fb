/*
 * Keeps registered root controls sized so that, once scaled by the interface scale factor, they
 * exactly cover the visible viewport, and it reports reduced motion as zeroed durations. Configure
 * subscribes to a settings service and takes its interface settings. Later setting changes and
 * viewport resizes reapply every root and raise Changed. Roots are sized on registration and on
 * each reapply. Reapply drops roots that were freed or left the tree. Instance refers to this node
 * while it is in the tree.
 */
using System;
using System.Collections.Generic;
using ButlersMansion.Core.Settings;
using Godot;

namespace ButlersMansion.UI.Scaling
{
    /// <summary>
    /// Applies reusable anchored-control scaling and motion preferences.
    /// </summary>
    public partial class UiScaleService : Node, IUiScaleService
    {
        /// <summary>
        /// Because this is a set, registering the same control twice keeps a single entry.
        /// </summary>
        private readonly HashSet<Control> _roots = new();
        private SettingsService _settings;
        private InterfaceSettings _current = InterfaceSettings.Default;
        private Viewport _viewport;

        public static UiScaleService Instance { get; private set; }
        public InterfaceSettings Current => _current;
        public float Scale => InterfaceSettings.ClampUiScale(_current.UiScale);
        public bool ReducedMotion => _current.ReducedMotion;

        public event Action<InterfaceSettings> Changed;

        public override void _EnterTree()
        {
            Instance = this;
        }

        public override void _Ready()
        {
            _viewport = GetViewport();
            // Resizing the window reapplies every root, since each root's offsets derive from the
            // viewport size.
            if (_viewport != null) _viewport.SizeChanged += OnViewportSizeChanged;
            ApplyAll();
        }

        public override void _ExitTree()
        {
            if (_settings != null) _settings.InterfaceChanged -= OnInterfaceSettingsChanged;
            if (_viewport != null) _viewport.SizeChanged -= OnViewportSizeChanged;
            if (Instance == this) Instance = null;
        }

        public void Configure(SettingsService settings)
        {
            // Configuring again with the same service does nothing, so the handler is not
            // subscribed twice.
            if (_settings == settings) return;
            if (_settings != null) _settings.InterfaceChanged -= OnInterfaceSettingsChanged;
            _settings = settings;
            if (_settings != null)
            {
                _current = _settings.Interface;
                _settings.InterfaceChanged += OnInterfaceSettingsChanged;
            }
            ApplyAllAndNotify();
        }

        public void RegisterRoot(Control root)
        {
            // Freed controls are ignored, and a valid root is sized at once rather than at the
            // next change.
            if (root == null || !GodotObject.IsInstanceValid(root)) return;
            _roots.Add(root);
            ApplyRoot(root);
        }

        public void UnregisterRoot(Control root)
        {
            if (root == null) return;
            _roots.Remove(root);
        }

        public Vector2 LogicalViewportSizeFor(Node node)
        {
            var viewport = node.GetViewport();
            var physicalSize = viewport?.GetVisibleRect().Size ?? Vector2.Zero;
            // The result is the size in unscaled units: 1920x1080 at scale 1.5 gives 1280x720, and
            // a missing or zero-size viewport gives zero.
            if (physicalSize == Vector2.Zero) return physicalSize;
            return physicalSize / Mathf.Max(Scale, 0.001f);
        }

        public double MotionDuration(double seconds) => ReducedMotion ? 0.0 : seconds;
        public float MotionDuration(float seconds) => ReducedMotion ? 0.0f : seconds;

        private void OnInterfaceSettingsChanged(InterfaceSettings settings)
        {
            _current = settings.Normalized();
            ApplyAllAndNotify();
        }

        private void OnViewportSizeChanged() => ApplyAllAndNotify();

        private void ApplyAllAndNotify()
        {
            ApplyAll();
            Changed?.Invoke(_current);
        }

        private void ApplyAll()
        {
            // Removal waits for a second loop because the set cannot be changed while it is being
            // enumerated.
            var stale = new List<Control>();
            foreach (var root in _roots)
            {
                if (!GodotObject.IsInstanceValid(root) || !root.IsInsideTree())
                {
                    stale.Add(root);
                    continue;
                }
                ApplyRoot(root);
            }
            foreach (var root in stale) _roots.Remove(root);
        }

        private void ApplyRoot(Control root)
        {
            // The 0.001 floor keeps the divisions below from dividing by zero.
            var scale = Mathf.Max(InterfaceSettings.ClampUiScale(_current.UiScale), 0.001f);
            var physicalSize = root.GetViewport()?.GetVisibleRect().Size ?? root.GetViewportRect().Size;
            // A zero-size viewport is skipped, which leaves the previous offsets in place.
            if (physicalSize == Vector2.Zero) return;

            root.SetAnchorsPreset(Control.LayoutPreset.TopLeft);
            root.Scale = new Vector2(scale, scale);
            root.OffsetLeft = 0;
            root.OffsetTop = 0;
            // Offsets span the viewport in logical units, so after scaling the root covers it
            // exactly: a 1920-wide viewport at scale 1.5 gives a right offset of 1280, which is
            // drawn 1920 wide.
            root.OffsetRight = physicalSize.X / scale;
            root.OffsetBottom = physicalSize.Y / scale;
        }
    }
}
