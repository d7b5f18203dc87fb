/*
 * Builds the in-match HUD entirely in code: a centred "+" crosshair, an interaction prompt with a
 * hold-progress bar, a full-screen black obscurer and a radial interaction menu. Bind subscribes
 * to a MatchHudStateStore, caches its chrome and action snapshots, and calls Render to set phase
 * visibility and the prompt whenever either snapshot changes. Each frame, _Process reads the
 * store's tracked pawn and its interactor directly to toggle the obscurer, lay out the radial menu
 * and play menu sounds when the interactor's sound counters move. ConfigureUiScale may be called
 * before or after _Ready; the HUD root is registered with the scale service once both the service
 * and the root exist.
 */
using System;
using System.Collections.Generic;
using ButlersMansion.Game.Pawn;
using ButlersMansion.Game.World.Interactions;
using ButlersMansion.UI.Audio;
using ButlersMansion.UI.Match.State;
using ButlersMansion.UI.Scaling;
using Godot;

namespace ButlersMansion.UI.Match
{
    public partial class PawnHud : CanvasLayer
    {
        /// <summary>
        /// Parent of every HUD control; it stays null until BuildUi runs, and Render and
        /// BindUiScale skip their work while it is null.
        /// </summary>
        private Control _root;
        private Label _crosshairLabel;
        private Label _promptLabel;
        private ProgressBar _holdProgress;
        private ColorRect _placementViewObscurer;
        private Control _radialRoot;
        private InteractionRadialWheel _radialWheel;
        private Label _radialTitle;
        private Label _radialCancelLabel;
        /// <summary>
        /// Pool of radial entry labels, grown by EnsureRadialLabelCount and never shrunk;
        /// RenderRadial hides any label beyond the current entry count.
        /// </summary>
        private readonly List<Label> _radialLabels = new();
        private UiSoundDeck _uiSounds;
        /// <summary>
        /// The interactor the four version fields below were last snapshotted from; when it
        /// changes, the baseline is reset instead of sounds being played.
        /// </summary>
        private InteractionController _soundInteractor;
        /// <summary>
        /// Last seen values of the interactor's sound counters; a sound plays when the live counter
        /// differs from the stored value.
        /// </summary>
        private ulong _lastMenuOpenSoundVersion;
        private ulong _lastMenuMoveSoundVersion;
        private ulong _lastMenuSelectSoundVersion;
        private ulong _lastMenuCancelSoundVersion;
        private MatchHudStateStore _store;
        private IUiScaleService? _uiScale;
        /// <summary>
        /// Both snapshots start as Empty so Render can run before Bind supplies real state.
        /// </summary>
        private MatchHudChromeState _chrome = MatchHudChromeState.Empty;
        private ActionHudState _action = ActionHudState.Empty;

        public override void _Ready()
        {
            // Layer 20 draws this HUD above any canvas layers with lower numbers.
            Layer = 20;
            _uiSounds = new UiSoundDeck(this);
            // BuildUi must come first, because BindUiScale and Render both do nothing while _root
            // is null.
            BuildUi();
            // Registers only if ConfigureUiScale already supplied a scale service; otherwise
            // ConfigureUiScale registers the root later.
            BindUiScale();
            // Applies state captured by a Bind that ran before the tree was ready, whose own
            // Render returned early.
            Render();
        }

        /// <summary>
        /// The obscurer, radial menu and sounds are polled every frame because they read pawn and
        /// interactor properties, not store events.
        /// </summary>
        public override void _Process(double delta)
        {
            RenderPlacementObscurer();
            RenderRadial();
            PlayRadialSounds();
        }

        public override void _ExitTree()
        {
            Unbind();
            // UnbindUiScale also drops the service reference, so a later ConfigureUiScale with the
            // same service registers again instead of returning early.
            UnbindUiScale();
        }

        /// <summary>
        /// Scales the HUD's root with the UI scale setting, as the chat does. It may be called
        /// before the HUD enters the tree; the root is registered once it is built.
        /// </summary>
        public void ConfigureUiScale(IUiScaleService? uiScale)
        {
            // Passing the current service again, including null twice, is a no-op, so the root is
            // never registered twice with one service.
            if (_uiScale == uiScale)
                return;

            // The root is unregistered from the previous service before the new one is stored.
            UnbindUiScale();
            _uiScale = uiScale;
            BindUiScale();
        }

        private void BindUiScale()
        {
            // Both must exist, so whichever of _Ready or ConfigureUiScale happens second performs
            // the registration.
            if (_root != null && _uiScale != null)
                _uiScale.RegisterRoot(_root);
        }

        private void UnbindUiScale()
        {
            if (_uiScale != null && _root != null)
                _uiScale.UnregisterRoot(_root);
            // Cleared even when the root was never built, so the old service is dropped in either
            // case.
            _uiScale = null;
        }

        public void Bind(MatchHudStateStore store)
        {
            // Detaching first means rebinding, even to the same store, never leaves duplicate
            // handlers that would render twice per event.
            Unbind();
            _store = store;
            store.ChromeChanged += OnChromeChanged;
            store.ActionChanged += OnActionChanged;
            // Copies the current state so the HUD shows correct values without waiting for the
            // next change event.
            _chrome = store.Chrome;
            _action = store.Action;
            Render();
        }

        private void Unbind()
        {
            if (_store == null)
                return;
            _store.ChromeChanged -= OnChromeChanged;
            _store.ActionChanged -= OnActionChanged;
            _store = null;
        }

        /// <summary>
        /// Each handler replaces one cached snapshot and re-renders using the other cached one.
        /// </summary>
        private void OnChromeChanged(MatchHudChromeState state)
        {
            _chrome = state;
            Render();
        }

        private void OnActionChanged(ActionHudState state)
        {
            _action = state;
            Render();
        }

        private void Render()
        {
            // Before BuildUi there is nothing to update; _Ready calls Render again once the
            // controls exist.
            if (_root == null)
                return;

            // The HUD is shown only in the Prepare (lobby) and Action phases. While it is hidden, the prompt
            // keeps its last values until the next render.
            var visible = _chrome.Phase is ButlersMansion.Match.Phases.MatchPhase.Prepare or ButlersMansion.Match.Phases.MatchPhase.Action;
            _root.Visible = visible;
            if (!visible)
                return;

            // A whitespace-only prompt hides the label, but its text is still assigned.
            _promptLabel.Visible = !string.IsNullOrWhiteSpace(_action.Interaction.PromptText);
            _promptLabel.Text = _action.Interaction.PromptText;
            _holdProgress.Visible = _action.Interaction.ShowHoldProgress;
            // The bar's range is 0 to 1 with a 0.001 step, as set in BuildUi.
            _holdProgress.Value = _action.Interaction.HoldProgress01;
        }

        private void RenderPlacementObscurer()
        {
            if (_placementViewObscurer == null)
                return;

            var pawn = _store?.TrackedPawn;
            // IsInstanceValid keeps a pawn that the store still references after it was freed from
            // being dereferenced.
            _placementViewObscurer.Visible = pawn != null
                && GodotObject.IsInstanceValid(pawn)
                && pawn.IsPlacementViewObscured;
        }

        private void RenderRadial()
        {
            var interactor = _store?.TrackedPawn?.Interactor;
            // Any failed condition, including a menu with zero entries, hides the whole wheel and
            // skips layout.
            if (interactor == null
                || !GodotObject.IsInstanceValid(interactor)
                || interactor.CurrentState != InteractionController.State.MenuOpen
                || interactor.OpenMenu is not { } menu
                || menu.Entries is not { Count: > 0 })
            {
                if (_radialRoot != null)
                    _radialRoot.Visible = false;
                return;
            }

            _radialRoot.Visible = true;
            _radialWheel.Configure(
                menu.Entries.Count,
                interactor.MenuHighlightedIndex,
                interactor.MenuCenterCancelRadius,
                interactor.MenuPointerOffset);
            _radialTitle.Text = menu.Title;
            EnsureRadialLabelCount(menu.Entries.Count);

            // Layout is recomputed every frame from the visible rect, so it follows viewport
            // resizes.
            var viewportSize = GetViewport().GetVisibleRect().Size;
            var center = viewportSize * 0.5f;
            var outer = InteractionRadialWheel.ComputeOuterRadius(viewportSize);
            // The cancel radius is clamped to at least 48 and at most 58% of the outer radius; for
            // example, outer 200 and cancel radius 30 give inner 48, labelRadius 48 + 152 × 0.56 =
            // 133.12, and label width clamp(156, 112, 160) = 156.
            var inner = Mathf.Clamp(interactor.MenuCenterCancelRadius, 48.0f, outer * 0.58f);
            var labelRadius = inner + (outer - inner) * 0.56f;
            var labelSize = new Vector2(Mathf.Clamp(outer * 0.78f, 112.0f, 160.0f), 28.0f);
            _radialTitle.Size = new Vector2(220.0f, 28.0f);
            // The title is centred horizontally with its top 56 px above the wheel's outer edge.
            _radialTitle.Position = center - new Vector2(_radialTitle.Size.X * 0.5f, outer + 56.0f);
            // The cancel label spans the inner circle's diameter minus 18 px and is centred on the
            // screen.
            _radialCancelLabel.Size = new Vector2(inner * 2.0f - 18.0f, 28.0f);
            _radialCancelLabel.Position = center - _radialCancelLabel.Size * 0.5f;
            // A negative highlighted index means no entry is highlighted, so the Cancel label
            // takes the brighter colour.
            _radialCancelLabel.Modulate = interactor.MenuHighlightedIndex < 0
                ? new Color(0.96f, 0.83f, 0.58f)
                : new Color(0.70f, 0.64f, 0.56f);

            // Loops over the whole pool, not just the entries, so labels left over from a larger
            // menu are hidden.
            for (var i = 0; i < _radialLabels.Count; i++)
            {
                var label = _radialLabels[i];
                var active = i < menu.Entries.Count;
                label.Visible = active;
                if (!active)
                    continue;

                // Angles start at −π/2, the top of the screen since y grows downward, and step
                // clockwise by Tau/count; four entries land at top, right, bottom and left.
                var angle = -Mathf.Pi * 0.5f + i * Mathf.Tau / menu.Entries.Count;
                var dir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                label.Size = labelSize;
                label.Position = center + dir * labelRadius - labelSize * 0.5f;
                label.Text = $"{i + 1} {menu.Entries[i].Descriptor.Verb}";
                label.Modulate = i == interactor.MenuHighlightedIndex
                    ? new Color(0.98f, 0.88f, 0.68f)
                    : new Color(0.78f, 0.73f, 0.66f);
            }
        }

        private void PlayRadialSounds()
        {
            if (_uiSounds == null)
                return;

            var interactor = _store?.TrackedPawn?.Interactor;
            // Losing the interactor clears the baseline, so the next valid one is snapshotted
            // rather than compared against stale counts.
            if (interactor == null || !GodotObject.IsInstanceValid(interactor))
            {
                _soundInteractor = null;
                return;
            }

            // A newly seen interactor only records its current counters, so switching pawns does
            // not replay sounds for counts that rose earlier.
            if (!ReferenceEquals(_soundInteractor, interactor))
            {
                _soundInteractor = interactor;
                SnapshotMenuSoundVersions(interactor);
                return;
            }

            PlayIfChanged(ref _lastMenuOpenSoundVersion, interactor.MenuOpenSoundVersion,
                UiSoundKind.Tab, -8.0f);
            PlayIfChanged(ref _lastMenuMoveSoundVersion, interactor.MenuMoveSoundVersion,
                UiSoundKind.Hover, -10.0f);
            PlayIfChanged(ref _lastMenuSelectSoundVersion, interactor.MenuSelectSoundVersion,
                UiSoundKind.Select, -8.0f);
            PlayIfChanged(ref _lastMenuCancelSoundVersion, interactor.MenuCancelSoundVersion,
                UiSoundKind.Back, -8.0f);
        }

        private void SnapshotMenuSoundVersions(InteractionController interactor)
        {
            _lastMenuOpenSoundVersion = interactor.MenuOpenSoundVersion;
            _lastMenuMoveSoundVersion = interactor.MenuMoveSoundVersion;
            _lastMenuSelectSoundVersion = interactor.MenuSelectSoundVersion;
            _lastMenuCancelSoundVersion = interactor.MenuCancelSoundVersion;
        }

        private void PlayIfChanged(
            ref ulong lastVersion,
            ulong currentVersion,
            UiSoundKind kind,
            float volumeOffsetDb)
        {
            // Only inequality is checked, so several increments between two frames produce a
            // single sound.
            if (currentVersion == lastVersion)
                return;
            lastVersion = currentVersion;
            _uiSounds.Play(kind, volumeOffsetDb);
        }

        private void EnsureRadialLabelCount(int count)
        {
            // Only grows the pool; unused labels are hidden by RenderRadial rather than freed.
            while (_radialLabels.Count < count)
            {
                var label = new Label
                {
                    Name = $"RadialEntry{_radialLabels.Count + 1}",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                };
                label.AddThemeFontSizeOverride("font_size", 15);
                label.AddThemeConstantOverride("outline_size", 2);
                label.AddThemeColorOverride("font_outline_color", new Color(0.02f, 0.012f, 0.008f, 0.72f));
                _radialRoot.AddChild(label);
                _radialLabels.Add(label);
            }
        }

        private void BuildUi()
        {
            // Every control here uses MouseFilter Ignore, so the full-rect HUD never takes mouse
            // events from the game underneath.
            _root = new Control { Name = "Root", MouseFilter = Control.MouseFilterEnum.Ignore };
            _root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            AddChild(_root);

            var crosshairAnchor = new Control
            {
                Name = "CrosshairAnchor",
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            // A 32×32 box centred on the screen holds the crosshair label, which fills it.
            crosshairAnchor.SetAnchorsPreset(Control.LayoutPreset.Center);
            crosshairAnchor.OffsetLeft = -16.0f;
            crosshairAnchor.OffsetTop = -16.0f;
            crosshairAnchor.OffsetRight = 16.0f;
            crosshairAnchor.OffsetBottom = 16.0f;
            _root.AddChild(crosshairAnchor);

            _crosshairLabel = new Label
            {
                Name = "CrosshairLabel",
                Text = "+",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            _crosshairLabel.AddThemeFontSizeOverride("font_size", 22);
            _crosshairLabel.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            crosshairAnchor.AddChild(_crosshairLabel);

            var promptStack = new VBoxContainer
            {
                Name = "PromptStack",
                MouseFilter = Control.MouseFilterEnum.Ignore,
                Alignment = BoxContainer.AlignmentMode.Begin,
            };
            // The prompt stack is 380 px wide and sits from 18 to 90 px below the screen centre,
            // just under the crosshair.
            promptStack.SetAnchorsPreset(Control.LayoutPreset.Center);
            promptStack.OffsetLeft = -190.0f;
            promptStack.OffsetTop = 18.0f;
            promptStack.OffsetRight = 190.0f;
            promptStack.OffsetBottom = 90.0f;
            _root.AddChild(promptStack);

            _promptLabel = new Label
            {
                Name = "InteractPromptLabel",
                HorizontalAlignment = HorizontalAlignment.Center,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            promptStack.AddChild(_promptLabel);

            _holdProgress = new ProgressBar
            {
                Name = "HoldProgress",
                MinValue = 0.0f,
                MaxValue = 1.0f,
                Step = 0.001f,
                ShowPercentage = false,
                CustomMinimumSize = new Vector2(180.0f, 6.0f),
                SizeFlagsHorizontal = Control.SizeFlags.ShrinkCenter,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            promptStack.AddChild(_holdProgress);

            _placementViewObscurer = new ColorRect
            {
                Name = "PlacementViewObscurer",
                Color = Colors.Black,
                MouseFilter = Control.MouseFilterEnum.Ignore,
                Visible = false,
            };
            _placementViewObscurer.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            // Added after the crosshair and prompt, so it draws over them, and before the radial
            // root, so the menu stays visible above it.
            _root.AddChild(_placementViewObscurer);

            _radialRoot = new Control
            {
                Name = "InteractionRadialMenu",
                MouseFilter = Control.MouseFilterEnum.Ignore,
                Visible = false,
            };
            _radialRoot.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            _root.AddChild(_radialRoot);

            _radialWheel = new InteractionRadialWheel
            {
                Name = "Wheel",
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            _radialWheel.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            // The wheel is the radial root's first child, so the title, Cancel and entry labels
            // added later draw on top of it.
            _radialRoot.AddChild(_radialWheel);

            _radialTitle = new Label
            {
                Name = "Title",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            _radialTitle.AddThemeFontSizeOverride("font_size", 16);
            _radialTitle.AddThemeConstantOverride("outline_size", 2);
            _radialTitle.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.72f));
            _radialRoot.AddChild(_radialTitle);

            _radialCancelLabel = new Label
            {
                Name = "Cancel",
                Text = "Cancel",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            _radialCancelLabel.AddThemeFontSizeOverride("font_size", 14);
            _radialCancelLabel.AddThemeConstantOverride("outline_size", 2);
            _radialCancelLabel.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.70f));
            _radialRoot.AddChild(_radialCancelLabel);
        }
    }
}
