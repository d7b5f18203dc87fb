/*
 * Shows a two-slot voice transmit indicator, Normal and Whisper, at the bottom center of the HUD
 * above a reserved inventory band. Render takes voice state and layout, repositions the control
 * and gives each slot a target flag and level, but animates nothing itself. Each frame _Process
 * ticks both slots. Each slot eases a displayed level toward its target and feeds it to an
 * arc-drawn ring meter, a tinted ring texture and a scaled badge.
 */
using Godot;

using System;
using System.Runtime.CompilerServices;

using ButlersMansion.Game.Voice;
using ButlersMansion.UI.Hud.Layout;
using ButlersMansion.UI.Match.State;
using ButlersMansion.UI.Theme;

namespace ButlersMansion.UI.Match.Hud.Voice;

/// <summary>
/// Always-visible bottom-center transmit control above the inventory cards.
/// It keeps one fixed footprint so Normal/Whisper toggles never shift the layout.
///
/// Real-time send amplitude is rendered as a smooth circular meter around
/// the selected-mode icon. The ring keeps a stable pivot and fixed size;
/// no camera shake, jelly, bounce, spring, or panel displacement is used.
/// </summary>
public sealed partial class VoiceTransmitHudView : Control
{
	/// <summary>
	/// Both textures are loaded in BuildChildren, once per indicator that builds its children.
	/// </summary>
	private const string VoiceRingTexturePath =
		"res://assets/textures/ui/V8/HUD/HUD__hud_voice_ring__transparent_ui_384.png";
	private const string VoiceBadgeTexturePath =
		"res://assets/textures/ui/V8/HUD/HUD__hud_voice_badge__transparent_ui_256.png";

	/// <summary>
	/// Each slot is a 56x56 square. The labels reuse this width, and the meter's 23 px radius fits
	/// inside it.
	/// </summary>
	private static readonly Vector2 IndicatorSize = new Vector2(56f, 56f);
	/// <summary>
	/// Width 56*2+8 = 120 and height 56+2+14 = 72.
	/// </summary>
	private static readonly Vector2 ContainerSize =
		new Vector2((IndicatorSize.X * 2f) + IndicatorSpacing, IndicatorSize.Y + LabelGap + LabelHeight);

	/// <summary>
	/// Declared after ContainerSize but still usable in its initializer because these are
	/// compile-time constants.
	/// </summary>
	private const float IndicatorSpacing = 8f;
	private const float LabelHeight = 14f;
	private const float LabelGap = 2f;
	private const int LabelFontSize = 11;
	/// <summary>
	/// Added to layout.EdgeMarginY as the vertical offset from the bottom edge; for example, a
	/// margin of 10 places the control 136 px up.
	/// </summary>
	private const float InventoryReserveY = 126f;
	// Visual-only smoothing. Send amplitude still arrives immediately; these
	// values only make the stationary circular meter feel calm.
	private const float MeterRisePerSecond = 18f;
	/// <summary>
	/// Used as exponential rates in Tick. At 60 fps a rise closes about 26% of the gap per frame
	/// and a fall about 11%.
	/// </summary>
	private const float MeterFallPerSecond = 7f;
	/// <summary>
	/// Floor for a transmitting slot, so silence still shows a short arc and stays above
	/// UpdateVisuals' 0.015 active threshold.
	/// </summary>
	private const float MinimumActiveMeter = 0.08f;

	private static readonly UiColorScheme Colors = UiColorScheme.Current;
	/// <summary>
	/// Active tint for the whisper slot only; the normal slot uses the scheme's HudGlyphActive.
	/// </summary>
	private static readonly Color WhisperActiveColor = new Color(0.62f, 0.78f, 0.92f, 1f);

	private ModeIndicator _normalIndicator;
	private ModeIndicator _whisperIndicator;
	private Label _normalLabel;
	private Label _whisperLabel;

	public override void _Ready()
	{
		Name = "VoiceTransmitIndicator";
		MouseFilter = MouseFilterEnum.Ignore;

		BuildUi();
		SetProcess(true);
		// The initial Render hides the control until a caller passes hudVisible true.
		Render(VoiceHudState.Hidden, HudLayoutState.Default, false);
	}

	public override void _Process(double delta)
	{
		float deltaSeconds = (float)delta;
		_normalIndicator.Tick(deltaSeconds);
		_whisperIndicator.Tick(deltaSeconds);
	}

	/// <summary>
	/// At most one slot is targeted at a time: Whisper only for the Whisper mode, and every other
	/// mode maps to Normal.
	/// </summary>
	public void Render(VoiceHudState state, HudLayoutState layout, bool hudVisible)
	{
		HudEdgeLayout.Place(
			this,
			HudEdgeZone.BottomCenter,
			ContainerSize,
			new Vector2(0f, InventoryReserveY + layout.EdgeMarginY));
		Visible = hudVisible;
		if (!hudVisible)
		{
			// While hidden, both slots are set idle so their meters fall instead of holding the
			// last level.
			_normalIndicator.SetTarget(false, 0f);
			_whisperIndicator.SetTarget(false, 0f);
			return;
		}

		bool tracked = state.IsTrackedTransmitting;
		// Clamped here and again in SetTarget; out-of-range levels such as 1.4 become 1.
		float level = Mathf.Clamp(state.TransmitLevel01, 0f, 1f);
		bool whisper = tracked && state.TransmitMode == VoiceSpeechMode.Whisper;
		bool normal = tracked && !whisper;

		_normalIndicator.SetTarget(normal, normal ? level : 0f);
		_whisperIndicator.SetTarget(whisper, whisper ? level : 0f);
	}

	private void BuildUi()
	{
		// Children use TopLeft anchors and absolute positions: slots at x=0 and x=64, labels at
		// y=58, each 56 px wide.
		_normalIndicator = new ModeIndicator(
			IndicatorSize,
			Colors.HudGlyphActive,
			Colors.HudGlyphIdle)
		{
			Name = "NormalIndicator"
		};
		_normalIndicator.SetAnchorsPreset(LayoutPreset.TopLeft);
		_normalIndicator.Position = Vector2.Zero;
		_normalIndicator.Size = IndicatorSize;
		AddChild(_normalIndicator);

		_normalLabel = CreateModeLabel("Normal");
		_normalLabel.Position = new Vector2(0f, IndicatorSize.Y + LabelGap);
		_normalLabel.Size = new Vector2(IndicatorSize.X, LabelHeight);
		AddChild(_normalLabel);

		_whisperIndicator = new ModeIndicator(
			IndicatorSize,
			WhisperActiveColor,
			Colors.HudGlyphIdle)
		{
			Name = "WhisperIndicator"
		};
		_whisperIndicator.SetAnchorsPreset(LayoutPreset.TopLeft);
		_whisperIndicator.Position = new Vector2(IndicatorSize.X + IndicatorSpacing, 0f);
		_whisperIndicator.Size = IndicatorSize;
		AddChild(_whisperIndicator);

		_whisperLabel = CreateModeLabel("Whisper");
		_whisperLabel.Position = new Vector2(
			IndicatorSize.X + IndicatorSpacing,
			IndicatorSize.Y + LabelGap);
		_whisperLabel.Size = new Vector2(IndicatorSize.X, LabelHeight);
		AddChild(_whisperLabel);
	}

	private static Label CreateModeLabel(string text)
	{
		// Labels ignore the mouse like every other child, so the whole control never captures
		// input.
		var label = new Label
		{
			Text = text,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			MouseFilter = MouseFilterEnum.Ignore
		};
		label.SetAnchorsPreset(LayoutPreset.TopLeft);
		label.AddThemeFontSizeOverride("font_size", LabelFontSize);
		label.AddThemeColorOverride("font_color", UiColorScheme.WithAlpha(Colors.TextSecondary, 0.92f));
		label.AddThemeColorOverride("font_outline_color", UiColorScheme.WithAlpha(Colors.TextOutline, 0.85f));
		label.AddThemeConstantOverride("outline_size", 2);
		return label;
	}

	/// <summary>
	/// A stationary mode icon. The badge pivot is set to its geometric center,
	/// so its level-driven scaling never moves it off center.
	/// </summary>
	private sealed partial class ModeIndicator : Control
	{
		private static readonly Vector2 BadgeSize = new Vector2(28f, 28f);

		private readonly Color _activeColor;
		private readonly Color _idleColor;
		private VoiceMeterRing _meter;
		private TextureRect _ring;
		private TextureRect _badge;
		/// <summary>
		/// The target is written by SetTarget; the display value is what Tick eases toward it and
		/// what is actually drawn.
		/// </summary>
		private float _targetLevel01;
		private float _displayLevel01;
		private bool _targetTransmitting;
		/// <summary>
		/// Guards Tick, which can run before _Ready has created _meter, _ring and _badge.
		/// </summary>
		private bool _built;

		/// <summary>
		/// Children are not created here but in _Ready, so the indicator draws nothing until it
		/// enters the tree.
		/// </summary>
		public ModeIndicator(Vector2 size, Color activeColor, Color idleColor)
		{
			_activeColor = activeColor;
			_idleColor = idleColor;
			CustomMinimumSize = size;
			MouseFilter = MouseFilterEnum.Ignore;
		}

		public override void _Ready()
		{
			BuildChildren();
			UpdateVisuals();
		}

		/// <summary>
		/// Only stores the target; visuals change on the next Tick.
		/// </summary>
		public void SetTarget(bool transmitting, float level01)
		{
			_targetTransmitting = transmitting;
			_targetLevel01 = Mathf.Clamp(level01, 0f, 1f);
		}

		public void Tick(float delta)
		{
			if (!_built)
			{
				return;
			}

			// For example, transmitting at level 0.03 aims at 0.08, and not transmitting aims at
			// 0.
			float target = _targetTransmitting
				? Mathf.Max(MinimumActiveMeter, _targetLevel01)
				: 0f;
			float rate = target > _displayLevel01 ? MeterRisePerSecond : MeterFallPerSecond;
			// Frame-rate independent: the blend depends on elapsed time, not on the frame count.
			float blend = 1f - MathF.Exp(-rate * delta);
			_displayLevel01 = Mathf.Lerp(_displayLevel01, target, blend);
			// Snaps the last small gap so the level settles exactly on the target, such as a true
			// 0 after release.
			if (Mathf.Abs(_displayLevel01 - target) < 0.002f)
			{
				_displayLevel01 = target;
			}

			UpdateVisuals();
		}

		/// <summary>
		/// Safe to call more than once. Child order puts the meter at the bottom and the badge on
		/// top.
		/// </summary>
		private void BuildChildren()
		{
			if (_built)
			{
				return;
			}

			_built = true;

			_meter = new VoiceMeterRing
			{
				Name = "Meter",
				MouseFilter = MouseFilterEnum.Ignore
			};
			_meter.SetAnchorsPreset(LayoutPreset.FullRect);
			AddChild(_meter);

			_ring = new TextureRect
			{
				Name = "Ring",
				Texture = GD.Load<Texture2D>(VoiceRingTexturePath),
				ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
				StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
				MouseFilter = MouseFilterEnum.Ignore
			};
			_ring.SetAnchorsPreset(LayoutPreset.FullRect);
			AddChild(_ring);

			_badge = new TextureRect
			{
				Name = "Badge",
				Texture = GD.Load<Texture2D>(VoiceBadgeTexturePath),
				ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
				StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
				MouseFilter = MouseFilterEnum.Ignore,
				Visible = false
			};
			// Center anchor with ±14 offsets gives a centered 28x28 box. The pivot at its middle
			// makes scaling grow evenly in all directions.
			_badge.SetAnchorsPreset(LayoutPreset.Center);
			_badge.OffsetLeft = -BadgeSize.X * 0.5f;
			_badge.OffsetTop = -BadgeSize.Y * 0.5f;
			_badge.OffsetRight = BadgeSize.X * 0.5f;
			_badge.OffsetBottom = BadgeSize.Y * 0.5f;
			_badge.PivotOffset = BadgeSize * 0.5f;
			AddChild(_badge);
		}

		private void UpdateVisuals()
		{
			// Stays active while the display is still fading above 0.015, so release shows a fade
			// rather than a sudden cut.
			bool active = _targetTransmitting || _displayLevel01 > 0.015f;
			_meter.SetMeter(_displayLevel01, active, _activeColor);

			_ring.Modulate = active
				? UiColorScheme.WithAlpha(_activeColor, 0.96f)
				: UiColorScheme.WithAlpha(_idleColor, 0.32f);
			_badge.Visible = active;
			// Badge alpha runs from 0.72 at silence to 1.0 at full level, and scale from 1.0 to
			// 1.055.
			_badge.Modulate = active
				? UiColorScheme.WithAlpha(_activeColor, Mathf.Clamp(0.72f + (_displayLevel01 * 0.28f), 0f, 1f))
				: new Color(1f, 1f, 1f, 0f);
			_badge.Scale = Vector2.One * (1f + (_displayLevel01 * 0.055f));
		}
	}

	/// <summary>
	/// Circular level meter drawn with arcs. It never transforms itself when
	/// speech starts or changes, so the surrounding HUD cannot visually jiggle.
	/// </summary>
	private sealed partial class VoiceMeterRing : Control
	{
		private const float ArcRadius = 23f;
		private const float TrackWidth = 3f;
		private const float MeterWidth = 4.5f;
		private const int ArcPoints = 80;

		private static readonly Color TrackColor = UiColorScheme.WithAlpha(
			Colors.VoiceMeterTrack,
			0.18f);
		private static readonly Color MeterGlowColor = UiColorScheme.WithAlpha(
			Colors.VoiceMeterGlow,
			0.20f);

		private float _level01;
		private bool _active;
		private Color _meterColor = UiColorScheme.WithAlpha(Colors.VoiceMeterFill, 0.96f);

		/// <summary>
		/// Skips QueueRedraw when the level moved less than 0.001 and the flag and color are
		/// unchanged, which avoids a redraw every frame while settled.
		/// </summary>
		public void SetMeter(float level01, bool active, Color activeColor)
		{
			level01 = Mathf.Clamp(level01, 0f, 1f);
			Color newColor = UiColorScheme.WithAlpha(activeColor, 0.96f);
			if (Mathf.Abs(_level01 - level01) < 0.001f &&
				_active == active &&
				_meterColor == newColor)
			{
				return;
			}

			_level01 = level01;
			_active = active;
			_meterColor = newColor;
			QueueRedraw();
		}

		public override void _Draw()
		{
			Vector2 center = Size * 0.5f;
			const float fullSweep = Mathf.Pi * 2f;
			// Starts at the top, because Godot's y-down screen space puts -π/2 upward; the meter
			// then fills clockwise.
			const float startAngle = -Mathf.Pi * 0.5f;

			DrawArc(
				center,
				ArcRadius,
				startAngle,
				startAngle + fullSweep,
				ArcPoints,
				TrackColor,
				TrackWidth,
				antialiased: true);

			// The faint full-circle track is always drawn; the fill is skipped when the slot is
			// inactive or the level is near zero.
			if (!_active || _level01 <= 0.002f)
			{
				return;
			}

			float endAngle = startAngle + (fullSweep * _level01);
			// Segment count scales with the sweep with a floor of 8. For example, level 0.5 gives
			// 40 points and 0.05 gives 8.
			int points = Math.Max(8, Mathf.CeilToInt(ArcPoints * _level01));
			// Glow alpha scales with the level, so quiet speech glows faintly.
			var glow = new Color(
				MeterGlowColor.R,
				MeterGlowColor.G,
				MeterGlowColor.B,
				MeterGlowColor.A * _level01);

			// The wider glow stroke (8 px) is drawn first so the 4.5 px fill sits on top of it.
			DrawArc(
				center,
				ArcRadius,
				startAngle,
				endAngle,
				points,
				glow,
				MeterWidth + 3.5f,
				antialiased: true);
			DrawArc(
				center,
				ArcRadius,
				startAngle,
				endAngle,
				points,
				_meterColor,
				MeterWidth,
				antialiased: true);
		}
	}
}
